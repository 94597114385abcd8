/*
 * Reads one sale recorded on the supervisor PDV database, including its header, items, payment
 * forms and financial titles, and writes it into the main database as a VDAPDV sale, then flags
 * the supervisor record as processed. A single four-statement SQL batch loads everything into one
 * DataSet. The code then fills one _VendaPDV object per header row. Existing-coupon and
 * training-coupon checks decide whether the sale is skipped, updated through AtualizarVdaPdv, or
 * fully built and saved through GravarVdaPdv. After a successful save, cancelled sales get their
 * SAT cancellation fields copied, and a failure to mark the record processed rolls both sides
 * back. Returns false on an empty header, on a failed step in the training or write paths, or on
 * any exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Draberix.Solus;
using Draberix.Framework.Core;
using ClsSerializar;
using Draberix.Solus.MovEstoque;
using Draberix.Solus.EnviaCargaPDV;
using Draberix.Solus.EnviaProdPDV;
using Draberix.Solus.Param;
using Draberix.Log_Events;
using Draberix.Controls;
using Draberix.Functions;
using Draberix.Database;
namespace PdvSales
{
    public partial class _ProcTabPdv
    {
        /// <summary>
        /// Takes the supervisor id_pdv_venda_cf and returns false when no header row is found, when
        /// the training-update path fails, when GravarVdaPdv or the final updates fail, or when an
        /// exception is caught. A sale skipped with continue, because its totals do not match or it
        /// has no items or forms, is neither written nor marked processed, and it leaves the return
        /// value unchanged.
        /// </summary>
        private bool ProcessaVendaCanceladaNaoInserida(int supervisor_id_pdv_vendacf)
        {
            // Starts true and is lowered by failed writes in the save path. The cancellation
            // branch combines it with &=, while the plain branch overwrites it with the result of
            // AtualizaVendaProcessada.
            bool retorno = true;
            try
            {
                StringBuilder sbExecQuery = new StringBuilder();
                sbExecQuery.AppendLine("select cf.id_pdv_venda_cf as id_cf, cf.modelo_Doc, c_a.CPF as CLI_CPF, cf.doc_cliente as DOC_CLIENTE, cf.NOME_CLIENTE as NOME_CLIENTE, ");
                sbExecQuery.AppendLine("cf.cancelado as CANCELADO,c_a.CNPJ as CLI_CNPJ, c_a.diavctofatcard, cf.treinamento,cf.cod_comanda, cf.id_dbpdv, ");
                sbExecQuery.AppendLine("sat.nserie_sat, sat.assinatura_qrcode, sat.chave_acesso, sat.ncfe, sat.chave_acesso_canc, sat.assinatura_qrcode_canc, sat.datahora_canc, ");
                sbExecQuery.AppendLine("nfce.chave_acesso as chave_nfce, nfce.numero, nfce.serie, nfce.protocolo_autorizacao, nfce.datahora_autorizacao, nfce.ambiente,Vnfce.QRCODE, ");
                sbExecQuery.AppendLine("c_a.RAZAOSOCIAL as CLI_NOME, c_a.CODCLI as CODCLIENTE,");
                sbExecQuery.AppendLine("cf.ID_EMPRESA as CODLOJA,op_a.NOME as NOMEOPERADOR,");
                sbExecQuery.AppendLine("op_a.CODOPER as CODOPERADOR, cf.COD_PDV as CODPDV,cf.coo as COO, ");
                sbExecQuery.AppendLine("cf.datahora_emissao as DTEMISSAO,cf.data_movto as DTMOVTO,");
                sbExecQuery.AppendLine("cf.vlr_subtotal as VLRCOMPRA, ");
                sbExecQuery.Append(" cf.vlr_acrescimo_total as VLRACRES,");
                sbExecQuery.AppendLine("cf.vlr_desconto_total as VLRDESC,cf.vlr_total as VLRTOTAL,");
                sbExecQuery.AppendLine("SUM(cfp.vlr_recebido) as VLRPAGO,SUM(cfp.vlr_troco) as VLRTROCO,");
                sbExecQuery.AppendLine("ecf_a.MODELO as MODELOECF,ecf_a.NUMSERIE as NUMSERIEECF,");
                sbExecQuery.AppendLine("e_a.REGIME_TRIBUTACAO,e_a.REGIME_INCIDENCIA,");
                sbExecQuery.AppendLine("e_a.ALIQIMPCFSN,cf.vlr_total_tributos as TOTIMPOSTOCF, cf.vlr_total_tributos_fed as TOTIMPOSTOFED, cf.update_venda_fiscal,");
                sbExecQuery.AppendLine("cf.vlr_total_tributos_EST as TOTIMPOSTOEST, cf.vlr_total_tributos_mun as TOTIMPOSTOMUN from exp_pdv_venda_cf cf ");
                // Supervisor tables are prefixed with BdSupervisorComplemento, while CDCLIENTES,
                // PARAM_PDV, CDOPERADORES, CDECFS and EMPRESA are prefixed with
                // BdSolusComplemento. The prefix is glued directly onto the table name.
                sbExecQuery.Append("left join ").Append(DataManager.BdSupervisorComplemento);
                sbExecQuery.AppendLine("exp_pdv_venda_cf_sat sat on cf.id_pdv_venda_cf = sat.id_pdv_venda_cf ");
                sbExecQuery.Append("left join ").Append(DataManager.BdSupervisorComplemento);
                sbExecQuery.AppendLine("exp_pdv_venda_cf_nfce nfce on cf.id_pdv_venda_cf = nfce.id_pdv_venda_cf ");
                sbExecQuery.Append("left join ").Append(DataManager.BdSupervisorComplemento);
                // The NFC-e QR code row is matched by note number plus series rather than by the
                // sale id.
                sbExecQuery.AppendLine("venda_nfce Vnfce on nfce.numero = Vnfce.numero_nota_fiscal and nfce.serie = Vnfce.serie_nota_fiscal");
                sbExecQuery.Append("left join ").Append(DataManager.BdSupervisorComplemento);
                sbExecQuery.AppendLine("exp_pdv_venda_cf_pgto cfp on cf.id_pdv_venda_cf = cfp.id_pdv_venda_cf ");
                sbExecQuery.Append("left join ").Append(DataManager.BdSolusComplemento);
                sbExecQuery.AppendLine("CDCLIENTES c_a on c_a.CODCLI = cf.id_cliente ");
                sbExecQuery.Append("left join ").Append(DataManager.BdSolusComplemento);
                sbExecQuery.AppendLine("PARAM_PDV pdv_a on pdv_a.PDV = cf.cod_pdv ");
                sbExecQuery.Append("left join ").Append(DataManager.BdSolusComplemento);
                sbExecQuery.AppendLine("CDOPERADORES op_a on cf.id_operador_caixa = op_a.CODOPER ");
                sbExecQuery.Append("left join ").Append(DataManager.BdSolusComplemento);
                // The ECF is not linked to the sale directly. It is reached through the PDV's
                // parameter row, using PARAM_PDV.IDECF.
                sbExecQuery.AppendLine("CDECFS ecf_a on ecf_a.IDECF = pdv_a.IDECF ");
                sbExecQuery.Append("left join ").Append(DataManager.BdSolusComplemento);
                sbExecQuery.AppendLine("EMPRESA e_a on e_a.CODLOJA = cf.id_empresa ");
                // The id is an int, so ToString yields only digits. The trailing space keeps
                // "group by", which is appended next on the same line, separate from the number.
                sbExecQuery.Append(" where cf.id_pdv_venda_cf =  " + supervisor_id_pdv_vendacf.ToString()+" ");
                sbExecQuery.AppendLine("group by ");
                sbExecQuery.AppendLine("cf.id_pdv_venda_cf, cf.cancelado, c_a.CNPJ,  c_a.CPF, cf.doc_cliente, cf.NOME_CLIENTE, c_a.RAZAOSOCIAL, c_a.CODCLI,c_a.diavctofatcard, ");
                sbExecQuery.AppendLine("cf.ID_EMPRESA, op_a.NOME, op_a.CODOPER, cf.coo, cf.datahora_emissao,");
                sbExecQuery.AppendLine("cf.data_movto, cf.COD_PDV, cf.vlr_subtotal, cf.vlr_acrescimo, cf.vlr_desconto, cf.vlr_total, cf.vlr_acrescimo_total, cf.vlr_desconto_total,");
                sbExecQuery.AppendLine("ecf_a.MODELO, ecf_a.NUMSERIE, e_a.REGIME_TRIBUTACAO, e_a.REGIME_INCIDENCIA,");
                sbExecQuery.AppendLine("e_a.ALIQIMPCFSN, cf.vlr_total_tributos, cf.vlr_total_tributos_fed, cf.vlr_total_tributos_est, cf.vlr_total_tributos_mun, ");
                sbExecQuery.AppendLine("cf.modelo_Doc, cf.treinamento,  cf.cod_comanda, cf.id_dbpdv, sat.nserie_sat, sat.assinatura_qrcode, sat.assinatura_qrcode_canc, sat.chave_acesso, sat.chave_acesso_canc, sat.ncfe, sat.datahora_canc, ");
                // The semicolon ends the header statement so the batch continues with the items
                // SELECT.
                sbExecQuery.AppendLine("nfce.CHAVE_ACESSO, nfce.NUMERO, nfce.SERIE, nfce.PROTOCOLO_AUTORIZACAO, nfce.DATAHORA_AUTORIZACAO, nfce.AMBIENTE, Vnfce.QRCODE,cf.update_venda_fiscal;");
                sbExecQuery.AppendLine("select isnull(cf.id_pdv_venda_cf, -1) as id_cf");
                sbExecQuery.AppendLine(",cfi.cancelado as CANCELADO,cfi.cod_barra as CODBARRA");
                sbExecQuery.AppendLine(",cfi.cod_barra_embalagem as CODBARRA_EMBALAGEM, cfi.numero_item as NRITEM");
                sbExecQuery.AppendLine(",cfi.id_genero as GENERO, cfi.id_grupo as GRUPO, cfi.id_subgrupo as SUBGRUPO");
                sbExecQuery.AppendLine(",v.id_vendedor as CODVENDEDOR,cfi.datahora_emissao as DTEMISSAO");
                // The commission source depends on the first PARAM_VENDAS row. With tipo_comissao
                // 'P' the product's perc_comissao is used, and any other value uses the seller's
                // perc_comissao.
                sbExecQuery.AppendLine(",case (select top 1 tipo_comissao from " + DataManager.BdSolusComplemento + "PARAM_VENDAS) when 'P' then (p.perc_comissao) else (v.perc_comissao) end as PERC_COMISSAO");
                sbExecQuery.AppendLine(",cfi.qtde as QTDE,cfi.vlr_custo as VLRCUSTO, cfi.vlr_unit as VLRVENDA,cfi.vlr_bruto as VLRTOTAL");
                sbExecQuery.AppendLine(",cfi.importado as IMPORTADO,cfi.descr_num_serie as NRSERIE");
                sbExecQuery.AppendLine(",cfi.descr_receita as NRRECEITA,p.id_produto as CODPROD");
                sbExecQuery.AppendLine(",p.id_tipo_produto as CODTIPOPRODUTO,cfit.cod_cst_cofins as CSTCOFINS");
                sbExecQuery.AppendLine(",cfit.cod_cst_pis as CSTPIS,cfit.excecao_tipi as EX_IPI");
                sbExecQuery.AppendLine(",cfit.perc_aliquota_cofins as PERCCOFINS,cfit.cod_ncm as NCM");
                sbExecQuery.AppendLine(",cfit.perc_aliquota_pis as PERCPIS,p.und_venda as UNIDADE, cfi.cod_pedido, cfi.cod_comanda");
                sbExecQuery.AppendLine(",p.descricao as DESCRICAO,cfit.cod_cfop as CODCFOP");
                sbExecQuery.AppendLine(",cfi.vlr_acrescimo_total as VLRACRES,cfi.vlr_desconto_total as VLRDESC");
                // Translates the partial-total code into the aliquota letter stored on each item.
                // FI01-FI04 map to F, II01-II04 to I, and NI01-NI04 to N. TI01 through TI16 map in
                // order to TA through TP, so TI03 gives TC. Any other code gives null.
                sbExecQuery.AppendLine(",cfit.perc_total_tributos as PERCIBPT,case cfit.cod_tot_parcial ");
                sbExecQuery.AppendLine("when 'FI01' then 'F' when 'FI02' then 'F' when 'FI03' then 'F' when 'FI04' then 'F' ");
                sbExecQuery.AppendLine("when 'II01' then 'I' when 'II02' then 'I' when 'II03' then 'I' when 'II04' then 'I' ");
                sbExecQuery.AppendLine("when 'NI01' then 'N' when 'NI02' then 'N' when 'NI03' then 'N' when 'NI04' then 'N' ");
                sbExecQuery.AppendLine("when 'TI01' then 'TA' when 'TI02' then 'TB' when 'TI03' then 'TC' ");
                sbExecQuery.AppendLine("when 'TI04' then 'TD' when 'TI05' then 'TE' when 'TI06' then 'TF' ");
                sbExecQuery.AppendLine("when 'TI07' then 'TG' when 'TI08' then 'TH' when 'TI09' then 'TI' ");
                sbExecQuery.AppendLine("when 'TI10' then 'TJ' when 'TI11' then 'TK' when 'TI12' then 'TL' ");
                sbExecQuery.AppendLine("when 'TI13' then 'TM' when 'TI14' then 'TN' when 'TI15' then 'TO' ");
                sbExecQuery.AppendLine("when 'TI16' then 'TP' end as DESCRALIQ ");
                sbExecQuery.AppendLine(",cfit.cod_origem_icms as COD_ORIGEM_ICMS");
                sbExecQuery.AppendLine(",cfit.cod_tributacao as COD_TRIBUTACAO ");
                sbExecQuery.AppendLine(",cfit.cod_tributacao as COD_TRIBUTACAO ");
                sbExecQuery.AppendLine(",cfit.vlr_total_tributos as TOTIMPOSTO");
                sbExecQuery.AppendLine(",cfit.vlr_total_tributos_fed as TOTIMPOSTOFED ");
                sbExecQuery.AppendLine(",cfit.vlr_total_tributos_est as TOTIMPOSTOEST ");
                sbExecQuery.AppendLine(",cfit.vlr_total_tributos_mun as TOTIMPOSTOMUN ");
                sbExecQuery.AppendLine(",cfit.vlr_base_pis as BASEPIS,cfit.vlr_pis as VLRPIS");
                sbExecQuery.AppendLine(",cfit.vlr_base_cofins as BASECOFINS, cfit.COD_CEST");
                sbExecQuery.AppendLine(",cfit.vlr_cofins as VLRCOFINS,cfit.perc_aliquota_icms as PERCICMS ");
                sbExecQuery.AppendLine(",cfi.vlr_liquido, cfi.justificativa_cancelamento");
                sbExecQuery.AppendLine(",prod.NAT_RECEITA_COFINS, prod.NAT_RECEITA_PIS, prod.USA_COMISSAO, p.pontos ");
                sbExecQuery.AppendLine("from exp_pdv_venda_cf_item cfi ");
                sbExecQuery.Append("left join ").Append(DataManager.BdSupervisorComplemento);
                sbExecQuery.AppendLine("exp_pdv_venda_cf cf on cf.id_pdv_venda_cf = cfi.id_pdv_venda_cf ");
                sbExecQuery.Append("left join ").Append(DataManager.BdSupervisorComplemento);
                sbExecQuery.AppendLine("exp_pdv_venda_cf_item_tributacao cfit on cfit.id_pdv_venda_cf_item = cfi.id_pdv_venda_cf_item and cfit.id_pdv_venda_cf = cf.id_pdv_venda_cf");
                sbExecQuery.Append("left join ").Append(DataManager.BdSupervisorComplemento);
                sbExecQuery.AppendLine("imp_cad_vendedor v on v.id_vendedor = cfi.id_vendedor ");
                sbExecQuery.Append("left join ").Append(DataManager.BdSupervisorComplemento);
                sbExecQuery.AppendLine("imp_cad_produto p on p.id_produto = cfi.id_produto ");
                sbExecQuery.Append("left join ").Append(DataManager.BdSolusComplemento);
                sbExecQuery.AppendLine("cdprodutos prod on prod.codprod = cfi.id_produto ");
                sbExecQuery.Append(" where cf.id_pdv_venda_cf =  " + supervisor_id_pdv_vendacf.ToString() + " ");
                // Items are ordered by PDV, movement date, emission time and item id, so they are
                // added to ItensCupom in that sequence.
                sbExecQuery.AppendLine(" order by  cf.cod_pdv, cf.data_movto, cf.datahora_emissao, cfit.id_pdv_venda_cf_item ");
                // The third statement lists the payment forms of the sale, each with its
                // administrator, condition, tax rate, paid value and TEF fields.
                sbExecQuery.AppendLine("select isnull(cf.id_pdv_venda_cf, -1) as id_cf");
                sbExecQuery.AppendLine(",a_a.CODADMINISTRADORA as CODADMINISTRADORA");
                sbExecQuery.AppendLine(",cp.id_cond_pgto as CODCONDICAO");
                sbExecQuery.AppendLine(",fp.id_forma_pgto as CODFORMA");
                sbExecQuery.AppendLine(",fp.vlr_taxa_pgto as TAXA");
                sbExecQuery.AppendLine(",cfp.vlr_pago as VALOR,a_a.ESCRITURA_EFD_ICMS ");
                sbExecQuery.AppendLine(",cfp.tef_bandeira ");
                sbExecQuery.AppendLine(",cfp.tef_rede ");
                sbExecQuery.AppendLine(",cfp.tef_tipo_pgto ");
                sbExecQuery.AppendLine(",cfp.vlr_acrescimo as VLRACRESCIMO ");
                sbExecQuery.AppendLine("from exp_pdv_venda_cf_pgto cfp ");
                sbExecQuery.Append("left join ").Append(DataManager.BdSupervisorComplemento);
                sbExecQuery.AppendLine("exp_pdv_venda_cf cf on cf.id_pdv_venda_cf = cfp.id_pdv_venda_cf ");
                sbExecQuery.Append("left join ").Append(DataManager.BdSupervisorComplemento);
                sbExecQuery.AppendLine("imp_cad_forma_pgto fp on fp.id_forma_pgto = cfp.id_forma_pgto ");
                sbExecQuery.Append("left join ").Append(DataManager.BdSupervisorComplemento);
                sbExecQuery.AppendLine("imp_cad_cond_pgto cp on cp.id_cond_pgto = cfp.id_cond_pgto ");
                sbExecQuery.Append("left join ").Append(DataManager.BdSolusComplemento);
                sbExecQuery.AppendLine("CDADMINISTRADORAS a_a on a_a.CODADMINISTRADORA = cfp.id_administradora ");
                sbExecQuery.Append(" where cf.id_pdv_venda_cf =  " + supervisor_id_pdv_vendacf.ToString() + " ");
                sbExecQuery.AppendLine(" order by  cf.cod_pdv, cf.data_movto, cf.datahora_emissao, cf.id_pdv_venda_cf ");
                // The fourth statement lists the financial titles. ABERTO is 1 only when
                // cod_status is 'AB'. A title reaches the sale through its installment row in
                // exp_pdv_venda_cf_pgto_cond, and the matching payment row is found by form id
                // plus sale id.
                sbExecQuery.AppendLine("select ");
                sbExecQuery.AppendLine("isnull(cf.id_pdv_venda_cf, -1) as id_cf, ");
                sbExecQuery.AppendLine("case tit.cod_status when 'AB' then 1 else 0 end as ABERTO ");
                sbExecQuery.AppendLine(",chq.cod_agencia as AGENCIA ");
                sbExecQuery.AppendLine(",chq.cod_banco as BANCO ");
                sbExecQuery.AppendLine(",a_a.codadministradora as CODADMINISTRADORA ");
                sbExecQuery.AppendLine(",a_a.codforn as CODFORNECEDOR ");
                sbExecQuery.AppendLine(",fp.id_forma_pgto as CODFORMAPGTO ");
                sbExecQuery.AppendLine(",cfpc.data_vcto as DTVENCIMENTO ");
                sbExecQuery.AppendLine(",tit.tipo_pgto as TIPO_TRANSACAO ");
                sbExecQuery.AppendLine(",tit.vlr_titulo as VLRTITULO ");
                sbExecQuery.AppendLine(",tit.vlr_sem_tx_adm as VLR_SEMTXADM ");
                sbExecQuery.AppendLine(",chq.cod_cheque as NRCHEQUE ");
                sbExecQuery.AppendLine(",chq.cod_conta as CTACORRENTE ");
                sbExecQuery.AppendLine(",cf.cod_pdv ");
                sbExecQuery.AppendLine(",cf.data_movto ");
                sbExecQuery.AppendLine(",cf.datahora_emissao ");
                sbExecQuery.AppendLine(",tit.id_lanc_fin_titulo ");
                sbExecQuery.AppendLine(",cfpc.vlr_parcela ");
                sbExecQuery.AppendLine("from exp_lanc_fin_titulo tit ");
                sbExecQuery.AppendLine("left join ").Append(DataManager.BdSupervisorComplemento);
                sbExecQuery.AppendLine("exp_lanc_fin_cheque chq on chq.id_lanc_fin_titulo = tit.id_lanc_fin_titulo ");
                sbExecQuery.AppendLine("left join ").Append(DataManager.BdSupervisorComplemento);
                sbExecQuery.AppendLine("exp_pdv_venda_cf_pgto_cond cfpc on cfpc.id_lanc_fin_titulo = tit.id_lanc_fin_titulo ");
                sbExecQuery.AppendLine("left join ").Append(DataManager.BdSupervisorComplemento);
                sbExecQuery.AppendLine("exp_pdv_venda_cf cf on cf.id_pdv_venda_cf = cfpc.id_pdv_venda_cf ");
                sbExecQuery.AppendLine("left join ").Append(DataManager.BdSupervisorComplemento);
                sbExecQuery.AppendLine("exp_pdv_venda_cf_pgto fp on fp.id_forma_pgto = tit.id_forma_pgto and fp.id_pdv_venda_cf = cf.id_pdv_venda_cf ");
                sbExecQuery.AppendLine("left join ").Append(DataManager.BdSolusComplemento);
                sbExecQuery.AppendLine("CDADMINISTRADORAS a_a on a_a.codadministradora = tit.id_administradora ");
                sbExecQuery.Append(" where cf.id_pdv_venda_cf =  " + supervisor_id_pdv_vendacf.ToString() + " ");
                // This group by has no aggregate, so it only collapses identical rows that the
                // joins could repeat, one row per distinct title and installment combination.
                sbExecQuery.AppendLine("group by cf.id_pdv_venda_cf ");
                sbExecQuery.AppendLine(",tit.cod_status ");
                sbExecQuery.AppendLine(",chq.cod_agencia ");
                sbExecQuery.AppendLine(",chq.cod_banco ");
                sbExecQuery.AppendLine(",a_a.codadministradora ");
                sbExecQuery.AppendLine(",a_a.codforn ");
                sbExecQuery.AppendLine(",fp.id_forma_pgto ");
                sbExecQuery.AppendLine(",cfpc.data_vcto ");
                sbExecQuery.AppendLine(",tit.tipo_pgto ");
                sbExecQuery.AppendLine(",tit.vlr_titulo ");
                sbExecQuery.AppendLine(",tit.vlr_sem_tx_adm ");
                sbExecQuery.AppendLine(",chq.cod_cheque ");
                sbExecQuery.AppendLine(",chq.cod_conta ");
                sbExecQuery.AppendLine(",cf.cod_pdv ");
                sbExecQuery.AppendLine(",cf.data_movto ");
                sbExecQuery.AppendLine(",cf.datahora_emissao ");
                sbExecQuery.AppendLine(",tit.id_lanc_fin_titulo ");
                sbExecQuery.AppendLine(",cfpc.vlr_parcela ");
                sbExecQuery.AppendLine("order by  cf.cod_pdv, cf.data_movto, cf.datahora_emissao, tit.id_lanc_fin_titulo ");
                string sqlResult = sbExecQuery.ToString();
                // Executes the whole batch on the supervisor connection. The four result tables
                // arrive in statement order.
                var ds = DataManager.dbSupervisorPdv.AsDataset(sqlResult);
                ds.Tables[0].TableName = "vendas";
                ds.Tables[1].TableName = "itens";
                ds.Tables[2].TableName = "formas";
                ds.Tables[3].TableName = "financeiro";
                // Both lookup tables start empty and are replaced only when a header row exists.
                // If a lookup returns no table, they end up null.
                DataTable dtAdmin = new DataTable();
                DataTable dt_cadTef = new DataTable();
                if (!ds.IsNull() && ds.Tables["vendas"].Rows.Count > 0)
                {
                    //Busca Bandeiras da Admnistradora
                    DataSet dsAdmin = DataManager.MainDatabase.AsDataset("select * from CDADMINISTRADORAS where inativo != 'S' and CODFORMAPGTO > 0 ");
                    // Holds the active administrators (inativo not 'S') that have a positive
                    // CODFORMAPGTO. It is used to link payment forms and to choose the due-date
                    // rule for financial titles.
                    dtAdmin = dsAdmin.Tables.Count > 0 ? dsAdmin.Tables[0] : null;
                    //Busca Rede dos Cartoes
                    DataSet ds_cadTef = DataManager.dbSupervisorPdv.AsDataset("select * from cad_tef_rede");
                    // The TEF network table is read from the supervisor database and passed only
                    // to VincularAdministradora.
                    dt_cadTef = ds_cadTef.Tables.Count > 0 ? ds_cadTef.Tables[0] : null;
                }
                // Without a header row there is nothing to write, so the method returns false
                // before touching either database.
                if (ds.Tables[0].Rows.Count < 1)
                {
                    return false;
                }
                // The where clause filters on one id, but each header row the grouping produces is
                // processed in turn.
                foreach (DataRow row_venda in ds.Tables["vendas"].Rows)
                {
                    List<int> lstPedidos = new List<int>();
                    int idVenda = 0;
                    int PDV = 0;
                    int PDV_MOV = 0;
                    // Start is called on the new object before any of its InfoVenda, InfoCaixa or
                    // list members are filled.
                    _VendaPDV objVendaPdv = new _VendaPDV();
                    objVendaPdv.Start();
                    int id_venda = ConvertType.ToInt32(row_venda["id_cf"]);
                    // Order links are read separately from exp_pdv_venda_cf_pedido, and each one
                    // becomes a Pedido with Status "AB".
                    string sqlSelectPedido = "select id_pedido_venda from exp_pdv_venda_cf_pedido where id_pdv_venda_cf = " + id_venda.ToString();
                    var dsPedidos = DataManager.dbSupervisorPdv.AsDataset(sqlSelectPedido);
                    DataTable dtPedido = dsPedidos.Tables.Count > 0 ? dsPedidos.Tables[0] : null;
                    List<ClsSerializar.Pedido> lFP = new List<ClsSerializar.Pedido>();
                    if (dtPedido != null && dtPedido.Rows.Count > 0)
                    {
                        foreach (DataRow rfp in dtPedido.Rows)
                        {
                            // ItemArray[0] is id_pedido_venda, the only column selected.
                            ClsSerializar.Pedido pedido = new Pedido() { CodPedido = rfp.ItemArray[0].ToString().ToInt32(), Status = "AB" };
                            lFP.Add(pedido);


                        }
                    }
                    // CodPedidos is assigned even when no links exist, in which case it is an
                    // empty list.
                    objVendaPdv.InfoVenda.CodPedidos = lFP;
                    objVendaPdv.Cancelado = Draberix.Framework.Core.ConvertType.ToBool(row_venda["CANCELADO"]);
                    objVendaPdv.Regime_Incidencia_Empresa = row_venda["REGIME_INCIDENCIA"].AsString();
                    objVendaPdv.Regime_Tributacao_Empresa = row_venda["REGIME_TRIBUTACAO"].AsString();
                    objVendaPdv.AliqImpCFSN_Empresa = ConvertType.ToDecimal(row_venda["ALIQIMPCFSN"]);
                    //Aqui eu ignorei o tipo numerico pra não complicar muito.
                    //Se seguir o padrão html o campo doc_cliente tem "/" quando for CNPJ
                    string sCNPJ = "";
                    string sCPF = "";
                    string doc = row_venda["DOC_CLIENTE"].AsString();
                    string doc_apenasNumero = doc.ToNumericString();
                    // A document containing "/" or having 12 or more digits is taken as a CNPJ,
                    // and anything else as a CPF. The other field stays "". For example,
                    // "12.345.678/0001-90" goes to CNPJ, while "123.456.789-09" (11 digits) goes
                    // to CPF.
                    if (doc.Contains("/") || doc_apenasNumero.Length >= 12)
                        sCNPJ = doc;
                    else
                        sCPF = doc;
                    objVendaPdv.InfoVenda.DadosCliente.CNPJ = sCNPJ;
                    objVendaPdv.InfoVenda.DadosCliente.CPF = sCPF;
                    // The name typed on the sale is used, not the registered customer's
                    // RAZAOSOCIAL.
                    objVendaPdv.InfoVenda.DadosCliente.RazaoSocial = row_venda["NOME_CLIENTE"].AsString();
                    objVendaPdv.InfoVenda.DadosCliente.CodCli = ConvertType.ToInt32(row_venda["CODCLIENTE"]);
                    objVendaPdv.InfoVenda.PercDescComissao = 0;
                    // TipoVda is 0 only when the column holds a boxed boolean true. DBNull or any
                    // other value compares unequal and gives 1.
                    objVendaPdv.InfoVenda.TipoVda = row_venda["treinamento"].Equals(true) ? 0 : 1;
                    objVendaPdv.InfoVenda.Id_Externo = ConvertType.ToInt32(row_venda["id_cf"]);
                    objVendaPdv.InfoVenda.LastUpdateSql = RetornaVersaoScriptBanco();
                    objVendaPdv.InfoVenda.ModeloDoc = row_venda["MODELO_DOC"].AsString().Trim();
                    objVendaPdv.InfoVenda.CodComanda = row_venda["cod_comanda"].ToString().ToInt32();
                    objVendaPdv.InfoVenda.IDPDV = row_venda["id_dbpdv"].ToString().ToInt32();
                    //adiciona algumas informações basicas para Nfce/Sat
                    if (objVendaPdv.InfoVenda.ModeloDoc == "59" && objVendaPdv.InfoVenda.TipoVda == 1)
                    {
                        // For ModeloDoc "59" outside training, the SAT access key and QR signature
                        // columns are used. Training sales (TipoVda 0) get neither block.
                        objVendaPdv.InfoVenda.ChaveAcesso = row_venda["CHAVE_ACESSO"].AsString();
                        objVendaPdv.InfoVenda.AssinaturaQrCode = row_venda["ASSINATURA_QRCODE"].AsString();
                    }
                    else if (objVendaPdv.InfoVenda.ModeloDoc == "65" && objVendaPdv.InfoVenda.TipoVda == 1)
                    {
                        // For ModeloDoc "65" outside training, the NFC-e columns are used: key,
                        // environment, authorization time and protocol, series, and the QR code
                        // joined by number and series.
                        objVendaPdv.InfoVenda.ChaveAcesso = row_venda["CHAVE_NFCE"].AsString();
                        objVendaPdv.InfoVenda.Ambiente = ConvertType.ToInt32(row_venda["AMBIENTE"]);
                        objVendaPdv.InfoVenda.DataHoraAutorizacao = ConvertType.ToDateTime(row_venda["DATAHORA_AUTORIZACAO"]);
                        objVendaPdv.InfoVenda.ProtocoloAutorizacao = row_venda["PROTOCOLO_AUTORIZACAO"].AsString();
                        objVendaPdv.InfoCaixa.Serie = ConvertType.ToInt32(row_venda["SERIE"]);
                        objVendaPdv.InfoVenda.AssinaturaQrCode = row_venda["QRCODE"].AsString();
                    }
                    objVendaPdv.InfoCaixa.CodLoja = ConvertType.ToInt32(row_venda["CODLOJA"]);
                    // The movement code is a fixed 100 for every sale written here.
                    objVendaPdv.InfoCaixa.CodMovimento = 100;
                    objVendaPdv.InfoCaixa.CodOper = ConvertType.ToInt32(row_venda["CODOPERADOR"]);
                    objVendaPdv.InfoCaixa.nomeOper = row_venda["NOMEOPERADOR"].AsString();
                    objVendaPdv.InfoCaixa.PDV = ConvertType.ToInt32(row_venda["CODPDV"]);
                    // COO selection works as follows. Model "59" outside training uses NCFE when
                    // it is nonzero, otherwise COO. Model "59" in training uses COO. Model "65"
                    // uses NUMERO when it is above 0, otherwise COO. Every other model uses COO.
                    // For example, model "65" with NUMERO 0 and COO 1234 gives 1234.
                    objVendaPdv.InfoCaixa.Coo = objVendaPdv.InfoVenda.ModeloDoc == "59" ?
                                            (objVendaPdv.InfoVenda.TipoVda == 1 ? (ConvertType.ToInt32(row_venda["NCFE"]) != 0 ? ConvertType.ToInt32(row_venda["NCFE"]) : ConvertType.ToInt32(row_venda["COO"])) : ConvertType.ToInt32(row_venda["COO"])) :
                                            objVendaPdv.InfoVenda.ModeloDoc == "65" ?
                                             (ConvertType.ToInt32(row_venda["NUMERO"]) > 0 ? ConvertType.ToInt32(row_venda["NUMERO"]) : ConvertType.ToInt32(row_venda["COO"])) : //Caso nfce e o campo NUMERO esteja vazio utilizar o campo COO
                                              ConvertType.ToInt32(row_venda["COO"]);
                    objVendaPdv.InfoCaixa.DtHrAtual = ConvertType.ToDateTime(row_venda["DTEMISSAO"]);
                    objVendaPdv.InfoCaixa.DtMovto = ConvertType.ToDateTime(row_venda["DTMOVTO"]);
                    // SAT sales have no ECF model and take the SAT serial in place of the ECF
                    // serial.
                    objVendaPdv.InfoCaixa.ModeloEcf = objVendaPdv.InfoVenda.ModeloDoc == "59" ? "" : row_venda["MODELOECF"].AsString();
                    objVendaPdv.InfoCaixa.NumeroSerieEcf = objVendaPdv.InfoVenda.ModeloDoc == "59" ? row_venda["NSERIE_SAT"].AsString() : row_venda["NUMSERIEECF"].AsString();
                    objVendaPdv.Valores.TotalAcrescimo = ConvertType.ToDecimal(row_venda["VLRACRES"]);
                    objVendaPdv.Valores.Compra = ConvertType.ToDecimal(row_venda["VLRCOMPRA"]);
                    objVendaPdv.Valores.TotalDesconto = ConvertType.ToDecimal(row_venda["VLRDESC"]);
                    objVendaPdv.Valores.Pago = ConvertType.ToDecimal(row_venda["VLRPAGO"]);
                    objVendaPdv.Valores.Pagar = ConvertType.ToDecimal(row_venda["VLRTOTAL"]);
                    objVendaPdv.Valores.Troco = ConvertType.ToDecimal(row_venda["VLRTROCO"]);
                    objVendaPdv.Valores.TotalImposto = new TotalImposto();
                    objVendaPdv.Valores.TotalImposto.vlrTotal = ConvertType.ToDecimal(row_venda["TOTIMPOSTOCF"]);
                    objVendaPdv.Valores.TotalImposto.vlrFederal = ConvertType.ToDecimal(row_venda["TOTIMPOSTOFED"]);
                    objVendaPdv.Valores.TotalImposto.vlrEstadual = ConvertType.ToDecimal(row_venda["TOTIMPOSTOEST"]);
                    objVendaPdv.Valores.TotalImposto.vlrMunicipal = ConvertType.ToDecimal(row_venda["TOTIMPOSTOMUN"]);
                    decimal vlrCoparavenda = ConvertType.ToDecimal(row_venda["VLRCOMPRA"]);
                    // When the joined PDV code is 0, it is re-read from the header. PDV_MOV
                    // subtracts 100 from codes above 100, so 105 looks up PARAM_PDV 5 while 100
                    // stays 100. If no row is found, PDV_MOV stays 0.
                    if (objVendaPdv.InfoCaixa.PDV.IsNull() || objVendaPdv.InfoCaixa.PDV == 0)
                    {
                        //Buscar o PDV na tabela exp_pdv_venda_cf
                        string sqlPDV = "select cod_pdv from exp_pdv_venda_cf where id_pdv_venda_cf = " + objVendaPdv.InfoVenda.Id_Externo.ToString();
                        var dsPDV = DataManager.dbSupervisorPdv.AsDataset(sqlPDV);

                        if (!dsPDV.IsNull())
                        {
                            if (!dsPDV.Tables.IsNull())
                            {
                                if (dsPDV.Tables[0].Rows.Count > 0)
                                {
                                    PDV = dsPDV.Tables[0].Rows[0]["cod_pdv"].ToString().ToInt32();
                                    objVendaPdv.InfoCaixa.PDV = PDV;
                                    PDV_MOV = PDV > 100 ? PDV - 100 : PDV;
                                }
                            }
                        }

                        // This lookup runs on MainDatabase with unprefixed table names. When a row
                        // is found it replaces CodLoja and ModeloEcf, and it replaces
                        // NumeroSerieEcf except for model "59", which keeps the SAT serial.
                        string sqlLoja1 = "select p.PDV_LOJA as CODLOJA, e.NUMSERIE as NUMSERIEECF, e.MODELO as MODELOECF " +
                                         " from PARAM_PDV p"+
                                         " left join CDECFS e on p.IDECF = e.IDECF"+
                                         " where PDV = " + PDV_MOV.ToString();
                        var dsLoja = DataManager.MainDatabase.AsDataset(sqlLoja1);
                        if (!dsLoja.IsNull())
                        {
                            if (!dsLoja.Tables.IsNull())
                            {
                                if (dsLoja.Tables[0].Rows.Count > 0)
                                {
                                    objVendaPdv.InfoCaixa.CodLoja = ConvertType.ToInt32(dsLoja.Tables[0].Rows[0]["CODLOJA"]);
                                    objVendaPdv.InfoCaixa.ModeloEcf = dsLoja.Tables[0].Rows[0]["MODELOECF"].AsString();
                                    objVendaPdv.InfoCaixa.NumeroSerieEcf = objVendaPdv.InfoVenda.ModeloDoc == "59" ? row_venda["NSERIE_SAT"].AsString() : dsLoja.Tables[0].Rows[0]["NUMSERIEECF"].AsString();
                                }
                            }
                        }
                    }

                    int idVdaProc = 0;
                    // When a matching coupon already exists, nothing is written. The result of
                    // AtualizaVendaProcessada is ignored here, so the return value does not
                    // change.
                    if (getExistenciaCupom(objVendaPdv, out idVdaProc))
                    {
                        //independente da venda encontrar, devemos atualizar no supervisor, pois como estamos "baixando" venda, temos que colocar no supervisor como "processada" mesmo que não esteja.
                        AtualizaVendaProcessada(id_venda);
                    }
                    else
                    {
                        int idVdaTreinamento = 0;
                        // The training check runs only when the sale has a nonzero Id_Externo. If
                        // it matches, the existing record is updated through AtualizarVdaPdv
                        // instead of inserting a new one. If either the update or the processed
                        // flag fails, the method returns at once and leaves later header rows
                        // untouched.
                        if (objVendaPdv.InfoVenda.Id_Externo != 0 && getExistenciaCupomTreinamento(objVendaPdv, out idVdaTreinamento))
                        {
                            if (AtualizarVdaPdv(objVendaPdv, idVdaTreinamento))
                            {
                                if (!AtualizaVendaProcessada(id_venda))
                                    return false;
                            }
                            else return false;
                        }
                        else
                        {
                            // A sale is built only when the items table has rows or the sale is
                            // cancelled. Otherwise it is skipped without being written or flagged.
                            if (ds.Tables["itens"].Rows.Count > 0 || objVendaPdv.Cancelado)
                            {
                                decimal sum_item = 0;
                                // The rows for this sale are picked by the id_cf filter. A
                                // cancelled sale with no items falls through with an empty list.
                                DataRow[] dr = ds.Tables["itens"].Select("id_cf = " + id_venda.ToString());
                                DataTable dt_item = new DataTable();
                                if (dr.Count() > 0)
                                {
                                    dt_item = dr.CopyToDataTable();
                                    foreach (DataRow row_item in dt_item.Rows)
                                    {
                                        string codSitTrib = "";
                                        string COD_TRIBUTACAO = ConvertType.ToString(row_item["COD_TRIBUTACAO"]);
                                        string COD_ORIGEM_ICMS = ConvertType.ToString(row_item["COD_ORIGEM_ICMS"]);
                                        // The tax situation code concatenates the ICMS origin and
                                        // the taxation code. For example, "0" and "00" give "000".
                                        codSitTrib = COD_ORIGEM_ICMS + COD_TRIBUTACAO;
                                        if (!row_item["CANCELADO"].AsString().ToBool())
                                            sum_item += ConvertType.ToDecimal(row_item["vlr_liquido"]);
                                        Prod obj = new Prod();
                                        // Every item of a cancelled sale is inactive, as is each
                                        // individually cancelled item.
                                        obj.Ativo = (!objVendaPdv.Cancelado && !Draberix.Framework.Core.ConvertType.ToBool(row_item["CANCELADO"]));
                                        obj.CodBarra = row_item["CODBARRA"].AsString();
                                        obj.CodVendedor = ConvertType.ToInt32(row_item["CODVENDEDOR"]);
                                        obj.CodBarraEmbalagem = row_item["CODBARRA_EMBALAGEM"].AsString();
                                        obj.DtHrAtual = ConvertType.ToDateTime(row_item["DTEMISSAO"]);
                                        obj.Comissao.Percent = ConvertType.ToDecimal(row_item["PERC_COMISSAO"]);
                                        obj.Qtde = ConvertType.ToDecimal(row_item["QTDE"]);
                                        obj.Custo = ConvertType.ToDecimal(row_item["VLRCUSTO"]);
                                        obj.VlrTotal = ConvertType.ToDecimal(row_item["VLRTOTAL"]);
                                        obj.VlrVenda = ConvertType.ToDecimal(row_item["VLRVENDA"]);
                                        obj.Importado = ConvertType.ToBool(row_item["IMPORTADO"]);
                                        obj.NrSerie = row_item["NRSERIE"].AsString();
                                        obj.Receita = row_item["NRRECEITA"].AsString();
                                        obj.CodProd = ConvertType.ToInt32(row_item["CODPROD"]);
                                        obj.CODPROD = ConvertType.ToInt32(row_item["CODPROD"]);
                                        obj.CODTIPOPRODUTO = ConvertType.ToInt32(row_item["CODTIPOPRODUTO"]);
                                        obj.CSTCOFINS = ConvertType.ToInt32(row_item["CSTCOFINS"]);
                                        obj.CSTPIS = ConvertType.ToInt32(row_item["CSTPIS"]);
                                        obj.EX_IPI = row_item["EX_IPI"].AsString();
                                        obj.PERCCOFINS = ConvertType.ToDecimal(row_item["PERCCOFINS"]);
                                        obj.PERCPIS = ConvertType.ToDecimal(row_item["PERCPIS"]);
                                        obj.IdNaturezaReceitaCOFINS = ConvertType.ToInt32(row_item["NAT_RECEITA_COFINS"]);
                                        obj.IdNaturezaReceitaPIS = ConvertType.ToInt32(row_item["NAT_RECEITA_PIS"]);
                                        obj.Unidade = row_item["UNIDADE"].AsString();
                                        obj.DescricaoPDV = row_item["DESCRICAO"].AsString();
                                        obj.CodCFOP = ConvertType.ToInt32(row_item["CODCFOP"]);
                                        obj.Desconto.Value = ConvertType.ToDecimal(row_item["VLRDESC"]);
                                        obj.Acrescimo.Value = ConvertType.ToDecimal(row_item["VLRACRES"]);
                                        obj.TotalImposto = new TotalImposto();
                                        obj.TotalImposto.vlrTotal = ConvertType.ToDecimal(row_item["TOTIMPOSTO"]);
                                        obj.TotalImposto.vlrFederal = ConvertType.ToDecimal(row_item["TOTIMPOSTOFED"]);
                                        obj.TotalImposto.vlrEstadual = ConvertType.ToDecimal(row_item["TOTIMPOSTOEST"]);
                                        obj.TotalImposto.vlrMunicipal = ConvertType.ToDecimal(row_item["TOTIMPOSTOMUN"]);
                                        obj.TotalImposto.percTotal = ConvertType.ToDecimal(row_item["PERCIBPT"]);
                                        obj.Ncm = row_item["NCM"].AsString();
                                        obj.ICMS.Percent = ConvertType.ToDecimal(row_item["PERCICMS"]);
                                        obj.Aliquota = row_item["DESCRALIQ"].AsString();
                                        obj.CodGenero = ConvertType.ToInt32(row_item["GENERO"]);
                                        obj.CodGrupo = ConvertType.ToInt32(row_item["GRUPO"]);
                                        obj.CodSubGrupo = ConvertType.ToInt32(row_item["SUBGRUPO"]);
                                        obj.SitTrib = codSitTrib;
                                        obj.CodPedido = Draberix.Framework.Core.ConvertType.ToInt32(row_item["cod_pedido"]);
                                        obj.CodComanda = Draberix.Framework.Core.ConvertType.ToInt32(row_item["cod_comanda"]);
                                        obj.JustificativaCancelamento = row_item["justificativa_cancelamento"].AsString();
                                        lstPedidos.Add(obj.CodPedido);
                                        objVendaPdv.ItensCupom.Add(obj);
                                    }
                                    // A non-cancelled sale whose header subtotal differs from the
                                    // item sum is logged and skipped. For example, a subtotal of
                                    // 50.00 against items of 30.00 and 15.00 (45.00) is skipped.
                                    // The check runs only when the sale has item rows.
                                    if (!objVendaPdv.Cancelado && vlrCoparavenda != sum_item)
                                    {
                                        Functions2.Log.ExibeErro("Erro na recuperação dos dados de venda. id_pdv_venda_cf = " + id_venda.ToString() + "\n  O valor da capa não confere com a soma dos valores dos itens.");
                                        continue;
                                    }
                                }

                            }
                            else
                            {
                                continue;
                            }


                            // Forms are required unless the sale is cancelled. A non-cancelled
                            // sale without form rows is skipped by the continue in the else
                            // branch.
                            if (ds.Tables["formas"].Rows.Count > 0 || objVendaPdv.Cancelado)
                            {
                                var dr = ds.Tables["formas"].AsEnumerable()
                                    .Where(f => f.Field<int>("id_cf") == id_venda);
                                DataTable dt_forma = new DataTable();
                                if (dr.Count() > 0)
                                {
                                    dt_forma = dr.CopyToDataTable();

                                    foreach (DataRow row_forma in dt_forma.Rows)
                                    {
                                        ClsSerializar._FormaPGTO obj = new ClsSerializar._FormaPGTO();
                                        // VincularAdministradora runs first and may replace obj,
                                        // since it is passed by ref. The assignments that follow
                                        // then set CodForma, IDAdministradora, IDCondicao,
                                        // TaxaForma and ValorForma on whatever obj refers to,
                                        // overriding any values it placed in those fields.
                                        if (!dtAdmin.IsNull())
                                        {
                                            if (dtAdmin.Rows.Count > 0)
                                                VincularAdministradora(dt_cadTef, row_forma, dtAdmin, ref obj);
                                        }
                                        obj.CodForma = ConvertType.ToInt32(row_forma["CODFORMA"]);
                                        obj.IDAdministradora = ConvertType.ToInt32(row_forma["CODADMINISTRADORA"]);
                                        obj.IDCondicao = ConvertType.ToInt32(row_forma["CODCONDICAO"]);
                                        obj.TaxaForma = ConvertType.ToDecimal(row_forma["TAXA"]);
                                        obj.ValorForma = ConvertType.ToDecimal(row_forma["VALOR"]);
                                        objVendaPdv.FormasList.Add(obj);
                                    }
                                }
                            }
                            else
                            {
                                if (!objVendaPdv.Cancelado)
                                {
                                    continue;
                                }

                            }

                            // Financial titles are optional, so a sale without them is still
                            // saved.
                            if (ds.Tables["financeiro"].Rows.Count > 0)
                            {
                                var dr = ds.Tables["financeiro"].AsEnumerable()
                                    .Where(f => f.Field<int>("id_cf") == id_venda);
                                DataTable dt_financ = new DataTable();
                                if (dr.Count() > 0)
                                {
                                    dt_financ = dr.CopyToDataTable();
                                    foreach (DataRow row_financ in dt_financ.Rows)
                                    {
                                        // The first administrator row whose code matches the title
                                        // decides whether the customer's billing day sets the due
                                        // date. With no match, the title's own date is kept.
                                        bool pegavenc_cli = false;
                                        string dtVenclnk = "";
                                        decimal percTaxaAdm = 0;
                                        for (int i = 0; i < dtAdmin.Rows.Count; i++)
                                        {
                                            if (ConvertType.ToInt32(dtAdmin.Rows[i]["CODADMINISTRADORA"]) == ConvertType.ToInt32(row_financ["CODADMINISTRADORA"]))
                                            {
                                                pegavenc_cli = ConvertType.ToBool(dtAdmin.Rows[i]["PEGAVENC_CLI"]);
                                                percTaxaAdm = ConvertType.ToDecimal(dtAdmin.Rows[i]["PERCTAXAADM"]);
                                                break;
                                            }
                                        }
                                        // The customer's billing day is used relative to today's
                                        // date, not the sale date. Day 0 keeps the title date. A
                                        // day on or after today stays in the current month, capped
                                        // at the month's length, so day 31 in a 30-day month
                                        // becomes 30. An earlier day moves to the next month.
                                        if (pegavenc_cli)
                                        {
                                            int dtVctoCli = Convert.ToString(row_venda["diavctofatcard"]).ToInt32();
                                            int dia = (DateTime.Now.Day);
                                            int mes = (DateTime.Now.Month);
                                            int ano = (DateTime.Now.Year);
                                            string diaAtual = dia.ToString().Length > 1 ? dia.ToString() : "0" + dia.ToString();
                                            string mesAtual = mes.ToString().Length > 1 ? mes.ToString() : "0" + mes.ToString();
                                            string anoAtual = ano.ToString();
                                            if (dtVctoCli == 0) dtVenclnk = ConvertType.ToString(row_financ["DTVENCIMENTO"]);
                                            else if (dtVctoCli >= dia)
                                            {
                                                // The string is built as day/month/year. The month
                                                // is zero-padded and the day is not, so, for
                                                // example, day 5 of month 3 gives "5/03/" followed
                                                // by the year.
                                                dtVenclnk = Math.Min(dtVctoCli, DateTime.DaysInMonth(ano, mes)).ToString() + "/" + mesAtual + "/" + anoAtual;
                                            }
                                            else
                                            {
                                                // Month 12 rolls over to month 1 of the following
                                                // year, and the length cap is taken from that new
                                                // month.
                                                mes = mes == 12 ? 1 : mes + 1;
                                                ano = (mes == 1 ? ano + 1 : ano);
                                                mesAtual = mes.ToString().Length > 1 ? mes.ToString() : "0" + mes.ToString();
                                                anoAtual = ano.ToString();
                                                dtVenclnk = Math.Min(dtVctoCli, DateTime.DaysInMonth(ano, mes)).ToString() + "/" + mesAtual + "/" + anoAtual;
                                            }
                                        }
                                        else
                                        {
                                            dtVenclnk = ConvertType.ToString(row_financ["DTVENCIMENTO"]);
                                        }
                                        ClsSerializar._Financeiro obj = new ClsSerializar._Financeiro();
                                        obj.Aberto = ConvertType.ToBool(row_financ["ABERTO"]);
                                        obj.Agencia = row_financ["AGENCIA"].AsString();
                                        obj.Banco = ConvertType.ToInt32(row_financ["BANCO"]);
                                        obj.IDAdministradora = ConvertType.ToInt32(row_financ["CODADMINISTRADORA"]);
                                        obj.CodFormaPgto = ConvertType.ToInt32(row_financ["CODFORMAPGTO"]);
                                        // Type "C" titles become Debito with supplier 0. Any other
                                        // type becomes Recebimento with the administrator's
                                        // supplier code.
                                        obj.CodForn = row_financ["TIPO_TRANSACAO"].AsString() == "C" ? 0 : ConvertType.ToInt32(row_financ["CODFORNECEDOR"]);
                                        obj.DtVenc = dtVenclnk.ToDateTime();
                                        ClsSerializar._Financeiro._TipoTrans tipo_trans = row_financ["TIPO_TRANSACAO"].AsString() == "C" ? ClsSerializar._Financeiro._TipoTrans.Debito : ClsSerializar._Financeiro._TipoTrans.Recebimento;
                                        obj.TipoTrans = tipo_trans;
                                        obj.VlrTit = ConvertType.ToDecimal(row_financ["VLRTITULO"]);
                                        obj.VlrSemTxAdm = ConvertType.ToDecimal(row_financ["VLR_SEMTXADM"]);
                                        obj.NrCheque = row_financ["NRCHEQUE"].AsString();
                                        obj.CtCorrente = row_financ["CTACORRENTE"].AsString();
                                        objVendaPdv.FinancList.Add(obj);
                                    }
                                }
                            }
                            idVenda = 0;
                            int? idFinanceiro = 0;
                            // Only after a successful save are the order payment forms updated and
                            // the supervisor record flagged. A failed save sets the result to
                            // false, and the loop moves on.
                            if (GravarVdaPdv(out idVenda, objVendaPdv, out idFinanceiro, true, false))
                            {
                                AtualizaFormasPgtoPedido(id_venda);
                                if (objVendaPdv.Cancelado)
                                {
                                    // For cancelled sales, the SAT cancellation key, QR signature
                                    // and time are copied into the new VDAPDV row. Other models
                                    // get NULL. Single quotes are doubled so each value stays a
                                    // single SQL literal. Because of &=, an earlier false is kept.
                                    retorno &= DataManager.MainDatabase.ToModify("UPDATE VDAPDV SET CHAVE_ACESSO_CANC = (CASE MODELO_DOC WHEN '59' THEN '" + (ConvertType.ToString(row_venda["Chave_Acesso_Canc"]) ?? "").Replace("'", "''") + "' ELSE NULL END), ASSINATURA_QRCODE_CANC = (CASE MODELO_DOC WHEN '59' THEN '" + (ConvertType.ToString(row_venda["Assinatura_QrCode_Canc"]) ?? "").Replace("'", "''") + "' ELSE NULL END), DATAHORA_CANC = (CASE MODELO_DOC WHEN '59' THEN '" + (ConvertType.ToString(row_venda["DataHora_Canc"]) ?? "").Replace("'", "''") + "' ELSE NULL END) WHERE IDVDAPDV = " + idVenda.ToString());
                                    if (retorno)
                                        retorno = AtualizaVendaProcessada(id_venda);
                                }
                                else
                                {
                                    retorno = AtualizaVendaProcessada(id_venda);
                                }
                                // If the cancellation update or the processed flag failed,
                                // RetrocedeVendaProcessada runs for the supervisor id and then
                                // DeletaVendaNaoProcessada runs for the id just written.
                                if (!retorno)
                                {
                                    RetrocedeVendaProcessada(id_venda);
                                    DeletaVendaNaoProcessada(idVenda);
                                }
                                else
                                {
                                    // On success, the new VDAPDV id is both logged and added to
                                    // the process list.
                                    Functions2.Log.Informacoes("S[ Venda ] [ PROCESSADA ] " + idVenda.ToString());
                                    Functions2.PreenchelstProcessos("S[ Venda ] [ PROCESSADA ] " + idVenda.ToString());
                                }
                            }
                            else retorno = false;
                        }
                    }
                    
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and ends the method with false. Writes already done for
                // earlier rows are not undone here.
                Functions2.Log.ExibeErro(ex, "Erro na recuperação dos dados de venda.");
                return false;
            }
            return retorno;
        }

    }
}
