/*
 * Converts pending rows of exp_pdv_sangria, and receipts in exp_pdv_venda_cnf that hold a RECARGA
 * item, into sale records saved through GravarVdaPdv. Both ProcessaSangria and
 * ProcessaRecargaCelular read rows whose processado is not 1 from dbSupervisorPdv, build one
 * ClsSerializar._VendaPDV per source record and save it. Only after a successful save do they set
 * processado = 1 through their Atualiza methods. If that flag update fails, the saved sale is
 * deleted from MainDatabase so it is not kept while its source stays pending; if the save itself
 * fails, the source row is read again on the next pass. Both entry points log any exception and
 * return false.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Draberix.Framework.Core;

namespace PdvSales
{
    public partial class _ProcTabPdv
    {
        /// <summary>
        /// Returns false when an exception is caught or when a saved sale could not be flagged as
        /// processed; a failed GravarVdaPdv call leaves retorno true and the sangria pending.
        /// </summary>
        private bool ProcessaSangria()
        {
            bool retorno = true;
            try
            {
                StringBuilder strSql = new StringBuilder();
                // Yields one row per payment line of each pending sangria, because the left join
                // to exp_pdv_sangria_pgto repeats the header columns for every payment; the order
                // by ends with id_pdv_sangria, so rows of the same sangria come out next to each
                // other.
                strSql.Append("select sup.id_pdv_sangria, ppdv.PDV_LOJA, ppdv.PDV, sup.id_operador_caixa as CODOPER, ");
                strSql.Append("sup.datahora_emissao, sup.data_movto, vlr_total, ");
                strSql.Append("f.CODFORMA, f.DESCRICAO, supp.valor, sup.obs ");
                strSql.Append("from exp_pdv_sangria sup ");
                // The Complemento strings are prepended straight onto the table name with no
                // separator added here.
                strSql.Append("left join ").Append(DataManager.BdSolusComplemento);
                strSql.AppendLine("PARAM_PDV ppdv on ppdv.PDV = sup.cod_pdv ");
                strSql.Append("left join ").Append(DataManager.BdSupervisorComplemento);
                strSql.AppendLine("exp_pdv_sangria_pgto supp on sup.id_pdv_sangria = supp.id_pdv_sangria ");
                strSql.Append("left join ").Append(DataManager.BdSolusComplemento);
                strSql.AppendLine("CDFORMAPGTO f on f.CODFORMA = supp.id_forma_pgto ");
                // isnull treats a null processado as 0, so rows that were never flagged are
                // included.
                strSql.Append("where isnull(sup.processado,0) != 1 ");
                strSql.Append(" order by  sup.cod_pdv, sup.data_movto, sup.datahora_emissao, sup.id_pdv_sangria");


                DataSet dsSangria = DataManager.dbSupervisorPdv.AsDataset(strSql.ToString());
                DataTable dtSangrias = dsSangria.Tables.Count > 0 ? dsSangria.Tables[0] : null;


                foreach (DataRow rowSangria in dtSangrias.Rows)
                {
                    // A sangria with three payment lines arrives as three rows; Select gathers all
                    // three for the current id, and the check below lets only the first of them
                    // build the sale, so each sangria is saved once with all of its payments.
                    DataRow[] formasSangria = dtSangrias.Select("id_pdv_sangria = " + rowSangria["id_pdv_sangria"]);
                    if (formasSangria[0] != rowSangria) continue;

                    // TipoVda 1 is shared with the recarga path, while CodMovimento 102 separates
                    // these sales from the recarga ones, which use 110; Coo is 0 because the
                    // sangria query returns no COO column.
                    var vda = new ClsSerializar._VendaPDV();
                    vda.Start();
                    vda.InfoVenda = new ClsSerializar._InfoVenda();
                    vda.InfoVenda.TipoVda = 1;

                    vda.InfoCaixa.CodLoja = rowSangria["PDV_LOJA"].ToInt32();
                    vda.InfoCaixa.PDV = rowSangria["PDV"].ToInt32();
                    vda.InfoCaixa.CodOper = rowSangria["CODOPER"].ToInt32();
                    vda.InfoCaixa.Coo = 0;
                    vda.InfoCaixa.DtHrAtual = rowSangria["datahora_emissao"].ToDateTime();
                    vda.InfoCaixa.DtMovto = rowSangria["data_movto"].ToDateTime();
                    vda.InfoCaixa.CodMovimento = 102;

                    // Pagar and Pago both take vlr_total, so the amount due equals the amount paid
                    // and no change is set.
                    vda.Valores.Pagar = rowSangria["vlr_total"].ToDecimal();
                    vda.Valores.Pago = rowSangria["vlr_total"].ToDecimal();
                    vda.Observacoes.Observacao = ConvertType.ToString(rowSangria["obs"]);


                    // This assignment replaces the ConvertType value set just above, so AsString
                    // decides the final Observacao.
                    vda.Observacoes.Observacao = rowSangria["obs"].AsString();
                    // Each payment row becomes one _FormaPGTO carrying the same valor in
                    // ValorForma, ValorPago and ValorPagar; indexing FormasList by i relies on it
                    // holding no entries when the loop starts.
                    for (int i = 0; i < formasSangria.Length; i++)
                    {
                        vda.FormasList.Add(new ClsSerializar._FormaPGTO());
                        vda.FormasList[i].CodForma = formasSangria[i]["CODFORMA"].ToInt32();
                        vda.FormasList[i].Descricao = formasSangria[i]["DESCRICAO"].AsString();
                        vda.FormasList[i].ValorForma = formasSangria[i]["valor"].ToDecimal();
                        vda.FormasList[i].ValorPago = formasSangria[i]["valor"].ToDecimal();
                        vda.FormasList[i].ValorPagar = formasSangria[i]["valor"].ToDecimal();
                    }

                    int idVenda = 0;
                    int? idFinanceiro = 0;
                    // The last two flags are true, false here, while the recarga path passes true,
                    // true.
                    if (GravarVdaPdv(out idVenda, vda, out idFinanceiro, true, false))
                    {
                        // Flagging runs only after the sale is saved; if the update fails the new
                        // sale is deleted, because the sangria stays pending and would otherwise
                        // produce a second sale on the next pass.
                        if (!AtualizaSangriaProcessada(rowSangria["id_pdv_sangria"].ToInt32()))
                        {
                            retorno = false;
                            DeletaSangriaNaoProcessada(idVenda);
                        }
                        else
                        {
                            // The new sale id is written both to the log and to the process list.
                            Functions2.Log.Informacoes("S[ Sangria ] [ PROCESSADA ] " + idVenda.ToString());
                            Functions2.PreenchelstProcessos("S[ Sangria ] [ PROCESSADA ] " + idVenda.ToString());
                        }
                    }



                }
            }
            catch (Exception ex)
            {
                // Any exception stops the remaining sangrias; those already flagged stay processed
                // and the rest are picked up on a later run.
                Functions2.Log.ExibeErro(ex, "Erro na recuperação dos dados de sangrias.");
                return false;
            }

            return retorno;

        }
        /// <summary>
        /// Returns whatever ToModify reports for the update; ProcessaSangria treats false as a
        /// failed flag and removes the sale it just saved.
        /// </summary>
        private bool AtualizaSangriaProcessada(int idSangria)
        {
            bool retorno = false;
            retorno = DataManager.dbSupervisorPdv.ToModify("update exp_pdv_sangria set processado = 1 where id_pdv_sangria = " + idSangria.ToString());
            return retorno;
        }
        /// <summary>
        /// Deletes a sale by idvdapdv from MainDatabase, removing its vda_observacao rows before
        /// the vdapdv row; ProcessaRecargaCelular also calls it to undo a recarga sale. The results
        /// of the SQL calls are not checked.
        /// </summary>
        private void DeletaSangriaNaoProcessada(int id)
        {
            DataManager.MainDatabase.SQL("Delete from vda_observacao where idvdapdv = " + id.ToString());
            DataManager.MainDatabase.SQL("Delete from vdapdv where idvdapdv = " + id.ToString());
        }

        /// <summary>
        /// Sends one batch of three queries to dbSupervisorPdv and relies on the results coming
        /// back in that order as receipts, payments and titles; payments and titles are then
        /// matched to each receipt by id_cnf before the sale is saved and the receipt flagged.
        /// </summary>
        private bool ProcessaRecargaCelular()
        {
            bool retorno = true;

            try
            {
                /*Carregar os dados do cupom fiscal*/
                StringBuilder strSql = new StringBuilder();
                // Receipt query: only receipts with at least one item whose totalizador is RECARGA
                // pass the inner join, and the group by collapses the joined rows to one per
                // receipt while SUM totals the received and change amounts of its payments.
                strSql.AppendLine("select cnf.id_pdv_venda_cnf as id_cnf,");
                strSql.AppendLine("cnf.cancelado as CANCELADO, c_a.CODCLI as CODCLIENTE,");
                strSql.AppendLine("c_a.CNPJ as CLI_CNPJ, c_a.CPF as CLI_CPF,cnf.coo as COO,");
                strSql.AppendLine("c_a.RAZAOSOCIAL as CLI_NOME,pdv_a.PDV_LOJA as CODLOJA,");
                strSql.AppendLine("op_a.NOME as NOMEOPERADOR,op_a.CODOPER as CODOPERADOR, ");
                strSql.AppendLine("pdv_a.PDV as CODPDV,cnf.datahora_emissao as DTEMISSAO,");
                strSql.AppendLine("cnf.data_movto as DTMOVTO,cnf.vlr_subtotal as VLRCOMPRA,cnf.vlr_total as VLRTOTAL,");
                strSql.AppendLine("cnf.vlr_acrescimo as VLRACRES,cnf.vlr_desconto as VLRDESC,");
                strSql.AppendLine("cnf.vlr_total as VLRACRES,SUM(cnfp.vlr_recebido) as VLRPAGO,");
                strSql.AppendLine("SUM(cnfp.vlr_troco) as VLRTROCO,ecf_a.MODELO as MODELOECF,");
                strSql.AppendLine("cnf.num_serie_ecf as NUMSERIEECF,e_a.REGIME_TRIBUTACAO,");
                strSql.AppendLine("e_a.REGIME_INCIDENCIA,e_a.ALIQIMPCFSN, c.dia_vcto_fat_card ");
                strSql.AppendLine("from exp_pdv_venda_cnf cnf ");
                strSql.Append("inner join ").Append(DataManager.BdSupervisorComplemento);
                strSql.AppendLine("exp_pdv_venda_cnf_item cnfi on cnf.id_pdv_venda_cnf = cnfi.id_pdv_venda_cnf and cnfi.totalizador = 'RECARGA'");
                strSql.Append("left join ").Append(DataManager.BdSupervisorComplemento);
                strSql.AppendLine("exp_pdv_venda_cnf_pgto cnfp on cnf.id_pdv_venda_cnf = cnfp.id_pdv_venda_cnf ");
                strSql.Append("left join ").Append(DataManager.BdSupervisorComplemento);
                strSql.AppendLine("imp_cad_cliente c on c.id_cliente = cnf.id_cliente ");
                strSql.Append("left join ").Append(DataManager.BdSupervisorComplemento);
                strSql.AppendLine("imp_cad_operador_caixa op on op.id_operador = cnf.id_operador_caixa ");
                strSql.Append("left join ").Append(DataManager.BdSupervisorComplemento);
                strSql.AppendLine("imp_cad_empresa e on e.id_empresa = cnf.id_empresa ");
                strSql.Append("left join ").Append(DataManager.BdSolusComplemento);
                // Customer, store, operator, ECF and company details come from BdSolusComplemento
                // tables keyed by ids on the supervisor side; being left joins, a missing match
                // leaves those columns null instead of dropping the receipt.
                strSql.AppendLine("CDCLIENTES c_a on c_a.CODCLI = c.id_cliente ");
                strSql.Append("left join ").Append(DataManager.BdSolusComplemento);
                strSql.AppendLine("PARAM_PDV pdv_a on pdv_a.PDV = cnf.cod_pdv ");
                strSql.Append("left join ").Append(DataManager.BdSolusComplemento);
                strSql.AppendLine("CDOPERADORES op_a on op.id_operador = op_a.CODOPER ");
                strSql.Append("left join ").Append(DataManager.BdSolusComplemento);
                strSql.AppendLine("CDECFS ecf_a on ecf_a.IDECF = pdv_a.IDECF ");
                strSql.Append("left join ").Append(DataManager.BdSolusComplemento);
                strSql.AppendLine("EMPRESA e_a on e_a.CODLOJA = e.id_empresa ");

                strSql.Append("where isnull(cnf.processado,0) != 1 ");

                strSql.AppendLine("group by ");
                strSql.AppendLine("cnf.id_pdv_venda_cnf, cnf.cancelado, c_a.CNPJ,  c_a.CPF, c_a.RAZAOSOCIAL, c_a.CODCLI,");
                strSql.AppendLine("pdv_a.PDV_LOJA, op_a.NOME, op_a.CODOPER, pdv_a.PDV, cnf.coo, cnf.datahora_emissao,");
                strSql.AppendLine("cnf.data_movto, cnf.vlr_subtotal, cnf.vlr_acrescimo, cnf.vlr_desconto, cnf.vlr_total,");
                strSql.AppendLine("ecf_a.MODELO, cnf.num_serie_ecf, e_a.REGIME_TRIBUTACAO, e_a.REGIME_INCIDENCIA,");
                // The semicolon ends the first statement so the batch returns its receipts as a
                // separate result table.
                strSql.AppendLine("e_a.ALIQIMPCFSN, c.dia_vcto_fat_card; ");

                /*Carregar os dados das formas de pagamento e cartões que serão gerados os regitros de cartões a receber. */
                strSql.AppendLine("select isnull(cnf.id_pdv_venda_cnf, -1) as id_cnf");
                strSql.AppendLine(",a.id_administradora as CODADMINISTRADORA");
                strSql.AppendLine(",cp.id_cond_pgto as CODCONDICAO");
                strSql.AppendLine(",fp.id_forma_pgto as CODFORMA");
                strSql.AppendLine(",fp.vlr_taxa_pgto as TAXA");
                strSql.AppendLine(",cnfp.vlr_pago as VALOR,a_a.ESCRITURA_EFD_ICMS, ");
                strSql.AppendLine("cnfp.vlr_acrescimo as vlracrescimo, CNFP.tef_rede, CNFP.tef_tipo_pgto ");
                // Payment query reads every row of exp_pdv_venda_cnf_pgto; the processado test
                // sits in the join condition, so payments of processed receipts still appear, with
                // a null cnf turned into id_cnf -1 that matches no receipt in the loop.
                strSql.AppendLine("from exp_pdv_venda_cnf_pgto cnfp ");
                strSql.Append("left join ").Append(DataManager.BdSupervisorComplemento);
                strSql.AppendLine("exp_pdv_venda_cnf cnf on cnf.id_pdv_venda_cnf = cnfp.id_pdv_venda_cnf and isnull(cnf.processado,0) != 1 ");
                strSql.Append("left join ").Append(DataManager.BdSupervisorComplemento);
                strSql.AppendLine("imp_cad_administradora a on a.id_administradora = cnfp.id_administradora ");
                strSql.Append("left join ").Append(DataManager.BdSupervisorComplemento);
                strSql.AppendLine("imp_cad_forma_pgto fp on fp.id_forma_pgto = cnfp.id_forma_pgto ");
                strSql.Append("left join ").Append(DataManager.BdSupervisorComplemento);
                strSql.AppendLine("imp_cad_cond_pgto cp on cp.id_cond_pgto = cnfp.id_cond_pgto ");
                strSql.Append("left join ").Append(DataManager.BdSolusComplemento);
                strSql.AppendLine("CDADMINISTRADORAS a_a on a_a.CODADMINISTRADORA = a.id_administradora ");

                /*Carregar os dados do Financeiro c contas a receber*/
                strSql.AppendLine("select ");
                // Title query: one row per financial title linked through its installment row to
                // an unprocessed receipt; the where clause drops titles whose receipt is missing
                // or already processed. ABERTO is 1 only when cod_status is AB.
                strSql.AppendLine("isnull(cnf.id_pdv_venda_cnf, -1) as id_cnf, ");
                strSql.AppendLine("case tit.cod_status when 'AB' then 1 else 0 end as ABERTO ");
                strSql.AppendLine(",chq.cod_agencia as AGENCIA ");
                strSql.AppendLine(",chq.cod_banco as BANCO ");
                strSql.AppendLine(",a_a.codadministradora as CODADMINISTRADORA ");
                strSql.AppendLine(",a_a.codforn as CODFORNECEDOR ");
                strSql.AppendLine(",fp.id_forma_pgto as CODFORMAPGTO ");
                strSql.AppendLine(",cnfpc.data_vcto as DTVENCIMENTO ");
                strSql.AppendLine(",tit.tipo_pgto as TIPO_TRANSACAO ");
                strSql.AppendLine(",tit.vlr_titulo as VLRTITULO ");
                strSql.AppendLine(",tit.vlr_sem_tx_adm as VLR_SEMTXADM ");
                strSql.AppendLine(",chq.cod_cheque as NRCHEQUE ");
                strSql.AppendLine(",chq.cod_conta as CTACORRENTE ");
                strSql.AppendLine(",cnf.cod_pdv ");
                strSql.AppendLine(",cnf.data_movto ");
                strSql.AppendLine(",cnf.datahora_emissao ");
                strSql.AppendLine(",tit.id_lanc_fin_titulo ");
                strSql.AppendLine(",cnfpc.vlr_parcela ");
                strSql.AppendLine("from exp_lanc_fin_titulo tit ");
                strSql.AppendLine("left join ").Append(DataManager.BdSupervisorComplemento);
                strSql.AppendLine("exp_lanc_fin_cheque chq on chq.id_lanc_fin_titulo = tit.id_lanc_fin_titulo ");
                strSql.AppendLine("left join ").Append(DataManager.BdSupervisorComplemento);
                strSql.AppendLine("exp_pdv_venda_cnf_pgto_cond cnfpc on cnfpc.id_lanc_fin_titulo = tit.id_lanc_fin_titulo ");
                strSql.AppendLine("left join ").Append(DataManager.BdSupervisorComplemento);
                strSql.AppendLine("exp_pdv_venda_cnf cnf on cnf.id_pdv_venda_cnf = cnfpc.id_pdv_venda_cnf ");
                strSql.AppendLine("left join ").Append(DataManager.BdSupervisorComplemento);
                // The payment join matches on both forma and receipt, so CODFORMAPGTO is taken
                // from that receipt's own payment.
                strSql.AppendLine("exp_pdv_venda_cnf_pgto fp on fp.id_forma_pgto = tit.id_forma_pgto and fp.id_pdv_venda_cnf = cnf.id_pdv_venda_cnf ");
                strSql.AppendLine("left join ").Append(DataManager.BdSolusComplemento);
                strSql.AppendLine("CDADMINISTRADORAS a_a on a_a.codadministradora = tit.id_administradora ");

                strSql.AppendLine(" where isnull(cnf.processado,0) != 1 and cnf.id_pdv_venda_cnf > 0 ");

                strSql.AppendLine("group by cnf.id_pdv_venda_cnf ");
                strSql.AppendLine(",tit.cod_status ");
                strSql.AppendLine(",chq.cod_agencia ");
                strSql.AppendLine(",chq.cod_banco ");
                strSql.AppendLine(",a_a.codadministradora ");
                strSql.AppendLine(",a_a.codforn ");
                strSql.AppendLine(",fp.id_forma_pgto ");
                strSql.AppendLine(",cnfpc.data_vcto ");
                strSql.AppendLine(",tit.tipo_pgto ");
                strSql.AppendLine(",tit.vlr_titulo ");
                strSql.AppendLine(",tit.vlr_sem_tx_adm ");
                strSql.AppendLine(",chq.cod_cheque ");
                strSql.AppendLine(",chq.cod_conta ");
                strSql.AppendLine(",cnf.cod_pdv ");
                strSql.AppendLine(",cnf.data_movto ");
                strSql.AppendLine(",cnf.datahora_emissao ");
                strSql.AppendLine(",tit.id_lanc_fin_titulo ");
                strSql.AppendLine(",cnfpc.vlr_parcela ");

                // This order is kept by the per-receipt filter and CopyToDataTable, so titles are
                // added to FinancList in PDV, movement date and emission order.
                strSql.AppendLine("order by  cnf.cod_pdv, cnf.data_movto, cnf.datahora_emissao, tit.id_lanc_fin_titulo ");

                DataSet ds = DataManager.dbSupervisorPdv.AsDataset(strSql.ToString());
                // Names the three result tables by position so the code below can refer to them by
                // name.
                ds.Tables[0].TableName = "vendas";
                ds.Tables[1].TableName = "formas";
                ds.Tables[2].TableName = "financeiro";

                DataTable dtAdm = new DataTable();
                DataTable dtTefRede = new DataTable();
                if (!ds.IsNull() && ds.Tables["vendas"].Rows.Count > 0)
                {
                    // Loaded only when there is at least one receipt, otherwise dtAdm and
                    // dtTefRede stay empty tables; only administrators not marked inativo S and
                    // with CODFORMAPGTO above 0 are kept.
                    DataSet dsAdm = DataManager.MainDatabase.AsDataset("select * from CDADMINISTRADORAS where inativo != 'S' and CODFORMAPGTO > 0 ");
                    dtAdm = dsAdm.Tables.Count > 0 ? dsAdm.Tables[0] : null;

                    DataSet dsTefRede = DataManager.dbSupervisorPdv.AsDataset("select * from cad_tef_rede");
                    dtTefRede = dsTefRede.Tables.Count > 0 ? dsTefRede.Tables[0] : null;
                }

                foreach (DataRow rowVenda in ds.Tables["vendas"].Rows)
                {
                    var vda = new ClsSerializar._VendaPDV();
                    vda.Start();

                    int id_cnf = rowVenda["id_cnf"].ToInt32();

                    // Cancelled receipts are still converted; the flag travels with the sale in
                    // vda.Cancelado.
                    vda.Cancelado = rowVenda["CANCELADO"].ToBool();

                    vda.Regime_Incidencia_Empresa = rowVenda["REGIME_INCIDENCIA"].AsString();
                    vda.Regime_Tributacao_Empresa = rowVenda["REGIME_TRIBUTACAO"].AsString();
                    vda.AliqImpCFSN_Empresa = rowVenda["ALIQIMPCFSN"].ToDecimal();

                    vda.InfoVenda.DadosCliente.CNPJ = rowVenda["CLI_CNPJ"].AsString();
                    vda.InfoVenda.DadosCliente.CPF = rowVenda["CLI_CPF"].AsString();
                    vda.InfoVenda.DadosCliente.RazaoSocial = rowVenda["CLI_NOME"].AsString();
                    vda.InfoVenda.DadosCliente.CodCli = rowVenda["CODCLIENTE"].ToInt32();
                    vda.InfoVenda.CodComanda = 0;
                    vda.InfoVenda.TipoVda = 1;
                    vda.InfoVenda.PercDescComissao = 0;

                    vda.InfoCaixa.CodLoja = rowVenda["CODLOJA"].ToInt32();
                    // Unlike the sangria path, Coo and the operator name are taken from the
                    // receipt.
                    vda.InfoCaixa.CodMovimento = 110;
                    vda.InfoCaixa.CodOper = rowVenda["CODOPERADOR"].ToInt32();
                    vda.InfoCaixa.nomeOper = rowVenda["NOMEOPERADOR"].AsString();
                    vda.InfoCaixa.PDV = rowVenda["CODPDV"].ToInt32();
                    vda.InfoCaixa.Coo = rowVenda["COO"].ToInt32();
                    vda.InfoCaixa.DtHrAtual = rowVenda["DTEMISSAO"].ToDateTime();
                    vda.InfoCaixa.DtMovto = rowVenda["DTMOVTO"].ToDateTime();

                    // ECF model and serial are copied only when the receipt has a serial number;
                    // otherwise both keep whatever Start left in them.
                    if (rowVenda["NUMSERIEECF"].AsString().IsNotNullOrEmpty())
                    {
                        vda.InfoCaixa.ModeloEcf = rowVenda["MODELOECF"].AsString();
                        vda.InfoCaixa.NumeroSerieEcf = rowVenda["NUMSERIEECF"].AsString();
                    }

                    vda.Valores.TotalAcrescimo = rowVenda["VLRACRES"].ToDecimal();
                    vda.Valores.Compra = rowVenda["VLRCOMPRA"].ToDecimal();
                    vda.Valores.TotalDesconto = rowVenda["VLRDESC"].ToDecimal();
                    // Pago is the summed vlr_recebido and Troco the summed vlr_troco from the
                    // grouped query, while Pagar is the receipt total.
                    vda.Valores.Pago = rowVenda["VLRPAGO"].ToDecimal();
                    vda.Valores.Pagar = rowVenda["VLRTOTAL"].ToDecimal();
                    vda.Valores.Troco = rowVenda["VLRTROCO"].ToDecimal();

                    if (ds.Tables["formas"].Rows.Count > 0)
                    {
                        // Field<int> needs a non-null id_cnf, which the isnull in the payment
                        // query supplies; rows carrying -1 never equal a real receipt id.
                        var listForma = ds.Tables["formas"].AsEnumerable().Where(f => f.Field<int>("id_cnf") == id_cnf);

                        DataTable dtFormaRow = new DataTable();
                        // CopyToDataTable throws on a sequence with no rows, so the count is
                        // checked first; the filter is enumerated once for Count and again for the
                        // copy.
                        if (listForma.Count() > 0)
                        {
                            dtFormaRow = listForma.CopyToDataTable();

                            foreach (DataRow rowForma in dtFormaRow.Rows)
                            {
                                var formas = new ClsSerializar._FormaPGTO();

                                // VincularAdministradora runs only when the administrator table
                                // was loaded and has rows; it gets formas by ref before the fields
                                // below are set, so any of those fields it sets are overwritten by
                                // the payment row's values.
                                if (!dtAdm.IsNull())
                                {
                                    if (dtAdm.Rows.Count > 0)
                                        VincularAdministradora(dtTefRede, rowForma, dtAdm, ref formas);
                                }

                                formas.CodForma = rowForma["CODFORMA"].ToInt32();
                                formas.IDAdministradora = rowForma["CODADMINISTRADORA"].ToInt32();
                                formas.IDCondicao = rowForma["CODCONDICAO"].ToInt32();
                                formas.TaxaForma = rowForma["TAXA"].ToDecimal();
                                formas.ValorForma = rowForma["VALOR"].ToDecimal();
                                formas.EscrituraEFDICMS = rowForma["ESCRITURA_EFD_ICMS"].AsString();
                                formas.VlrAcrescimo = rowForma["vlracrescimo"].ToDecimal();
                                vda.FormasList.Add(formas);
                            }
                        }
                    }

                    if (ds.Tables["financeiro"].Rows.Count > 0)
                    {
                        var listFinanceiro = ds.Tables["financeiro"].AsEnumerable().Where(f => f.Field<int>("id_cnf") == id_cnf);

                        DataTable dtFinanceiroRow = new DataTable();
                        if (listFinanceiro.Count() > 0)
                        {
                            dtFinanceiroRow = listFinanceiro.CopyToDataTable();

                            foreach (DataRow rowFinanc in dtFinanceiroRow.Rows)
                            {
                                bool pegavenc = false;
                                string dtVenc = "";
                                decimal percTaxaAdm = 0;
                                int codPCP = 0;

                                // Finds the title's administrator in dtAdm; with no match pegavenc
                                // stays false and percTaxaAdm stays 0, so the due date comes from
                                // the title and no fee payable is added.
                                for (int i = 0; i < dtAdm.Rows.Count; i++)
                                {
                                    if (dtAdm.Rows[i]["CODADMINISTRADORA"].ToInt32() == rowFinanc["CODADMINISTRADORA"].ToInt32())
                                    {
                                        pegavenc = dtAdm.Rows[i]["PEGAVENC_CLI"].ToBool();
                                        percTaxaAdm = dtAdm.Rows[i]["PERCTAXAADM"].ToDecimal();
                                        codPCP = dtAdm.Rows[i]["CODPLANOCONTAPAGAR"].ToInt32();
                                        break;
                                    }
                                }


                                // When the administrator uses the customer's billing day, the due
                                // date is worked out from dia_vcto_fat_card relative to today
                                // instead of the title's DTVENCIMENTO.
                                if (pegavenc)
                                {
                                    // Convert.ToString turns a DBNull billing day into an empty
                                    // string before ToInt32 reads it.
                                    int diaFechamentoFatura = Convert.ToString(rowVenda["dia_vcto_fat_card"]).ToInt32();
                                    int dia = DateTime.Now.Day;
                                    int mes = DateTime.Now.Month;
                                    int ano = DateTime.Now.Year;
                                    string dias = dia.ToString().Length > 1 ? dia.ToString() : "0" + dia.ToString();
                                    string meses = mes.ToString().Length > 1 ? mes.ToString() : "0" + mes.ToString();
                                    string anos = ano.ToString();

                                    // A billing day of 0 falls back to the title's own due date.
                                    if (diaFechamentoFatura == 0) dtVenc = ConvertType.ToString(rowFinanc["DTVENCIMENTO"]);
                                    else if (diaFechamentoFatura >= dia)
                                    {
                                        // Billing day today or still ahead: use it in the current
                                        // month, capped to the month length, so day 31 in a 30-day
                                        // month gives 30. The string is day/month/year, with the
                                        // month zero-padded and the day not.
                                        dtVenc = Math.Min(diaFechamentoFatura, DateTime.DaysInMonth(ano, mes)) + "/" + meses + "/" + anos;
                                    }
                                    else
                                    {
                                        // Billing day already past: move to the next month. The
                                        // year test reads mes after the change, so only the
                                        // 12-to-1 rollover adds a year; on day 20 of month 12 with
                                        // billing day 10 the result is day 10 of month 1 of the
                                        // following year.
                                        mes = mes == 12 ? 1 : mes + 1;
                                        ano = mes == 1 ? ano + 1 : ano;
                                        meses = mes.ToString().Length > 1 ? mes.ToString() : "0" + mes.ToString();
                                        anos = ano.ToString();
                                        dtVenc = Math.Min(diaFechamentoFatura, DateTime.DaysInMonth(ano, mes)) + "/" + meses + "/" + anos;
                                    }

                                }
                                else
                                {
                                    // Without the billing-day rule the title's own due date is
                                    // kept as a string and parsed by ToDateTime below.
                                    dtVenc = ConvertType.ToString(rowFinanc["DTVENCIMENTO"]);
                                }

                                var fina = new ClsSerializar._Financeiro();
                                fina.Aberto = rowFinanc["ABERTO"].ToBool();
                                fina.Agencia = rowFinanc["AGENCIA"].AsString();
                                fina.Banco = rowFinanc["BANCO"].ToInt32();
                                fina.IDAdministradora = rowFinanc["CODADMINISTRADORA"].ToInt32();
                                fina.CodFormaPgto = rowFinanc["CODFORMAPGTO"].ToInt32();
                                // TIPO_TRANSACAO C makes this a receivable with supplier 0; any
                                // other value makes it a payable that keeps the administrator's
                                // supplier code.
                                fina.CodForn = rowFinanc["TIPO_TRANSACAO"].AsString() == "C" ? 0 : rowFinanc["CODFORNECEDOR"].ToInt32();
                                fina.DtVenc = dtVenc.ToDateTime();
                                var tipotrans = rowFinanc["TIPO_TRANSACAO"].AsString() == "C" ? ClsSerializar._Financeiro._TipoTrans.Receber : ClsSerializar._Financeiro._TipoTrans.Pagar;
                                fina.TipoTrans = tipotrans;
                                fina.VlrTit = rowFinanc["VLRTITULO"].ToDecimal();
                                fina.VlrSemTxAdm = rowFinanc["VLR_SEMTXADM"].ToDecimal();
                                fina.NrCheque = rowFinanc["NRCHEQUE"].AsString();
                                fina.CtCorrente = rowFinanc["CTACORRENTE"].AsString();
                                vda.FinancList.Add(fina);

                                //CONTAS A PAGAR
                                if (fina.IDAdministradora > 0)
                                {
                                    // For a title tied to an administrator, a second payable
                                    // record charges the administrator fee on the installment,
                                    // reusing the title's due date, cheque and account fields.
                                    var finaPagar = new ClsSerializar._Financeiro();
                                    finaPagar.Aberto = rowFinanc["ABERTO"].ToBool();
                                    finaPagar.Agencia = rowFinanc["AGENCIA"].AsString();
                                    finaPagar.Banco = rowFinanc["BANCO"].ToInt32();
                                    finaPagar.IDAdministradora = rowFinanc["CODADMINISTRADORA"].ToInt32();
                                    finaPagar.CodFormaPgto = rowFinanc["CODFORMAPGTO"].ToInt32();
                                    finaPagar.CodForn = rowFinanc["CODFORNECEDOR"].ToInt32();
                                    finaPagar.DtVenc = dtVenc.ToDateTime();
                                    finaPagar.TipoTrans = ClsSerializar._Financeiro._TipoTrans.Pagar;
                                    // Fee is vlr_parcela times PERCTAXAADM percent, rounded
                                    // arithmetically to 2 places: 150.00 at 2.5 gives 3.75, and
                                    // 99.99 at 1.5 gives 1.49985, which rounds to 1.50.
                                    finaPagar.VlrTit = (rowFinanc["vlr_parcela"].ToDecimal() * (percTaxaAdm / 100)).ToDecimal(2, Draberix.Framework.Core.RoundingRule.Arithmetic);
                                    finaPagar.VlrSemTxAdm = finaPagar.VlrTit;
                                    finaPagar.NrCheque = rowFinanc["NRCHEQUE"].AsString();
                                    finaPagar.CtCorrente = rowFinanc["CTACORRENTE"].AsString();

                                    // The payable is added only when both the fee and the rate are
                                    // positive, so an administrator with no rate, or a fee
                                    // rounding to 0.00, adds nothing.
                                    if (finaPagar.VlrTit > 0 && percTaxaAdm > 0)
                                        vda.FinancList.Add(finaPagar);
                                }


                            }
                        }
                    }

                    int idVenda = 0;
                    int? idFinanceiro = 0;
                    // Passing true as the last argument is where this call differs from the
                    // sangria one.
                    if (GravarVdaPdv(out idVenda, vda, out idFinanceiro, true, true))
                    {
                        // Flags the whole receipt as processed; on failure the saved sale is
                        // removed with DeletaSangriaNaoProcessada, which also deletes its
                        // vda_observacao rows.
                        if (!AtualizaRecargaProcessada(id_cnf))
                        {
                            retorno = false;
                            DeletaSangriaNaoProcessada(idVenda);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the remaining receipts; those already flagged stay processed.
                Functions2.Log.ExibeErro(ex, "Erro na recuperação dos dados de recarga de celular.");
                return false;
            }

            return retorno;
        }
        /// <summary>
        /// Setting processado to 1 drops the receipt from the receipt and title queries on the next
        /// run and maps its payments to id_cnf -1; returns the ToModify result.
        /// </summary>
        private bool AtualizaRecargaProcessada(int idrecarga)
        {
            bool retorno = false;
            retorno = DataManager.dbSupervisorPdv.ToModify("update exp_pdv_venda_cnf set processado = 1 where id_pdv_venda_cnf = " + idrecarga.ToString());
            return retorno;
        }
        /// <summary>
        /// Deletes only the vdapdv row with the given id from MainDatabase and does not touch any
        /// vda_observacao rows.
        /// </summary>
        private void DeletaRecargaNaoProcessada(int id)
        {
            DataManager.MainDatabase.SQL("Delete from vdapdv where idvdapdv = " + id.ToString());
        }
    }
}
