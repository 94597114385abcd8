/*
 * Transfers point-of-sale data into the server database and keeps the same sale, cash closing or
 * summary map from being written twice. Processa is the entry point: it runs the ProcessaMAP,
 * ProcessaVDA, ProcessaCNC and ProcessaFEC steps, and then, when a supervisor database is
 * configured, the steps that read that database. ProcessaAbertura and ProcessaSuprimento read
 * unprocessed cash openings and supplies there, write each one as a VDAPDV record through
 * GravarVdaPdv, and then flag the source rows as processed. The helpers look for existing records
 * in VDAPDV, FECHAMENTOCAIXA and CDMAPARESUMO, or in the in-memory coupon cache that
 * CarregaCuponsGravados fills. Cancellation helpers reverse stock, remove card financial entries
 * and flag sales and items as cancelled, while rejected files are moved into NaoProcessados or
 * lixo folders under PastaServer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Threading;

using Draberix.Solus.Service;
using Draberix.Database;
using ClsSerializar;
using Draberix.Class;
using Draberix.Controls;
using Draberix.Functions;
using Draberix.Framework.Core;
using System.Collections.Concurrent;

namespace PdvSales
{
    public partial class _ProcTabPdv
    {
        ClsSerializar._DeSerializar Deserializar = new ClsSerializar._DeSerializar();
        /// <summary>
        /// Cache of recently stored coupons, oldest first. CarregaCuponsGravados refills it and
        /// CupomJaProcessado scans it linearly, so its size follows the NrVendasCache parameter.
        /// </summary>
        List<DadosCupom> CuponsProcessados = new List<DadosCupom>();
        /// <summary>
        /// Summary maps already handled, keyed by PDV and map date; MapaJaProcessado scans it.
        /// </summary>
        List<DadosMapa> MapasProcessados = new List<DadosMapa>();
        public bool PermGravarHistorico = false;

        public _ProcTabPdv()
        {
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal, for example
        /// a'b becomes a''b. A null input returns null, and when that null is concatenated into a
        /// query string it adds nothing, which leaves an empty literal ''.
        /// </summary>
        static string EscapaTextoSql(string valor)
        {
            return valor == null ? null : valor.Replace("'", "''");
        }

        /// <summary>
        /// Rebuilds the coupon cache from the newest VDAPDV rows. On any error it only logs, so the
        /// cache may be left empty or partly filled and later duplicate checks will then miss
        /// coupons.
        /// </summary>
        public void CarregaCuponsGravados()
        {
            try
            {
                CuponsProcessados.Clear();
                // The query sorts by IDVDAPDV descending before the row limit is applied, so the
                // limit keeps the newest NrVendasCache sales rather than the oldest ones.
                string SQLSelect = DataManager.MainDatabase.getSqlLimitandoRegistros("SELECT COO, DHEMISSAO, CODPDV, TIPO, SERIE FROM VDAPDV ORDER BY IDVDAPDV DESC", DataManager.Parameters.Stv.NrVendasCache);
                DataSet dsTemp = DataManager.MainDatabase.AsDataset(SQLSelect);
                // The loop walks backwards to turn the descending result into oldest-first order:
                // rows with IDs 30, 29 and 28 are added as 28, 29 and 30.
                for (int i = dsTemp.Tables[0].Rows.Count - 1; i >= 0; i--)
                {
                    DadosCupom dc = new DadosCupom();
                    dc.Coo = ConvertValue.ToInt("COO", i, dsTemp);
                    dc.DhAtual = ConvertValue.ToDateTime("DHEMISSAO", i, dsTemp);
                    dc.Pdv = ConvertValue.ToInt("CODPDV", i, dsTemp);
                    dc.TipoVda = ConvertValue.ToInt("TIPO", i, dsTemp);
                    dc.Serie = ConvertValue.ToInt("SERIE", i, dsTemp);
                    CuponsProcessados.Add(dc);
                }
            }
            catch (Exception Ex)
            {
                Functions2.Log.ExibeErro(Ex, "Erro ao capturar os cupons gravados na inicialização.");
            }
        }

        /// <summary>
        /// Writes one STV_HISTORICO row per call that records the stock before the sale, the
        /// quantity sold and the stock after, stamped with the current time. A failure is logged
        /// with all four values and is not rethrown.
        /// </summary>
        void GeraHistoricoDV(string CodBarra, decimal EstoqueAnterior, decimal QtdeVda, decimal EstoquePosterior)
        {
            try
            {
                // SqlAssistant is shared through DataManager, so it is cleared before use to drop
                // fields left by other callers and cleared again afterwards so this insert's
                // fields do not leak into theirs.
                DataManager.SqlAssistant.Clear();
                DataManager.SqlAssistant.Table = "STV_HISTORICO";
                DataManager.SqlAssistant.AddField("DH_HISTORICO", enmTypeDateField.DateTime, DateTime.Now);
                DataManager.SqlAssistant.AddField("CODBARRA", CodBarra);
                DataManager.SqlAssistant.AddField("ESTOATU_ANT", EstoqueAnterior);
                DataManager.SqlAssistant.AddField("QTD_VDA", QtdeVda);
                DataManager.SqlAssistant.AddField("ESTOATU_POS", EstoquePosterior);
                DataManager.SqlAssistant.Insert();
                DataManager.SqlAssistant.Clear();
            }
            catch
            {
                Functions2.Log.ExibeErro("Erro ao gerar o historico do produto : " + CodBarra + " | " + EstoqueAnterior.ToString() + " | " + QtdeVda.ToString() + " | " + EstoquePosterior.ToString());
            }
        }

        /// <summary>
        /// Compares extensions without regard to case. Path.GetExtension includes the leading dot,
        /// so xExtensao must include it too: ("a.XML", ".xml") gives true, while ("a.XML", "xml")
        /// gives false. An exception, for example from a null xExtensao, is logged and the method
        /// returns false.
        /// </summary>
        bool ExtensaoCorreta(string xArquivo, string xExtensao)
        {
            try
            {
                string TempExt = Path.GetExtension(xArquivo);
                return TempExt.ToUpper() == xExtensao.ToUpper();
            }
            catch (Exception Ex)
            {
                Functions2.Log.ExibeErro(Ex, "Erro ao verificar extensão.");
                return false;
            }
        }

        /// <summary>
        /// Moves the file aside without writing an .inf companion, because all the ids are null.
        /// </summary>
        void EnviaNaoProcessados(string fileName)
        {
            EnviaNaoProcessados(fileName, null, null, null);
        }

        /// <summary>
        /// Moves a file into PastaServer\NaoProcessados, creating the folder when needed. The
        /// original is deleted only when Files.Copy reports success, so a failed copy leaves the
        /// file where it was.
        /// </summary>
        void EnviaNaoProcessados(string fileName, int? idPdv, int? CodCli, int? idFinanceiro)
        {
            try
            {
                if (!Directory.Exists(DataManager.Parameters.Stv.PastaServer + "\\NaoProcessados"))
                {
                    Directory.CreateDirectory(DataManager.Parameters.Stv.PastaServer + "\\NaoProcessados");
                }

                if (Files.Copy(fileName, DataManager.Parameters.Stv.PastaServer + "\\NaoProcessados\\"))
                {
                    File.Delete(fileName);

                    // The .inf companion is written only when a PDV id or a financial id is
                    // present; a customer code on its own does not trigger it.
                    if (idPdv.HasValue || idFinanceiro.HasValue)
                    {
                        // The companion takes the moved file's base name, so venda123.vda produces
                        // NaoProcessados\venda123.inf.
                        Gerar_INF(DataManager.Parameters.Stv.PastaServer + "\\NaoProcessados\\" + Path.GetFileNameWithoutExtension(fileName) + ".inf", idPdv, CodCli, idFinanceiro);
                    }
                }
            }
            catch (Exception Ex)
            {
                Functions2.Log.ExibeErro(Ex, "Erro ao enviar arquivos não processados.");
            }
        }

        /// <summary>
        /// Cancels a stored sale identified by the cancel record and its external id. When the sale
        /// is found, it reverses stock if required, deletes the 'C' financial entries and flags the
        /// sale and its items as cancelled. When the sale is not found, it asks
        /// ProcessaVendaCanceladaNaoInserida to insert it and then repeats the whole cancellation.
        /// It returns false, after logging the SQL error, if any statement fails.
        /// </summary>
        bool CancelaCupomBanco(CancelRecord Cnc, int id, string ModeloDoc, string justificativa_cancelamento)
        {
            try
            {
                bool Ok = true;
                string SQLSelect = "";
                string dtMovto = DataManager.MainDatabase.getDbDateValue(enmTypeDateField.DateOnly, Cnc.DtMovto);

                // For model 65 documents the lookup leaves COO out of the filter; for every other
                // model COO is part of it.
                if (ModeloDoc == "65")
                {
                    SQLSelect = " SELECT IDVDAPDV FROM VDAPDV WHERE DTMOVTO = '" + dtMovto + "'" +
                               " AND CODPDV = " + Cnc.PDV.ToString() +
                               " AND ID_EXTERNO = " + id.ToString() +
                               " AND TIPO = " + Cnc.Tipo.ToString();
                }
                else
                {
                    SQLSelect = " SELECT IDVDAPDV FROM VDAPDV WHERE COO = " + Cnc.Coo.ToString() +
                                " AND DTMOVTO = '" + dtMovto + "'" +
                                " AND CODPDV = " + Cnc.PDV.ToString() +
                                " AND ID_EXTERNO = " + id.ToString() +
                                " AND TIPO = " + Cnc.Tipo.ToString();
                }


                // A result of 0 means no matching sale, and that sends the code into the
                // insert-and-retry branch below.
                int IdVda = DataManager.MainDatabase.SQL(SQLSelect).ToInt();

                if (IdVda != 0)
                {
                    DataSet ds = DataManager.MainDatabase.AsDataset("SELECT IDREF FROM VDAIMPORTACAO WHERE IDVDAPDV = " + IdVda);
                    // A VDAIMPORTACAO row means the sale came from an imported order. In that case
                    // stock is put back only when PedidoAlteraEstoque is false; for every other
                    // sale it is always put back.
                    bool estornarEstoque = ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 ? !DataManager.Parameters.Vendas.PedidoAlteraEstoque : true;

                    if (estornarEstoque)
                    {
                        DataSet dfVda = DataManager.MainDatabase.AsDataset("SELECT CODBARRA,CANCELADO,QTDE FROM VDAPDVITEM WHERE IDVDAPDV = " + IdVda, "sql");

                        List<itemEstornoEstoque> il = new List<itemEstornoEstoque>();
                        // Items already flagged CANCELADO are skipped, so their quantity is not
                        // returned to stock a second time.
                        for (int d = 0; d < dfVda.Tables[0].Rows.Count; d++)
                        {
                            if (!ConvertValue.ToBool("CANCELADO", d, dfVda))
                            {
                                string codbarra = ConvertValue.ToString("CODBARRA", d, dfVda);
                                decimal qtde = ConvertValue.ToDecimal("QTDE", d, dfVda);
                                itemEstornoEstoque itme = new itemEstornoEstoque(codbarra, qtde);
                                il.Add(itme);
                            }
                        }

                        // The this. prefix calls the estornarEstoque method instead of reading the
                        // local bool of the same name declared above.
                        this.estornarEstoque(Cnc.Coo, Cnc.PDV, Cnc.DtMovto, il, Cnc.codOper, Cnc.nomeOper);
                    }

                    if (Ok)
                    {
                        // The financial entries are deleted first, and the two updates run only if
                        // that delete succeeded. Because &= always evaluates its right side, the
                        // item update still runs even if the sale update fails, and either failure
                        // turns Ok false.
                        Ok &= DataManager.MainDatabase.ToModify("DELETE FROM LANC_FIN WHERE IDLANCTELAS = 'C' AND IDREF = " + IdVda.ToString());

                        if (Ok)
                        {
                            // The cancellation key, QR code signature and cancellation time are
                            // stored only on rows whose MODELO_DOC is '59'; the CASE leaves them
                            // NULL for every other model. DataHoraCanc is written in the current
                            // culture's ToString format.
                            Ok &= DataManager.MainDatabase.ToModify("UPDATE VDAPDV SET CANCELADO = 'S', CHAVE_ACESSO_CANC = (CASE MODELO_DOC WHEN '59' THEN '" + EscapaTextoSql(Cnc.ChaveAcessoCanc) + "' ELSE NULL END), ASSINATURA_QRCODE_CANC = (CASE MODELO_DOC WHEN '59' THEN '" + EscapaTextoSql(Cnc.AssinaturaQrCodeCanc) + "' ELSE NULL END), DATAHORA_CANC = (CASE MODELO_DOC WHEN '59' THEN '" + Cnc.DataHoraCanc.ToString() + "' ELSE NULL END) WHERE IDVDAPDV = " + IdVda.ToString());
                            Ok &= DataManager.MainDatabase.ToModify("UPDATE VDAPDVITEM SET CANCELADO = 'S', JUSTIFICATIVA_CANCELAMENTO = '" + EscapaTextoSql(justificativa_cancelamento) + "' WHERE IDVDAPDV = " + IdVda.ToString());
                        }
                    }
                }
                else
                {
                    // Once the missing sale has been inserted, the method calls itself with the
                    // same arguments so the normal cancellation path above runs against the new
                    // row.
                    if (ProcessaVendaCanceladaNaoInserida(id))
                        Ok = CancelaCupomBanco(Cnc, id, ModeloDoc, justificativa_cancelamento);
                    else
                        Ok = false;
                }

                if (!Ok)
                {
                    Functions2.Log.ExibeErroSQL();
                }

                return Ok;
            }
            catch (Exception Ex)
            {
                Functions2.Log.ExibeErro(Ex, "Erro ao cancelar o Cupom no banco.");
                return false;
            }
        }

        /// <summary>
        /// Reports whether the sale matches a cached coupon on COO, emission date-time, PDV and
        /// sale type, and for model 65 also on series. A sale whose COO is 0 is never treated as
        /// processed, and any exception gives false.
        /// </summary>
        bool CupomJaProcessado(_VendaPDV Venda)
        {
            try
            {
                bool Apagar = false;
                if (Venda.InfoCaixa.Coo != 0)
                {
                    for (int i = 0; i < CuponsProcessados.Count; i++)
                    {
                        bool Ok = true;
                        DadosCupom dc = CuponsProcessados[i];
                        Ok &= dc.Coo == Venda.InfoCaixa.Coo;
                        Ok &= dc.DhAtual == Venda.InfoCaixa.DtHrAtual;
                        Ok &= dc.Pdv == Venda.InfoCaixa.PDV;
                        Ok &= dc.TipoVda == Venda.InfoVenda.TipoVda;

                        if (Venda.InfoVenda.ModeloDoc == "65")
                        {
                            Ok &= dc.Serie == Venda.InfoCaixa.Serie;
                        }
                        
                        if (Ok)
                        {
                            Apagar = true;
                            break;
                        }
                    }
                }
                return Apagar;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reports whether a map with the same PDV and date is already in MapasProcessados. A PDV
        /// of 0 always gives false, and so does any exception.
        /// </summary>
        bool MapaJaProcessado(MapaResumo Mp)
        {
            try
            {
                bool Apagar = false;
                if (Mp.PDV != 0)
                {
                    for (int i = 0; i < MapasProcessados.Count; i++)
                    {
                        DadosMapa dc = MapasProcessados[i];
                        if (dc.Pdv == Mp.PDV && dc.DtMapa == Mp.Data)
                        {
                            Apagar = true;
                            break;
                        }
                    }
                }
                return Apagar;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks up a training-mode sale (TIPO 0) with the same external id on the same movement
        /// date and returns the first row's IDVDAPDV. An external id of 0 returns false without
        /// querying, and errors are logged and give false with idvdapdv left at 0.
        /// </summary>
        bool getExistenciaCupomTreinamento(_VendaPDV vda, out int idvdapdv)
        {
            idvdapdv = 0;
            try
            {
                if (vda.InfoVenda.Id_Externo != 0)
                {
                    // The movement date is written directly as yyyy-MM-dd here, whereas the other
                    // lookups format dates through getDbDateValue.
                    string SQLSelect = " SELECT * FROM VDAPDV WHERE ID_EXTERNO = " + vda.InfoVenda.Id_Externo.ToString() + " and DTMOVTO = '" + vda.InfoCaixa.DtMovto.ToString("yyyy-MM-dd") + "' and TIPO = 0";

                    DataSet dsResult = DataManager.MainDatabase.AsDataset(SQLSelect);
                    if (dsResult.Tables.Count > 0)
                    {
                        if (dsResult.Tables[0].Rows.Count > 0)
                        {
                            idvdapdv = dsResult.Tables[0].Rows[0]["idvdapdv"].ToString().ToInt32();
                            return true;
                        }
                    }
                }

                return false;
            }
            catch (Exception Ex)
            {
                Functions2.Log.ExibeErro(Ex, "Erro ao verificar a existência do cupom de id_externo = " + vda.InfoVenda.Id_Externo.ToString() + " no modo treinamento no banco.");
                return false;
            }
        }

        /// <summary>
        /// Copies the file into PastaServer\lixo, overwriting any file of the same name there, and
        /// then deletes the original. If the copy throws, the original stays in place and the error
        /// is logged.
        /// </summary>
        private void EnviarLixo(String Arquivo)
        {
            try
            {
                if (!Directory.Exists(DataManager.Parameters.Stv.PastaServer + "\\lixo"))
                {
                    Directory.CreateDirectory(DataManager.Parameters.Stv.PastaServer + "\\lixo");
                }

                File.Copy(Arquivo, DataManager.Parameters.Stv.PastaServer + "\\lixo\\" + Path.GetFileName(Arquivo), true);
                File.Delete(Arquivo);
            }
            catch (Exception Ex)
            {
                Functions2.Log.ExibeErro(Ex, "Erro ao enviar o arquivo " + Arquivo + " para o lixo.");
            }
        }

        /// <summary>
        /// Returns the text that goes into SQL for a server-side id: the number itself, or the
        /// literal NULL. In multi-store mode for this table, only the head store keeps the id and
        /// other stores get NULL. Any exception also yields NULL.
        /// </summary>
        string getIdServer(string Tabela, int ID)
        {
            try
            {
                if (MultiLoja.MultiLojaUsa(Tabela))
                {
                    // Spins with no pause while the table is in use, logging the waiting message
                    // on every pass.
                    while (MultiLoja.TabelaEmUso(Tabela))
                    {
                        Functions2.Log.ExibeErro("Aguardando Resposta do Servidor ...");
                    }
                    return MultiLoja.IsMatriz() ? ID.ToString() : "NULL";
                }
                return ID.ToString();
            }
            catch
            {
                return "NULL";
            }
        }

        /// <summary>
        /// Cancels an earlier duplicate of a sale, given its IDVDAPDV, using the same steps as
        /// CancelaCupomBanco but without the cancellation key, signature or justification. An IdVda
        /// of 0 does nothing and returns true.
        /// </summary>
        bool CancelaCupomDuplicadoFechamentoEspecial(_VendaPDV vda, int IdVda)
        {
            try
            {
                bool Ok = true;
                if (IdVda != 0)
                {
                    bool CancelstrVdaDuplicada = DataManager.MainDatabase.SQL("SELECT CANCELADO FROM VDAPDV WHERE IDVDAPDV = " + IdVda.ToString()).ToBool();
                    // A sale that is already cancelled is left untouched, and Ok stays true.
                    if (!CancelstrVdaDuplicada)
                    {
                        int idRef = DataManager.MainDatabase.SQL("SELECT IDREF FROM VDAIMPORTACAO WHERE IDVDAPDV = " + IdVda.ToString()).ToInt();
                        // A positive IDREF marks an imported-order sale; the stock rule is the
                        // same as in CancelaCupomBanco, but here it is decided from the id value
                        // rather than from whether a row exists.
                        bool estornarEstoque = idRef > 0 ? !DataManager.Parameters.Vendas.PedidoAlteraEstoque : true;

                        if (estornarEstoque)
                        {
                            DataSet dfVda = DataManager.MainDatabase.AsDataset("SELECT CODBARRA,CANCELADO,QTDE FROM VDAPDVITEM WHERE IDVDAPDV = " + IdVda.ToString(), "sql");

                            List<itemEstornoEstoque> il = new List<itemEstornoEstoque>();
                            for (int d = 0; d < dfVda.Tables[0].Rows.Count; d++)
                            {
                                if (!ConvertValue.ToBool("CANCELADO", d, dfVda))
                                {
                                    string codbarra = ConvertValue.ToString("CODBARRA", d, dfVda);
                                    decimal qtde = ConvertValue.ToDecimal("QTDE", d, dfVda);
                                    itemEstornoEstoque itme = new itemEstornoEstoque(codbarra, qtde);
                                    il.Add(itme);
                                }
                            }

                            this.estornarEstoque(vda.InfoCaixa.Coo, vda.InfoCaixa.PDV, vda.InfoCaixa.DtMovto, il, vda.InfoCaixa.CodOper, vda.InfoCaixa.nomeOper);
                        }

                        if (Ok)
                        {
                            Ok &= DataManager.MainDatabase.ToModify("DELETE FROM LANC_FIN WHERE IDLANCTELAS = 'C' AND IDREF = " + IdVda.ToString());

                            if (Ok)
                            {
                                Ok &= DataManager.MainDatabase.ToModify("UPDATE VDAPDV SET CANCELADO = 'S' WHERE IDVDAPDV = " + IdVda.ToString());
                                Ok &= DataManager.MainDatabase.ToModify("UPDATE VDAPDVITEM SET CANCELADO = 'S' WHERE IDVDAPDV = " + IdVda.ToString());
                            }
                        }
                    }

                    if (!Ok)
                    {
                        Functions2.Log.ExibeErroSQL();
                    }
                }

                return Ok;
            }
            catch (Exception Ex)
            {
                Functions2.Log.ExibeErro(Ex, "Erro ao cancelar o Cupom no banco.");
                return false;
            }
        }

        /// <summary>
        /// Looks for an already stored copy of this sale and returns its IDVDAPDV through IdVda.
        /// The match covers emission date-time, PDV, operator, sale type and movement code.
        /// Documents that are not model 65 must also match COO and the ECF serial number. On error
        /// IdVda is 0 and the result is false.
        /// </summary>
        bool getExistenciaCupom(_VendaPDV vda, out int IdVda)
        {
            try
            {
                string dhEmiss = DataManager.MainDatabase.getDbDateValue(enmTypeDateField.DateTime, vda.InfoCaixa.DtHrAtual);

                string SQLSelect = "";
                if (vda.InfoVenda.ModeloDoc == "65")
                {
                    SQLSelect = " SELECT IDVDAPDV FROM VDAPDV" +
                            " WHERE" +
                            "   DHEMISSAO = '" + dhEmiss + "'" +
                            " AND CODPDV = " + vda.InfoCaixa.PDV.ToString() +
                            " AND CODOPER = '" + vda.InfoCaixa.CodOper.ToString() + "'" +
                            " AND TIPO = " + vda.InfoVenda.TipoVda.ToString() +
                            " AND CODMOVIMENTO = '" + vda.InfoCaixa.CodMovimento.ToString() + "' " +
                            " AND ID_EXTERNO = " + vda.InfoVenda.Id_Externo.ToString();
                }
                else
                {
                    SQLSelect = " SELECT IDVDAPDV FROM VDAPDV" +
                            " WHERE COO = " + vda.InfoCaixa.Coo.ToString() +
                            " AND   DHEMISSAO = '" + dhEmiss + "'" +
                            " AND CODPDV = " + vda.InfoCaixa.PDV.ToString() +
                            " AND CODOPER = '" + vda.InfoCaixa.CodOper.ToString() + "'" +
                            " AND TIPO = " + vda.InfoVenda.TipoVda.ToString() +
                            " AND NUMSERIEECF = '" + EscapaTextoSql(vda.InfoCaixa.NumeroSerieEcf) + "'" +
                            " AND CODMOVIMENTO = '" + vda.InfoCaixa.CodMovimento.ToString() + "' " +
                            (vda.InfoVenda.Id_Externo != 0 ? " AND ID_EXTERNO = " + vda.InfoVenda.Id_Externo.ToString() : null);
                }

                IdVda = DataManager.MainDatabase.SQL(SQLSelect).ToInt();

                return IdVda > 0;
            }
            catch (Exception Ex)
            {
                IdVda = 0;
                Functions2.Log.ExibeErro(Ex, "Erro ao verificar a duplicidade para cancelar o Cupom no banco.");
                return false;
            }
        }

        /// <summary>
        /// Checks FECHAMENTOCAIXA for a closing with the same PDV, closing time, operator and
        /// movement date. dtFec is set to the dd/MM/yyyy HH:mm:ss text before the query, so the
        /// caller has it whether or not a row exists; it is null only after an exception.
        /// </summary>
        bool getExistenciaFechamento(_FechamentoCaixa fec, out string dtFec)
        {
            try
            {
                dtFec = fec.dtFechamento.ToString("dd/MM/yyyy HH:mm:ss");
                string dhFech = DataManager.MainDatabase.getDbDateValue(enmTypeDateField.DateTime, fec.dtFechamento);
                string dtMovto = DataManager.MainDatabase.getDbDateValue(enmTypeDateField.DateOnly, fec.dtMovto);

                string SQLSelect = " SELECT IDFECHAMENTO FROM FECHAMENTOCAIXA" +
                        " WHERE  PDV = " + fec.idPDV.ToString() +
                        " AND DTFECHAMENTO = '" + dhFech + "'" +
                        " AND CODOPER = " + fec.CodOperador.ToString() +
                        " AND DTMOVTO = '" + dtMovto + "'";

                int idFechamento = DataManager.MainDatabase.SQL(SQLSelect).ToInt();

                return idFechamento > 0;
            }
            catch (Exception Ex)
            {
                dtFec = null;
                Functions2.Log.ExibeErro(Ex, "Erro ao verificar a duplicidade de fechamento de caixa no banco.");
                return false;
            }
        }

        /// <summary>
        /// Reports whether CDMAPARESUMO already holds a map for the same PDV, ECF number and map
        /// date. Errors are logged and give false.
        /// </summary>
        bool getExistenciaMapa(MapaResumo map)
        {
            try
            {
                string dtMapa = DataManager.MainDatabase.getDbDateValue(enmTypeDateField.DateOnly, map.Data);

                string SQLSelect = "SELECT ID FROM CDMAPARESUMO" +
                                    " WHERE PDV = " + map.PDV.ToString() +
                                    " AND NRECF = " + map.NrECF.ToString() +
                                    " AND DTMAPA = '" + dtMapa + "'";

                int idMapa = DataManager.MainDatabase.SQL(SQLSelect).ToInt();

                return idMapa > 0;
            }
            catch (Exception Ex)
            {
                Functions2.Log.ExibeErro(Ex, "Erro ao verificar a duplicidade de mapa resumo no banco.");
                return false;
            }
        }

        /// <summary>
        /// Returns the sale's CANCELADO flag converted to bool. A query error is logged and
        /// reported as false, which means not cancelled.
        /// </summary>
        bool getStatusCupom(int IdVda)
        {
            try
            {
                string SQLSelect = " SELECT CANCELADO FROM VDAPDV" +
                        " WHERE IDVDAPDV = " + IdVda.ToString();

                bool Cancel = DataManager.MainDatabase.SQL(SQLSelect).ToBool();

                return Cancel;
            }
            catch (Exception Ex)
            {
                Functions2.Log.ExibeErro(Ex, "Erro ao verificar se o cupom está cancelado no banco. IDVDAPDV = " + IdVda.ToString());
                return false;
            }
        }

        /// <summary>
        /// Wraps a single line in a list so that both forms share one logging path.
        /// </summary>
        void exibeErroGravaLog(string linha)
        {
            exibeErroGravaLog(new List<String>() { linha });
        }

        /// <summary>
        /// Passes every line, empty ones included, to PreenchelstErros, and saves the non-empty
        /// lines to the event log as one entry, each preceded by a newline: ["a", "", "b"] is saved
        /// as "\na\nb". Nothing is saved when all lines are empty.
        /// </summary>
        void exibeErroGravaLog(List<string> linhas)
        {
            try
            {
                string msgErro = null;
                foreach (string linha in linhas)
                {
                    Functions2.PreenchelstErros(linha);
                    if (!string.IsNullOrEmpty(linha))
                    {
                        msgErro += "\n" + linha;
                    }
                }
                if (!string.IsNullOrEmpty(msgErro))
                {
                    Functions2.Log.logEv.Save(msgErro);
                }
            }
            catch (Exception Ex)
            {
                Functions2.Log.logEv.Save("Erro ao exibir as linhas e gravar o log.", Ex);
            }
        }

        /// <summary>
        /// Runs every transfer step in a fixed order and returns true only if all of them succeed.
        /// Because &amp;= evaluates each call, a failing step does not stop the steps after it. The
        /// supervisor steps run only when dbSupervisorPdv is set.
        /// </summary>
        public bool Processa()
        {
            try
            {
                bool Ok = true;

                Functions2.Log.Informacoes("Processando dados do PDV para o servidor...");
                Functions2.Log.Informacoes("  <<--  <<--  <<--  ");

                Ok &= ProcessaMAP();
                Ok &= ProcessaVDA();
                Ok &= ProcessaCNC();
                Ok &= ProcessaFEC();

                if (DataManager.dbSupervisorPdv != null)
                {
                    Thread.Sleep(500);
                    // ProcessaAbertura runs before ProcessaSuprimento. It handles the supplies
                    // linked to an opening and flags them, and ProcessaSuprimento selects only
                    // supplies with no opening, so the two steps do not write the same supply
                    // twice.
                    Ok &= ProcessaAbertura();
                    Ok &= ProcessaSuprimento();
                    Ok &= ProcessaSangria();
                    Ok &= ProcessaRecargaCelular();
                    Ok &= ProcessaVenda();
                    Ok &= ProcessaCancelamento();
                    Thread.Sleep(500);
                    Ok &= ProcessaFechamento();
                    Thread.Sleep(500);
                    Ok &= ProcessaMapaResumo();
                }

                return Ok;
            }
            catch (Exception Ex)
            {
                Functions2.Log.ExibeErro(Ex, "Erro ao Processar dados do pdv para o servidor.");
                return false;
            }
            finally
            {
                // Forces a full collection, waits for finalizers and collects again after every
                // run, including one that ended in an exception.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }

        /// <summary>
        /// Turns each unprocessed cash opening in the supervisor database into a VDAPDV record with
        /// sale type 1 and movement 101, using the opening total as the amount due and paid, and
        /// with no payment forms attached. If GravarVdaPdv fails, the source rows are left
        /// unflagged and the result is unchanged; if flagging fails, the new record is deleted and
        /// the step returns false.
        /// </summary>
        private bool ProcessaAbertura()
        {
            bool ok = true;
            try
            {
                StringBuilder sql = new StringBuilder();
                sql.Append("select abr.id_pdv_abertura_caixa, ppdv.PDV_LOJA, ppdv.PDV, oper.CODOPER, ");
                sql.Append("abr.datahora_emissao, abr.data_movto, vlr_total, sup.id_pdv_suprimento, ");
                sql.Append("f.CODFORMA, f.DESCRICAO, supp.valor ");
                sql.Append("from " + DataManager.BdSupervisorComplemento + " exp_pdv_suprimento sup ");
                sql.Append("right join ").Append(DataManager.BdSupervisorComplemento); sql.AppendLine("exp_pdv_abertura_caixa abr on abr.id_pdv_suprimento = sup.id_pdv_suprimento ");
                sql.Append("left join ").Append(DataManager.BdSolusComplemento); sql.AppendLine("CDOPERADORES oper on oper.CODOPER = abr.id_operador_caixa ");
                sql.Append("left join ").Append(DataManager.BdSolusComplemento); sql.AppendLine("PARAM_PDV ppdv on ppdv.PDV = abr.cod_pdv ");
                sql.Append("left join ").Append(DataManager.BdSupervisorComplemento); sql.AppendLine("exp_pdv_suprimento_pgto supp on sup.id_pdv_suprimento = supp.id_pdv_suprimento ");
                sql.Append("left join ").Append(DataManager.BdSolusComplemento); sql.AppendLine("CDFORMAPGTO f on f.CODFORMA = supp.id_forma_pgto ");
                // The right join keeps openings even when they have no supply; this filter then
                // drops rows without an opening and openings already flagged as processed.
                sql.AppendLine("where isnull(abr.id_pdv_abertura_caixa, -1) != -1 and isnull(abr.processado,0) != 1 ");
                sql.Append(" order by abr.cod_pdv, abr.data_movto, abr.datahora_emissao, abr.id_pdv_abertura_caixa ");

                DataSet ds = DataManager.dbSupervisorPdv.AsDataset(sql.ToString());
                DataTable dt = ds.Tables.Count > 0 ? ds.Tables[0] : null;

                foreach (DataRow dr in dt.Rows)
                {
                    // The join returns one row per supply payment line, so an opening is handled
                    // only on the first row that Select returns for its id; an opening with two
                    // payment lines yields two rows, and the second is skipped.
                    if (dt.Select("id_pdv_abertura_caixa = " + dr["id_pdv_abertura_caixa"])[0] != dr) continue;

                    _VendaPDV vp = new _VendaPDV();
                    vp.Start();
                    vp.InfoVenda = new _InfoVenda();

                    vp.InfoVenda.TipoVda = 1; //SUPRIMENTO
                    vp.InfoCaixa.CodLoja = ConvertType.ToInt32(dr["PDV_LOJA"]);
                    vp.InfoCaixa.PDV = ConvertType.ToInt32(dr["PDV"]);
                    vp.InfoCaixa.CodOper = ConvertType.ToInt32(dr["CODOPER"]);
                    vp.InfoCaixa.Coo = 0;
                    vp.InfoCaixa.DtHrAtual = ConvertType.ToDateTime(dr["datahora_emissao"]);
                    vp.InfoCaixa.DtMovto = ConvertType.ToDateTime(dr["data_movto"]);
                    vp.InfoCaixa.CodMovimento = 101; //ABERTURA
                    vp.Valores.Pagar = ConvertType.ToDecimal(dr["vlr_total"]);
                    vp.Valores.Pago = ConvertType.ToDecimal(dr["vlr_total"]);

                    int idVDa = 0;
                    int? idFinanceiro = 0;
                    if (GravarVdaPdv(out idVDa, vp, out idFinanceiro, true, false))
                    {
                        // The opening is flagged first, and its supply is flagged only after that.
                        // If either update reports failure, the VDAPDV row just written is
                        // removed.
                        if (!AtualizaAberturaProcessada(ConvertType.ToInt32(dr["id_pdv_abertura_caixa"]), ConvertType.ToInt32(dr["id_pdv_suprimento"])))
                        {
                            ok = false;
                            DeletaAberturaNaoProcessada(idVDa);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Functions2.Log.ExibeErro(ex, "Erro ao processar o arquivo de abertura de caixa.");
                return false;
            }
            return ok;
        }

        /// <summary>
        /// Sets processado = 1 on the opening and then on its supply in the supervisor database.
        /// The second update runs only if the first succeeded, and the result reflects the last
        /// update attempted.
        /// </summary>
        private bool AtualizaAberturaProcessada(int idAbertura, int idSuprimento)
        {
            string sqlUpdate = "";
            bool ok = false;

            sqlUpdate = "update exp_pdv_abertura_caixa set processado = 1 where id_pdv_abertura_caixa = " + idAbertura.ToString();
            ok = DataManager.dbSupervisorPdv.ToModify(sqlUpdate);
            if (ok)
            {
                sqlUpdate = "update exp_pdv_suprimento set processado = 1 where id_pdv_suprimento = " + idSuprimento.ToString();
                ok = DataManager.dbSupervisorPdv.ToModify(sqlUpdate);
            }

            return ok;
        }

        /// <summary>
        /// Removes the VDAPDV row written for an opening whose source rows could not be flagged;
        /// the result of the delete is not checked.
        /// </summary>
        private void DeletaAberturaNaoProcessada(int id)
        {
            DataManager.MainDatabase.SQL("Delete from vdapdv where idvdapdv = " + id.ToString());
        }

        /// <summary>
        /// Turns each unprocessed supply that has no linked opening into a VDAPDV record with sale
        /// type 1 and movement 103, carrying one payment form per supply payment line. Successes
        /// are logged with the new id. Flagging failures delete the written record and make the
        /// step return false.
        /// </summary>
        private bool ProcessaSuprimento()
        {
            bool ok = true;
            try
            {
                StringBuilder sql = new StringBuilder();
                sql.Append("select sup.id_pdv_suprimento, ppdv.PDV_LOJA, ppdv.PDV, oper.CODOPER, ");
                sql.Append("sup.datahora_emissao, sup.data_movto, vlr_total, ");
                sql.Append("f.CODFORMA, f.DESCRICAO, supp.valor ");
                sql.Append("from exp_pdv_suprimento sup ");
                sql.Append("left join ").Append(DataManager.BdSupervisorComplemento);
                sql.AppendLine("exp_pdv_abertura_caixa abr on abr.id_pdv_suprimento = sup.id_pdv_suprimento ");
                sql.Append("left join ").Append(DataManager.BdSupervisorComplemento);
                sql.AppendLine("imp_cad_operador_caixa op on op.id_operador = sup.id_operador_caixa ");
                sql.Append("left join ").Append(DataManager.BdSupervisorComplemento);
                sql.AppendLine("imp_cad_pdv pdv on pdv.cod_pdv = sup.cod_pdv ");
                sql.Append("left join ").Append(DataManager.BdSolusComplemento);
                sql.AppendLine("CDOPERADORES oper on oper.CODOPER = op.id_operador ");
                sql.Append("left join ").Append(DataManager.BdSolusComplemento);
                sql.AppendLine("PARAM_PDV ppdv on ppdv.PDV = pdv.cod_pdv ");
                sql.Append("left join ").Append(DataManager.BdSupervisorComplemento);
                sql.AppendLine("exp_pdv_suprimento_pgto supp on sup.id_pdv_suprimento = supp.id_pdv_suprimento ");
                sql.Append("left join ").Append(DataManager.BdSupervisorComplemento);
                sql.AppendLine("imp_cad_forma_pgto fp on fp.id_forma_pgto = supp.id_forma_pgto ");
                sql.Append("left join ").Append(DataManager.BdSolusComplemento);
                sql.AppendLine("CDFORMAPGTO f on f.CODFORMA = fp.id_forma_pgto ");
                sql.AppendLine("where isnull(abr.id_pdv_abertura_caixa, -1) = -1 and isnull(sup.processado,0) != 1 ");
                sql.AppendLine("order by  sup.cod_pdv, sup.data_movto, sup.datahora_emissao, sup.id_pdv_suprimento ");

                DataSet ds = DataManager.dbSupervisorPdv.AsDataset(sql.ToString());
                DataTable dt = ds.Tables.Count > 0 ? ds.Tables[0] : null;

                foreach (DataRow dr in dt.Rows)
                {
                    // All rows for this supply are its payment lines; the supply is processed only
                    // on the first of them. For example, a supply paid with 50 in one form and 30
                    // in another gives two rows, which become one record with two forms, while the
                    // amount due comes from vlr_total.
                    DataRow[] formasSuprimento = dt.Select("id_pdv_suprimento = " + dr["id_pdv_suprimento"]);
                    if (formasSuprimento[0] != dr) continue;

                    _VendaPDV vp = new _VendaPDV();
                    vp.Start();
                    vp.InfoVenda = new _InfoVenda();

                    vp.InfoVenda.TipoVda = 1; //SUPRIMENTO
                    vp.InfoCaixa.CodLoja = ConvertType.ToInt32(dr["PDV_LOJA"]);
                    vp.InfoCaixa.PDV = ConvertType.ToInt32(dr["PDV"]);
                    vp.InfoCaixa.CodOper = ConvertType.ToInt32(dr["CODOPER"]);
                    vp.InfoCaixa.Coo = 0;
                    vp.InfoCaixa.DtHrAtual = ConvertType.ToDateTime(dr["datahora_emissao"]);
                    vp.InfoCaixa.DtMovto = ConvertType.ToDateTime(dr["data_movto"]);
                    vp.InfoCaixa.CodMovimento = 103; //SUPRIMENTO
                    vp.Valores.Pagar = ConvertType.ToDecimal(dr["vlr_total"]);
                    vp.Valores.Pago = ConvertType.ToDecimal(dr["vlr_total"]);

                    // Forms are filled by index i, which points at the form just added only if
                    // FormasList is empty before this loop. Each form's own value, paid amount and
                    // amount due are all set to that line's valor.
                    for (int i = 0; i < formasSuprimento.Length; i++)
                    {
                        vp.FormasList.Add(new _FormaPGTO());
                        vp.FormasList[i].CodForma = ConvertType.ToInt32(formasSuprimento[i]["CODFORMA"]);
                        vp.FormasList[i].Descricao = formasSuprimento[i]["DESCRICAO"].AsString();
                        vp.FormasList[i].ValorForma = ConvertType.ToDecimal(formasSuprimento[i]["valor"]);
                        vp.FormasList[i].ValorPago = ConvertType.ToDecimal(formasSuprimento[i]["valor"]);
                        vp.FormasList[i].ValorPagar = ConvertType.ToDecimal(formasSuprimento[i]["valor"]);
                    }

                    int idVDa = 0;
                    int? idFinanceiro = 0;
                    if (GravarVdaPdv(out idVDa, vp, out idFinanceiro, true, false))
                    {
                        if (!AtualizaSuprimentoProcessado(ConvertType.ToInt32(dr["id_pdv_suprimento"])))
                        {
                            ok = false;
                            DeletaSuprimentoNaoProcessado(idVDa);
                        }
                        else
                        {
                            Functions2.Log.Informacoes("S[ Suprimento ] [ PROCESSADO ] " + idVDa.ToString());
                            Functions2.PreenchelstProcessos("S[ Suprimento ] [ PROCESSADO ] "+ idVDa.ToString());
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                Functions2.Log.ExibeErro(Ex, "Erro na recuperação dos dados de suprimentos.");
                return false;
            }
            return ok;
        }

        /// <summary>
        /// Sets processado = 1 on one supply in the supervisor database and returns whether the
        /// update succeeded.
        /// </summary>
        private bool AtualizaSuprimentoProcessado(int idSuprimento)
        {
            string sqlUpdate = "";
            bool ok = false;
            sqlUpdate = "update exp_pdv_suprimento set processado = 1 where id_pdv_suprimento = " + idSuprimento.ToString();
            ok = DataManager.dbSupervisorPdv.ToModify(sqlUpdate);
            return ok;
        }

        /// <summary>
        /// Removes the VDAPDV row written for a supply that could not be flagged as processed; the
        /// result of the delete is not checked.
        /// </summary>
        private void DeletaSuprimentoNaoProcessado(int id)
        {
            DataManager.MainDatabase.SQL("Delete from vdapdv where idvdapdv = " + id.ToString());
        }
    }
}
