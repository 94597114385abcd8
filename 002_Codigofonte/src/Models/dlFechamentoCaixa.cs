/*
 * Reads cash-register closing records from FECHAMENTOCAIXA and the activity inside each closing's
 * time window: sales grouped by category, item lists, cash movements, per-seller totals and
 * table-tab (CMTCOMANDAVDA) figures. Results come back as DataSets or as model objects. Most sales
 * and movement queries scope rows by the closing's PDV code, or the companion code from
 * GetCodPdvTreinamento, and usually by the operator. Their window runs from the opening moment
 * found by GetDateTimeUltimoMovimento to the closing's DTFECHAMENTO. The parameterless methods
 * read the public fechamento field, so it must be filled first. GetStructFechamentoById builds
 * such an object, including the DTABERTURA that the comanda queries use as their lower bound. Many
 * methods catch exceptions, log only the message and return an empty result, so callers see a
 * failure as empty data.
 */
using Draberix.Solus.Service.Abstratas;
using Draberix.Solus.Service.Interfaces;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Draberix.Database;

using Draberix.Class;

namespace Draberix.Solus.Service.Models
{
    /// <summary>
    /// Data-access class for closings; every query is built as SQL text by concatenation, with
    /// dates formatted by Db.getDbDateValue and wrapped by Dbu.QuotedStr.
    /// </summary>
    class dlFechamentoCaixa : ServiceBase
    {
        /// <summary>
        /// The closing that the parameterless methods work on. They read PDV, CODOPER, DTMOVTO,
        /// DTFECHAMENTO and IDFECHAMENTO from it, and the comanda queries also read DTABERTURA, so
        /// those fields must hold the intended closing before any of these methods is called.
        /// </summary>
        public mlFechamentoCaixa fechamento;

        /// <summary>
        /// Only hands att to ServiceBase; fechamento is not assigned here and has to be set by the
        /// caller.
        /// </summary>
        public dlFechamentoCaixa(IServiceAttributes att)
            : base(att)
        {
        }

        /// <summary>
        /// Derives the second PDV code that the sales and movement queries accept alongside the
        /// real one, so rows recorded under either code fall into the same closing.
        /// </summary>
        static String GetCodPdvTreinamento(int codPdv)
        {
            // In a .NET custom numeric format the leading "1" is copied as a literal and "00" pads
            // the number to at least two digits, so 5 gives "105", 42 gives "142" and 123 gives
            // "1123".
            return codPdv.ToString("100");
        }

