/*
 * Moves pending PDV sales from the supervisor database into the main sales tables. ProcessaVenda
 * runs four queries against dbSupervisorPdv: sale headers, items, payment lines and financial
 * titles, each filtered on the processed, cancelled and fiscal-update flags. It gathers the
 * results in one DataSet whose tables it names vendas, itens, formas and financeiro. It then walks
 * each header, reconciles coupons that already exist, and builds a _VendaPDV with its items,
 * payment forms and titles before saving it through GravarVdaPdv. After a save it marks the
 * supervisor row processed, and if that step fails it calls RetrocedeVendaProcessada and
 * DeletaVendaNaoProcessada.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using ClsSerializar;
using Draberix.Class;
using Draberix.Framework.Core;
using Draberix.Solus;

namespace PdvSales
{
    public partial class _ProcTabPdv
    {

          /// <summary>
          /// Returns true only when every sale that reached a save was saved and marked processed.
          /// Sales skipped with continue do not count as failures. A return false inside the loop
          /// stops the remaining sales of this call, and any exception is logged and also yields
          /// false.
          /// </summary>
          private bool ProcessaVenda()
        {
            // retorno holds the outcome of the current sale. It starts true and is reset to true
            // at the top of each loop iteration.
            bool retorno = true;
            // vendasGravadas folds in the outcome of every earlier sale. One failed sale therefore
            // keeps the final result false, even when later sales succeed.
            bool vendasGravadas = true;

            try
            {
                // dsVdaPDV receives the first table of each of the four queries, in query order.
                // Later code addresses them as indexes 0 to 3 and then by the names given to them,
                // so the order of the four query blocks matters.
                DataSet dsVdaPDV = new DataSet();
                StringBuilder sb = new StringBuilder();
                // Header query: one row per sale, with customer, operator, ECF, company tax
                // settings, SAT and NFC-e data. VLRPAGO and VLRTROCO are sums over the sale's
                // payment rows, which is why every other selected column is repeated in the group
                // by.
                sb.AppendLine("select cf.id_pdv_venda_cf as id_cf, cf.modelo_Doc, c_a.CPF as CLI_CPF, cf.doc_cliente as DOC_CLIENTE, cf.NOME_CLIENTE as NOME_CLIENTE, ");
                sb.AppendLine("cf.cancelado as CANCELADO,c_a.CNPJ as CLI_CNPJ, c_a.diavctofatcard, cf.treinamento,cf.cod_comanda, cf.id_dbpdv, cf.cod_devolucao, ");
                sb.AppendLine("sat.nserie_sat, sat.assinatura_qrcode, sat.chave_acesso, sat.ncfe, sat.chave_acesso_canc, sat.assinatura_qrcode_canc, sat.datahora_canc, ");
                sb.AppendLine("nfce.chave_acesso as chave_nfce, nfce.numero, nfce.serie, nfce.protocolo_autorizacao, nfce.datahora_autorizacao, nfce.ambiente,Vnfce.QRCODE, ");
                sb.AppendLine("c_a.RAZAOSOCIAL as CLI_NOME, c_a.CODCLI as CODCLIENTE,");
                sb.AppendLine("cf.ID_EMPRESA as CODLOJA,op_a.NOME as NOMEOPERADOR,");
                sb.AppendLine("op_a.CODOPER as CODOPERADOR, cf.COD_PDV as CODPDV,cf.coo as COO, ");
                sb.AppendLine("cf.datahora_emissao as DTEMISSAO,cf.data_movto as DTMOVTO,");
                sb.AppendLine("cf.vlr_subtotal as VLRCOMPRA, ");
                sb.Append(" cf.vlr_acrescimo_total as VLRACRES,");
                sb.AppendLine("cf.vlr_desconto_total as VLRDESC,cf.vlr_total as VLRTOTAL,");
                sb.AppendLine("SUM(cfp.vlr_recebido) as VLRPAGO,SUM(cfp.vlr_troco) as VLRTROCO,");
                sb.AppendLine("ecf_a.MODELO as MODELOECF,ecf_a.NUMSERIE as NUMSERIEECF,");
                sb.AppendLine("e_a.REGIME_TRIBUTACAO,e_a.REGIME_INCIDENCIA,");
                sb.AppendLine("e_a.ALIQIMPCFSN,cf.vlr_total_tributos as TOTIMPOSTOCF, cf.vlr_total_tributos_fed as TOTIMPOSTOFED, cf.update_venda_fiscal, ");
                sb.AppendLine("cf.vlr_total_tributos_EST as TOTIMPOSTOEST, cf.vlr_total_tributos_mun as TOTIMPOSTOMUN from exp_pdv_venda_cf cf ");
                // Each join is qualified with the prefix of the database that holds the table.
                // Supervisor tables take BdSupervisorComplemento, and main-system tables such as
                // CDCLIENTES, PARAM_PDV and EMPRESA take BdSolusComplemento.
                sb.Append("left join ").Append(DataManager.BdSupervisorComplemento); sb.AppendLine("exp_pdv_venda_cf_sat sat on cf.id_pdv_venda_cf = sat.id_pdv_venda_cf ");
                sb.Append("left join ").Append(DataManager.BdSupervisorComplemento); sb.AppendLine("exp_pdv_venda_cf_nfce nfce on cf.id_pdv_venda_cf = nfce.id_pdv_venda_cf ");
                // venda_nfce is matched on note number and series, not on the sale id. It supplies
                // the QRCODE that model 65 sales copy later.
                sb.Append("left join ").Append(DataManager.BdSupervisorComplemento); sb.AppendLine("venda_nfce Vnfce on nfce.numero = Vnfce.numero_nota_fiscal and nfce.serie = Vnfce.serie_nota_fiscal");
                sb.Append("left join ").Append(DataManager.BdSupervisorComplemento); sb.AppendLine("exp_pdv_venda_cf_pgto cfp on cf.id_pdv_venda_cf = cfp.id_pdv_venda_cf ");
                sb.Append("left join ").Append(DataManager.BdSolusComplemento); sb.AppendLine("CDCLIENTES c_a on c_a.CODCLI = cf.id_cliente ");
                sb.Append("left join ").Append(DataManager.BdSolusComplemento); sb.AppendLine("PARAM_PDV pdv_a on pdv_a.PDV = cf.cod_pdv ");
                sb.Append("left join ").Append(DataManager.BdSolusComplemento); sb.AppendLine("CDOPERADORES op_a on cf.id_operador_caixa = op_a.CODOPER ");
                sb.Append("left join ").Append(DataManager.BdSolusComplemento); sb.AppendLine("CDECFS ecf_a on ecf_a.IDECF = pdv_a.IDECF ");
                sb.Append("left join ").Append(DataManager.BdSolusComplemento); sb.AppendLine("EMPRESA e_a on e_a.CODLOJA = cf.id_empresa ");
                // Selection rule: never processed; or processado = 0 and cancelled; or already
                // processed, not training and update_venda_fiscal = 1. The last case brings back
                // processed sales whose flag must be cleared through
                // AtualizaVendaModoTreinamentoParaFiscal.
                sb.Append(" where cf.processado is null "); 
                sb.Append(" or (cf.processado = 0 and cancelado = 1) ");
                sb.AppendLine("or (isnull(cf.processado, 0) = 1 and cf.treinamento = 0 and cf.update_venda_fiscal = 1) ");
                sb.AppendLine("group by ");
                sb.AppendLine("cf.id_pdv_venda_cf, cf.cancelado, c_a.CNPJ,  c_a.CPF, cf.doc_cliente, cf.NOME_CLIENTE, c_a.RAZAOSOCIAL, c_a.CODCLI,c_a.diavctofatcard, ");
                sb.AppendLine("cf.ID_EMPRESA, op_a.NOME, op_a.CODOPER, cf.coo, cf.datahora_emissao,");
                sb.AppendLine("cf.data_movto,cf.COD_PDV, cf.vlr_subtotal, cf.vlr_acrescimo, cf.vlr_desconto, cf.vlr_total, cf.vlr_acrescimo_total, cf.vlr_desconto_total,");
                sb.AppendLine("ecf_a.MODELO, ecf_a.NUMSERIE, e_a.REGIME_TRIBUTACAO, e_a.REGIME_INCIDENCIA,");
                sb.AppendLine("e_a.ALIQIMPCFSN, cf.vlr_total_tributos, cf.vlr_total_tributos_fed, cf.vlr_total_tributos_est, cf.vlr_total_tributos_mun, ");
                sb.AppendLine("cf.modelo_Doc, cf.treinamento,  cf.cod_comanda, cf.id_dbpdv, cf.cod_devolucao, sat.nserie_sat, sat.assinatura_qrcode, sat.assinatura_qrcode_canc,");
                sb.AppendLine("nfce.CHAVE_ACESSO, nfce.NUMERO, nfce.SERIE, nfce.PROTOCOLO_AUTORIZACAO, nfce.DATAHORA_AUTORIZACAO, nfce.AMBIENTE, Vnfce.QRCODE, ");
                sb.AppendLine(" sat.chave_acesso, sat.chave_acesso_canc, sat.ncfe, sat.datahora_canc,cf.update_venda_fiscal; ");

                // AsDataset is given the table name Table. Only the first table of the result is
                // used.
                DataSet ds = DataManager.dbSupervisorPdv.AsDataset(sb.ToString(), "Table");

                // When the query yields no table, nothing is added here. The checks after all four
                // queries decide whether the run goes on.
                if (ds.Tables.Count > 0)
                {
                    DataTable dtVdasPdv = ds.Tables[0];
                    // A DataTable can belong to only one DataSet at a time, so it is removed from
                    // ds before it is added to dsVdaPDV.
                    ds.Tables.Remove(dtVdasPdv);
                    dsVdaPDV.Tables.Add(dtVdasPdv);
                }

                sb = new StringBuilder();

                // Item query: one row per coupon item, with tax, commission and product fields.
                // id_cf becomes -1 when no header joins, so such rows never match a positive sale
                // id in the per-sale filter below.
                sb.AppendLine("select isnull(cf.id_pdv_venda_cf, -1) as id_cf");
                sb.AppendLine(",cfi.cancelado as CANCELADO,cfi.cod_barra as CODBARRA");
                sb.AppendLine(",cfi.cod_barra_embalagem as CODBARRA_EMBALAGEM, cfi.numero_item as NRITEM");
                sb.AppendLine(",cfi.id_genero as GENERO, cfi.id_grupo as GRUPO, cfi.id_subgrupo as SUBGRUPO");
                sb.AppendLine(",v.id_vendedor as CODVENDEDOR,cfi.datahora_emissao as DTEMISSAO");
                // The commission percent follows the first PARAM_VENDAS row. tipo_comissao 'P'
                // takes the product's perc_comissao, and any other value takes the seller's. The
                // item loop uses it only when the product's USA_COMISSAO is set.
                sb.AppendLine(",case (select top 1 tipo_comissao from " + DataManager.BdSolusComplemento + "PARAM_VENDAS) when 'P' then (p.perc_comissao) else (v.perc_comissao) end as PERC_COMISSAO");
                sb.AppendLine(",cfi.qtde as QTDE,cfi.vlr_custo as VLRCUSTO, cfi.vlr_unit as VLRVENDA,cfi.vlr_bruto as VLRTOTAL");
                sb.AppendLine(",cfi.importado as IMPORTADO,cfi.descr_num_serie as NRSERIE");
                sb.AppendLine(",cfi.descr_receita as NRRECEITA,p.id_produto as CODPROD");
                sb.AppendLine(",p.id_tipo_produto as CODTIPOPRODUTO,cfit.cod_cst_cofins as CSTCOFINS");
                sb.AppendLine(",cfit.cod_cst_pis as CSTPIS,cfit.excecao_tipi as EX_IPI");
                sb.AppendLine(",cfit.perc_aliquota_cofins as PERCCOFINS,cfit.cod_ncm as NCM");
                sb.AppendLine(",cfit.perc_aliquota_pis as PERCPIS,p.und_venda as UNIDADE, cfi.cod_pedido, cfi.cod_comanda");
                sb.AppendLine(",p.descricao as DESCRICAO,cfit.cod_cfop as CODCFOP");
                sb.AppendLine(",cfi.vlr_acrescimo_total as VLRACRES,cfi.vlr_desconto_total as VLRDESC");
                // DESCRALIQ maps the partial-total code to a short label. FI01-FI04 give F,
                // II01-II04 give I, NI01-NI04 give N, and TI01 through TI16 give TA through TP in
                // order, so TI03 gives TC. Any other code yields NULL.
                sb.AppendLine(",cfit.perc_total_tributos as PERCIBPT,case cfit.cod_tot_parcial ");
                sb.AppendLine("when 'FI01' then 'F' when 'FI02' then 'F' when 'FI03' then 'F' when 'FI04' then 'F' ");
                sb.AppendLine("when 'II01' then 'I' when 'II02' then 'I' when 'II03' then 'I' when 'II04' then 'I' ");
                sb.AppendLine("when 'NI01' then 'N' when 'NI02' then 'N' when 'NI03' then 'N' when 'NI04' then 'N' ");
                sb.AppendLine("when 'TI01' then 'TA' when 'TI02' then 'TB' when 'TI03' then 'TC' ");
                sb.AppendLine("when 'TI04' then 'TD' when 'TI05' then 'TE' when 'TI06' then 'TF' ");
                sb.AppendLine("when 'TI07' then 'TG' when 'TI08' then 'TH' when 'TI09' then 'TI' ");
                sb.AppendLine("when 'TI10' then 'TJ' when 'TI11' then 'TK' when 'TI12' then 'TL' ");
                sb.AppendLine("when 'TI13' then 'TM' when 'TI14' then 'TN' when 'TI15' then 'TO' ");
                sb.AppendLine("when 'TI16' then 'TP' end as DESCRALIQ ");
                sb.AppendLine(",cfit.cod_origem_icms as COD_ORIGEM_ICMS");
                sb.AppendLine(",cfit.cod_tributacao as COD_TRIBUTACAO ");
                sb.AppendLine(",cfit.cod_tributacao as COD_TRIBUTACAO ");
                sb.AppendLine(",cfit.vlr_total_tributos as TOTIMPOSTO");
                sb.AppendLine(",cfit.vlr_total_tributos_fed as TOTIMPOSTOFED ");
                sb.AppendLine(",cfit.vlr_total_tributos_est as TOTIMPOSTOEST ");
                sb.AppendLine(",cfit.vlr_total_tributos_mun as TOTIMPOSTOMUN ");
                sb.AppendLine(",cfit.vlr_base_pis as BASEPIS,cfit.vlr_pis as VLRPIS");
                sb.AppendLine(",cfit.vlr_base_cofins as BASECOFINS, cfit.COD_CEST");
                sb.AppendLine(",cfit.vlr_cofins as VLRCOFINS,cfit.perc_aliquota_icms as PERCICMS");
                sb.AppendLine(", cfi.vlr_liquido, cfi.justificativa_cancelamento,");
                sb.AppendLine("prod.NAT_RECEITA_COFINS, prod.NAT_RECEITA_PIS, prod.USA_COMISSAO, p.pontos,  ");
                // cartao_promocao is forced to 0 when NULL, so the later Convert.ToBoolean never
                // receives DBNull, which it cannot convert.
                sb.AppendLine("isnull(cfi.cartao_promocao,0) as cartao_promocao");
                sb.AppendLine("from exp_pdv_venda_cf_item cfi ");
                sb.Append("left join ").Append(DataManager.BdSupervisorComplemento); sb.AppendLine("exp_pdv_venda_cf cf on cf.id_pdv_venda_cf = cfi.id_pdv_venda_cf ");
                sb.Append("left join ").Append(DataManager.BdSupervisorComplemento); sb.AppendLine("exp_pdv_venda_cf_item_tributacao cfit on cfit.id_pdv_venda_cf_item = cfi.id_pdv_venda_cf_item and cfit.id_pdv_venda_cf = cf.id_pdv_venda_cf");
                sb.Append("left join ").Append(DataManager.BdSupervisorComplemento); sb.AppendLine("imp_cad_vendedor v on v.id_vendedor = cfi.id_vendedor ");
                sb.Append("left join ").Append(DataManager.BdSupervisorComplemento); sb.AppendLine("imp_cad_produto p on p.id_produto = cfi.id_produto ");
                sb.Append("left join ").Append(DataManager.BdSolusComplemento); sb.AppendLine("cdprodutos prod on prod.codprod = cfi.id_produto ");
                // The first two cases match the header query. The third accepts training = 0,
                // update_venda_fiscal = 1 and processado other than 1, and it has no
                // id_pdv_venda_cf > 0 check.
                sb.Append(" where (cf.id_pdv_venda_cf > 0 and  cf.processado is null ) ");
                sb.Append(" or (cf.id_pdv_venda_cf > 0 and  cf.processado = 0 and cf.cancelado = 1 ) ");
                sb.AppendLine(" or (cf.treinamento = 0 and cf.update_venda_fiscal = 1 and isnull(cf.processado,0) != 1)");
                // Ordering by PDV, movement date, emission time and item id keeps each sale's
                // items in item order when they are picked out per sale.
                sb.AppendLine(" order by  cf.cod_pdv, cf.data_movto, cf.datahora_emissao, cfit.id_pdv_venda_cf_item ");
            
                // The result is named Table1 and later renamed itens.
                ds = DataManager.dbSupervisorPdv.AsDataset(sb.ToString(), "Table1");

                if (ds.Tables.Count > 0)
                {
                    DataTable dtItemPdv = ds.Tables[0];
                    ds.Tables.Remove(dtItemPdv);
                    dsVdaPDV.Tables.Add(dtItemPdv);
                }

                sb = new StringBuilder();

                // Payment query: one row per payment line, with form, condition, fee,
                // administrator and TEF brand, network and type. Each row is passed whole to
                // VincularAdministradora in the loop.
                sb.AppendLine("select isnull(cf.id_pdv_venda_cf, -1) as id_cf");
                sb.AppendLine(",a_a.CODADMINISTRADORA as CODADMINISTRADORA");
                sb.AppendLine(",cp.id_cond_pgto as CODCONDICAO");
                sb.AppendLine(",fp.id_forma_pgto as CODFORMA");
                sb.AppendLine(",fp.vlr_taxa_pgto as TAXA");
                sb.AppendLine(",cfp.vlr_pago as VALOR,a_a.ESCRITURA_EFD_ICMS ");
                sb.AppendLine(",cfp.tef_bandeira ");
                sb.AppendLine(",cfp.tef_rede ");
                sb.AppendLine(",cfp.tef_tipo_pgto ");
                sb.AppendLine(",cfp.vlr_acrescimo as VLRACRESCIMO ");
                sb.AppendLine("from exp_pdv_venda_cf_pgto cfp ");
                sb.Append("left join ").Append(DataManager.BdSupervisorComplemento); sb.AppendLine("exp_pdv_venda_cf cf on cf.id_pdv_venda_cf = cfp.id_pdv_venda_cf ");
                sb.Append("left join ").Append(DataManager.BdSupervisorComplemento); sb.AppendLine("imp_cad_forma_pgto fp on fp.id_forma_pgto = cfp.id_forma_pgto ");
                sb.Append("left join ").Append(DataManager.BdSupervisorComplemento); sb.AppendLine("imp_cad_cond_pgto cp on cp.id_cond_pgto = cfp.id_cond_pgto ");
                sb.Append("left join ").Append(DataManager.BdSolusComplemento); sb.AppendLine("CDADMINISTRADORAS a_a on a_a.CODADMINISTRADORA = cfp.id_administradora ");
                // Same three-case selection rule as the header query, with the id_pdv_venda_cf > 0
                // check on the first two cases.
                sb.AppendLine(" where (cf.processado is null  and cf.id_pdv_venda_cf > 0) ");
                sb.AppendLine(" or (cf.processado = 0  and cf.id_pdv_venda_cf > 0 and cf.cancelado = 1) ");
                sb.AppendLine(" or (cf.processado = 1  and cf.treinamento = 0 and cf.update_venda_fiscal = 1)");
                sb.AppendLine(" order by  cf.cod_pdv, cf.data_movto, cf.datahora_emissao, cf.id_pdv_venda_cf ");

                // The result is named Table2 and later renamed formas.
                ds = DataManager.dbSupervisorPdv.AsDataset(sb.ToString(), "Table2");

                if (ds.Tables.Count > 0)
                {
                    DataTable dtFormaPdv = ds.Tables[0];
                    ds.Tables.Remove(dtFormaPdv);
                    dsVdaPDV.Tables.Add(dtFormaPdv);
                }

                sb = new StringBuilder();

                // Financial query: one row per title linked to a sale through its payment
                // condition, with cheque data and the administrator's supplier. ABERTO is 1 only
                // for status AB. Grouping on every selected column collapses identical rows that
                // the joins can repeat.
                sb.AppendLine("select ");
                sb.AppendLine("isnull(cf.id_pdv_venda_cf, -1) as id_cf, ");
                sb.AppendLine("case tit.cod_status when 'AB' then 1 else 0 end as ABERTO ");
                sb.AppendLine(",chq.cod_agencia as AGENCIA ");
                sb.AppendLine(",chq.cod_banco as BANCO ");
                sb.AppendLine(",a_a.codadministradora as CODADMINISTRADORA ");
                sb.AppendLine(",a_a.codforn as CODFORNECEDOR ");
                sb.AppendLine(",fp.id_forma_pgto as CODFORMAPGTO ");
                sb.AppendLine(",cfpc.data_vcto as DTVENCIMENTO ");
                sb.AppendLine(",tit.tipo_pgto as TIPO_TRANSACAO ");
                sb.AppendLine(",tit.vlr_titulo as VLRTITULO ");
                sb.AppendLine(",tit.vlr_sem_tx_adm as VLR_SEMTXADM ");
                sb.AppendLine(",chq.cod_cheque as NRCHEQUE ");
                sb.AppendLine(",chq.cod_conta as CTACORRENTE ");
                sb.AppendLine(",cf.cod_pdv ");
                sb.AppendLine(",cf.data_movto ");
                sb.AppendLine(",cf.datahora_emissao ");
                sb.AppendLine(",tit.id_lanc_fin_titulo ");
                sb.AppendLine(",cfpc.vlr_parcela ");
                sb.AppendLine("from exp_lanc_fin_titulo tit ");
                sb.AppendLine("left join ").Append(DataManager.BdSupervisorComplemento); sb.AppendLine("exp_lanc_fin_cheque chq on chq.id_lanc_fin_titulo = tit.id_lanc_fin_titulo ");
                sb.AppendLine("left join ").Append(DataManager.BdSupervisorComplemento); sb.AppendLine("exp_pdv_venda_cf_pgto_cond cfpc on cfpc.id_lanc_fin_titulo = tit.id_lanc_fin_titulo ");
                sb.AppendLine("left join ").Append(DataManager.BdSupervisorComplemento); sb.AppendLine("exp_pdv_venda_cf cf on cf.id_pdv_venda_cf = cfpc.id_pdv_venda_cf ");
                // This join matches on payment form and sale, not on a payment line id. A sale
                // with two payment lines of the same form can therefore join each title twice
                // before the grouping.
                sb.AppendLine("left join ").Append(DataManager.BdSupervisorComplemento); sb.AppendLine("exp_pdv_venda_cf_pgto fp on fp.id_forma_pgto = tit.id_forma_pgto and fp.id_pdv_venda_cf = cf.id_pdv_venda_cf ");
                sb.AppendLine("left join ").Append(DataManager.BdSolusComplemento); sb.AppendLine("CDADMINISTRADORAS a_a on a_a.codadministradora = tit.id_administradora ");
                sb.AppendLine(" where (cf.processado is null  and cf.id_pdv_venda_cf > 0) ");
                sb.AppendLine(" or (cf.processado = 0  and cf.id_pdv_venda_cf > 0 and cf.cancelado = 1) ");
                sb.AppendLine(" or (cf.processado = 1  and cf.treinamento = 0 and cf.update_venda_fiscal = 1)");
                sb.AppendLine("group by cf.id_pdv_venda_cf ");
                sb.AppendLine(",tit.cod_status ");
                sb.AppendLine(",chq.cod_agencia ");
                sb.AppendLine(",chq.cod_banco ");
                sb.AppendLine(",a_a.codadministradora ");
                sb.AppendLine(",a_a.codforn ");
                sb.AppendLine(",fp.id_forma_pgto ");
                sb.AppendLine(",cfpc.data_vcto ");
                sb.AppendLine(",tit.tipo_pgto ");
                sb.AppendLine(",tit.vlr_titulo ");
                sb.AppendLine(",tit.vlr_sem_tx_adm ");
                sb.AppendLine(",chq.cod_cheque ");
                sb.AppendLine(",chq.cod_conta ");
                sb.AppendLine(",cf.cod_pdv ");
                sb.AppendLine(",cf.data_movto ");
                sb.AppendLine(",cf.datahora_emissao ");
                sb.AppendLine(",tit.id_lanc_fin_titulo ");
                sb.AppendLine(",cfpc.vlr_parcela ");
                sb.AppendLine("order by  cf.cod_pdv, cf.data_movto, cf.datahora_emissao, tit.id_lanc_fin_titulo ");


                // The result is named Table3 and later renamed financeiro.
                ds = DataManager.dbSupervisorPdv.AsDataset(sb.ToString(), "Table3");

                if (ds.Tables.Count > 0)
                {
                    DataTable dtFinancPdv = ds.Tables[0];
                    ds.Tables.Remove(dtFinancPdv);
                    dsVdaPDV.Tables.Add(dtFinancPdv);
                }


                // No table at all means every query came back without a result table, so there is
                // nothing to process.
                if (dsVdaPDV.Tables.Count < 1)
                {
                    return false;
                }
                else
                    if (dsVdaPDV.Tables[0] != null && dsVdaPDV.Tables[1] != null && dsVdaPDV.Tables[2] != null && dsVdaPDV.Tables[3] != null)
                    {
                        // The names let the loop address the tables by role. They follow the order
                        // in which the four queries added them.
                        dsVdaPDV.Tables[0].TableName = "vendas";
                        dsVdaPDV.Tables[1].TableName = "itens";
                        dsVdaPDV.Tables[2].TableName = "formas";
                        dsVdaPDV.Tables[3].TableName = "financeiro";
                    }                 
                    else
                    {
                        // The supervisor rows are left untouched here, so they still match the
                        // selection on a later call.
                        Functions2.Log.ExibeErro("Erro na consulta de vendas.Aguardando o próximo ciclo");
                        return false;
                    }


                // Both lookup tables start empty and are loaded only when there is at least one
                // sale. Each becomes null if its query returns no table.
                DataTable dtAdministradoras = new DataTable();
                DataTable dtTefRede = new DataTable();


                if (dsVdaPDV != null)
                {
                    if (dsVdaPDV.Tables["vendas"].Rows.Count > 0)
                    {
                        // Only active administrators with a payment form code above zero are
                        // loaded. This list feeds VincularAdministradora and the fee and due-date
                        // lookup in the financial step.
                        DataSet dsAdministradoras = DataManager.MainDatabase.AsDataset("select * from CDADMINISTRADORAS where inativo != 'S' and CODFORMAPGTO > 0 ");
                        dtAdministradoras = dsAdministradoras.Tables.Count > 0 ? dsAdministradoras.Tables[0] : null;
                        // TEF network rows come from the supervisor database and go to
                        // VincularAdministradora together with each payment row.
                        DataSet dsTefRede = DataManager.dbSupervisorPdv.AsDataset("select * from cad_tef_rede");
                        dtTefRede = dsTefRede.Tables.Count > 0 ? dsTefRede.Tables[0] : null;
                    }

                }

                foreach (DataRow drVda in dsVdaPDV.Tables["vendas"].Rows)
                {
                    // The previous sale's outcome is folded in before retorno is reset. The first
                    // pass folds in the initial true, and the last sale's outcome is folded in at
                    // the return.
                    vendasGravadas &= retorno;
                    retorno = true;
                    // These are used only when the header has no PDV code. They hold the code read
                    // again and its PARAM_PDV lookup value.
                    int _CodPDV = 0;
                    int _CodPDV2 = 0;
                    _VendaPDV VdaPDV = new _VendaPDV();
                    VdaPDV.Start();
                    // _idv is the supervisor sale id. It keys the per-sale filters over the item,
                    // payment and financial tables and every status update below.
                    int _idv = ConvertType.ToInt32(drVda["id_cf"]);
                    // Linked orders are read with one query per sale and attached with status AB.
                    // A sale with no linked order gets an empty list, not null.
                    string queryPedido = "select id_pedido_venda from exp_pdv_venda_cf_pedido where id_pdv_venda_cf = " + _idv.ToString();
                    DataSet dsPedido = DataManager.dbSupervisorPdv.AsDataset(queryPedido);
                    DataTable dtPedido = dsPedido.Tables.Count > 0 ? dsPedido.Tables[0] : null;
                    List<Pedido> lstPedido = new List<Pedido>();
                    if (dtPedido != null && dtPedido.Rows.Count > 0)
                    {
                        foreach (DataRow drPedido in dtPedido.Rows)
                        {
                            Pedido pedido = new Pedido
                            {
                                CodPedido = drPedido.ItemArray[0].ToString().ToInt32(),
                                Status = "AB"
                            };
                            lstPedido.Add(pedido);
                        }
                    }

                    VdaPDV.InfoVenda.CodPedidos = lstPedido;
                    // Cancelado drives several later branches: item activity, whether missing
                    // items or payments skip the sale, and the extra cancellation update after
                    // saving.
                    VdaPDV.Cancelado = ConvertType.ToBool(drVda["CANCELADO"]);
                    VdaPDV.Regime_Incidencia_Empresa = drVda["REGIME_INCIDENCIA"].AsString();
                    VdaPDV.Regime_Tributacao_Empresa = drVda["REGIME_TRIBUTACAO"].AsString();
                    // The company's tax regime, incidence and rate are copied for each sale from
                    // the EMPRESA row joined on the sale's store.
                    VdaPDV.AliqImpCFSN_Empresa = ConvertType.ToDecimal(drVda["ALIQIMPCFSN"]);

                    string CNPJCli = "";
                    string CPFCli = "";
                    string DOCCONSUMIDOR = drVda["DOC_CLIENTE"].AsString();
                    string DOCCONSUMIDOR_strnumerico = DOCCONSUMIDOR.ToNumericString();

                    // The document is treated as a CNPJ when it contains a slash or has 12 or more
                    // digits, otherwise as a CPF. For example, 12.345.678/0001-90 becomes a CNPJ,
                    // while 123.456.789-01, with 11 digits, becomes a CPF. An empty document ends
                    // up in CPF.
                    if (DOCCONSUMIDOR.Contains("/") || DOCCONSUMIDOR_strnumerico.Length >= 12)
                    {
                        CNPJCli = DOCCONSUMIDOR;
                    }
                    else
                    {
                        CPFCli = DOCCONSUMIDOR;
                    }

                    VdaPDV.InfoVenda.DadosCliente.CNPJ = CNPJCli;
                    VdaPDV.InfoVenda.DadosCliente.CPF = CPFCli;
                    // The name comes from the sale's own NOME_CLIENTE, while the code comes from
                    // the joined customer record.
                    VdaPDV.InfoVenda.DadosCliente.RazaoSocial = drVda["NOME_CLIENTE"].AsString();
                    VdaPDV.InfoVenda.DadosCliente.CodCli = ConvertType.ToInt32(drVda["CODCLIENTE"]);
                    VdaPDV.InfoVenda.PercDescComissao = 0;
                    // TipoVda is 0 for a training sale and 1 otherwise. DBNull, or any value not
                    // equal to a boxed true, counts as 1.
                    VdaPDV.InfoVenda.TipoVda = drVda["treinamento"].Equals(true) ? 0 : 1;
                    // Id_Externo keeps the supervisor id on the saved sale. The PDV fallback query
                    // below also uses it.
                    VdaPDV.InfoVenda.Id_Externo = ConvertType.ToInt32(drVda["id_cf"]);
                    VdaPDV.InfoVenda.LastUpdateSql = RetornaVersaoScriptBanco();
                    VdaPDV.InfoVenda.ModeloDoc = drVda["MODELO_DOC"].AsString().Trim();
                    VdaPDV.InfoVenda.CodComanda = drVda["cod_comanda"].ToString().ToInt32();
                    VdaPDV.InfoVenda.IDPDV = drVda["id_dbpdv"].ToString().ToInt32();
                    VdaPDV.InfoVenda.CODDEVOLUCAO = drVda["cod_devolucao"].AsString().ToInt32();
                    // updateFiscal decides whether a coupon that already exists must also have its
                    // supervisor update_venda_fiscal flag cleared.
                    VdaPDV.InfoVenda.updateFiscal = drVda["update_venda_fiscal"].ToString().ToBool();


                    // Fiscal keys are copied only for non-training sales. Model 59 takes the SAT
                    // key and QR signature. Model 65 takes the NFC-e key, environment,
                    // authorization time and protocol, series and the venda_nfce QRCODE. Other
                    // models leave these fields unset.
                    if (VdaPDV.InfoVenda.ModeloDoc == "59" && VdaPDV.InfoVenda.TipoVda == 1)
                    {
                        VdaPDV.InfoVenda.ChaveAcesso = drVda["CHAVE_ACESSO"].AsString();
                        VdaPDV.InfoVenda.AssinaturaQrCode = drVda["ASSINATURA_QRCODE"].AsString();
                    }
                    else if (VdaPDV.InfoVenda.ModeloDoc == "65" && VdaPDV.InfoVenda.TipoVda == 1)
                    {
                        VdaPDV.InfoVenda.ChaveAcesso = drVda["CHAVE_NFCE"].AsString();
                        VdaPDV.InfoVenda.Ambiente = ConvertType.ToInt32(drVda["AMBIENTE"]);
                        VdaPDV.InfoVenda.DataHoraAutorizacao = ConvertType.ToDateTime(drVda["DATAHORA_AUTORIZACAO"]);
                        VdaPDV.InfoVenda.ProtocoloAutorizacao = drVda["PROTOCOLO_AUTORIZACAO"].AsString();
                        VdaPDV.InfoCaixa.Serie = ConvertType.ToInt32(drVda["SERIE"]);
                        VdaPDV.InfoVenda.AssinaturaQrCode = drVda["QRCODE"].AsString();
                    }


                    VdaPDV.InfoCaixa.CodLoja = ConvertType.ToInt32(drVda["CODLOJA"]);
                    VdaPDV.InfoCaixa.CodMovimento = 100;
                    VdaPDV.InfoCaixa.CodOper = ConvertType.ToInt32(drVda["CODOPERADOR"]);
                    VdaPDV.InfoCaixa.nomeOper = drVda["NOMEOPERADOR"].AsString();
                    VdaPDV.InfoCaixa.PDV = ConvertType.ToInt32(drVda["CODPDV"]);
                    // COO rule by model. For 59, a fiscal sale uses NCFE when it is nonzero and
                    // COO otherwise, and a training sale always uses COO. For 65, NUMERO is used
                    // when it is above zero, whatever the sale type. Any other model uses COO. For
                    // example, a model 65 sale with NUMERO 0 and COO 812 gets 812.
                    VdaPDV.InfoCaixa.Coo = VdaPDV.InfoVenda.ModeloDoc == "59" ? VdaPDV.InfoVenda.TipoVda == 1 ? ConvertType.ToInt32(drVda["NCFE"]) != 0 ? ConvertType.ToInt32(drVda["NCFE"]) : ConvertType.ToInt32(drVda["COO"]) : ConvertType.ToInt32(drVda["COO"]) : VdaPDV.InfoVenda.ModeloDoc == "65" ? ConvertType.ToInt32(drVda["NUMERO"]) > 0 ? ConvertType.ToInt32(drVda["NUMERO"]) : ConvertType.ToInt32(drVda["COO"]) : ConvertType.ToInt32(drVda["COO"]);
                    VdaPDV.InfoCaixa.DtHrAtual = ConvertType.ToDateTime(drVda["DTEMISSAO"]);
                    VdaPDV.InfoCaixa.DtMovto = ConvertType.ToDateTime(drVda["DTMOVTO"]);
                    // For model 59 the ECF model is blank and the serial number is the SAT serial.
                    // Other models take both from the CDECFS row joined through PARAM_PDV.
                    VdaPDV.InfoCaixa.ModeloEcf = VdaPDV.InfoVenda.ModeloDoc == "59" ? "" : drVda["MODELOECF"].AsString();
                    VdaPDV.InfoCaixa.NumeroSerieEcf = VdaPDV.InfoVenda.ModeloDoc == "59" ? drVda["NSERIE_SAT"].AsString() : drVda["NUMSERIEECF"].AsString();
                    // Header totals: Compra is the subtotal and Pagar the header vlr_total. Pago
                    // and Troco are the sums over payment rows from the header query.
                    VdaPDV.Valores.TotalAcrescimo = ConvertType.ToDecimal(drVda["VLRACRES"]);
                    VdaPDV.Valores.Compra = ConvertType.ToDecimal(drVda["VLRCOMPRA"]);
                    VdaPDV.Valores.TotalDesconto = ConvertType.ToDecimal(drVda["VLRDESC"]);
                    VdaPDV.Valores.Pago = ConvertType.ToDecimal(drVda["VLRPAGO"]);
                    VdaPDV.Valores.Pagar = ConvertType.ToDecimal(drVda["VLRTOTAL"]);
                    VdaPDV.Valores.Troco = ConvertType.ToDecimal(drVda["VLRTROCO"]);
                    // Tax totals are the header's stored values. They are not recomputed from the
                    // items.
                    VdaPDV.Valores.TotalImposto = new TotalImposto();
                    VdaPDV.Valores.TotalImposto.vlrTotal = ConvertType.ToDecimal(drVda["TOTIMPOSTOCF"]);
                    VdaPDV.Valores.TotalImposto.vlrFederal = ConvertType.ToDecimal(drVda["TOTIMPOSTOFED"]);
                    VdaPDV.Valores.TotalImposto.vlrEstadual = ConvertType.ToDecimal(drVda["TOTIMPOSTOEST"]);
                    VdaPDV.Valores.TotalImposto.vlrMunicipal = ConvertType.ToDecimal(drVda["TOTIMPOSTOMUN"]);

                    // The header subtotal is kept for the reconciliation against the item sum
                    // after the item loop.
                    decimal _valor_total_itens = ConvertType.ToDecimal(drVda["VLRCOMPRA"]);

                    // When the header has no PDV code, the code is read again from
                    // exp_pdv_venda_cf. The store, ECF model and serial are then refilled from
                    // PARAM_PDV in the main database.
                    if (VdaPDV.InfoCaixa.PDV == 0 || VdaPDV.InfoCaixa.PDV == null)
                    {
                        string qry_pdv = "select cod_pdv from exp_pdv_venda_cf where id_pdv_venda_cf = " + VdaPDV.InfoVenda.Id_Externo.ToString();
                        DataSet ds_pdv = DataManager.dbSupervisorPdv.AsDataset(qry_pdv);
                        if (!ds_pdv.IsNull())
                        {
                            if (!ds_pdv.Tables.IsNull())
                            {
                                if (ds_pdv.Tables[0].Rows.Count > 0)
                                {
                                    _CodPDV = ds_pdv.Tables[0].Rows[0]["cod_pdv"].ToString().ToInt32();
                                    VdaPDV.InfoCaixa.PDV = _CodPDV;
                                    // Codes above 100 are reduced by 100 for the PARAM_PDV lookup.
                                    // For example, 105 looks up PDV 5 while InfoCaixa.PDV keeps
                                    // 105. Codes of 100 or less are used as they are.
                                    _CodPDV2 = _CodPDV > 100 ? _CodPDV - 100 : _CodPDV;
                                }
                            }
                        }
                        // If the first lookup found no row, _CodPDV2 is still 0 and this query
                        // runs with PDV = 0.
                        string qry = "select p.PDV_LOJA as CODLOJA, e.NUMSERIE as NUMSERIEECF, e.MODELO as MODELOECF  from PARAM_PDV p left join CDECFS e on p.IDECF = e.IDECF where PDV = " + _CodPDV2.ToString();
                        DataSet ds2 = DataManager.MainDatabase.AsDataset(qry);
                        if (!ds2.IsNull())
                        {
                            if (!ds2.Tables.IsNull())
                            {
                                if (ds2.Tables[0].Rows.Count > 0)
                                {
                                    VdaPDV.InfoCaixa.CodLoja = ConvertType.ToInt32(ds2.Tables[0].Rows[0]["CODLOJA"]);
                                    VdaPDV.InfoCaixa.ModeloEcf = ds2.Tables[0].Rows[0]["MODELOECF"].AsString();
                                    // Even here, model 59 keeps the SAT serial from the header row
                                    // instead of the ECF serial.
                                    VdaPDV.InfoCaixa.NumeroSerieEcf = VdaPDV.InfoVenda.ModeloDoc == "59" ? drVda["NSERIE_SAT"].AsString() : ds2.Tables[0].Rows[0]["NUMSERIEECF"].AsString();
                                }
                            }
                        }
                    }

                    // getExistenciaCupom fills idvdapdv with the id of a matching coupon in the
                    // main database. Here it is used only in log text.
                    int idvdapdv = 0;

                    // A coupon that already exists is not saved again. The supervisor row is
                    // marked processed, and only the fiscal-update flag may still need clearing.
                    if (getExistenciaCupom(VdaPDV, out idvdapdv))
                    {
                        AtualizaVendaProcessada(_idv);
                        Functions2.Log.logEv.Save(" ln = 1920; Venda ja inserida atualizada para processada = 1 id_pdv_venda_cf = " + _idv + " idvdapdv = " + idvdapdv + " codpdv =" + VdaPDV.InfoCaixa.PDV);

                        // If clearing update_venda_fiscal succeeds, the next sale follows. If it
                        // fails, the whole run stops with false. When updateFiscal is false, the
                        // loop body simply ends after marking processed.
                        if (VdaPDV.InfoVenda.updateFiscal)
                        {
                            Functions2.Log.logEv.Save("ln = 1925; Venda sendo atualizada  updatefiscal = 0, porem  update fiscal = 1 e  ja atualizada no solus id_pdv_venda_cf = " + _idv + " idvdapdv = " + idvdapdv + " codpdv =" + VdaPDV.InfoCaixa.PDV);
                            if (AtualizaVendaModoTreinamentoParaFiscal(_idv))
                            {
                                continue;                                            
                            }                                        
                            else
                            {
                                Functions2.Log.logEv.Save("ln = 1931; Venda  não foi atualizada para update_venda_fiscal = 0  no supervisor_pdv id_pdv_venda_cf = " + _idv + " idvdapdv = " + idvdapdv + " codpdv =" + VdaPDV.InfoCaixa.PDV);                              
                                return false;
                            }
                        }
 
                        
                    }
                    else
                    {
                        int idVdaTreinamento = 0;

                        // A training copy is searched for only when no fiscal coupon matches, and
                        // _idv = 0 skips that search. A training sale that is found is updated in
                        // place by AtualizarVdaPdv instead of being inserted again.
                        if (_idv != 0 && getExistenciaCupomTreinamento(VdaPDV, out idVdaTreinamento))
                        {
                            Functions2.Log.logEv.Save("ln = 1927; Venda modo treinamento localizada id_pdv_venda_cf = " + _idv + " idvdapdv = " + idVdaTreinamento + " codpdv =" + VdaPDV.InfoCaixa.PDV);

                            if (AtualizarVdaPdv(VdaPDV, idVdaTreinamento))
                            {
                                Functions2.Log.logEv.Save("ln = 1931; Venda modo treinamento atualizada no solus id_pdv_venda_cf = " + _idv + " idvdapdv = " + idVdaTreinamento + " codpdv =" + VdaPDV.InfoCaixa.PDV);

                                // After the update, the supervisor flag is cleared. Success moves
                                // to the next sale, while a failure here or in AtualizarVdaPdv
                                // stops the run with false.
                                if (AtualizaVendaModoTreinamentoParaFiscal(_idv))
                                {
                                    continue;
                                }
                                else
                                {
                                    Functions2.Log.logEv.Save("ln = 1946; Venda modo treinamento não foi atualizada para update_venda_fiscal = 0  no supervisor_pdv id_pdv_venda_cf = " + _idv + " idvdapdv = " + idVdaTreinamento + " codpdv =" + VdaPDV.InfoCaixa.PDV);
                                    return false;
                                }

                            }
                            else
                            {
                                return false;
                            }

                        }

                        // Busca Itens do Cupom da Venda no PDV
                        if (dsVdaPDV.Tables["itens"].Rows.Count > 0 || VdaPDV.Cancelado)
                        {
                            // If the run has no item rows at all, a non-cancelled sale is skipped,
                            // while a cancelled one may go on with no items. VALORVDAITENS sums
                            // vlr_liquido over the non-cancelled items for the check after the
                            // loop.
                            decimal VALORVDAITENS = 0;
                            // DataTable.Select keeps only this sale's rows by id_cf.
                            // CopyToDataTable below needs at least one row, which is why it sits
                            // behind the count check.
                            DataRow[] records = dsVdaPDV.Tables["itens"].Select("id_cf = " + _idv);
                            DataTable tb_itens_cupom = new DataTable();

                            if (records.Count() > 0)
                            {
                                tb_itens_cupom = records.CopyToDataTable();


                                foreach (DataRow drItem in tb_itens_cupom.Rows)
                                {
                                    string COD_TRIBUTACAO = ConvertType.ToString(drItem["COD_TRIBUTACAO"]);
                                    string COD_ORIGEM_ICMS = ConvertType.ToString(drItem["COD_ORIGEM_ICMS"]);
                                    bool USA_COMISSAO = ConvertType.ToBool(drItem["USA_COMISSAO"]);

                                    // SitTrib is the ICMS origin text followed by the taxation
                                    // code text. Origin 0 and code 00 give 000.
                                    string _codsittrib = COD_ORIGEM_ICMS + COD_TRIBUTACAO;

                                    // Example: items of 10.00 and 20.00 plus a cancelled item of
                                    // 5.00 sum to 30.00, which must then equal the header
                                    // VLRCOMPRA.
                                    if (!drItem["CANCELADO"].AsString().ToBool()) VALORVDAITENS += ConvertType.ToDecimal(drItem["vlr_liquido"]);

                                    Draberix.Solus.Prod VdaPdvItem = new Draberix.Solus.Prod();
                                    // An item is active only when neither the sale nor the item is
                                    // cancelled. Every item of a cancelled sale is therefore
                                    // stored inactive.
                                    VdaPdvItem.Ativo = !VdaPDV.Cancelado && !ConvertType.ToBool(drItem["CANCELADO"]);
                                    VdaPdvItem.CodBarra = drItem["CODBARRA"].AsString();
                                    VdaPdvItem.CodVendedor = ConvertType.ToInt32(drItem["CODVENDEDOR"]);
                                    VdaPdvItem.CodBarraEmbalagem = drItem["CODBARRA_EMBALAGEM"].AsString();
                                    VdaPdvItem.DtHrAtual = ConvertType.ToDateTime(drItem["DTEMISSAO"]);
                                    // A product without USA_COMISSAO gets zero commission,
                                    // whatever percent the query chose.
                                    VdaPdvItem.Comissao.Percent = USA_COMISSAO ? ConvertType.ToDecimal(drItem["PERC_COMISSAO"]) : Decimal.Zero;
                                    VdaPdvItem.Qtde = ConvertType.ToDecimal(drItem["QTDE"]);
                                    VdaPdvItem.Custo = ConvertType.ToDecimal(drItem["VLRCUSTO"]);
                                    VdaPdvItem.VlrTotal = ConvertType.ToDecimal(drItem["VLRTOTAL"]);
                                    VdaPdvItem.VlrVenda = ConvertType.ToDecimal(drItem["VLRVENDA"]);
                                    VdaPdvItem.Importado = ConvertType.ToBool(drItem["IMPORTADO"]);
                                    VdaPdvItem.NrSerie = drItem["NRSERIE"].AsString();
                                    VdaPdvItem.Receita = drItem["NRRECEITA"].AsString();
                                    VdaPdvItem.CodProd = ConvertType.ToInt32(drItem["CODPROD"]);
                                    // CodProd and CODPROD both receive the product id.
                                    VdaPdvItem.CODPROD = ConvertType.ToInt32(drItem["CODPROD"]);
                                    VdaPdvItem.CODTIPOPRODUTO = ConvertType.ToInt32(drItem["CODTIPOPRODUTO"]);
                                    VdaPdvItem.CSTCOFINS = ConvertType.ToInt32(drItem["CSTCOFINS"]);
                                    VdaPdvItem.CSTPIS = ConvertType.ToInt32(drItem["CSTPIS"]);
                                    VdaPdvItem.EX_IPI = drItem["EX_IPI"].AsString();
                                    VdaPdvItem.PERCCOFINS = ConvertType.ToDecimal(drItem["PERCCOFINS"]);
                                    VdaPdvItem.PERCPIS = ConvertType.ToDecimal(drItem["PERCPIS"]);
                                    VdaPdvItem.IdNaturezaReceitaCOFINS = ConvertType.ToInt32(drItem["NAT_RECEITA_COFINS"]);
                                    VdaPdvItem.IdNaturezaReceitaPIS = ConvertType.ToInt32(drItem["NAT_RECEITA_PIS"]);
                                    VdaPdvItem.Unidade = drItem["UNIDADE"].AsString();
                                    VdaPdvItem.DescricaoPDV = drItem["DESCRICAO"].AsString();
                                    VdaPdvItem.CodCFOP = ConvertType.ToInt32(drItem["CODCFOP"]);
                                    // Item discount and surcharge are the item-level totals from
                                    // the query, not values spread from the header.
                                    VdaPdvItem.Desconto.Value = ConvertType.ToDecimal(drItem["VLRDESC"]);
                                    VdaPdvItem.Acrescimo.Value = ConvertType.ToDecimal(drItem["VLRACRES"]);
                                    VdaPdvItem.TotalImposto = new TotalImposto();
                                    VdaPdvItem.TotalImposto.vlrTotal = ConvertType.ToDecimal(drItem["TOTIMPOSTO"]);
                                    VdaPdvItem.TotalImposto.vlrFederal = ConvertType.ToDecimal(drItem["TOTIMPOSTOFED"]);
                                    VdaPdvItem.TotalImposto.vlrEstadual = ConvertType.ToDecimal(drItem["TOTIMPOSTOEST"]);
                                    VdaPdvItem.TotalImposto.vlrMunicipal = ConvertType.ToDecimal(drItem["TOTIMPOSTOMUN"]);
                                    VdaPdvItem.TotalImposto.percTotal = ConvertType.ToDecimal(drItem["PERCIBPT"]);
                                    VdaPdvItem.Ncm = drItem["NCM"].AsString();
                                    VdaPdvItem.ICMS.Percent = ConvertType.ToDecimal(drItem["PERCICMS"]);
                                    // Aliquota receives the DESCRALIQ label built by the item
                                    // query, such as TA or F.
                                    VdaPdvItem.Aliquota = drItem["DESCRALIQ"].AsString();
                                    VdaPdvItem.CodGenero = ConvertType.ToInt32(drItem["GENERO"]);
                                    VdaPdvItem.CodGrupo = ConvertType.ToInt32(drItem["GRUPO"]);
                                    VdaPdvItem.CodSubGrupo = ConvertType.ToInt32(drItem["SUBGRUPO"]);
                                    VdaPdvItem.SitTrib = _codsittrib;
                                    VdaPdvItem.CodPedido = ConvertType.ToInt32(drItem["cod_pedido"]);
                                    VdaPdvItem.CodComanda = ConvertType.ToInt32(drItem["cod_comanda"]);
                                    VdaPdvItem.Cest = ConvertType.ToString(drItem["COD_CEST"]);
                                    VdaPdvItem.Pontos = ConvertType.ToInt32(drItem["pontos"]);
                                    VdaPdvItem.JustificativaCancelamento = drItem["justificativa_cancelamento"].AsString();

                                    VdaPdvItem.Flags.CartaoPromocao = System.Convert.ToBoolean(drItem["cartao_promocao"]);

                                    VdaPDV.ItensCupom.Add(VdaPdvItem);


                                }

                                // A non-cancelled sale whose subtotal differs from the item sum is
                                // logged and skipped without changing retorno. It stays
                                // unprocessed in the supervisor database and does not make the
                                // result false.
                                if (!VdaPDV.Cancelado && _valor_total_itens != VALORVDAITENS)
                                {
                                    Functions2.Log.ExibeErro("Erro na recuperação dos dados de venda. id_pdv_venda_cf = " + _idv + "\n  O valor da capa não confere com a soma dos valores dos itens.");
                                    continue;
                                }

                            }
                            else
                            {
                                // A sale with no item rows of its own is skipped unless it is
                                // cancelled.
                                if (!VdaPDV.Cancelado)
                                {
                                    continue;
                                }
                            }

                        }
                        else
                        {
                            continue;
                        }
                        // Fim da Busca dos itens 

                        //Forma de pagamento
                        if (dsVdaPDV.Tables["formas"].Rows.Count > 0 || VdaPDV.Cancelado)
                        {
                            // Field<int> needs id_cf to be a non-null int. The isnull(..., -1) in
                            // the payment query keeps DBNull out of that column.
                            IEnumerable<DataRow> forms = from f in dsVdaPDV.Tables["formas"].AsEnumerable()
                                                         where f.Field<int>("id_cf") == _idv
                                                         select f;

                            DataTable tb_formapdv = new DataTable();

                            if (forms.Count() > 0)
                            {
                                tb_formapdv = forms.CopyToDataTable();

                                foreach (DataRow drForma in tb_formapdv.Rows)
                                {
                                    _FormaPGTO FormaPDV = new _FormaPGTO();

                                    // VincularAdministradora gets the form by ref and runs before
                                    // the assignments below. The form, administrator, condition,
                                    // fee, amount and surcharge therefore end up with the payment
                                    // row's values, whatever the call set for them.
                                    if (!dtAdministradoras.IsNull())
                                    {
                                        if (dtAdministradoras.Rows.Count > 0)
                                            VincularAdministradora(dtTefRede, drForma, dtAdministradoras, ref FormaPDV);
                                    }

                                    FormaPDV.CodForma = ConvertType.ToInt32(drForma["CODFORMA"]);
                                    FormaPDV.IDAdministradora = ConvertType.ToInt32(drForma["CODADMINISTRADORA"]);
                                    FormaPDV.IDCondicao = ConvertType.ToInt32(drForma["CODCONDICAO"]);
                                    FormaPDV.TaxaForma = ConvertType.ToDecimal(drForma["TAXA"]);
                                    FormaPDV.ValorForma = ConvertType.ToDecimal(drForma["VALOR"]);
                                    FormaPDV.VlrAcrescimo = ConvertType.ToDecimal(drForma["VLRACRESCIMO"]);

                                    VdaPDV.FormasList.Add(FormaPDV);
                                }
                            }
                            else
                            {
                                // A non-cancelled sale without payment rows is skipped only when
                                // IDPDV is positive. With IDPDV of 0 or less it is saved with no
                                // payment forms.
                                if (!VdaPDV.Cancelado && VdaPDV.InfoVenda.IDPDV>0)
                                {
                                    continue;
                                }
                            }

                        }
                        else if (!VdaPDV.Cancelado && VdaPDV.InfoVenda.IDPDV>0)
                        {
                            continue;
                        }
                        // Fim da forma de pagamento

                        // Financeiro 
                        if (dsVdaPDV.Tables["financeiro"].Rows.Count > 0)
                        {
                            // Financial titles are optional. A sale without titles is still saved,
                            // and cancelled sales go through this step the same way.
                            IEnumerable<DataRow> fins = from f in dsVdaPDV.Tables["financeiro"].AsEnumerable()
                                                        where f.Field<int>("id_cf") == _idv
                                                        select f;

                            
                            if (fins.Count() > 0)
                            {   
                                DataTable tb_finpdv = new DataTable();

                                tb_finpdv = fins.CopyToDataTable();

                                foreach (DataRow drFin in tb_finpdv.Rows)
                                {

                                    // Defaults apply when the title's administrator is not in the
                                    // active list. The title's own due date is kept and the fee
                                    // percent stays 0, so no fee title is added.
                                    bool pegavenc_cli = false;
                                    string dtvenc_calculado = "";
                                    decimal perctaxaadm = 0;
                                    int codplanotxadm = 0;

                                    // The first active administrator with the same code supplies
                                    // the billing-day flag, the fee percent and the plan code.
                                    for (int i = 0; i < dtAdministradoras.Rows.Count; i++)
                                    {
                                        if (ConvertType.ToInt32(dtAdministradoras.Rows[i]["CODADMINISTRADORA"]) == ConvertType.ToInt32(drFin["CODADMINISTRADORA"]))
                                        {
                                            pegavenc_cli = ConvertType.ToBool(dtAdministradoras.Rows[i]["PEGAVENC_CLI"]);
                                            perctaxaadm = ConvertType.ToDecimal(dtAdministradoras.Rows[i]["PERCTAXAADM"]);
                                            codplanotxadm = ConvertType.ToInt32(dtAdministradoras.Rows[i]["CODPLANOCONTAPAGAR"]);
                                            break;
                                        }
                                    }

                                    // With the customer billing day, the due date comes from that
                                    // day and today's date, not the sale date. Day 0 keeps the
                                    // title's date. A day on or after today lands in the current
                                    // month, clamped to its length, so day 31 in a 30-day month
                                    // gives the 30th. An earlier day moves to the next month, and
                                    // December rolls to January of the next year.
                                    if (pegavenc_cli)
                                    {
                                        // diavctofatcard comes from the customer joined in the
                                        // header row, so all titles of one sale share it.
                                        int diavctofatcard = System.Convert.ToString(drVda["diavctofatcard"]).ToInt32();
                                        int diaatual = System.DateTime.Now.Day;
                                        int mes = System.DateTime.Now.Month;
                                        int ano = System.DateTime.Now.Year;

                                        string _dia = diaatual.ToString().Length > 1 ? diaatual.ToString() : "0" + diaatual.ToString();
                                        string _mes = mes.ToString().Length > 1 ? mes.ToString() : "0" + mes.ToString();
                                        string _ano = ano.ToString();

                                        if (diavctofatcard == 0) dtvenc_calculado = ConvertType.ToString(drFin["DTVENCIMENTO"]);
                                        else if (diavctofatcard >= diaatual)
                                        {
                                            // The date is built as day/month/year text and turned
                                            // into a DateTime by ToDateTime when the title is
                                            // filled in.
                                            dtvenc_calculado = Math.Min(diavctofatcard, DateTime.DaysInMonth(ano, mes)).ToString() + "/" + _mes + "/" + _ano;
                                        }
                                        else
                                        {
                                            mes = mes == 12 ? 1 : mes + 1;
                                            ano = mes == 1 ? ano + 1 : ano;
                                            _mes = mes.ToString().Length > 1 ? mes.ToString() : "0" + mes.ToString();
                                            _ano = ano.ToString();

                                            dtvenc_calculado = Math.Min(diavctofatcard, DateTime.DaysInMonth(ano, mes)).ToString() + "/" + _mes + "/" + _ano;
                                        }
                                    }
                                    else
                                    {
                                        dtvenc_calculado = ConvertType.ToString(drFin["DTVENCIMENTO"]);
                                    }

                                    _Financeiro EmprPdv = new _Financeiro();
                                    EmprPdv.Aberto = ConvertType.ToBool(drFin["ABERTO"]);
                                    EmprPdv.Agencia = drFin["AGENCIA"].AsString();
                                    EmprPdv.Banco = ConvertType.ToInt32(drFin["BANCO"]);
                                    EmprPdv.IDAdministradora = ConvertType.ToInt32(drFin["CODADMINISTRADORA"]);
                                    EmprPdv.CodFormaPgto = ConvertType.ToInt32(drFin["CODFORMAPGTO"]);
                                    // Credit titles, tipo_pgto C, carry supplier 0. Any other type
                                    // becomes a debit that carries the administrator's supplier.
                                    EmprPdv.CodForn = drFin["TIPO_TRANSACAO"].AsString() == "C" ? 0 : ConvertType.ToInt32(drFin["CODFORNECEDOR"]);
                                    EmprPdv.DtVenc = dtvenc_calculado.ToDateTime();
                                    _Financeiro._TipoTrans tipo = drFin["TIPO_TRANSACAO"].AsString() == "C" ? _Financeiro._TipoTrans.credito : _Financeiro._TipoTrans.debito;
                                    EmprPdv.TipoTrans = tipo;
                                    EmprPdv.VlrTit = ConvertType.ToDecimal(drFin["VLRTITULO"]);
                                    EmprPdv.VlrSemTxAdm = ConvertType.ToDecimal(drFin["VLR_SEMTXADM"]);
                                    EmprPdv.NrCheque = drFin["NRCHEQUE"].AsString();
                                    EmprPdv.CtCorrente = drFin["CTACORRENTE"].AsString();

                                    VdaPDV.FinancList.Add(EmprPdv);



                                    // For titles with an administrator, its flags set whether
                                    // titles start open. LANC_BT_FINANC_RECEBER closes the
                                    // customer title and LANC_BT_FINANC_PAGAR closes the fee
                                    // title. When no CDADMINISTRADORAS row is found, both stay
                                    // open.
                                    if (EmprPdv.IDAdministradora > 0)
                                    {
                                        bool baixafincli = false;
                                        bool baixafinfor = false;

                                        // This is one lookup query per title with an
                                        // administrator, run against the main database.
                                        DataSet dsadm = DataManager.MainDatabase.AsDataset(string.Format("SELECT LANC_BT_FINANC_RECEBER, LANC_BT_FINANC_PAGAR FROM CDADMINISTRADORAS WHERE CODADMINISTRADORA = {0}", EmprPdv.IDAdministradora));

                                        if (!dsadm.IsNull())
                                        {
                                            if (!dsadm.Tables.IsNull())
                                            {
                                                if (dsadm.Tables[0].Rows.Count > 0)
                                                {
                                                    baixafincli = Draberix.Class.ConvertValue.ToBool("LANC_BT_FINANC_RECEBER", dsadm);
                                                    baixafinfor = Draberix.Class.ConvertValue.ToBool("LANC_BT_FINANC_PAGAR", dsadm);
                                                }
                                            }
                                        }
                                        // This replaces the ABERTO value that the query derived
                                        // from the title status.
                                        EmprPdv.Aberto = !baixafincli;

                                        // The fee title is always a debit toward the
                                        // administrator's supplier and reuses the cheque, account
                                        // and due date of the customer title.
                                        _Financeiro EmprAdmPdv = new _Financeiro();
                                        EmprAdmPdv.Aberto = !baixafinfor;
                                        EmprAdmPdv.Agencia = drFin["AGENCIA"].AsString();
                                        EmprAdmPdv.Banco = ConvertType.ToInt32(drFin["BANCO"]);
                                        EmprAdmPdv.IDAdministradora = ConvertType.ToInt32(drFin["CODADMINISTRADORA"]);
                                        EmprAdmPdv.CodFormaPgto = ConvertType.ToInt32(drFin["CODFORMAPGTO"]);
                                        EmprAdmPdv.CodForn = ConvertType.ToInt32(drFin["CODFORNECEDOR"]);
                                        EmprAdmPdv.DtVenc = dtvenc_calculado.ToDateTime();
                                        EmprAdmPdv.TipoTrans = _Financeiro._TipoTrans.debito;
                                        // The fee amount is vlr_parcela times the fee percent,
                                        // rounded to two places. A parcel of 100.00 at 2.5 percent
                                        // gives 2.50. The value without fee equals that same
                                        // amount.
                                        EmprAdmPdv.VlrTit = (ConvertType.ToDecimal(drFin["vlr_parcela"]) * (perctaxaadm / 100)).ToDecimal(2, RoundingRule.Round);
                                        EmprAdmPdv.VlrSemTxAdm = EmprAdmPdv.VlrTit;
                                        EmprAdmPdv.NrCheque = drFin["NRCHEQUE"].AsString();
                                        EmprAdmPdv.CtCorrente = drFin["CTACORRENTE"].AsString();

                                        // The fee title is added only when both the amount and the
                                        // percent are positive. A parcel of 0.10 at 1 percent
                                        // rounds to 0.00 and adds nothing.
                                        if (EmprAdmPdv.VlrTit > 0 && perctaxaadm > 0)
                                            VdaPDV.FinancList.Add(EmprAdmPdv);
                                    }
                                }
                            }


                        }
                        //fim financeiro


                        // Gravação da venda a partir das variaveis preenchidas acima.
                        idvdapdv = 0;
                        // idvdapdv is reset so that the logs below show the id from this save, not
                        // from the existence check.
                        int? idFinanceiro = 0;

                        // GravarVdaPdv writes the assembled sale with its items, forms and titles
                        // and returns the new main id in idvdapdv. The financial id is not used
                        // here.
                        if (GravarVdaPdv(out idvdapdv, VdaPDV, out idFinanceiro, true, false))
                        {
                            // AtualizaFormasPgtoPedido runs for every saved sale, before the
                            // processed flag is set.
                            AtualizaFormasPgtoPedido(_idv);
                            if (VdaPDV.Cancelado)
                            {
                                // For a cancelled sale, the cancellation key, QR signature and
                                // time are written only when the stored row is model 59, and NULL
                                // otherwise. Single quotes are doubled so each value stays inside
                                // its SQL literal.
                                retorno = DataManager.MainDatabase.ToModify("UPDATE VDAPDV SET CHAVE_ACESSO_CANC = (CASE MODELO_DOC WHEN '59' THEN '" +
                                ConvertType.ToString(drVda["Chave_Acesso_Canc"]).Replace("'", "''") + "' ELSE NULL END), " +
                                "ASSINATURA_QRCODE_CANC = (CASE MODELO_DOC WHEN '59' THEN '" +
                                ConvertType.ToString(drVda["Assinatura_QrCode_Canc"]).Replace("'", "''") + "' ELSE NULL END), " +
                                "DATAHORA_CANC = (CASE MODELO_DOC WHEN '59' THEN '" +
                                ConvertType.ToString(drVda["DataHora_Canc"]).Replace("'", "''") + "' ELSE NULL END) WHERE IDVDAPDV = " + idvdapdv.ToString());

                                // The sale is marked processed only after the cancellation update
                                // succeeds.
                                if (retorno == true) retorno = AtualizaVendaProcessada(_idv);
                            }
                            else
                            {
                                retorno = AtualizaVendaProcessada(_idv);
                            }

                            // If the update or the marking failed, RetrocedeVendaProcessada runs
                            // on the supervisor id and DeletaVendaNaoProcessada on the new id.
                            // retorno stays false and reaches vendasGravadas on the next iteration
                            // or at the return.
                            if (!retorno)
                            {
                                RetrocedeVendaProcessada(_idv);
                                DeletaVendaNaoProcessada(idvdapdv);
                                Functions2.Log.logEv.Save("ln = 2226; deletando venda não processada no solus id_pdv_venda_cf = " + _idv + " idvdapdv = " + idvdapdv + " codpdv =" + VdaPDV.InfoCaixa.PDV);
                            }
                            else
                            {
                                // Success is written to the information log and passed to
                                // PreenchelstProcessos with the new id.
                                Functions2.Log.Informacoes("S[ Venda ] [ PROCESSADA ] " + idvdapdv);
                                Functions2.PreenchelstProcessos("S[ Venda ] [ PROCESSADA ] " + idvdapdv);
                            }
                        }
                        else
                        {
                            // A failed save is logged and counts as a failure, but the loop goes
                            // on with the next sale.
                            Functions2.Log.logEv.Save("ln = 2236; venda não foi gravada no solus id_pdv_venda_cf = " + _idv + " idvdapdv = " + idvdapdv + " codpdv =" + VdaPDV.InfoCaixa.PDV);
                            retorno = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one raised by a missing table or column, is logged and
                // ends the run with false.
                Functions2.Log.ExibeErro(ex, "Erro na recuperação dos dados de venda.");
                return false;
            }
            // Combines the last sale's outcome, which the loop has not folded in yet, with those
            // of all earlier sales.
            return retorno && vendasGravadas;
        }

    }
}
