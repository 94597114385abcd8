/*
 * Moves point-of-sale data into the supervisor and main databases. Sale files (*.vda) and
 * cancellation files (*.cnc) are read from the configured server folder, deserialized and written.
 * Cancelled receipts and fiscal reductions still pending in exp_pdv_venda_cf and exp_pdv_rz become
 * cancellation records and summary maps. Each pass selects pending input, builds a ClsSerializar
 * object, checks it against an in-memory list of handled items (CuponsProcessados or
 * MapasProcessados), hands it to a writer, then marks the source done by deleting the file or
 * setting the processado flags. The four Processa methods catch their own exceptions, log them and
 * return false instead of throwing.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Threading;
using System.Text;

using Draberix.Framework.Core;
using ClsSerializar;

namespace PdvSales
{
    public partial class _ProcTabPdv
    {
        /// <summary>
        /// Sends each cancelled receipt whose cancellation is still pending to CancelaCupomBanco
        /// and, on success, flags it so the same row is not picked up again. Returns false if any
        /// row failed or an exception occurred; a failing row does not stop the remaining rows.
        /// </summary>
        private bool ProcessaCancelamento()
        {
            // ret starts true and is only lowered by a failed row, so one failure among many still
            // lets the loop finish but makes the overall result false.
            bool ret = true;

            try
            {
                //Trilhas
                StringBuilder sb = new StringBuilder();
                // The coo column prefers the SAT number. A non-training receipt (treinamento = 0)
                // with ncfe 123 reports coo 123, while a training receipt, or one whose ncfe is 0
                // or null, falls back to cf.coo.
                sb.Append("select cf.id_pdv_venda_cf, sat.chave_acesso_canc, sat.assinatura_qrcode_canc, sat.datahora_canc, case when cf.treinamento = 0 and sat.ncfe > 0 then sat.ncfe else cf.coo end as coo, cf.cod_pdv as PDV, ");
                sb.Append("cf.data_movto, cf.datahora_alteracao, cf.modelo_doc,op_a.NOME, op_a.CODOPER, cf.treinamento as tipo, processado, cancelamento_processado, cfi.justificativa_cancelamento ");
                sb.Append("from exp_pdv_venda_cf cf ");
                // Left joins keep receipts that have no SAT row or no matching operator; their
                // columns from those tables come back null.
                sb.Append("left join " + DataManager.BdSupervisorComplemento);
                sb.AppendLine("exp_pdv_venda_cf_sat sat on cf.id_pdv_venda_cf = sat.id_pdv_venda_cf ");
                // Items are collapsed to one row per sale with max(justificativa_cancelamento), so
                // the join cannot repeat a receipt once per item. The value kept is the greatest
                // non-null justification among that sale's items.
                sb.Append("left join (select id_pdv_venda_cf, max(justificativa_cancelamento) as justificativa_cancelamento from " + DataManager.BdSupervisorComplemento);
                sb.AppendLine("exp_pdv_venda_cf_item group by id_pdv_venda_cf) cfi on cf.id_pdv_venda_cf = cfi.id_pdv_venda_cf ");
                sb.Append("left join " + DataManager.BdSolusComplemento);
                sb.AppendLine("CDOPERADORES op_a on op_a.CODOPER = cf.id_operador_caixa ");
                // AND binds tighter than OR, so a row qualifies when it is cancelled and either
                // processado is 0 or cancelamento_processado is 0 or null.
                // AtualizaCancelamentoProcessado sets both flags, which takes the row out of both
                // branches.
                sb.AppendLine("where cf.cancelado = 1  and processado = 0");
                sb.AppendLine("or cf.cancelado = 1  and  isnull(cancelamento_processado, 0) = 0");


                // Only the first result table of this query is used.
                DataSet dsCupons = DataManager.dbSupervisorPdv.AsDataset(sb.ToString());
                DataTable dtCupons = dsCupons.Tables.Count > 0 ? dsCupons.Tables[0] : null;

                foreach (DataRow row in dtCupons.Rows)
                {
                    // A fresh CancelRecord is built for each receipt, so no value from one row
                    // carries into the next.
                    ClsSerializar.CancelRecord cnc = new ClsSerializar.CancelRecord();
                    // modelo_doc and the sale id are not stored in CancelRecord; they are passed
                    // to CancelaCupomBanco as separate arguments.
                    string modelo_doc = row["modelo_doc"].AsString();
                    int id_venda = Draberix.Framework.Core.ConvertType.ToInt32(row["id_pdv_venda_cf"]);
                    cnc.Coo = Draberix.Framework.Core.ConvertType.ToInt32(row["coo"]);
                    cnc.PDV = Draberix.Framework.Core.ConvertType.ToInt32(row["PDV"]);
                    // Tipo inverts the training flag: treinamento 0 gives Tipo 1, and any other
                    // value gives Tipo 0.
                    cnc.Tipo = Draberix.Framework.Core.ConvertType.ToInt32(row["tipo"]) == 0 ? 1 : 0;
                    cnc.codOper = Draberix.Framework.Core.ConvertType.ToInt32(row["CODOPER"]);
                    cnc.nomeOper = row["NOME"].AsString();
                    cnc.ChaveAcessoCanc = row["chave_acesso_canc"].AsString();
                    cnc.AssinaturaQrCodeCanc = row["assinatura_qrcode_canc"].AsString();

                    //Alteração devido algum erro trazendo a data nula do banco de dados.
                    string dh_canc = row["datahora_canc"].AsString();
                    // When the SAT cancellation time reads as empty, the receipt's last change
                    // time is used instead, so DataHoraCanc is always parsed from one of the two
                    // columns.
                    dh_canc = dh_canc.IsNullOrEmpty() ? row["datahora_alteracao"].AsString() : dh_canc;
                    cnc.DataHoraCanc = dh_canc.ToDateTime();

                    // The movement date goes through ConvertType directly and has no fallback
                    // column.
                    DateTime data_movto = Draberix.Framework.Core.ConvertType.ToDateTime(row["data_movto"]);
                    cnc.DtMovto = data_movto;

                    // The justification travels with the record to CancelaCupomBanco; ProcessaCNC
                    // passes an empty string in this position.
                    string justificativa_cancelamento = row["justificativa_cancelamento"].AsString();

                    // Only a successful cancellation marks the row. The boolean returned by the
                    // update is not read, so ret depends only on CancelaCupomBanco. A failed row
                    // keeps its flags and is selected again on the next run.
                    if (CancelaCupomBanco(cnc, id_venda, modelo_doc, justificativa_cancelamento))
                        AtualizaCancelamentoProcessado(id_venda);
                    else
                    {
                        ret = false;
                        Functions2.Log.ExibeErro("Não foi possível gerar o arquivo *.CNC de cancelamento de vendas '" + id_venda.ToString() + "'.");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the whole pass at that row. Rows already marked stay marked,
                // and the rest are picked up on the next run.
                Functions2.Log.ExibeErro(ex, "Erro na exportação dos dados de cancelamentos.");
                return false;
            }

            return ret;
        }
        /// <summary>
        /// Sets both processado and cancelamento_processado to 1 for one sale id, which removes it
        /// from the where clause in ProcessaCancelamento, and returns the result of ToModify.
        /// </summary>
        private bool AtualizaCancelamentoProcessado(int idVenda)
        {
            bool ret = false;
            ret = DataManager.dbSupervisorPdv.ToModify("update exp_pdv_venda_cf set processado = 1, cancelamento_processado = 1 where id_pdv_venda_cf = " + idVenda.ToString());
            return ret;
        }

        /// <summary>
        /// Builds one MapaResumo for each unprocessed reduction in exp_pdv_rz. Header fields come
        /// from the reduction and its counters, and tax totals come from the matching totalizer
        /// rows. Each map is then written with GravarMapaResumo and its reduction is flagged as
        /// processed.
        /// </summary>
        public bool ProcessaMapaResumo()
        {
            bool ret = true;
            StringBuilder sb;
            try
            {
                // Both selects go into one builder and are sent as a single batch. The first
                // select ends with a space right before the second, so a single AsDataset call
                // returns them as Tables[0] and Tables[1].
                sb = new StringBuilder();
                sb.AppendLine("select rz_cont.cfc as CANCEL_FISCAL");
                sb.AppendLine(",rz_cont.coo_inicio,rz_cont.coo_final");
                sb.AppendLine(",rz.data_movto as DTMAPA,rz.vlr_gt_inicio as GTINICIAL");
                sb.AppendLine(",rz.vlr_gt_final as GTTOTAL,pdv.num_ecf as ECF");
                sb.AppendLine(",rz_cont.crz as NRREDUCOES,pdv.cod_pdv as PDV");
                sb.AppendLine(",rz_cont.cro as REINICIO,rz.vlr_venda_bruto as TOT_BRUTO");
                sb.AppendLine(",rz.vlr_venda_liquido as TOT_LIQUIDO");
                sb.AppendLine(",rz.vlr_icms_canc as TOT_CANCELAMENTO");
                sb.AppendLine(",rz.vlr_icms_acrescimo as TOT_ACRESCIMO");
                sb.AppendLine(",rz.vlr_icms_desconto as TOT_DESCONTO");
                sb.AppendLine(",rz.vlr_opnf_total as TOT_OPNF");
                sb.AppendLine(",rz.vlr_opnf_acrescimo as TOT_ACRESCIMONF");
                sb.AppendLine(",rz.vlr_opnf_desconto as TOT_DESCONTONF");
                sb.AppendLine(",rz.vlr_opnf_canc as TOT_CANCELAMENTONF ");
                sb.AppendLine(",rz.id_pdv_rz as ID_RZ ");
                sb.AppendLine(",rz.num_serie_ecf ");
                sb.AppendLine("from exp_pdv_rz rz ");
                sb.Append("join " + DataManager.BdSupervisorComplemento);
                sb.AppendLine("exp_pdv_rz_contador rz_cont on rz_cont.id_pdv_rz = rz.id_pdv_rz ");
                sb.Append("join " + DataManager.BdSupervisorComplemento);
                sb.AppendLine("imp_cad_pdv pdv on pdv.cod_pdv = rz.cod_pdv ");
                // isnull treats a null processado like 0, so the only rows excluded are those
                // already set to 1 by AtualizaMapaProcessado.
                sb.Append(" where isnull(rz.processado,0) != 1 ");
                // Ordering by PDV, movement date, emission time and id means each PDV's reductions
                // are handled oldest first, in the order they were issued.
                sb.Append(" order by  rz.cod_pdv, rz.data_movto, rz.datahora_emissao, rz.id_pdv_rz ");

                sb.AppendLine("select rz_tot.id_pdv_rz");
                // Raw totalizer codes are translated in SQL into the labels that the switch below
                // matches. A code with no when clause would come back null, and the in list
                // further down admits exactly the codes that have one.
                sb.AppendLine(", case rz_tot.cod_tot_parcial ");
                sb.AppendLine("when 'TI01' then 'ICMS-TA' ");
                sb.AppendLine("when 'TI02' then 'ICMS-TB' ");
                sb.AppendLine("when 'TI03' then 'ICMS-TC' ");
                sb.AppendLine("when 'TI04' then 'ICMS-TD' ");
                sb.AppendLine("when 'TI05' then 'ICMS-TE' ");
                sb.AppendLine("when 'TI06' then 'ICMS-TF' ");
                sb.AppendLine("when 'TI07' then 'ICMS-TG' ");
                sb.AppendLine("when 'TI08' then 'ICMS-TH' ");
                sb.AppendLine("when 'TI09' then 'ICMS-TI' ");
                sb.AppendLine("when 'TI10' then 'ICMS-TJ' ");
                sb.AppendLine("when 'TI11' then 'ICMS-TK' ");
                sb.AppendLine("when 'TI12' then 'ICMS-TL' ");
                sb.AppendLine("when 'TI13' then 'ICMS-TM' ");
                sb.AppendLine("when 'TI14' then 'ICMS-TN' ");
                sb.AppendLine("when 'TI15' then 'ICMS-TO' ");
                sb.AppendLine("when 'TI16' then 'ICMS-TP' ");
                sb.AppendLine("when 'FI01' then 'ICMS-TOTSUBSTRIB-01' ");
                sb.AppendLine("when 'II01' then 'ICMS-TOTISENTO-01' ");
                sb.AppendLine("when 'NI01' then 'ICMS-TOTNTRIB-01' ");
                sb.AppendLine("when 'FI02' then 'ICMS-TOTSUBSTRIB-02' ");
                sb.AppendLine("when 'II02' then 'ICMS-TOTISENTO-02' ");
                sb.AppendLine("when 'NI02' then 'ICMS-TOTNTRIB-02' ");
                sb.AppendLine("when 'FI03' then 'ICMS-TOTSUBSTRIB-03' ");
                sb.AppendLine("when 'II03' then 'ICMS-TOTISENTO-03' ");
                sb.AppendLine("when 'NI03' then 'ICMS-TOTNTRIB-03' ");
                sb.AppendLine("when 'TS01' then 'ISSQN-TA' ");
                sb.AppendLine("when 'TS02' then 'ISSQN-TB' ");
                sb.AppendLine("when 'TS03' then 'ISSQN-TC' ");
                sb.AppendLine("when 'TS04' then 'ISSQN-TD' ");
                sb.AppendLine("when 'TS05' then 'ISSQN-TE' ");
                sb.AppendLine("when 'TS06' then 'ISSQN-TF' ");
                sb.AppendLine("when 'TS07' then 'ISSQN-TG' ");
                sb.AppendLine("when 'TS08' then 'ISSQN-TH' ");
                sb.AppendLine("when 'TS09' then 'ISSQN-TI' ");
                sb.AppendLine("when 'TS10' then 'ISSQN-TJ' ");
                sb.AppendLine("when 'TS11' then 'ISSQN-TK' ");
                sb.AppendLine("when 'TS12' then 'ISSQN-TL' ");
                sb.AppendLine("when 'TS13' then 'ISSQN-TM' ");
                sb.AppendLine("when 'TS14' then 'ISSQN-TN' ");
                sb.AppendLine("when 'TS15' then 'ISSQN-TO' ");
                sb.AppendLine("when 'TS16' then 'ISSQN-TP' ");
                sb.AppendLine("when 'FS01' then 'ISSQN-TOTSUBSTRIB-01' ");
                sb.AppendLine("when 'IS01' then 'ISSQN-TOTISENTO-01' ");
                sb.AppendLine("when 'NS01' then 'ISSQN-TOTNTRIB-01' ");
                sb.AppendLine("when 'FS02' then 'ISSQN-TOTSUBSTRIB-02' ");
                sb.AppendLine("when 'IS02' then 'ISSQN-TOTISENTO-02' ");
                sb.AppendLine("when 'NS02' then 'ISSQN-TOTNTRIB-02' ");
                sb.AppendLine("when 'FS03' then 'ISSQN-TOTSUBSTRIB-03' ");
                sb.AppendLine("when 'IS03' then 'ISSQN-TOTISENTO-03' ");
                sb.AppendLine("when 'NS03' then 'ISSQN-TOTNTRIB-03' ");
                sb.AppendLine("end as cod_tot_parcial");
                // base_calculo is the value the switch copies into the map totals.
                sb.AppendLine(", rz_tot.base_calculo ");
                sb.AppendLine(", rz_tot.valor ");
                sb.AppendLine("from exp_pdv_rz_totalizador rz_tot ");
                sb.Append("join " + DataManager.BdSupervisorComplemento);
                sb.AppendLine("exp_pdv_rz rz on rz.id_pdv_rz = rz_tot.id_pdv_rz ");
                // The totalizer select uses the same processado filter as the reduction select, so
                // both tables cover the same set of reductions.
                sb.AppendLine("where isnull(rz.processado,0) != 1 and rz_tot.cod_tot_parcial ");
                sb.AppendLine("in ( 'TI01', 'TI02', 'TI03', 'TI04', ");
                sb.AppendLine("'TI05', 'TI06', 'TI07', 'TI08', ");
                sb.AppendLine("'TI09', 'TI10', 'TI11', 'TI12', ");
                sb.AppendLine("'TI13', 'TI14', 'TI15', 'TI16', ");
                sb.AppendLine("'FI01', 'FI02', 'FI03', ");
                sb.AppendLine("'NI01', 'NI02', 'NI03', ");
                sb.AppendLine("'II01', 'II02', 'II03',");
                sb.AppendLine("'TS01', 'TS02', 'TS03', 'TS04', ");
                sb.AppendLine("'TS05', 'TS06', 'TS07', 'TS08', ");
                sb.AppendLine("'TS09', 'TS10', 'TS11', 'TS12', ");
                sb.AppendLine("'TS13', 'TS14', 'TS15', 'TS16', ");
                sb.AppendLine("'FS01', 'FS02', 'FS03', ");
                sb.AppendLine("'NS01', 'NS02', 'NS03', ");
                sb.AppendLine("'IS01', 'IS02', 'IS03') ");
                // Within one reduction, totalizers arrive in id order. For the letter totals, a
                // repeated label leaves the value of the last such row.
                sb.Append(" order by  rz.cod_pdv, rz.data_movto, rz.datahora_emissao, rz_tot.id_pdv_rz_totalizador ");

                DataSet ds = DataManager.dbSupervisorPdv.AsDataset(sb.ToString());

                // Naming the tables lets the rest of the method refer to them as rz and rz_tot.
                // This relies on the batch returning exactly these two result sets, in this order.
                ds.Tables[0].TableName = "rz";
                ds.Tables[1].TableName = "rz_tot";
                foreach (DataRow row in ds.Tables["rz"].Rows)
                {
                    MapaResumo mapaResumo = new MapaResumo();
                    // ID_RZ links the reduction to its totalizer rows and is the id flagged by
                    // AtualizaMapaProcessado.
                    int id_rz = Draberix.Framework.Core.ConvertType.ToInt32(row["ID_RZ"]);
                    // The ECF number comes from cdecfs in the main database, looked up by the
                    // reduction's serial number written as a quoted literal. With no match, NrECF
                    // is 0.
                    DataSet dsnumecf = DataManager.MainDatabase.AsDataset("select numecf from cdecfs where numserie = " + Draberix.Framework.Core.ConvertType.ToString(row["num_serie_ecf"]).ToQuoted());
                    int numecf = dsnumecf.Tables[0].Rows.Count > 0 ? Draberix.Framework.Core.ConvertType.ToInt32(dsnumecf.Tables[0].Rows[0]["numecf"]) : 0;


                    mapaResumo.CoCancelFiscal = Draberix.Framework.Core.ConvertType.ToInt32(row["CANCEL_FISCAL"]);
                    mapaResumo.CoInicial = Draberix.Framework.Core.ConvertType.ToInt32(row["coo_inicio"]);
                    mapaResumo.CoFinal = Draberix.Framework.Core.ConvertType.ToInt32(row["coo_final"]);
                    // Data is the reduction's movement date, the same value later stored as DtMapa
                    // in MapasProcessados.
                    mapaResumo.Data = Draberix.Framework.Core.ConvertType.ToDateTime(row["DTMAPA"]);
                    mapaResumo.GTInicial = Draberix.Framework.Core.ConvertType.ToDecimal(row["GTINICIAL"]);
                    mapaResumo.GTTotal = Draberix.Framework.Core.ConvertType.ToDecimal(row["GTTOTAL"]);
                    mapaResumo.NrECF = numecf;
                    mapaResumo.NrReducoes = Draberix.Framework.Core.ConvertType.ToInt32(row["NRREDUCOES"]);
                    mapaResumo.PDV = Draberix.Framework.Core.ConvertType.ToInt32(row["PDV"]);
                    mapaResumo.CoReinicio = Draberix.Framework.Core.ConvertType.ToInt32(row["REINICIO"]);

                    //zero ICMS
                    mapaResumo.Total = new MapaResumo._Total();
                    // Total is a new _Total for each map, so letter totals with no totalizer row
                    // keep their default, and the summed totals start from that default.
                    mapaResumo.Total.Bruto = Draberix.Framework.Core.ConvertType.ToDecimal(row["TOT_BRUTO"]);
                    mapaResumo.Total.Liquido = Draberix.Framework.Core.ConvertType.ToDecimal(row["TOT_LIQUIDO"]);
                    mapaResumo.Total.Cancelamento = Draberix.Framework.Core.ConvertType.ToDecimal(row["TOT_CANCELAMENTO"]);
                    mapaResumo.Total.Acrescimo = Draberix.Framework.Core.ConvertType.ToDecimal(row["TOT_ACRESCIMO"]);
                    mapaResumo.Total.Desconto = Draberix.Framework.Core.ConvertType.ToDecimal(row["TOT_DESCONTO"]);
                    mapaResumo.Total.TotalOperNF = Draberix.Framework.Core.ConvertType.ToDecimal(row["TOT_OPNF"]);
                    mapaResumo.Total.AcrescimoNF = Draberix.Framework.Core.ConvertType.ToDecimal(row["TOT_ACRESCIMONF"]);
                    mapaResumo.Total.DescontoNF = Draberix.Framework.Core.ConvertType.ToDecimal(row["TOT_DESCONTONF"]);
                    mapaResumo.Total.CancelamentoNF = Draberix.Framework.Core.ConvertType.ToDecimal(row["TOT_CANCELAMENTONF"]);

                    // When rz_tot is empty, the lookup is skipped for every reduction.
                    if (ds.Tables["rz_tot"].Rows.Count > 0)
                    {
                        // Field<int> reads id_pdv_rz as a non-nullable int and throws on a null
                        // value. Such an exception ends the whole pass through the outer catch.
                        var query = from p in ds.Tables["rz_tot"].AsEnumerable()
                                    where p.Field<int>("id_pdv_rz") == id_rz
                                    select p;

                        // CopyToDataTable throws on an empty sequence, hence the count check. A
                        // reduction without totalizers keeps only its header totals.
                        if (query.Count() > 0)
                        {
                            DataTable dtRzTot = query.CopyToDataTable();

                            foreach (DataRow row_tot in dtRzTot.Rows)
                            {
                                string tipo_tot_parcial = row_tot["cod_tot_parcial"].AsString();
                                // Letter labels are assigned, so a repeated label keeps the last
                                // value. The substitution, non-taxed and exempt labels are summed
                                // over their 01 to 03 variants; for example, ICMS-TOTSUBSTRIB-01
                                // with 10.00 and -02 with 5.50 give SubsTributaria 15.50. ISSQN
                                // labels have no case here and leave the totals unchanged.
                                switch (tipo_tot_parcial)
                                {
                                    case "ICMS-TA":
                                        mapaResumo.Total.TA = Draberix.Framework.Core.ConvertType.ToDecimal(row_tot["base_calculo"]);
                                        break;
                                    case "ICMS-TB":
                                        mapaResumo.Total.TB = ConvertType.ToDecimal(row_tot["base_calculo"]);
                                        break;
                                    case "ICMS-TC":
                                        mapaResumo.Total.TC = ConvertType.ToDecimal(row_tot["base_calculo"]);
                                        break;
                                    case "ICMS-TD":
                                        mapaResumo.Total.TD = ConvertType.ToDecimal(row_tot["base_calculo"]);
                                        break;
                                    case "ICMS-TE":
                                        mapaResumo.Total.TE = ConvertType.ToDecimal(row_tot["base_calculo"]);
                                        break;
                                    case "ICMS-TF":
                                        mapaResumo.Total.TF = ConvertType.ToDecimal(row_tot["base_calculo"]);
                                        break;
                                    case "ICMS-TG":
                                        mapaResumo.Total.TG = ConvertType.ToDecimal(row_tot["base_calculo"]);
                                        break;
                                    case "ICMS-TH":
                                        mapaResumo.Total.TH = ConvertType.ToDecimal(row_tot["base_calculo"]);
                                        break;
                                    case "ICMS-TI":
                                        mapaResumo.Total.TI = ConvertType.ToDecimal(row_tot["base_calculo"]);
                                        break;
                                    case "ICMS-TJ":
                                        mapaResumo.Total.TJ = ConvertType.ToDecimal(row_tot["base_calculo"]);
                                        break;
                                    case "ICMS-TK":
                                        mapaResumo.Total.TK = ConvertType.ToDecimal(row_tot["base_calculo"]);
                                        break;
                                    case "ICMS-TL":
                                        mapaResumo.Total.TL = ConvertType.ToDecimal(row_tot["base_calculo"]);
                                        break;
                                    case "ICMS-TM":
                                        mapaResumo.Total.TM = ConvertType.ToDecimal(row_tot["base_calculo"]);
                                        break;
                                    case "ICMS-TN":
                                        mapaResumo.Total.TN = ConvertType.ToDecimal(row_tot["base_calculo"]);
                                        break;
                                    case "ICMS-TO":
                                        mapaResumo.Total.TO = ConvertType.ToDecimal(row_tot["base_calculo"]);
                                        break;
                                    case "ICMS-TP":
                                        mapaResumo.Total.TP = ConvertType.ToDecimal(row_tot["base_calculo"]);
                                        break;
                                    case "ICMS-TOTSUBSTRIB-01":
                                    case "ICMS-TOTSUBSTRIB-02":
                                    case "ICMS-TOTSUBSTRIB-03":
                                        mapaResumo.Total.SubsTributaria = mapaResumo.Total.SubsTributaria + ConvertType.ToDecimal(row_tot["base_calculo"]);
                                        break;
                                    case "ICMS-TOTNTRIB-01":
                                    case "ICMS-TOTNTRIB-02":
                                    case "ICMS-TOTNTRIB-03":
                                        mapaResumo.Total.NaoTributado = mapaResumo.Total.NaoTributado + ConvertType.ToDecimal(row_tot["base_calculo"]);
                                        break;
                                    case "ICMS-TOTISENTO-01":
                                    case "ICMS-TOTISENTO-02":
                                    case "ICMS-TOTISENTO-03":
                                        mapaResumo.Total.Isento = mapaResumo.Total.Isento + ConvertType.ToDecimal(row_tot["base_calculo"]);
                                        break;
                                }
                            }
                        }
                    }

                    // MapaJaProcessado and getExistenciaMapa must both report false before
                    // anything is recorded or written.
                    if (!MapaJaProcessado(mapaResumo))
                    {
                        if (!getExistenciaMapa(mapaResumo))
                        {
                            DadosMapa dadosMapa = new DadosMapa();
                            dadosMapa.DtMapa = mapaResumo.Data;
                            dadosMapa.Pdv = mapaResumo.PDV;
                            // The date and PDV go into MapasProcessados before the write, so the
                            // entry is present whatever GravarMapaResumo returns.
                            MapasProcessados.Add(dadosMapa);

                            if (GravarMapaResumo(mapaResumo))
                            {
                                // If the reduction cannot be flagged, DeletaMapaNaoProcessado
                                // removes the highest-id row of cdmaparesumo. The reduction stays
                                // unflagged and is selected again on the next pass.
                                if (!AtualizaMapaProcessado(id_rz))
                                {
                                    DeletaMapaNaoProcessado();
                                }
                                else
                                {
                                    // Success is both logged and added to the process list, tagged
                                    // with the reduction id.
                                    Functions2.Log.Informacoes("S[ Mapa Resumo ] [ PROCESSADO ] " + id_rz.ToString());
                                    Functions2.PreenchelstProcessos("S[ Mapa Resumo ] [ PROCESSADO ] " + id_rz.ToString());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Functions2.Log.ExibeErro(ex, "Erro na recuperação dos dados de mapa resumo.");
                return false;
            }
            // ret is never lowered in this method, so the result is false only when an exception
            // reaches the catch. A map that fails to write leaves it true.
            return ret;
        }
        /// <summary>
        /// Flags one reduction as processed, so the select in ProcessaMapaResumo excludes it from
        /// then on.
        /// </summary>
        private bool AtualizaMapaProcessado(int idMapa)
        {
            bool ret = false;
            ret = DataManager.dbSupervisorPdv.ToModify("update exp_pdv_rz set processado = 1 where id_pdv_rz = " + idMapa.ToString());
            return ret;
        }
        /// <summary>
        /// Deletes the row with the largest id in cdmaparesumo. This matches the map just written
        /// only when no other row was inserted in between. Errors are logged and are not passed
        /// back to the caller.
        /// </summary>
        private void DeletaMapaNaoProcessado()
        {
            try
            {
                DataSet ds = DataManager.MainDatabase.AsDataset("select max(id) as id from cdmaparesumo");
                DataManager.MainDatabase.SQL("Delete from cdmaparesumo where id = " + Draberix.Framework.Core.ConvertType.ToInt32(ds.Tables[0].Rows[0]["id"]));
            }
            catch (Exception ex)
            {
                Functions2.Log.ExibeErro(ex, "Erro no cancelamento do processamento dos dados de mapa resumo.");
            }
        }

        /// <summary>
        /// Reads every sale file in the server folder and skips files that are in use or carry
        /// another extension. Each remaining file is written as a new sale, used to update a
        /// training sale, handled as a duplicate, or set aside; the file is deleted only after a
        /// successful write. Returns false only when setup fails, such as reading the version file
        /// or listing the folder.
        /// </summary>
        private bool ProcessaVDA()
        {
            try
            {
                // The version file is read from the directory of the calling assembly and
                // converted to an integer. Sale files built for a newer version are refused below.
                Assembly assembly = Assembly.GetCallingAssembly();

                //Tratamento adcionado devido a versão do banco de dados ser maior que a do STV
                int versaoSTV = Draberix.Class.ConvertValue.ToInt(File.ReadAllText(Path.GetDirectoryName(assembly.Location) + "\\LastUpdateSQL"));

                // With a three-character extension in the pattern, GetFiles also matches longer
                // extensions that start with it, so ExtensaoCorreta is checked again for each file
                // with the exact extension.
                string[] arquivos = Directory.GetFiles(DataManager.Parameters.Stv.PastaServer, "*.vda");

                // An empty folder returns before the one-second pause.
                if (arquivos.Length == 0)
                    return true;

                //Aguarda 1 segundo para garantir que o arquivo seja processado na ordem em que foi gerado
                Thread.Sleep(1000);

                for (Int32 i = 0; i < arquivos.Length; i++)
                {
                    try
                    {
                        // A file in use is skipped and picked up on a later pass. A stop request
                        // ends the loop at the next file that passes these two checks.
                        if (Draberix.Functions.Files.InUse(arquivos[i])) continue;
                        if (!ExtensaoCorreta(arquivos[i], ".vda")) continue;
                        if (Functions2.Principal.Parar) break;


                        Functions2.Log.Informacoes("Processando arquivo de venda: " + Path.GetFileName(arquivos[i]));

                        ClsSerializar._VendaPDV venda = new ClsSerializar._VendaPDV();
                        int id_venda = 0;
                        bool itensValidos;

                        // A file that cannot be deserialized goes to EnviarLixo, is logged, and
                        // processing moves on to the next file.
                        if (!Deserializar.VDA(ref venda, arquivos[i]))
                        {
                            EnviarLixo(arquivos[i]);

                            string arquivo = Path.GetFileName(arquivos[i]);
                            exibeErroGravaLog("[ VDA ] [ NULO ]  " + arquivo);

                            continue;
                        }

                        //Limpa cache se exceder o limite configurado.
                        if (CuponsProcessados.Count > DataManager.Parameters.Stv.NrVendasCache)
                        {
                            // One entry is trimmed per file, oldest first. With NrVendasCache 100
                            // and 101 entries, one is removed before this file may add another, so
                            // the list stays at most one over the limit.
                            CuponsProcessados.RemoveAt(0);
                        }

                        itensValidos = false;
                        // itensValidos selects the branch below. It stays false when the package
                        // is newer than this program or when ValidaItens fails, and the else-if
                        // then tells those two cases apart.
                        if (!CupomJaProcessado(venda))
                        {
                            List<String> listaErro = new List<string>();
                            // With versaoSTV 250, a package with LastUpdateSql 250 is validated,
                            // while one with 251 skips validation and ends in the
                            // incompatible-version branch.
                            if (versaoSTV >= venda.InfoVenda.LastUpdateSql)
                            {
                                itensValidos = ValidaItens(venda.ItensCupom, ref listaErro);

                                if (itensValidos)
                                {
                                    DadosCupom dadosCupom = new DadosCupom();
                                    dadosCupom.Coo = venda.InfoCaixa.Coo;
                                    dadosCupom.DhAtual = venda.InfoCaixa.DtHrAtual;
                                    dadosCupom.Pdv = venda.InfoCaixa.PDV;
                                    dadosCupom.TipoVda = venda.InfoVenda.TipoVda;
                                    dadosCupom.Serie = venda.InfoCaixa.Serie;
                                    // The receipt is cached before it is written. On a failed
                                    // write, RemoveAt(Count - 1) removes this entry, because the
                                    // trim above ran earlier in the same iteration.
                                    CuponsProcessados.Add(dadosCupom);
                                }
                            }


                            if (itensValidos)
                            {
                                // When the receipt already exists in the database,
                                // getExistenciaCupom returns its id in id_venda.
                                if (getExistenciaCupom(venda, out id_venda))
                                {

                                    // When getStatusCupom is true, the file is a duplicate. It is
                                    // moved to the not-processed folder and logged with its PDV,
                                    // emission time, COO, type and ECF serial.
                                    if (getStatusCupom(id_venda))
                                    {
                                        EnviaNaoProcessados(arquivos[i]);

                                        // getDbDateValue formats the emission time for the log in
                                        // the database's complete date-time form.
                                        string dtatual = DataManager.MainDatabase.getDbDateValue(Draberix.Database.enmTypeDateField.DhHrCompleto, venda.InfoCaixa.DtHrAtual);
                                        List<string> lstring = new List<string>();
                                        lstring.Add("[ VDA ] [ DUPLICIDADE => PDV " + venda.InfoCaixa.PDV.ToString() + " DTEMISSAO " + dtatual + " COO " + venda.InfoCaixa.Coo.ToString() + " TIPO " + venda.InfoVenda.TipoVda.ToString() + " ECF " + venda.InfoCaixa.NumeroSerieEcf + " ]");
                                        lstring.Add("[ VDA ] [ NÃO PROCESSADO ]  " + Path.GetFileName(arquivos[i]));
                                        exibeErroGravaLog(lstring);
                                    }
                                    else
                                    {
                                        // A cancelled copy of an existing receipt goes to
                                        // CancelaCupomDuplicadoFechamentoEspecial with the
                                        // existing id. A non-cancelled copy is logged as a
                                        // duplicate.
                                        if (venda.Cancelado)
                                        {
                                            CancelaCupomDuplicadoFechamentoEspecial(venda, id_venda);
                                        }
                                        else
                                        {
                                            EnviaNaoProcessados(arquivos[i]);

                                            string dtatual = DataManager.MainDatabase.getDbDateValue(Draberix.Database.enmTypeDateField.DhHrCompleto, venda.InfoCaixa.DtHrAtual);
                                            List<string> lstring = new List<string>();
                                            lstring.Add("[ VDA ] [ DUPLICIDADE => PDV " + venda.InfoCaixa.PDV.ToString() + " DTEMISSAO " + dtatual + " COO " + venda.InfoCaixa.Coo.ToString() + " TIPO " + venda.InfoVenda.TipoVda.ToString() + " ECF " + venda.InfoCaixa.NumeroSerieEcf + " ]");
                                            lstring.Add("[ VDA ] [ NÃO PROCESSADO ]  " + Path.GetFileName(arquivos[i]));
                                            exibeErroGravaLog(lstring);
                                        }
                                    }
                                }
                                else
                                {
                                    // idFinanceiro and codCliente are kept so that a failed write
                                    // can pass them, together with id_venda, to
                                    // EnviaNaoProcessados.
                                    int? idFinanceiro = null;
                                        
                                    //Gravação dos dados de venda.
                                    int? codCliente = venda.InfoVenda.DadosCliente.CodCli;

                                    //Verifica se é vda de treinamento
                                    int idVdaTreinamento = 0;
                                    // The training lookup runs only when the sale carries a
                                    // nonzero external id; otherwise the sale is written as new.
                                    if (venda.InfoVenda.Id_Externo != 0 && getExistenciaCupomTreinamento(venda, out idVdaTreinamento))
                                    {
                                        //Atualiza venda
                                        if (AtualizarVdaPdv(venda, idVdaTreinamento))
                                        {
                                            // The file is deleted only after a successful update.
                                            // On failure it is moved to the not-processed folder
                                            // instead.
                                            File.Delete(arquivos[i]); //Deleta arquivo da pasta.
                                            Functions2.PreenchelstProcessos("[ VDA ] [ PROCESSADO ]  " + Path.GetFileName(arquivos[i]));
                                        }
                                        else
                                        {
                                            // The cache entry added for this receipt is dropped
                                            // before the file is moved aside.
                                            CuponsProcessados.RemoveAt(CuponsProcessados.Count - 1);
                                            EnviaNaoProcessados(arquivos[i]);
                                            exibeErroGravaLog(new List<string>() { "[ VDA ] [ ERRO AO ATUALIZAR AS INFORMAÇÕES ]", "[ VDA ] [ NÃO PROCESSADO ]  " + Path.GetFileName(arquivos[i]) });
                                        }
                                    }
                                    else //Não é vda de treinamento
                                    {
                                        //Grava VDA no datamodulo
                                        if (GravarVdaPdv(out id_venda, venda, out idFinanceiro, false, false))
                                        {
                                            File.Delete(arquivos[i]); //Deleta arquivo da pasta.
                                            Functions2.PreenchelstProcessos("[ VDA ] [ PROCESSADO ]  " + Path.GetFileName(arquivos[i]));
                                        }
                                        else
                                        {
                                            CuponsProcessados.RemoveAt(CuponsProcessados.Count - 1);
                                            EnviaNaoProcessados(arquivos[i], id_venda, codCliente, idFinanceiro);
                                            exibeErroGravaLog(new List<string>() { "[ VDA ] [ ERRO AO GRAVAR AS INFORMAÇÕES ]", "[ VDA ] [ NÃO PROCESSADO ]  " + Path.GetFileName(arquivos[i]) });
                                        }

                                    }

                                }
                            }
                            else if (versaoSTV < venda.InfoVenda.LastUpdateSql)
                            {
                                EnviaNaoProcessados(arquivos[i]);

                                List<string> lstring = new List<string>();
                                lstring.Add("[ VDA ] [ VERSÃO DO PACOTE (" + venda.InfoVenda.LastUpdateSql.ToString() + ") INCOMPATÍVEL COM ESTA VERSÃO DO STV (" + versaoSTV.ToString() + ") ]");
                                lstring.Add("[ VDA ] [ NÃO PROCESSADO ]  " + Path.GetFileName(arquivos[i]));
                                exibeErroGravaLog(lstring);

                            }
                            else
                            {
                                // Otherwise validation failed, and the messages collected by
                                // ValidaItens follow the file name in the log.
                                EnviaNaoProcessados(arquivos[i]);

                                List<string> lstring = new List<string>();
                                lstring.Add("[ VDA ] [ NÃO PROCESSADO ]  " + Path.GetFileName(arquivos[i]));
                                lstring.AddRange(listaErro);
                                exibeErroGravaLog(lstring);
                            }
                        }
                        else
                        {
                            //Envia para pasta de não processados
                            EnviaNaoProcessados(arquivos[i]);
                            // A receipt reported by CupomJaProcessado is moved aside without any
                            // database write.
                            exibeErroGravaLog(new List<string>() { "[ VDA ] [ ARQUIVO JÁ PROCESSADO ANTERIORMENTE ]", "[ VDA ] [ NÃO PROCESSADO ]  " + Path.GetFileName(arquivos[i]) });
                        }
                    }
                    catch (Exception ex)
                    {
                        //Tenta processar o próximo arquivo
                        exibeErroGravaLog(new List<string>() { "[ VDA ] [ ERRO AO PROCESSAR O ARQUIVO ] " + ex.Message, "[ VDA ] [ NÃO PROCESSADO ]  " + Path.GetFileName(arquivos[i]) });
                    }
                }

                // The per-file catch logs the message and continues, so the method returns true
                // here even when some files failed.
                return true;
            }
            catch (Exception ex)
            {
                Functions2.Log.ExibeErro(ex, "Erro ao processar o arquivo de vendas.");
                return false;
            }
        }

        /// <summary>
        /// Reads every cancellation file in the server folder, applies it with CancelaCupomBanco,
        /// and deletes the file on success. Unlike ProcessaCancelamento, it passes a sale id of 0
        /// and empty strings for the document model and justification.
        /// </summary>
        private bool ProcessaCNC()
        {
            ClsSerializar.CancelRecord cnc;

            try
            {
                string[] arquivos = Directory.GetFiles(DataManager.Parameters.Stv.PastaServer, "*.cnc");

                if (arquivos.Length == 0)
                    return true;

                //Aguarda 1 segundo para garantir que o arquivo seja processado na ordem em que foi gerado
                Thread.Sleep(1000);

                for (Int32 i = 0; i < arquivos.Length; i++)
                {
                    try
                    {
                        if (Draberix.Functions.Files.InUse(arquivos[i])) continue;
                        if (!ExtensaoCorreta(arquivos[i], ".cnc")) continue;
                        if (Functions2.Principal.Parar) break;

                        Functions2.Log.Informacoes("Processando arquivo de cancelamento: " + Path.GetFileName(arquivos[i]));

                        // A new record is created for each file, so no field carries over from the
                        // previous one.
                        cnc = new ClsSerializar.CancelRecord();
                        // Unreadable files go to EnviarLixo and are listed in the error list.
                        if (!Deserializar.CNC(ref cnc, arquivos[i]))
                        {
                            EnviarLixo(arquivos[i]);
                            Functions2.PreenchelstErros("[ CNC ] [ NULO ]  " + Path.GetFileName(arquivos[i]));

                            continue;
                        }

                        // A failed cancellation leaves the file in the folder, so the next pass
                        // tries it again.
                        if (CancelaCupomBanco(cnc, 0, "", ""))
                        {
                            File.Delete(arquivos[i]);
                            Functions2.PreenchelstProcessos("[ CNC ] [ PROCESSADO ] " + Path.GetFileName(arquivos[i]));
                        }
                        else
                            Functions2.PreenchelstProcessos("[ CNC ] [ NÃO PROCESSADO ] " + Path.GetFileName(arquivos[i]));
                    }
                    catch
                    {
                        //Tenta processar o próximo arquivo
                    }
                }

                // Exceptions from a single file are caught without logging and the loop continues.
                // The result is true whenever the folder could be listed.
                return true;
            }
            catch (Exception ex)
            {
                Functions2.Log.ExibeErro(ex, "Não foi possível processar os arquivos de cancelamento.");
                return false;
            }
        }
    }
}