        /// <summary>
        /// Returns the closing selected by fechamento.IDFECHAMENTO with the operator's name, plus a
        /// computed DTABERTURA column that is not read from the table.
        /// </summary>
        public DataSet GetFechamento()
        {
            // The opening time is looked up from the sales table rather than stored on the
            // closing, so it reflects the latest opening movement at or before DTFECHAMENTO.
            DateTime dtAbertura = GetDateTimeUltimoMovimento(enmTipoMovimentoPDV.Abertura, this.fechamento);
            // The opening time is injected as a quoted literal and cast to DATETIME so the column
            // comes back typed as a date-time in every row. The inner joins drop the closing if
            // its operator or that operator's collaborator record is missing.
            return (Db.AsDataset(" SELECT F.IDFECHAMENTO, "
                                + " CAST(" + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateTimeField, dtAbertura)) + " AS DATETIME) AS DTABERTURA, "
                                + " F.PDV, F.DTFECHAMENTO, F.VLRTOTALVENDAS, F.VLRTOTALSUPRIMENTO, F.VLRTOTALABERTURA, "
                                + " F.VLRTOTALSANGRIA, F.VLRTOTALCONTRAVALE, F.VLRTOTALDESCONTO, F.VLRTOTALACRESCIMO, F.VLRTOTALCANCELADOS, "
                                + " F.NRCANCELAMENTOS, F.VLRINFORMADO, F.CODOPER, C.NOME AS NOMEOPER, F.STATUS, F.DTMOVTO "
                                + " FROM FECHAMENTOCAIXA F "
                                + " INNER JOIN CDOPERADORES O ON "
                                + " F.CODOPER = O.CODOPER "
                                + " INNER JOIN CDCOLABORADORES C ON "
                                + " O.IDCDCOLABORADORES = C.IDCDCOLABORADORES "
                                + " WHERE F.IDFECHAMENTO = " + fechamento.IDFECHAMENTO));
        }

        /// <summary>
        /// Same columns as GetFechamento but without DTABERTURA and keyed by an explicit id, so it
        /// does not depend on the fechamento field. GetStructFechamentoById builds its object from
        /// this result.
        /// </summary>
        public DataSet GetFechamentoById(int idFechamento)
        {
            return(Db.AsDataset(" SELECT F.IDFECHAMENTO, F.PDV, F.DTFECHAMENTO, F.VLRTOTALVENDAS, F.VLRTOTALSUPRIMENTO, F.VLRTOTALABERTURA, "
                                + " F.VLRTOTALSANGRIA, F.VLRTOTALCONTRAVALE, F.VLRTOTALDESCONTO, F.VLRTOTALACRESCIMO, F.VLRTOTALCANCELADOS, "
                                + " F.NRCANCELAMENTOS, F.VLRINFORMADO, F.CODOPER, C.NOME AS NOMEOPER, F.STATUS, F.DTMOVTO "
                                + " FROM FECHAMENTOCAIXA F "
                                + " INNER JOIN CDOPERADORES O ON "
                                + " F.CODOPER = O.CODOPER "
                                + " INNER JOIN CDCOLABORADORES C ON "
                                + " O.IDCDCOLABORADORES = C.IDCDCOLABORADORES "
                                + " WHERE F.IDFECHAMENTO = " + idFechamento));
        }

        /// <summary>
        /// Compares DTFECHAMENTO with a full date-time value, so only a closing stamped with that
        /// exact moment matches, not every closing of that day.
        /// </summary>
        public DataSet GetFechamentoByDtFechamento(DateTime dtFechamento)
        {
            return (Db.AsDataset(" SELECT F.IDFECHAMENTO, F.PDV, F.DTFECHAMENTO, F.VLRTOTALVENDAS, F.VLRTOTALSUPRIMENTO, F.VLRTOTALABERTURA, "
                       + " F.VLRTOTALSANGRIA, F.VLRTOTALCONTRAVALE, F.VLRTOTALDESCONTO, F.VLRTOTALACRESCIMO, F.VLRTOTALCANCELADOS, "
                       + " F.NRCANCELAMENTOS, F.VLRINFORMADO, F.CODOPER, C.NOME AS NOMEOPER, F.STATUS, F.DTMOVTO "
                       + " FROM FECHAMENTOCAIXA F "
                       + " INNER JOIN CDOPERADORES O ON "
                       + " F.CODOPER = O.CODOPER "
                       + " INNER JOIN CDCOLABORADORES C ON "
                       + " O.IDCDCOLABORADORES = C.IDCDCOLABORADORES "
                       + " WHERE DTFECHAMENTO = " + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateTimeField, dtFechamento))));

        }

        /// <summary>
        /// Uses the DateField format, so it matches the business date only and can return several
        /// closings, for example one per PDV or operator on the same day.
        /// </summary>
        public DataSet GetFechamentosByDtMovto(DateTime dtMovto)
        {
            return (Db.AsDataset(" SELECT F.IDFECHAMENTO, F.PDV, F.DTFECHAMENTO, F.VLRTOTALVENDAS, F.VLRTOTALSUPRIMENTO, F.VLRTOTALABERTURA, "
                                    + " F.VLRTOTALSANGRIA, F.VLRTOTALCONTRAVALE, F.VLRTOTALDESCONTO, F.VLRTOTALACRESCIMO, F.VLRTOTALCANCELADOS, "
                                    + " F.NRCANCELAMENTOS, F.VLRINFORMADO, F.CODOPER, C.NOME AS NOMEOPER, F.STATUS, F.DTMOVTO "
                                    + " FROM FECHAMENTOCAIXA F "
                                    + " INNER JOIN CDOPERADORES O ON "
                                    + " F.CODOPER = O.CODOPER "
                                    + " INNER JOIN CDCOLABORADORES C ON "
                                    + " O.IDCDCOLABORADORES = C.IDCDCOLABORADORES "
                                    + " WHERE DTMOVTO = " + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateField, dtMovto))));

        }

        /// <summary>
        /// Reads the per-payment-form rows stored for a closing, without joins, so every stored row
        /// for that id is returned.
        /// </summary>
        public DataSet GetDiferencaFormasPagtoById(int idFechamento)
        {
            return (Db.AsDataset(" SELECT IDFECHAMENTO, IDFORMAFECHAMENTOCAIXA, VLRFORMA, DESCRICAO, "
                            + " IDCONDFORMA, VLRINFORMADO, VLRSANGRIAFORMA, VLRSUPRIMENTOFORMA FROM FORMASFECHAMENTOCAIXA WHERE IDFECHAMENTO = " + idFechamento.ToString()));
        }

        /// <summary>
        /// Returns the item rows of a closing, either the product rows or, when there are none, the
        /// rows of type T.
        /// </summary>
        public DataSet GetDiferencaProdutosById(int idFechamento)
        {
            // Shared SELECT prefix. DESCRICAO is left unqualified so it resolves to the
            // description column of whichever table each branch joins.
            String select = " SELECT F.IDFECHAMENTO, F.IDITEMFECHAMENTO, F.TIPOFECHAMENTO, F.IDREF, " +
                            " DESCRICAO, F.QTDEVENDIDO, F.QTDEINFORMADO " +
                            " FROM ITEMFECHAMENTOCAIXA F";
            // First tries items of type P, joined to CDPRODUTOS by IDREF = CODPROD; product rows
            // whose code is not in CDPRODUTOS are dropped by the inner join.
            DataSet result = Db.AsDataset(select +
                            " INNER JOIN CDPRODUTOS P " +
                            " ON F.IDREF = P.CODPROD " +
                            " WHERE IDFECHAMENTO = " + idFechamento.ToString() +
                            " AND F.TIPOFECHAMENTO = 'P'");
            // Reads Tables[0] directly, which assumes AsDataset returned at least one table. If
            // any P rows exist, T rows of the same closing are not returned.
            if (result.Tables[0].Rows.Count > 0)
            {
                return result;
            }
            else
            {
                // Fallback to items of type T joined to CDTIPOFECHAMENTO; this result is returned
                // even when it is empty.
                result = Db.AsDataset(select +
                             " INNER JOIN CDTIPOFECHAMENTO T " +
                             " ON F.IDREF = T.IDTIPOFECHAMENTO " +
                             " WHERE IDFECHAMENTO = " + idFechamento.ToString() +
                             " AND F.TIPOFECHAMENTO = 'T'");
                return result;
            }
        }

        /// <summary>
        /// Totals sold quantity and value per product family (genero) for the closing's PDV,
        /// operator and window, with cancelled and non-cancelled items in separate rows because
        /// CANCELADO is part of the GROUP BY.
        /// </summary>
        public DataSet GetGenerosVendidosByFechamento()
        {
            DataSet ds = new DataSet();
            try
            {
                // The window's upper bound is the closing moment itself; the lower bound is the
                // latest opening found below.
                DateTime dtFechamento = this.fechamento.DTFECHAMENTO;
                // Called inside the try so a failure of this lookup is logged and yields an empty
                // DataSet instead of propagating.
                DateTime dtUltimaAbertura = GetDateTimeUltimoMovimento(enmTipoMovimentoPDV.Abertura, this.fechamento);

                StringBuilder sqlquery = new StringBuilder();
                // IDFECHAMENTO is emitted as a constant column so every aggregated row can be tied
                // back to the closing. Both window bounds are inclusive. The join to CDGRUPOS also
                // removes items whose genero and grupo pair is not registered, even though no
                // group column is selected.
                sqlquery.Append(" SELECT " + fechamento.IDFECHAMENTO + " AS IDFECHAMENTO, I.CANCELADO, I.CODGENERO, GE.DESCRICAO AS DESCRICAO_GENERO, " +
                                " SUM(QTDE) AS TOTALQTDE, SUM(TOTALITEM) AS TOTALITEM " +
                                " FROM VDAPDV V " +
                                " INNER JOIN VDAPDVITEM I ON " +
                                " V.IDVDAPDV = I.IDVDAPDV " +
                                " INNER JOIN CDGENEROS GE ON " +
                                " I.CODGENERO = GE.CODGENERO " +
                                " INNER JOIN CDGRUPOS GR ON " +
                                " (I.CODGENERO = GR.CODGENERO AND I.CODGRUPO = GR.CODGRUPO) " +
                                " WHERE " +
                                " (V.CODPDV = " + fechamento.PDV + " OR V.CODPDV = " + GetCodPdvTreinamento(fechamento.PDV) + ") " +
                                " AND V.CODOPER = " + fechamento.CODOPER + " AND V.CODMOVIMENTO = " + (byte)enmTipoMovimentoPDV.Venda +
                                " AND V.DHEMISSAO >= " + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateTimeField, dtUltimaAbertura)) +
                                " AND V.DHEMISSAO <= " + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateTimeField, dtFechamento)) +
                                " GROUP BY I.CANCELADO, I.CODGENERO, GE.DESCRICAO");
                String query = sqlquery.ToString();
                ds = Db.AsDataset(query);

            }
            catch (Exception ex)
            {
                // On any failure only the message is logged and ds stays a new DataSet with no
                // tables, so callers must check Tables.Count before reading Tables[0].
                Log.WriteEntry(ex.Message, EventLogEntryType.Error);
            }
            return ds;
        }

        /// <summary>
        /// Same filters and window as GetGenerosVendidosByFechamento, one level deeper: totals per
        /// genero and grupo, still split by CANCELADO.
        /// </summary>
        public DataSet GetGruposVendidos()
        {
            DataSet ds = new DataSet();
            try
            {
                DateTime dtFechamento = this.fechamento.DTFECHAMENTO;
                DateTime dtUltimaAbertura = GetDateTimeUltimoMovimento(enmTipoMovimentoPDV.Abertura, this.fechamento);

                StringBuilder sqlquery = new StringBuilder();
                // Grouping adds CODGRUPO and GR.GRUPO, so one genero yields one row per sold group
                // and per cancelled flag.
                sqlquery.Append(" SELECT " + fechamento.IDFECHAMENTO + " AS IDFECHAMENTO, I.CANCELADO, I.CODGENERO, GE.DESCRICAO AS DESCRICAO_GENERO, " +
                                "I.CODGRUPO, GR.GRUPO AS DESCRICAO_GRUPO, SUM(QTDE) AS TOTALQTDE, SUM(TOTALITEM) AS TOTALITEM " +
                                " FROM VDAPDV V " +
                                " INNER JOIN VDAPDVITEM I ON " +
                                " V.IDVDAPDV = I.IDVDAPDV " +
                                " INNER JOIN CDGENEROS GE ON " +
                                " I.CODGENERO = GE.CODGENERO " +
                                " INNER JOIN CDGRUPOS GR ON " +
                                " (I.CODGENERO = GR.CODGENERO AND I.CODGRUPO = GR.CODGRUPO) " +
                                " WHERE " +
                                " (V.CODPDV = " + fechamento.PDV + " OR V.CODPDV = " + GetCodPdvTreinamento(fechamento.PDV) + ") " +
                                " AND V.CODOPER = " + fechamento.CODOPER + " AND V.CODMOVIMENTO = " + (byte)enmTipoMovimentoPDV.Venda +
                                " AND V.DHEMISSAO >= " + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateTimeField, dtUltimaAbertura)) +
                                " AND V.DHEMISSAO <= " + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateTimeField, dtFechamento)) +
                                " GROUP BY I.CANCELADO, I.CODGENERO, GE.DESCRICAO, I.CODGRUPO, GR.GRUPO ");


                String query = sqlquery.ToString();
                ds = Db.AsDataset(query);

            }
            catch (Exception ex)
            {
                // Errors are logged and an empty DataSet with no tables is returned.
                Log.WriteEntry(ex.Message, EventLogEntryType.Error);
            }
            return ds;
        }

        /// <summary>
        /// Totals per genero, grupo and subgrupo, split by CANCELADO, for the same PDV, operator
        /// and window as the other sold-item summaries.
        /// </summary>
        public DataSet GetSubGruposVendidos()
        {
            DataSet ds = new DataSet();
            try
            {
                DateTime dtFechamento = this.fechamento.DTFECHAMENTO;
                DateTime dtUltimaAbertura = GetDateTimeUltimoMovimento(enmTipoMovimentoPDV.Abertura, this.fechamento);

                StringBuilder sqlquery = new StringBuilder();
                // CDSUBGRUPOS is a LEFT OUTER JOIN, unlike the other joins, so items with no
                // matching subgroup are still counted and appear with a null DESCRICAO_SUBGRUPO.
                sqlquery.Append(" SELECT " + fechamento.IDFECHAMENTO + " AS IDFECHAMENTO, I.CANCELADO, I.CODGENERO, " +
                                " GE.DESCRICAO AS DESCRICAO_GENERO,I.CODGRUPO, GR.GRUPO AS DESCRICAO_GRUPO," +
                                "I.CODSUBGRUPO, SU.DESCRICAO AS DESCRICAO_SUBGRUPO, " +
                                " SUM(QTDE) AS TOTALQTDE, SUM(TOTALITEM) AS TOTALITEM " +
                                " FROM VDAPDV V " +
                                " INNER JOIN VDAPDVITEM I ON " +
                                " V.IDVDAPDV = I.IDVDAPDV " +
                                " INNER JOIN CDGENEROS GE ON " +
                                " I.CODGENERO = GE.CODGENERO " +
                                " INNER JOIN CDGRUPOS GR ON " +
                                " (I.CODGENERO = GR.CODGENERO AND I.CODGRUPO = GR.CODGRUPO) " +
                                " LEFT OUTER JOIN CDSUBGRUPOS SU ON " +
                                " (I.CODGENERO = SU.CODGENERO AND I.CODGRUPO = SU.CODGRUPO AND I.CODSUBGRUPO = SU.CODSUBGRUPO) " +
                                " WHERE " +
                                " (V.CODPDV = " + fechamento.PDV + " OR V.CODPDV = " + GetCodPdvTreinamento(fechamento.PDV) + ") " +
                                " AND V.CODOPER = " + fechamento.CODOPER + " AND V.CODMOVIMENTO = " + (byte)enmTipoMovimentoPDV.Venda +
                                " AND V.DHEMISSAO >= " + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateTimeField, dtUltimaAbertura)) +
                                " AND V.DHEMISSAO <= " + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateTimeField, dtFechamento)) +
                                " GROUP BY I.CANCELADO, I.CODGENERO, GE.DESCRICAO, I.CODGRUPO, GR.GRUPO, I.CODSUBGRUPO, SU.DESCRICAO ");
                String query = sqlquery.ToString();
                ds = Db.AsDataset(query);

            }
            catch (Exception ex)
            {
                // Errors are logged and an empty DataSet with no tables is returned.
                Log.WriteEntry(ex.Message, EventLogEntryType.Error);
            }
            return ds;
        }

        /// <summary>
        /// Totals per product barcode inside genero and grupo, split by CANCELADO, over the same
        /// PDV, operator and window.
        /// </summary>
        public DataSet GetProdutosVendidos()
        {
            DataSet ds = new DataSet();
            try
            {
                DateTime dtFechamento = this.fechamento.DTFECHAMENTO;
                DateTime dtUltimaAbertura = GetDateTimeUltimoMovimento(enmTipoMovimentoPDV.Abertura, this.fechamento);

                StringBuilder sqlquery = new StringBuilder();
                // Products are matched by CODBARRA with an inner join, so sold items whose barcode
                // is not in CDPRODUTOS are left out of these totals.
                sqlquery.Append(" SELECT " + fechamento.IDFECHAMENTO + " AS IDFECHAMENTO, I.CANCELADO, I.CODGENERO, GE.DESCRICAO AS DESCRICAO_GENERO, " +
                                " I.CODGRUPO, GR.GRUPO AS DESCRICAO_GRUPO, I.CODBARRA, PROD.DESCRICAO AS DESCRICAO_PRODUTO, " +
                                " SUM(QTDE) AS TOTALQTDE, SUM(TOTALITEM) AS TOTALITEM " +
                                " FROM VDAPDV V " +
                                " INNER JOIN VDAPDVITEM I ON " +
                                " V.IDVDAPDV = I.IDVDAPDV " +
                                " INNER JOIN CDGENEROS GE ON " +
                                " I.CODGENERO = GE.CODGENERO " +
                                " INNER JOIN CDGRUPOS GR ON " +
                                " (I.CODGENERO = GR.CODGENERO AND I.CODGRUPO = GR.CODGRUPO) " +
                                " INNER JOIN CDPRODUTOS PROD ON " +
                                " I.CODBARRA = PROD.CODBARRA " +
                                " WHERE " +
                                " (V.CODPDV = " + fechamento.PDV + " OR V.CODPDV = " + GetCodPdvTreinamento(fechamento.PDV) + ") " +
                                " AND V.CODOPER = " + fechamento.CODOPER + " AND V.CODMOVIMENTO = " + (byte)enmTipoMovimentoPDV.Venda +
                                " AND V.DHEMISSAO >= " + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateTimeField, dtUltimaAbertura)) +
                                " AND V.DHEMISSAO <= " + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateTimeField, dtFechamento)) +
                                " GROUP BY I.CANCELADO, I.CODGENERO, GE.DESCRICAO, I.CODGRUPO, GR.GRUPO,I.CODBARRA, PROD.DESCRICAO ");
                String query = sqlquery.ToString();
                ds = Db.AsDataset(query);
            }
            catch (Exception ex)
            {
                // Errors are logged and an empty DataSet with no tables is returned.
                Log.WriteEntry(ex.Message, EventLogEntryType.Error);
            }
            return ds;
        }

        /// <summary>
        /// Lists CMTCOMANDAVDA rows with STATUS 0 for the closing's PDV, with product description
        /// and seller name.
        /// </summary>
        public DataSet GetProdutosCanceladosComanda()
        {

            // The window uses fechamento.DTABERTURA as stored, not a fresh lookup, so DTABERTURA
            // must already be filled, as GetStructFechamentoById does. Only fechamento.PDV is
            // matched here, not the companion code, and the operator is not filtered. The time
            // compared is the row's closing date and hour joined by Db.getDateTimeConcatenado.
            // There is no try, so errors reach the caller.
            return (Db.AsDataset(" SELECT " + fechamento.IDFECHAMENTO + " AS IDFECHAMENTO, C.DTMOVTO, C.HORA, C.CODCOMANDA, C.CODVENDEDOR, CO.NOME AS NOME_VENDEDOR, " +
                                          " C.CODBARRA, P.DESCRICAO AS DESCRICAO_PRODUTO, C.PRECOVENDA, C.QTDE, C.VLRTOTAL," +
                                          "C.MOTIVO_CANCELAMENTO " +
                                          " FROM CMTCOMANDAVDA C " +
                                          " INNER JOIN CDPRODUTOS P ON " +
                                          " C.CODBARRA = P.CODBARRA " +
                                          " INNER JOIN CDVENDEDORES V ON " +
                                          " C.CODVENDEDOR = V.CODVENDEDOR " +
                                          " INNER JOIN CDCOLABORADORES CO ON " +
                                          " V.IDCDCOLABORADORES = CO.IDCDCOLABORADORES " +
                                          " WHERE " +
                                          " C.STATUS = 0 AND CODPDV = " + fechamento.PDV +
                                          " AND " + Db.getDateTimeConcatenado("DTFECHAMENTO", "HRFECHAMENTO") + " >= " + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateTimeField, fechamento.DTABERTURA)) +
                                          " AND " + Db.getDateTimeConcatenado("DTFECHAMENTO", "HRFECHAMENTO") + " <= " + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateTimeField, fechamento.DTFECHAMENTO))));

        }

        /// <summary>
        /// Returns the emission time of the most recent movement of the given type for the
        /// closing's PDV (or companion code), operator and business date, at or before the closing
        /// moment.
        /// </summary>
        DateTime GetDateTimeUltimoMovimento(enmTipoMovimentoPDV movimento, mlFechamentoCaixa fechamento)
        {
            // Rows are ordered by IDVDAPDV descending and limited to one by
            // Db.getSqlLimitandoRegistros, so "most recent" means highest id, not latest
            // DHEMISSAO. The single value returned by Db.SQL is converted with ToDateTime. It
            // takes the closing as a parameter so GetStructFechamentoById can call it on an object
            // that is not the fechamento field.
            return (Db.SQL(Db.getSqlLimitandoRegistros(" SELECT DHEMISSAO FROM VDAPDV "
                    + " WHERE (CODPDV = " + fechamento.PDV + " OR CODPDV = " + GetCodPdvTreinamento(fechamento.PDV) + ") "
                    + " AND CODOPER = " + fechamento.CODOPER + " AND CODMOVIMENTO = " + (byte)movimento
                    + " AND DTMOVTO = " + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateField, fechamento.DTMOVTO))
                    + " AND DHEMISSAO <= " + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateTimeField, fechamento.DTFECHAMENTO)) + " ORDER BY IDVDAPDV DESC ", 1)).ToDateTime());
        }

        /// <summary>
        /// Shared body of the sangria and suprimento queries: lists movements of one type with
        /// operator name, value and observation inside the closing's window.
        /// </summary>
        DataSet GetMovimentoByTipo(enmTipoMovimentoPDV movimento)
        {
            // The lower bound is always the last opening, whatever movement type is being listed.
            DateTime dtUltimaAbertura = GetDateTimeUltimoMovimento(enmTipoMovimentoPDV.Abertura, this.fechamento);
            // The inner join with VDA_OBSERVACAO keeps only movements that have an observation
            // row, and a movement with several observation rows appears once per row. No CANCELADO
            // filter is applied.
            return (
                    Db.AsDataset(" SELECT " + fechamento.IDFECHAMENTO + " AS IDFECHAMENTO, V.CODPDV, V.CODOPER, O.NOME, V.DHEMISSAO, V.DTMOVTO, V.VLRTOTAL, OBS.OBSERVACAO FROM VDAPDV V "
                                + " INNER JOIN VDA_OBSERVACAO OBS ON "
                                + " V.IDVDAPDV = OBS.IDVDAPDV "
                                + " INNER JOIN CDOPERADORES O ON "
                                + " V.CODOPER = O.CODOPER "
                                + " WHERE "
                                + " V.CODMOVIMENTO = " + (byte)movimento +
                                " AND (V.CODPDV = " + fechamento.PDV + " OR V.CODPDV = " + GetCodPdvTreinamento(fechamento.PDV) + ") " +
                                " AND V.CODOPER = " + fechamento.CODOPER +
                                " AND V.DHEMISSAO >= " + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateTimeField, dtUltimaAbertura)) +
                                " AND V.DHEMISSAO <= " + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateTimeField, fechamento.DTFECHAMENTO))));
        }

        /// <summary>
        /// Lists the closing's sangria movements through GetMovimentoByTipo.
        /// </summary>
        public DataSet GetSangriasByFechamento()
        {
            return GetMovimentoByTipo(enmTipoMovimentoPDV.Sangria);
        }

        /// <summary>
        /// Lists the closing's suprimento movements through GetMovimentoByTipo.
        /// </summary>
        public DataSet GetSuprimentosByFechamento()
        {
            return GetMovimentoByTipo(enmTipoMovimentoPDV.Suprimento);
        }

        /// <summary>
        /// Sums the value of sold items per seller (CODVENDEDOR) between the last opening and the
        /// closing.
        /// </summary>
        public DataSet GetVendasGarcom()
        {
            DateTime dtUltimaAbertura = GetDateTimeUltimoMovimento(enmTipoMovimentoPDV.Abertura, this.fechamento);
            // Both the sale and the item must have CANCELADO = 'N'. There is no CODOPER condition,
            // so sales of every operator on the PDV or its companion code are included. Items
            // whose seller has no CDVENDEDORES or collaborator row are dropped by the inner joins.
            return (Db.AsDataset(" SELECT " + fechamento.IDFECHAMENTO + " AS IDFECHAMENTO, I.CODVENDEDOR, CO.NOME AS NOME_VENDEDOR, SUM(I.TOTALITEM) AS TOTALITEM "
                                    + " FROM VDAPDV V "
                                    + " INNER JOIN VDAPDVITEM I ON "
                                    + " V.IDVDAPDV = I.IDVDAPDV "
                                    + " INNER JOIN CDVENDEDORES VD ON "
                                    + " I.CODVENDEDOR = VD.CODVENDEDOR "
                                    + " INNER JOIN CDCOLABORADORES CO ON  "
                                    + " VD.IDCDCOLABORADORES = CO.IDCDCOLABORADORES "
                                    + " WHERE "
                                    + " V.CANCELADO = 'N' AND "
                                    + " I.CANCELADO = 'N' AND "
                                    + " V.CODMOVIMENTO = " + (byte)enmTipoMovimentoPDV.Venda + " AND "
                                    + " (V.CODPDV = " + fechamento.PDV + " OR V.CODPDV = " + GetCodPdvTreinamento(fechamento.PDV) + ") AND "
                                    + " V.DHEMISSAO >=  "
                                    + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateTimeField, dtUltimaAbertura)) + " AND "
                                    + " V.DHEMISSAO <=  "
                                    + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateTimeField, fechamento.DTFECHAMENTO))
                                    + " GROUP BY I.CODVENDEDOR, CO.NOME "));
        }

        /// <summary>
        /// Sums VLRTOTAL of CMTCOMANDAVDA rows with STATUS 2 on the closing's PDV whose
        /// concatenated closing date and hour fall between fechamento.DTABERTURA and DTFECHAMENTO.
        /// </summary>
        public decimal GetVlrTotalMesasPagas()
        {
            decimal result;
            try
            {
                // The single aggregated value is read through Db.SQL and converted with ToDecimal.
                result = Db.SQL(" SELECT SUM(VLRTOTAL) AS VLRTOTAL FROM CMTCOMANDAVDA "
                                + " WHERE STATUS = 2 AND CODPDV = " + fechamento.PDV
                                + " AND " + Db.getDateTimeConcatenado("DTFECHAMENTO", "HRFECHAMENTO") + " >= " + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateTimeField, fechamento.DTABERTURA))
                                + " AND " + Db.getDateTimeConcatenado("DTFECHAMENTO", "HRFECHAMENTO") + " <= " + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateTimeField, fechamento.DTFECHAMENTO))).ToDecimal();
            }
            catch (Exception ex)
            {
                // A failure is logged and reported as 0, which callers cannot tell apart from a
                // window with no paid tabs.
                Log.WriteEntry(ex.Message, EventLogEntryType.Error);
                result = 0;
            }

            return result;
        }

        /// <summary>
        /// Adds up NRPESSOAS over the STATUS 2 tabs of the closing's PDV in the DTABERTURA to
        /// DTFECHAMENTO window.
        /// </summary>
        public int GetNumeroTotalPessoasMesasPagas()
        {
            int result = 0;
            try
            {
                // GROUP BY CODCOMANDA, NRPESSOAS, IDPDV collapses the repeated rows of one tab
                // into one, so a tab with four item rows all showing NRPESSOAS 4 adds 4, not 16. A
                // tab whose rows carry two different NRPESSOAS values yields two groups and both
                // are added. Rows with null NRPESSOAS are excluded first.
                DataSet ds = Db.AsDataset(" SELECT NRPESSOAS FROM CMTCOMANDAVDA "
                               + " WHERE NRPESSOAS IS NOT NULL AND CODPDV = " + fechamento.PDV + " AND STATUS = 2"
                               + " AND " + Db.getDateTimeConcatenado("DTFECHAMENTO", "HRFECHAMENTO") + " >= " + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateTimeField, fechamento.DTABERTURA))
                               + " AND " + Db.getDateTimeConcatenado("DTFECHAMENTO", "HRFECHAMENTO") + " <= " + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateTimeField, fechamento.DTFECHAMENTO))
                               + " GROUP BY CODCOMANDA, NRPESSOAS, IDPDV");

                // Guards both the table count and the row count, so an empty result leaves the
                // total at 0.
                if ((ds.Tables.Count > 0) && (ds.Tables[0].Rows.Count > 0))
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        // Reads row i of the first table.
                        result += ConvertValue.ToInt("NRPESSOAS", i, ds);
                    }
            }
            catch (Exception ex)
            {
                // Errors are logged and the partial sum gathered so far is returned.
                Log.WriteEntry(ex.Message, EventLogEntryType.Error);
            }

            return result;
        }

        /// <summary>
        /// Counts distinct paid tabs (STATUS 2) of the closing's PDV closed inside the DTABERTURA
        /// to DTFECHAMENTO window.
        /// </summary>
        public int GetNumeroTotalMesasPagas()
        {
            int result = 0;
            try
            {
            // Because of the GROUP BY, the query yields one row per CODCOMANDA and IDPDV pair, and
            // the COUNT(*) value in each row is that tab's row count, which is not used.
            DataSet ds = Db.AsDataset(" SELECT COUNT(*) AS QTD_MESAS_PAGAS FROM CMTCOMANDAVDA "
                               + " WHERE STATUS = 2 AND CODPDV = " + fechamento.PDV
                               + " AND " + Db.getDateTimeConcatenado("DTFECHAMENTO", "HRFECHAMENTO") + " >= " + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateTimeField, fechamento.DTABERTURA))
                               + " AND " + Db.getDateTimeConcatenado("DTFECHAMENTO", "HRFECHAMENTO") + " <= " + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateTimeField, fechamento.DTFECHAMENTO))
                               + " GROUP BY CODCOMANDA, IDPDV");

                
                    // The result is the number of grouped rows: tabs with 5, 2 and 1 rows give 3
                    // rows, so 3 is returned.
                    if ((ds.Tables.Count > 0) && (ds.Tables[0].Rows.Count > 0))
                        result = ds.Tables[0].Rows.Count;
                }
            catch (Exception ex)
            {
                // Errors are logged and 0 is returned.
                Log.WriteEntry(ex.Message, EventLogEntryType.Error);
            }

             return result;
        }

        /// <summary>
        /// Sums the time spent at each paid tab (STATUS 2) of the closing's PDV inside the
        /// DTABERTURA to DTFECHAMENTO window.
        /// </summary>
        public TimeSpan GetTotalPermanenciaMesa()
        {
            try
            {
            // Starts from a zero TimeSpan so an empty result returns zero duration.
            TimeSpan result = new TimeSpan();

            // Grouping by CODCOMANDA, HRPERMANENCIA and IDPDV counts each tab's duration once even
            // when the tab has several rows.
            DataSet ds = Db.AsDataset(" SELECT HRPERMANENCIA FROM CMTCOMANDAVDA "
                                    + " WHERE "
                                    + " STATUS = 2 AND CODPDV = " + fechamento.PDV
                                    + " AND " + Db.getDateTimeConcatenado("DTFECHAMENTO", "HRFECHAMENTO") + " >= " + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateTimeField, fechamento.DTABERTURA))
                                    + " AND " + Db.getDateTimeConcatenado("DTFECHAMENTO", "HRFECHAMENTO") + " <= " + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateTimeField, fechamento.DTFECHAMENTO))
                                    + " GROUP BY CODCOMANDA, HRPERMANENCIA, IDPDV");
            

                if ((ds.Tables.Count > 0) && (ds.Tables[0].Rows.Count > 0))
                {
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        // HRPERMANENCIA is read as a DateTime and only its time of day is used, so
                        // a duration must fit in one clock day to be read whole.
                        DateTime totalPermanenciaMesa = ConvertValue.ToDateTime("HRPERMANENCIA", i, ds);
                        // Hours, minutes and seconds are rebuilt as a duration; 01:30:00 and
                        // 00:45:10 add up to 02:15:10.
                        TimeSpan timeSpan = new TimeSpan(totalPermanenciaMesa.Hour, totalPermanenciaMesa.Minute, totalPermanenciaMesa.Second);
                        // TimeSpan.Add returns a new value, so the result is reassigned. The total
                        // can exceed 24 hours and then carries a Days part.
                        result = result.Add(timeSpan);
                    }
                }

               return result;
            }
            catch (Exception ex)
            {
                Log.WriteEntry(ex.Message, EventLogEntryType.Error);
            }

            // Reached only after an exception, which is logged; the caller gets a zero duration.
            return new TimeSpan(0,0,0);
        }

        /// <summary>
        /// Lists id, PDV, business date and the PROCESSADO_SOLUSWEBSERVICE flag of every closing on
        /// the given business date, without joins.
        /// </summary>
        public DataSet GetPDVsFechamentoByDtMovto(DateTime dtMovto)
        {
            return Db.AsDataset("SELECT IDFECHAMENTO, PDV, DTMOVTO,PROCESSADO_SOLUSWEBSERVICE FROM FECHAMENTOCAIXA WHERE DTMOVTO = " + Dbu.QuotedStr(Db.getDbDateValue(enmTypeDateField.DateField, dtMovto)));
        }

        /// <summary>
        /// Builds a closing object from GetFechamentoById, including a DTABERTURA looked up from
        /// the sales table.
        /// </summary>
        public mlFechamentoCaixa GetStructFechamentoById(int idFechamento)
        {
            // Returned as created when no row is found or an exception occurs before any field is
            // set. GetListStructFechamentosByDtMovto tells these cases apart by IDFECHAMENTO > 0.
            mlFechamentoCaixa mlFechamentoStruct = new mlFechamentoCaixa();

            try
            {
                DataSet ds = GetFechamentoById(idFechamento);
                // Both checks are needed, since an empty DataSet has no Tables[0] to read.
                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    // These ConvertValue overloads take no row index.
                    mlFechamentoStruct.IDFECHAMENTO = ConvertValue.ToInt("IDFECHAMENTO", ds);
                    mlFechamentoStruct.PDV = ConvertValue.ToInt("PDV", ds);
                    mlFechamentoStruct.DTFECHAMENTO = ConvertValue.ToDateTime("DTFECHAMENTO", ds);
                    mlFechamentoStruct.VLRTOTALVENDAS = ConvertValue.ToDecimal("VLRTOTALVENDAS", ds);
                    mlFechamentoStruct.VLRTOTALSUPRIMENTO = ConvertValue.ToDecimal("VLRTOTALSUPRIMENTO", ds);
                    mlFechamentoStruct.VLRTOTALABERTURA = ConvertValue.ToDecimal("VLRTOTALABERTURA", ds);
                    mlFechamentoStruct.VLRTOTALSANGRIA = ConvertValue.ToDecimal("VLRTOTALSANGRIA", ds);
                    mlFechamentoStruct.VLRTOTALCONTRAVALE = ConvertValue.ToDecimal("VLRTOTALCONTRAVALE", ds);
                    mlFechamentoStruct.VLRTOTALDESCONTO = ConvertValue.ToDecimal("VLRTOTALDESCONTO", ds);
                    mlFechamentoStruct.VLRTOTALACRESCIMO = ConvertValue.ToDecimal("VLRTOTALACRESCIMO", ds);
                    mlFechamentoStruct.VLRTOTALCANCELADOS = ConvertValue.ToDecimal("VLRTOTALCANCELADOS", ds);
                    mlFechamentoStruct.NRCANCELAMENTOS = ConvertValue.ToInt("NRCANCELAMENTOS", ds);
                    mlFechamentoStruct.VLRINFORMADO = ConvertValue.ToDecimal("VLRINFORMADO", ds);
                    mlFechamentoStruct.CODOPER = ConvertValue.ToInt("CODOPER", ds);
                    mlFechamentoStruct.STATUS = ConvertValue.ToString("STATUS", ds);
                    mlFechamentoStruct.DTMOVTO = ConvertValue.ToDateTime("DTMOVTO", ds);
                    // Must stay after PDV, CODOPER, DTMOVTO and DTFECHAMENTO are set, because the
                    // opening lookup filters on all four fields of this object.
                    mlFechamentoStruct.DTABERTURA = GetDateTimeUltimoMovimento(enmTipoMovimentoPDV.Abertura, mlFechamentoStruct);
                }
            }
            catch (Exception ex)
            {
                Log.WriteEntry(ex.Message, EventLogEntryType.Error);
            }

            // If an exception stops the mapping part way, the object comes back partly filled and
            // only the message is logged.
            return mlFechamentoStruct;
        }

        /// <summary>
        /// Builds full closing objects for every closing whose DTMOVTO is the given business date.
        /// </summary>
        public List<mlFechamentoCaixa> GetListStructFechamentosByDtMovto(DateTime dtMovto)
        {
            List<mlFechamentoCaixa> listFechamentos = new List<mlFechamentoCaixa>();

            try
            {
                mlFechamentoCaixa mlFechamentoStruct;
                // The business-date query only supplies the ids; each closing is then fetched
                // again by id.
                DataSet ds = GetFechamentosByDtMovto(dtMovto);
                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        int idFechamento = ConvertValue.ToInt("IDFECHAMENTO", i, ds);
                        // Each call runs the by-id query and the opening lookup, so a day with n
                        // closings costs 2n further queries.
                        mlFechamentoStruct = GetStructFechamentoById(idFechamento);

                        // Skips objects whose id was not filled, for example when
                        // GetStructFechamentoById found no row or failed early.
                        if (mlFechamentoStruct.IDFECHAMENTO > 0)
                        {
                            listFechamentos.Add(mlFechamentoStruct);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop; closings added before it stay in the returned list.
                Log.WriteEntry(ex.Message, EventLogEntryType.Error);
            }

            return listFechamentos;
        }

        /// <summary>
        /// Maps each payment-form row of the closing to an mlFormasFechamentoCaixa, one object per
        /// row and in query order.
        /// </summary>
        public List<mlFormasFechamentoCaixa> GetListStructDiferencaFormasByFechamento(int idFechamento)
        {
            List<mlFormasFechamentoCaixa> listFormas = new List<mlFormasFechamentoCaixa>();

            try
            {
                DataSet ds = GetDiferencaFormasPagtoById(idFechamento);
                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        // Every column read here is one selected by GetDiferencaFormasPagtoById,
                        // so a column added to the model must be added to that SELECT too.
                        mlFormasFechamentoCaixa mlformaStruct = new mlFormasFechamentoCaixa
                        {
                            IDFORMAFECHAMENTOCAIXA = ConvertValue.ToInt("IDFORMAFECHAMENTOCAIXA", i, ds),
                            IDFECHAMENTO = ConvertValue.ToInt("IDFECHAMENTO", i, ds),
                            VLRFORMA = ConvertValue.ToDecimal("VLRFORMA", i, ds),
                            DESCRICAO = ConvertValue.ToString("DESCRICAO", i, ds),
                            IDCONDFORMA = ConvertValue.ToInt("IDCONDFORMA", i, ds),
                            VLRINFORMADO = ConvertValue.ToDecimal("VLRINFORMADO", i, ds),
                            VLRSANGRIAFORMA = ConvertValue.ToDecimal("VLRSANGRIAFORMA", i, ds),
                            VLRSUPRIMENTOFORMA = ConvertValue.ToDecimal("VLRSUPRIMENTOFORMA", i, ds),
                        };
                        listFormas.Add(mlformaStruct);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the list gathered so far is returned.
                Log.WriteEntry(ex.Message, EventLogEntryType.Error);
            }

            return listFormas;
        }

        /// <summary>
        /// Maps the closing's item rows, either P or T as chosen by GetDiferencaProdutosById, to
        /// mlItemFechamentoCaixa objects.
        /// </summary>
        public List<mlItemFechamentoCaixa> GetListStructDiferencaProdutosByFechamento(int idFechamento)
        {
            List<mlItemFechamentoCaixa> listItemFechamento = new List<mlItemFechamentoCaixa>();

            try
            {
                // The caller cannot tell from the list alone which branch supplied the rows other
                // than by reading TIPOFECHAMENTO on each item.
                DataSet ds = GetDiferencaProdutosById(idFechamento);
                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        // DESCRICAO is selected by the query but not copied into the model.
                        mlItemFechamentoCaixa mlItemFechamentoStruct = new mlItemFechamentoCaixa
                        {
                            IDITEMFECHAMENTO = ConvertValue.ToInt("IDITEMFECHAMENTO", i, ds),
                            IDFECHAMENTO = ConvertValue.ToInt("IDFECHAMENTO", i, ds),
                            TIPOFECHAMENTO = ConvertValue.ToString("TIPOFECHAMENTO", i, ds),
                            IDREF = ConvertValue.ToInt("IDREF", i, ds),
                            QTDEVENDIDO = ConvertValue.ToDecimal("QTDEVENDIDO", i, ds),
                            QTDEINFORMADO = ConvertValue.ToDecimal("QTDEINFORMADO", i, ds),
                        };
                        listItemFechamento.Add(mlItemFechamentoStruct);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the list gathered so far is returned.
                Log.WriteEntry(ex.Message, EventLogEntryType.Error);
            }

            return listItemFechamento;
        }
    }
}
