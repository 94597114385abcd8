/*
 * Moves offline PDV data from the supervisor PDV database into the main database and marks the
 * source rows as processed. Sale rows are flagged, rolled back or removed by id through small
 * update and delete helpers, and an order's payment forms are rebuilt by deleting and reinserting
 * them per order. Card payments are linked to an administrator row by matching the TEF network
 * description or the payment form code, with a fallback to a row whose name contains "outros".
 * ProcessaFechamento reads every unprocessed cash-register closing in one five-result query and
 * builds closing and sale objects. It passes them to GravarVdaPdv and GravarFechamento, then flags
 * the closing or removes what was already written.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Text;
using Draberix.Framework.Core;
using System.Linq;

namespace PdvSales
{
    public partial class _ProcTabPdv
    {

        #region Funções para ítens da PDV -modo offline

        /// <summary>
        /// Sets processado = 1 on one exp_pdv_venda_cf row and returns what ToModify reports;
        /// RetrocedeVendaProcessada is the reverse step.
        /// </summary>
        private bool AtualizaVendaProcessada(int idVenda)
        {
            bool bltoReturn = false;
            bltoReturn = DataManager.dbSupervisorPdv.ToModify("update exp_pdv_venda_cf set processado = 1 where id_pdv_venda_cf = " + idVenda);
            return bltoReturn;
        }
        private bool AtualizaVendaModoTreinamentoParaFiscal(int idVenda)
        {
            bool bltoReturn = false;
            // Same as AtualizaVendaProcessada, but also clears update_venda_fiscal in the same
            // statement, so both columns change together for this id.
            bltoReturn = DataManager.dbSupervisorPdv.ToModify("update exp_pdv_venda_cf set processado = 1, update_venda_fiscal = 0 where id_pdv_venda_cf = " + idVenda);
            return bltoReturn;
        }

        /// <summary>
        /// Copies the renegotiated payment rows of one sale into DadosFormasPedido objects, then
        /// replaces each referenced order's rows in pedidoformapgto. Returns true when there are no
        /// rows or every statement ran; it returns false only after a caught exception, which is
        /// logged.
        /// </summary>
        private bool AtualizaFormasPgtoPedido(int idPdvVendaCf)
        {
            try
            {
                bool ret = true;
              
                // Starts at 0 so the first item whose CodPedido is non-zero triggers the delete of
                // that order's existing forms.
                int codPedido = 0;
                List<DadosFormasPedido> l = new List<DadosFormasPedido>();
                DataSet ds = DataManager.dbSupervisorPdv.AsDataset("select * from exp_pdv_venda_cf_pedido_pgto_renegociado where id_pdv_venda_cf = " + idPdvVendaCf);

                if (!ds.IsNull())
                {
                    if (!ds.Tables.IsNull())
                    {
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                            {
                                DadosFormasPedido pedidoformaspgto = new DadosFormasPedido();

                                pedidoformaspgto.CodPedido = ds.Tables[0].Rows[i]["cod_pedido"].ToString().ToInt32();                               
                                pedidoformaspgto.IdFormaPgto = ds.Tables[0].Rows[i]["id_forma_pgto"].ToString().ToInt32();
                                pedidoformaspgto.IdCondPgto = ds.Tables[0].Rows[i]["id_forma_cond_pgto"].ToString().ToInt32();
                                pedidoformaspgto.IdAdministradora = ds.Tables[0].Rows[i]["id_administradora"].ToString().ToInt32();
                                pedidoformaspgto.VlrForma_pgto = ds.Tables[0].Rows[i]["vlr_forma_pgto"].ToString().ToDecimal();
                                l.Add(pedidoformaspgto);

                            }

                            foreach (DadosFormasPedido item in l)
                            {
                                // The delete runs only when the order number differs from the
                                // previous item. Worked case: items for orders 7, 7, 9 delete
                                // order 7 once, insert two rows, then delete order 9 and insert
                                // one row.
                                if (codPedido != item.CodPedido)
                                {
                                    DataManager.MainDatabase.SQL("Delete from pedidoformapgto where codpedido = " + item.CodPedido);
                                    codPedido = item.CodPedido;
                                }

                                // A new key is fetched before every insert. SqlAssistant is shared
                                // state on DataManager, so Clear must run before Table and the
                                // fields are set, or values from an earlier statement would be
                                // carried along.
                                int id_pedidoformapgto = DataManager.MainDatabase.GetNextIdFromTable("PEDIDOFORMAPGTO", "IDPEDIDOFORMAPGTO");
                                DataManager.SqlAssistant.Clear();
                                DataManager.SqlAssistant.Table = "PEDIDOFORMAPGTO";
                                DataManager.SqlAssistant.AddField("IDPEDIDOFORMAPGTO", id_pedidoformapgto);
                                DataManager.SqlAssistant.AddField("CODPEDIDO", item.CodPedido);
                                DataManager.SqlAssistant.AddField("CODFORMA", item.IdFormaPgto);
                                DataManager.SqlAssistant.AddField("CODCOND", item.IdCondPgto);
                                DataManager.SqlAssistant.AddField("VLRFORMAPGTO", item.VlrForma_pgto);
                                DataManager.SqlAssistant.AddField("CODADMINISTRADORA", item.IdAdministradora);
                                // VLRFORMAPGTO_USER receives the same amount as VLRFORMAPGTO.
                                DataManager.SqlAssistant.AddField("VLRFORMAPGTO_USER", item.VlrForma_pgto);
                                DataManager.SqlAssistant.Insert();
                     
                            }
                        }
                    }
                }
                
                return ret;
            }
            catch (Exception)
            {
                // Rows already deleted or inserted before the exception are not undone here; the
                // caller only sees false.
                Functions2.Log.ExibeErro("Erro ao alterar PEDIDOFORMAPGTO ");
                return false;
            }
        }

        /// <summary>
        /// Puts the sale back to processado = 0 and also clears cancelamento_processado, undoing
        /// AtualizaVendaProcessada.
        /// </summary>
        private bool RetrocedeVendaProcessada(int idVenda)
        {
            bool bltoReturn = false;
            bltoReturn = DataManager.dbSupervisorPdv.ToModify("update exp_pdv_venda_cf set processado = 0, cancelamento_processado = 0  where id_pdv_venda_cf = " + idVenda);
            return bltoReturn;
        }

        /// <summary>
        /// Deletes the sale from the child tables first (import, TEF payments, payments, items) and
        /// the vdapdv header last. ProcessaFechamento calls this when the closing cannot be written
        /// after its sale record was.
        /// </summary>
        private void DeletaVendaNaoProcessada(Int32 id)
        {
            DataManager.MainDatabase.SQL("Delete from vdaimportacao where idvdapdv = " + id);
            DataManager.MainDatabase.SQL("Delete from vdaformapgtotef where idvdapdv = " + id);
            DataManager.MainDatabase.SQL("Delete from vdaformapgto where idvdapdv = " + id);
            DataManager.MainDatabase.SQL("Delete from vdapdvitem where idvdapdv = " + id);
            DataManager.MainDatabase.SQL("Delete from vdapdv where idvdapdv = " + id);
        }

        /// <summary>
        /// Retorna o Codigo da Administradora
        /// </summary>
        /// <param name="redesTef">DataTable com as redes do Tef.</param>
        /// <param name="drPgto">DataRow com os pagamentos.</param>
        /// <param name="administradoras">DataTable com as administradoras.</param>
        private void VincularAdministradora(DataTable redesTef, DataRow drPgto, DataTable administradoras, ref ClsSerializar._FormaPGTO forma)
        {
            try
            {
                // Defaults: when nothing matches, forma receives administrator 0 and EFD flag "N".
                Int32 codAdm = 0;
                String efd = "N";
                String nomeAdministradora = "";
                List<DataRow> listaAdministradora = new List<DataRow>();


                // Two paths: with a TEF network code the network description picks the
                // administrator by name; without one, the payment form code picks it.
                if (drPgto["tef_rede"] != null && drPgto["tef_rede"].ToString() != "")
                {
                    //Essa validação dentro desse IF é pra ser para o NOME ADM/TEF..

                    //Verifica informação de tef para poder vincular a ADM.
                    List<DataRow> nomeReduTef = redesTef.Select("cod_rede = " + drPgto["tef_rede"]).ToList();

                    // Both stay empty when no network row matches, so nomeAdministradora stays
                    // empty, the list stays empty and CapturaCodAdministradora falls back to the
                    // "outros" row.
                    String tefAux = "";
                    String tipoAux = "";
                    if (nomeReduTef.Any())
                    {
                        DataRow row = nomeReduTef.First();
                        tefAux = row["descricao"].ToString().Trim().ToLower();
                        tipoAux = "credito";
                        // Only "D" gives "debito"; any other value, including null, leaves
                        // "credito".
                        if (drPgto["tef_tipo_pgto"].Equals("D")) tipoAux = "debito";

                        if (!String.IsNullOrEmpty(tefAux))
                        {
                            // The search key is a network word plus the type, e.g. a description
                            // containing the first word with type D yields that word followed by
                            // "debito". The third branch ignores the type, and an unrecognised
                            // description yields "outros".
                            if (tefAux.Contains("visanet")) nomeAdministradora = "visa" + tipoAux;
                            else if (tefAux.Contains("redecard")) nomeAdministradora = "redecard" + tipoAux;
                            else if (tefAux.Contains("amex")) nomeAdministradora = "amex";
                            else nomeAdministradora = "outros";
                        }
                    }

                    if (tefAux.Contains("redecard"))
                    {
                        // This network is resolved by ValidaNomeAdm, which tries several name
                        // spellings combined with the type instead of a single key.
                        listaAdministradora = ValidaNomeAdm(administradoras, tipoAux);
                    }
                    else if (nomeAdministradora != "")
                    {
                        //Valida Redeparceiras...
                        listaAdministradora = administradoras.Select().Where(f => f.Field<String>("NOME").Replace(" ", "").ToAlphaString().ToLower().Contains(nomeAdministradora)).ToList();
                    }

                    //Captura codAdmor e eescritura EFD.
                    CapturaCodAdministradora(administradoras, listaAdministradora, ref codAdm, ref efd);
                }
                else
                {

                    // Without TEF data, rows are matched where CODFORMAPGTO equals the payment's
                    // CODFORMA. CapturaCodAdministradora runs only on a match, so on this path
                    // there is no "outros" fallback and the defaults 0 and "N" remain.
                    Int32 codigoForma = drPgto["CODFORMA"].ConvertTo<Int32>();
                    listaAdministradora = administradoras.Select().Where(f => f.Field<Int32>("CODFORMAPGTO") == codigoForma).ToList();
                    if (listaAdministradora.Any()) CapturaCodAdministradora(administradoras, listaAdministradora, ref codAdm, ref efd);
                }

                // Results go back to the caller through the ref parameter; if an exception is
                // thrown earlier, forma is left untouched.
                forma.IDAdministradora = codAdm;
                forma.EscrituraEFDICMS = efd;
            }
            catch (Exception ex)
            {
                Functions2.Log.ExibeErro(ex, "Erro na vinculação da administradora,Metodo: VincularAdministradora.");
            }
        }

        /// <summary>
        /// Valida nome da Administradora.
        /// </summary>
        /// <param name="administradoras">Administradoras</param>
        /// <param name="tipo">Credito ou Debito.</param>
        /// <returns>DataRow Valida</returns>
        private List<DataRow> ValidaNomeAdm(DataTable administradoras, String tipo)
        {
            // Normalises each NOME (spaces removed, ToAlphaString, lower case) and checks whether
            // it contains each prefix joined with tipo.
            List<DataRow> listaAdministradora = new List<DataRow>();
            try
            {
                Int32 cont = 0;

                List<String> listaNome = new List<String>()
                {
                    "redecard" , "master" , "mastercard"

                };


                // When several prefixes match, the list from the last matching prefix is the one
                // kept, and cont records how many prefixes matched.
                foreach (var item in listaNome)
                {
                    List<DataRow> listaTemp = administradoras.Select().Where(f => f.Field<String>("NOME").Replace(" ", "").ToAlphaString().ToLower().Contains(item + tipo)).ToList();
                    if (listaTemp.Count > 0)
                    {
                        cont++;
                        listaAdministradora = listaTemp;
                    }
                }

                // An ambiguous result is replaced by the "outros" rows. Worked case: with tipo
                // "credito", if normalised names include both "mastercredito" and
                // "redecardcredito", cont is 2 and the outros rows are returned.
                if (cont > 1)
                {
                    listaAdministradora = administradoras.Select().Where(f => f.Field<String>("NOME").Replace(" ", "").ToAlphaString().ToLower().Contains("outros")).ToList();
                }

            }
            catch (Exception ex)
            {
                // On an exception, the list built up to that point is returned, which may be
                // empty.
                Functions2.Log.ExibeErro(ex, "Erro na valição do Nome da Administradora, Método: ValidaNomeAdm.");
            }
            return listaAdministradora;
        }

        /// <summary>
        /// Captura o CodAdministradora.
        /// </summary>
        /// <param name="administradoras">Administradoras</param>
        /// <param name="listaAdminstradora">Lista de Administradoras.</param>
        /// <param name="codAdm">Cod Administradora.</param>
        /// <param name="efd">Efd Administradora.</param>
        private static void CapturaCodAdministradora(DataTable administradoras, List<DataRow> listaAdminstradora, ref Int32 codAdm, ref String efd)
        {

            // The first row of the candidate list wins. Otherwise the first row whose upper-case
            // name contains OUTROS is used. If neither exists, codAdm and efd keep the values the
            // caller passed in.
            if (listaAdminstradora.Any())
            {
                DataRow row = listaAdminstradora.First();
                codAdm = row["CODADMINISTRADORA"].ConvertTo<Int32>();
                efd = row["ESCRITURA_EFD_ICMS"].ConvertTo<String>();
            }
            else
            {
                // Reassigning the parameter only changes the local reference; the caller's list is
                // not modified.
                listaAdminstradora = administradoras.Select().Where(f => f.Field<String>("NOME").Replace(" ", "").ToAlphaString().ToUpper().Trim().Contains("OUTROS")).ToList();
                if (listaAdminstradora.Any())
                {
                    DataRow row = listaAdminstradora.First();
                    codAdm = row["CODADMINISTRADORA"].ConvertTo<Int32>();
                    efd = row["ESCRITURA_EFD_ICMS"].ConvertTo<String>();
                }
            }

        }

       

        /// <summary>
        /// Reads LASTUPDATE_DB from PARAM_ADMIN. Only when it equals 610 is PARAM_GERAL also read,
        /// and the larger value is kept. Worked case: 610 and 640 give 640; 610 and 600 give 610.
        /// Any exception, such as an empty table making Rows[0] fail, returns 0.
        /// </summary>
        public static int RetornaVersaoScriptBanco()
        {
            int idDB = 0;

            try
            {
                System.Data.DataSet ds = DataManager.MainDatabase.AsDataset("SELECT LASTUPDATE_DB FROM PARAM_ADMIN");
                idDB = ConvertType.ToInt32(ds.Tables[0].Rows[0]["LASTUPDATE_DB"]);

                if (idDB == 610)
                {
                    DataSet ds2 = DataManager.MainDatabase.AsDataset("SELECT LASTUPDATE_DB FROM PARAM_GERAL");
                    int tempIdDb = ConvertType.ToInt32(ds2.Tables[0].Rows[0]["LASTUPDATE_DB"]);
                    if (tempIdDb > idDB)
                    {
                        idDB = tempIdDb;
                    }
                }
            }
            catch
            {
                return 0;
            }



            return idDB;
        }
        #endregion

        #region ProcTabPdv - Fechamento

        /// <summary>
        /// Returns false on any exception. Otherwise it returns the result of the last
        /// AtualizaFechamentoProcessado call, or true when no closing reached that step, because
        /// bltoReturn is overwritten for each closing.
        /// </summary>
        private Boolean ProcessaFechamento()
        {
            bool bltoReturn = true;
            try
            {
                // Builds one batch of five SELECTs: closings, payments, products, closing types
                // and items sold. Every query is filtered to closings whose processado is not 1.
                StringBuilder sql = new StringBuilder();

                sql.AppendLine("select fec.*, pdv_a.PDV, pdv_a.PDV_LOJA, fec.id_operador_caixa as CODOPER");
                sql.AppendLine("from exp_pdv_fech_caixa fec ");
                // The table name is prefixed with DataManager.BdSolusComplemento; the payment and
                // type queries use BdSupervisorComplemento in the same way.
                sql.Append("left join ").Append(DataManager.BdSolusComplemento).AppendLine("PARAM_PDV pdv_a on pdv_a.PDV = fec.cod_pdv "); ;
                sql.Append(" where isnull(fec.processado,0) != 1 ");
                // Closings are processed per PDV, then by movement date, emission time and id.
                sql.Append(" order by  fec.cod_pdv, fec.data_movto, fec.datahora_emissao, fec.id_pdv_fech_caixa ");

                //--Pagamentos PDV.
                sql.AppendLine("select fec_p.id_pdv_fech_caixa, fec_p.id_forma_pgto, fec_p.DESCRICAO, fec_p.vlr_calculado,fec_p.id_administradora, ");
                sql.AppendLine("fec_p.vlr_informado, fec_p.vlr_recarga, fec_p.vlr_sangria, fec_p.vlr_suprimento, fec_p.vlr_total_venda_forma ");
                sql.AppendLine("from exp_pdv_fech_caixa_pgto fec_p ");
                sql.Append("join ").Append(DataManager.BdSupervisorComplemento).AppendLine("exp_pdv_fech_caixa fec on fec.id_pdv_fech_caixa = fec_p.id_pdv_fech_caixa ");
                sql.Append(" where isnull(fec.processado,0) != 1 ");
                sql.Append(" order by  fec.cod_pdv, fec.data_movto, fec_p.datahora_emissao,fec_p.id_pdv_fech_caixa ,fec_p.id_pdv_fech_caixa_pgto ");

                //--Produto.
                sql.AppendLine("select fec_p.id_pdv_fech_caixa, fec_p.qtde_calculado, fec_p.qtde_informado, ");
                sql.AppendLine("p_a.CODPROD as ID, p_a.CODBARRA as CODIGO, p_a.DESCRICAO, 'P' as tipo ");
                sql.AppendLine("from exp_pdv_fech_caixa_produto fec_p ");
                sql.Append("left join ").Append(DataManager.BdSupervisorComplemento).AppendLine("exp_pdv_fech_caixa fec on fec.id_pdv_fech_caixa = fec_p.id_pdv_fech_caixa ");
                sql.Append("left join ").Append(DataManager.BdSolusComplemento).AppendLine("CDPRODUTOS p_a on p_a.CODPROD = fec_p.id_produto");
                sql.Append(" where isnull(fec.processado,0) != 1 ");

                //--Tipo Produto.
                sql.AppendLine("select tf_a.IDTIPOFECHAMENTO as ID, tf_a.IDTIPOFECHAMENTO as CODIGO, tf_a.DESCRICAO, 'T' as tipo, ");
                sql.AppendLine("fec_t.id_pdv_fech_caixa, fec_t.qtde_calculado, fec_t.qtde_informado ");
                sql.AppendLine("from exp_pdv_fech_caixa_tipo fec_t ");
                sql.Append("left join ").Append(DataManager.BdSupervisorComplemento).AppendLine("exp_pdv_fech_caixa fec on fec.id_pdv_fech_caixa = fec_t.id_pdv_fech_caixa ");
                sql.Append("left join ").Append(DataManager.BdSolusComplemento).AppendLine("CDTIPOFECHAMENTO tf_a on tf_a.IDTIPOFECHAMENTO = fec_t.id_tipo_fech_produto ");
                sql.Append(" where isnull(fec.processado,0) != 1 ");

                // The aliases IDFECHAMENTO, CODPROD and ESTOQUEATUALFECHAMENTO are the exact names
                // read further down when the items sold are filled in.
                sql.Append(" select fec_itens.id_pdv_fech_caixa as IDFECHAMENTO, fec_itens.id_produto as CODPROD, QUANTIDADE , fec_itens.estoque_atual_fech as ESTOQUEATUALFECHAMENTO ");
                sql.Append("from exp_pdv_fech_caixa_itens_vendidos fec_itens ");
                sql.AppendLine("inner join exp_pdv_fech_caixa fec on fec.id_pdv_fech_caixa = fec_itens.id_pdv_fech_caixa ");
                sql.Append("where isnull(fec.processado,0) != 1 ");

                DataSet ds = DataManager.dbSupervisorPdv.AsDataset(sql.ToString());

                // Result sets are renamed by position, so this order must match the order of the
                // SELECTs above.
                ds.Tables[0].TableName = "fechamento"; ds.Tables[1].TableName = "fech_pgto"; ds.Tables[2].TableName = "fech_prod"; ds.Tables[3].TableName = "fech_tipo";  ds.Tables[4].TableName = "fech_itens";

                foreach (DataRow dr in ds.Tables["fechamento"].Rows)
                {
                    ClsSerializar._FechamentoCaixa fech = new ClsSerializar._FechamentoCaixa();

                    // id_fec links this closing to its rows in the four child result sets.
                    int id_fec = ConvertType.ToInt32(dr["id_pdv_fech_caixa"]);

                    fech.idPDV = ConvertType.ToInt32(dr["cod_pdv"]);
                    // vda is a sale-movement record that carries the closing's store, PDV,
                    // operator and dates; TipoVda, Coo and CodMovimento are set to fixed values.
                    ClsSerializar._VendaPDV vda = new ClsSerializar._VendaPDV();
                    vda = new ClsSerializar._VendaPDV();
                    vda.Start();
                    vda.InfoVenda.TipoVda = 1;
                    vda.InfoCaixa.CodLoja = ConvertType.ToInt32(dr["PDV_LOJA"]);
                    vda.InfoCaixa.PDV = ConvertType.ToInt32(dr["cod_pdv"]);
                    vda.InfoCaixa.CodOper = ConvertType.ToInt32(dr["CODOPER"]);
                    vda.InfoCaixa.Coo = 0;
                    vda.InfoCaixa.DtHrAtual = ConvertType.ToDateTime(dr["datahora_emissao"]);
                    vda.InfoCaixa.DtMovto = ConvertType.ToDateTime(dr["data_movto"]);
                    vda.InfoCaixa.CodMovimento = 104;

                    fech.CodOperador = ConvertType.ToInt32(dr["CODOPER"]);
                    fech.dtFechamento = ConvertType.ToDateTime(dr["datahora_emissao"]);
                    fech.dtMovto = ConvertType.ToDateTime(dr["data_movto"]);
                    fech.TotalSuprimento = ConvertType.ToDecimal(dr["vlr_total_suprimento"]);
                    fech.TotalAbertura = ConvertType.ToDecimal(dr["vlr_abertura"]);
                    fech.TotalSangria = ConvertType.ToDecimal(dr["vlr_total_sangria"]);
                    fech.TotalContraVale = ConvertType.ToDecimal(dr["vlr_total_contra_vale"]);
                    fech.TotalDesconto = ConvertType.ToDecimal(dr["vlr_total_desconto_venda"]);
                    fech.TotalAcrescimo = ConvertType.ToDecimal(dr["vlr_total_acrescimo_venda"]);
                    fech.TotalCancelados = ConvertType.ToDecimal(dr["vlr_total_canc_venda"]);
                    fech.TotalCancelamentoItem = ConvertType.ToDecimal(dr["vlr_total_canc_item"]);
                    fech.NrCancelamentos = ConvertType.ToDecimal(dr["num_total_canc_venda"]);
                    fech.VlrInfoOperador = ConvertType.ToDecimal(dr["vlr_informado_caixa"]);
                    fech.TotalCancelamentoItem = ConvertType.ToDecimal(dr["vlr_total_canc_item"]);
                    fech.TotalRecargaCelular = ConvertType.ToDecimal(dr["vlr_total_recarga_celular"]);
                    fech.TotalTroco = ConvertType.ToDecimal(dr["vlr_troco"]);
                    fech.TotalTrocoRecarga = ConvertType.ToDecimal(dr["vlr_troco_recarga"]);

                    // The chained assignment stores vlr_total_venda both in fech.TotalVendas and
                    // in vlrVdaTotal, which is used for the skip test below.
                    decimal vlrVdaTotal = fech.TotalVendas = ConvertType.ToDecimal(dr["vlr_total_venda"]);

                    //---------------------FECHAMENTO DE FORMAS DE PGTO---------------------

                    if (ds.Tables["fech_pgto"].Rows.Count > 0)
                    {
                        // The list is created only when any closing has payment rows; a closing
                        // without its own rows then keeps an empty list.
                        fech.Formas = new List<ClsSerializar._FormasFechamento>();
                        // Field<Int32> reads the id as a non-null int. CopyToDataTable throws on
                        // an empty sequence, so the Count check guards it.
                        var f1 = ds.Tables["fech_pgto"].AsEnumerable().Where(f => f.Field<Int32>("id_pdv_fech_caixa") == id_fec);

                        if (f1.Count() > 0)
                        {
                            DataTable dt = f1.CopyToDataTable();
                            foreach (DataRow drTipo in dt.Rows)
                            {
                                ClsSerializar._FormasFechamento FormaFech = new ClsSerializar._FormasFechamento();
                                FormaFech.CodForma = ConvertType.ToInt32(drTipo["id_forma_pgto"]);
                                FormaFech.Descricao = drTipo["DESCRICAO"].AsString();
                                FormaFech.VlrForma = ConvertType.ToDecimal(drTipo["vlr_calculado"]);
                                FormaFech.VlrInformado = ConvertType.ToDecimal(drTipo["vlr_informado"]);
                                FormaFech.VlrSangria = ConvertType.ToDecimal(drTipo["vlr_sangria"]);
                                FormaFech.VlrSuprimento = ConvertType.ToDecimal(drTipo["vlr_suprimento"]);
                                FormaFech.VlrTotalRecargaForma = ConvertType.ToDecimal(drTipo["vlr_recarga"]);
                                FormaFech.VlrTotalVendaForma = ConvertType.ToDecimal(drTipo["vlr_total_venda_forma"]);

                                fech.Formas.Add(FormaFech);
                            }
                        }
                    }

                    //-----------------------------------------------------------------------------------

                    //---------------------FECHAMENTO DE PRODUTOS E TIPO PRODUTOS---------------------

                    if ((ds.Tables["fech_prod"].Rows.Count > 0) || (ds.Tables["fech_tipo"].Rows.Count > 0))
                    {
                        fech.ItensFechamento = new List<ClsSerializar._ItemFechamentoCaixa>();
                        // Product rows and closing-type rows for this closing are merged into one
                        // table. Both queries alias their columns to ID, CODIGO, DESCRICAO, tipo
                        // and the two quantities, so a single loop reads either kind.
                        var f1 = ds.Tables["fech_prod"].AsEnumerable().Where(f => f.Field<Int32>("id_pdv_fech_caixa") == id_fec);
                        var f2 = ds.Tables["fech_tipo"].AsEnumerable().Where(f => f.Field<Int32>("id_pdv_fech_caixa") == id_fec);
                        // Stays empty when neither result set has rows for this closing, so
                        // ItensFechamento ends up empty.
                        DataTable dt = new DataTable();

                        if (f1.Count() > 0)
                        {
                            dt = f1.CopyToDataTable();
                        }

                        if (f2.Count() > 0)
                        {
                            // When product rows exist, type rows are appended with ImportRow;
                            // otherwise the type rows alone form the table.
                            if (f1.Count() > 0) foreach (DataRow drT in f2) dt.ImportRow(drT);
                            else dt = f2.CopyToDataTable();
                        }

                        foreach (DataRow drTipo in dt.Rows)
                        {
                            ClsSerializar._ItemFechamentoCaixa itFech = new ClsSerializar._ItemFechamentoCaixa();

                            itFech.IDRef = ConvertType.ToInt32(drTipo["ID"]);
                            itFech.Codigo = ConvertType.ToString(drTipo["CODIGO"]);
                            itFech.QtdVendido = ConvertType.ToDecimal(drTipo["qtde_calculado"]);
                            itFech.QtdInformado = ConvertType.ToDecimal(drTipo["qtde_informado"]);
                            itFech.Descricao = drTipo["DESCRICAO"].AsString();
                            // tipo is the literal 'P' for product rows and 'T' for closing-type
                            // rows, as set in the queries.
                            itFech.Tipo = drTipo["tipo"].AsString();

                            fech.ItensFechamento.Add(itFech);
                        }

                    }

                    if (ds.Tables["fech_itens"].Rows.Count > 0)
                    {
                        fech.ItemVendidosFechamento = new List<ClsSerializar._ItemVendidosFechamentoCaixa>();
                        var fItens = ds.Tables["fech_itens"].AsEnumerable().Where(f => f.Field<Int32>("IDFECHAMENTO") == id_fec);

                        if (fItens.Count() > 0)
                        {
                            DataTable dtItens = fItens.CopyToDataTable();

                            foreach (DataRow drItens in dtItens.Rows)
                            {
                                ClsSerializar._ItemVendidosFechamentoCaixa itFechItens = new ClsSerializar._ItemVendidosFechamentoCaixa();

                                itFechItens.IDFECHAMENTO = ConvertType.ToInt32(drItens["IDFECHAMENTO"]);
                                itFechItens.CODPROD = ConvertType.ToInt32(drItens["CODPROD"]);
                                itFechItens.QUANTIDADE = ConvertType.ToDecimal(drItens["QUANTIDADE"]);
                                itFechItens.ESTOQUEATUALFECHAMENTO = ConvertType.ToDecimal(drItens["ESTOQUEATUALFECHAMENTO"]);

                                fech.ItemVendidosFechamento.Add(itFechItens);

                            }
                        }

                    }

                    //-----------------------------------------------------------------

                    //Valores de abertura e suprimento qndo não tem nenhuma forma de pgto estava entrando na venda.. eh lancado como fech.
                    if ((vlrVdaTotal > 0 || fech.TotalAbertura > 0 || fech.TotalSuprimento > 0) && fech.Formas.Count == 0) continue;

                    Int32 idVda = 0;
                    Int32? idFinanceiro = 0;
                    // Order matters: the sale record is written first, then the closing, then the
                    // source flag. If the closing fails, the sale is deleted. If flagging fails,
                    // the sale header and the newest closing are deleted. If GravarVdaPdv fails,
                    // nothing else happens.
                    if (this.GravarVdaPdv(out idVda, vda, out idFinanceiro, true, false))
                    {
                        if (GravarFechamento(fech))
                        {
                            // Reads the same id as id_fec directly from the row.
                            bltoReturn = this.AtualizaFechamentoProcessado(ConvertType.ToInt32(dr["id_pdv_fech_caixa"]));

                            if (!bltoReturn)
                            {
                                this.DeletaFechamentoNaoProcessado(idVda);
                            }
                            else
                            {
                                Functions2.Log.Informacoes("S[ Fechamento ] [ PROCESSADO ] " + idVda);
                                Functions2.PreenchelstProcessos("S[ Fechamento ] [ PROCESSADO ] " + idVda);
                            }
                        }
                        else this.DeletaVendaNaoProcessada(idVda);
                    }

                }



            }
            catch (Exception ex)
            {
                // Any exception stops the loop; closings flagged before it stay processed.
                Functions2.Log.ExibeErro(ex, "Erro na recuperação dos dados de fechamento de caixa.");
                return false;
            }

            return bltoReturn;
        }

        /// <summary>
        /// Setting processado = 1 excludes this closing from all five queries on later runs.
        /// </summary>
        private bool AtualizaFechamentoProcessado(Int32 idFech)
        {
            bool bltoReturn = false;
            bltoReturn = DataManager.dbSupervisorPdv.ToModify("update exp_pdv_fech_caixa set processado = 1 where id_pdv_fech_caixa = " + idFech);
            return bltoReturn;
        }

        /// <summary>
        /// Removes only the vdapdv header, unlike DeletaVendaNaoProcessada, and the fechamentocaixa
        /// row with the largest idfechamento at that moment. Errors are logged and not rethrown, so
        /// the caller cannot tell whether the cleanup worked.
        /// </summary>
        private void DeletaFechamentoNaoProcessado(Int32 idVda)
        {
            try
            {
                DataManager.MainDatabase.SQL("Delete from vdapdv where idvdapdv = " + idVda);
                DataSet ds = DataManager.MainDatabase.AsDataset("select max(idfechamento) as idfechamento from fechamentocaixa");
                DataManager.MainDatabase.SQL("Delete from fechamentocaixa where idfechamento = " + ConvertType.ToInt32(ds.Tables[0].Rows[0]["idfechamento"]));
            }
            catch (Exception ex)
            {
                Functions2.Log.ExibeErro(ex, "Erro no cancelamento do processamento dos dados de fechamento.");
            }
        }

        #endregion
    }
}
