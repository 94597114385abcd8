/*
 * Builds one SQL text of REPLACE INTO statements from the fixed cadastro queries and appends it to
 * a carga file for each installed PDV. Processa must run before GeraArquivoPdvs: it stores the
 * script, and leaves it null when building fails so that writing is refused. The full script for
 * flagged PDVs is built at most once and kept until DeletaScriptSql clears it. Progress,
 * information and errors are reported through the events rather than thrown.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Draberix.Database;
using Draberix.Sql_Assistant;

namespace Draberix.Solus.EnviaCargaPDV
{
    // Monta a carga de dados dos PDVs (script SQL sobre as tabelas imp_cad_* do supervisor) e grava carga.pdv<N> na pasta do servidor.
    public class EnviaCargaPDV
    {
        public delegate void LogEventHandler(string texto);
        public delegate void ProcessoEventHandler(int passoAtual, int passosTotais);

        public event LogEventHandler ExibeErro;
        public event LogEventHandler ExibeInfo;
        public event ProcessoEventHandler ExibeProcesso;

        // Tabela do supervisor e o SELECT do cadastro (alias T, que tem DTALTER) com os nomes de coluna do supervisor.
        private static readonly string[,] Tabelas =
        {
            { "imp_cad_produto", "SELECT T.CODPROD AS id_produto, T.CODBARRA AS cod_barra, T.DESCRICAO AS descricao, T.CODTIPOPRODUTO AS id_tipo_produto, T.UNIDADE AS und_venda, T.CODGENERO AS id_genero, T.CODGRUPO AS id_grupo, T.CODSUBGRUPO AS id_subgrupo, T.PRECOCUSTO AS vlr_custo, T.PRECOVENDA AS vlr_venda, T.COMISSAO AS perc_comissao, T.PONTOS AS pontos, T.NCM AS cod_ncm, T.ATIVO = 'S' AS ativo FROM CDPRODUTOS T" },
            { "imp_cad_vendedor", "SELECT T.CODVENDEDOR AS id_vendedor, C.NOME AS nome, T.COMISSAO AS perc_comissao FROM CDVENDEDORES T LEFT JOIN CDCOLABORADORES C ON C.IDCDCOLABORADORES = T.IDCDCOLABORADORES" },
            { "imp_cad_forma_pgto", "SELECT T.CODFORMA AS id_forma_pgto, T.DESCRICAO AS descricao, T.TAXA AS vlr_taxa_pgto FROM CDFORMAPGTO T" },
            { "imp_cad_cond_pgto", "SELECT T.CODCOND AS id_cond_pgto, T.CODFORMA AS id_forma_pgto, T.DESCRICAO AS descricao, T.QTDEPARCELAS AS qtde_parcelas FROM CDCONDPGTO T" },
            { "imp_cad_cliente", "SELECT T.CODCLI AS id_cliente, T.RAZAOSOCIAL AS nome, COALESCE(NULLIF(T.CPF, ''), T.CNPJ) AS cpf_cnpj, T.DIAVCTOFATCARD AS dia_vcto_fat_card FROM CDCLIENTES T" },
            { "imp_cad_operador_caixa", "SELECT T.CODOPER AS id_operador, T.NOME AS nome FROM CDOPERADORES T" },
            { "imp_cad_administradora", "SELECT T.CODADMINISTRADORA AS id_administradora, T.NOME AS nome, T.CODFORMAPGTO AS id_forma_pgto FROM CDADMINISTRADORAS T" },
            { "imp_cad_empresa", "SELECT T.CODLOJA AS id_empresa, T.CNPJ AS cnpj, T.RAZAOSOCIAL AS razao_social, T.FANTASIA AS fantasia FROM EMPRESA T" },
            { "imp_cad_pdv", "SELECT T.PDV AS cod_pdv, E.NUMECF AS num_ecf, T.PDV_LOJA AS id_empresa FROM PARAM_PDV T LEFT JOIN CDECFS E ON E.IDECF = T.IDECF" }
        };

        private DatabaseConnection db;
        private dbUtils dbu;
        private string script = "";
        private string scriptCompleto;

        public DateTime DtInicio { get; set; }
        public bool OnOpen { get; set; }
        public bool RefazAtualizacao { get; set; }
        public bool RetornoAtualizouDtCargaDados { get; private set; }
        public DateTime DtUltimoEnvioDado { get; private set; }

        public EnviaCargaPDV(DatabaseConnection db, dbUtils dbu, SqlAssistant sql)
        {
            this.db = db;
            this.dbu = dbu;
        }

        /// <summary>
        /// Leaves script as "" rather than null, so a later GeraArquivoPdvs still runs. It skips
        /// ordinary PDVs and rebuilds the full script for flagged ones.
        /// </summary>
        public void DeletaScriptSql()
        {
            script = "";
            scriptCompleto = null;
        }

        // Alterações desde DtInicio; tudo com RefazAtualizacao ("Refazer a carga de dados" em Configurar).
        public void Processa(DateTime data)
        {
            // The send date is recorded before the build, even when the build then fails.
            DtUltimoEnvioDado = data;
            // Clearing the script first keeps a failed build from leaving the previous script to
            // be written again.
            script = null;
            try
            {
                ExibeInfo?.Invoke("Gerando a carga de dados dos PDVs...");
                script = MontaScript(RefazAtualizacao);
            }
            catch (Exception ex)
            {
                ExibeErro?.Invoke("Erro ao gerar a carga de dados: " + ex.Message);
            }
        }

        private string MontaScript(bool tudo)
        {
            StringBuilder sb = new StringBuilder();
            for (int t = 0; t < Tabelas.GetLength(0); t++)
            {
                // Reports steps 1 through 9, one step per table.
                ExibeProcesso?.Invoke(t + 1, Tabelas.GetLength(0));
                // In incremental mode a WHERE on T.DTALTER is appended, so none of the queries may
                // carry its own WHERE clause.
                DataTable dt = db.AsDataset(Tabelas[t, 1] + (tudo ? "" : " WHERE T.DTALTER >= '" + db.getDbDateValue(enmTypeDateField.DateTime, DtInicio) + "'")).Tables[0];
                // Only a full load empties the target table first. Rows deleted from the cadastro
                // disappear from the PDV tables only in that case.
                if (tudo)
                    sb.AppendLine("DELETE FROM " + Tabelas[t, 0] + ";");
                // The column list comes from the query aliases, so each AS name has to match a
                // column of the supervisor table.
                string colunas = string.Join(", ", dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                foreach (DataRow r in dt.Rows)
                    sb.AppendLine("REPLACE INTO " + Tabelas[t, 0] + " (" + colunas + ") VALUES (" + string.Join(", ", r.ItemArray.Select(Valor)) + ");");
            }
            // When no table returned rows in incremental mode, this gives "", which
            // GeraArquivoPdvs skips. A full script always has its DELETE lines.
            // NO_BACKSLASH_ESCAPES makes a backslash inside a quoted value count literally.
            return sb.Length == 0 ? "" : "SET sql_mode = 'NO_BACKSLASH_ESCAPES';" + Environment.NewLine + sb;
        }

        /// <summary>
        /// Converts one cell to an SQL literal: DBNull becomes NULL, true becomes 1, and decimal
        /// 12.5 becomes 12.5 in the invariant culture.
        /// </summary>
        private string Valor(object v)
        {
            if (v == DBNull.Value) return "NULL";
            if (v is string) return dbu.QuotedStr((string)v);
            if (v is DateTime) return "'" + db.getDbDateValue(enmTypeDateField.DateTime, (DateTime)v) + "'";
            if (v is bool) return (bool)v ? "1" : "0";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        // PDV com CARGA_SEM_ARQUIVO = 'S' recebe a carga completa.
        public bool GeraArquivoPdvs(string pastaServer)
        {
            RetornoAtualizouDtCargaDados = false;
            if (script == null)
                return false;
            try
            {
                foreach (DataRow pdv in db.AsDataset("SELECT PDV, CARGA_SEM_ARQUIVO FROM PARAM_PDV WHERE INSTALADO = 'S'").Tables[0].Rows)
                {
                    bool semArquivo = pdv["CARGA_SEM_ARQUIVO"].ToString() == "S";
                    // The full script is built only the first time a flagged PDV is met, and every
                    // later flagged PDV reuses it.
                    if (semArquivo && scriptCompleto == null)
                        scriptCompleto = MontaScript(true);
                    string texto = semArquivo ? scriptCompleto : script;
                    if (texto == "")
                        continue;
                    // Appending keeps any load still unread in the file, and the file is created
                    // if it is missing.
                    File.AppendAllText(Path.Combine(pastaServer, "carga.pdv" + pdv["PDV"]), texto);
                    // The flag is cleared for each PDV right after its file is written. If a later
                    // PDV fails, the earlier ones stay written and cleared.
                    db.ToModify("UPDATE PARAM_PDV SET CARGA_SEM_ARQUIVO = 'N' WHERE PDV = " + pdv["PDV"]);
                    ExibeInfo?.Invoke("Carga de dados gerada para o PDV " + pdv["PDV"]);
                }
                RetornoAtualizouDtCargaDados = true;
                // After success the open and redo modes both go off, so the next Processa builds
                // an incremental script.
                OnOpen = RefazAtualizacao = false;
                return true;
            }
            catch (Exception ex)
            {
                ExibeErro?.Invoke("Erro ao gravar os arquivos de carga dos PDVs: " + ex.Message);
                return false;
            }
        }
    }
}
