/*
 * Applies stock changes to CDPRODUTOS.ESTOATU and, when enabled, logs each change in MOVESTOQUE
 * with the balance before and after. Alterar_Estoque expands composite and packaged bar codes,
 * recursively, into movements of their component items. Start moves a single bar code as given,
 * taking the table name from CDTELAS and the operator from CodigoUsuario and LoginUsuario. Both
 * paths end in Movimentar, which throws with db.LastError when the update or the log insert fails.
 */
using System;
using System.Data;
using System.Globalization;
using Draberix.Database;
using Draberix.Sql_Assistant;

namespace Draberix.Solus.MovEstoque
{
    public enum TipoMovimentacao { Entrada, Saida }

    public class AlterarEstoque
    {
        private DatabaseConnection db;
        private dbUtils dbu;
        /// <summary>
        /// This value is only written to each log row; it plays no part in which stock column is
        /// changed.
        /// </summary>
        private int idCdTipoEstoque;
        private bool gravarMovimento;

        public int CodigoUsuario { get; set; }
        public string LoginUsuario { get; set; }

        public AlterarEstoque(DatabaseConnection db, dbUtils dbu, int idCdTipoEstoque, int codigoUsuario, string loginUsuario, bool gravarMovimento)
        {
            this.db = db;
            this.dbu = dbu;
            this.idCdTipoEstoque = idCdTipoEstoque;
            this.gravarMovimento = gravarMovimento;
            CodigoUsuario = codigoUsuario;
            LoginUsuario = loginUsuario;
        }

        // Composição e embalagem movimentam os seus itens (qtde * QTDE de cada um).
        public void Alterar_Estoque(string codBarra, decimal qtde, string obs, TipoMovimentacao tipo, string tabela, int codOper, string nomeOper, DateTime dataMovimento)
        {
            string cod = dbu.QuotedStr(codBarra);
            // Composition items are used only when the parent product has COMPOSICAO = 'S'.
            // Package contents from CDEMBALAGEM are always added, and UNION ALL merges both sets
            // into one list.
            DataTable itens = db.AsDataset("SELECT C.CODBARRA_PROD, C.QTDE FROM CDCOMPOSICAO C JOIN CDPRODUTOS P ON P.CODBARRA = C.CODBARRA_COMP WHERE P.COMPOSICAO = 'S' AND C.CODBARRA_COMP = " + cod +
                                           " UNION ALL SELECT CODBARRA_PROD, QTDE FROM CDEMBALAGEM WHERE CODBARRA_EMBAL = " + cod).Tables[0];
            // Each item is moved recursively with the quantity multiplied. Moving 2 of a package
            // that holds 12 moves 24 of the inner item, and that item may expand again.
            foreach (DataRow item in itens.Rows)
                Alterar_Estoque(item["CODBARRA_PROD"].ToString(), qtde * Convert.ToDecimal(item["QTDE"]), obs, tipo, tabela, codOper, nomeOper, dataMovimento);
            // Only a bar code with no component rows moves its own stock, so a composite or
            // package never changes its own ESTOATU. These log rows are written with idTela 0.
            if (itens.Rows.Count == 0)
                Movimentar(codBarra, qtde, obs, tipo, tabela, 0, codOper, nomeOper, dataMovimento);
        }

        // O chamador (alterar_Estoque do STV) já desmembra composições e embalagens.
        public void Start(string codBarra, decimal qtde, string obs, TipoMovimentacao tipo, int idTela, DateTime? dataMovimento, int idRef)
        {
            string tabela = db.SQL("SELECT NOME_TABELA FROM CDTELAS WHERE IDTELAS = " + idTela).ToString();
            // When no date is given, the server's date and time is used.
            Movimentar(codBarra, qtde, obs, tipo, tabela, idTela, CodigoUsuario, LoginUsuario, dataMovimento ?? db.DateTimeServer());
        }

        private void Movimentar(string codBarra, decimal qtde, string obs, TipoMovimentacao tipo, string tabela, int idTela, int codOper, string nomeOper, DateTime dataMovimento)
        {
            string cod = dbu.QuotedStr(codBarra);
            // The balance is read before the update so the log can record it as it was.
            // ESTOATU_POS is computed from this value, not read again.
            decimal anterior = db.SQL("SELECT ESTOATU FROM CDPRODUTOS WHERE CODBARRA = " + cod).ToDecimal();
            // An outgoing movement is negated. Taking out 3 from a balance of 10 adds -3 and logs
            // 10 and 7. The logged QTDE stays positive, and TIPO gives the direction.
            decimal movimento = tipo == TipoMovimentacao.Saida ? -qtde : qtde;
            if (!db.ToModify("UPDATE CDPRODUTOS SET ESTOATU = IFNULL(ESTOATU, 0) + " + movimento.ToString(CultureInfo.InvariantCulture) + " WHERE CODBARRA = " + cod))
                throw new Exception(db.LastError);
            // At this point the stock has already changed; this flag only decides whether a
            // MOVESTOQUE row is also written.
            if (!gravarMovimento)
                return;

            SqlAssistant sql = new SqlAssistant(db, "MOVESTOQUE");
            sql.AddField("CODBARRA", codBarra);
            sql.AddField("QTDE", qtde);
            sql.AddField("TIPO", tipo == TipoMovimentacao.Saida ? "S" : "E");
            sql.AddField("OBS", obs);
            sql.AddField("TABELA", tabela);
            sql.AddField("IDTELAS", idTela);
            sql.AddField("CODOPER", codOper);
            sql.AddField("NOMEOPER", nomeOper);
            sql.AddField("DTMOVTO", enmTypeDateField.DateTime, dataMovimento);
            sql.AddField("ESTOATU_ANT", anterior);
            sql.AddField("ESTOATU_POS", anterior + movimento);
            sql.AddField("IDCDTIPOESTOQUE", idCdTipoEstoque);
            if (!sql.Insert("IDMOVESTOQUE"))
                throw new Exception(db.LastError);
        }
    }
}
