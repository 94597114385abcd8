/*
 * Business rules for a cash-register closing. It checks whether a closing is the last one still
 * pending for its movement date, builds the related DataSet for export, computes per-mesa averages
 * and flags the closing as sent. ConsolidarDadosById stores the closing in
 * dadosFechamento.fechamento before its other reads, and GetFechamentoComanda depends on that
 * field. Most methods catch exceptions and return a neutral value, usually logging to Log.
 * InternalSolusService calls the check and the consolidation, sends the result, and calls
 * SetInfoFechamentoProcessado only when the send succeeds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using Draberix.Class;
using Draberix.Solus.Service.Abstratas;
using Draberix.Solus.Service.Interfaces;
using Draberix.Solus.Service.Models;

namespace Draberix.Solus.Service.Controle
{
    class blFechamentoCaixa : ServiceBase
    {
        /// <summary>
        /// Data object built with the same attributes. ConsolidarDadosById sets its fechamento
        /// field and GetFechamentoComanda reads it.
        /// </summary>
        public dlFechamentoCaixa dadosFechamento;

        public blFechamentoCaixa(IServiceAttributes att) : base(att)
        {
            dadosFechamento = new dlFechamentoCaixa(att);
        }

        /// <summary>
        /// Verifica se todos os pdv's instalados fecharam o caixa e se todos os pdv confirmaram o recebimento do pacote.
        /// </summary>
        /// <param name="idFechamento">Identificado do fechamento a ser averiguado as condições de envio para o servidor da web.</param>
        /// <returns>Retorna verdadeiro se todos os PDV's fecharam caixa.</returns>
        public bool IsTodosFechamentosProcessados(int idFechamento)
        {
            try
            {
                // When IDFECHAMENTO is zero or less, nothing is checked and the method returns
                // false.
                mlFechamentoCaixa fechamento = dadosFechamento.GetStructFechamentoById(idFechamento);
                if (fechamento.IDFECHAMENTO > 0)
                {
                    List<int> pdvsInstalados = new List<int>();
                    List<int> pdvsCaixaFechado = new List<int>();
                    List<int> idsFechamento = new List<int>();

                    Boolean todosPDVsProcessados = true;
                    DataSet dtsPDVsInstalados = new dlPDV(this).GetPDVsInstalados();
                    // These are the closings of every PDV that share this closing's DTMOVTO. The
                    // PROCESSADO_SOLUSWEBSERVICE column read below is the flag that
                    // SetInfoFechamentoProcessado sets.
                    DataSet dtsPDVsCaixaFechado = dadosFechamento.GetPDVsFechamentoByDtMovto(fechamento.DTMOVTO);

                    for (int row = 0; row < dtsPDVsInstalados.Tables[0].Rows.Count; row++)
                    {
                        int pdvAtual = ConvertValue.ToInt("PDV", row, dtsPDVsInstalados);
                        pdvsInstalados.Add(pdvAtual);
                    }

                    for (int row = 0; row < dtsPDVsCaixaFechado.Tables[0].Rows.Count; row++)
                    {
                        int pdvAtual = ConvertValue.ToInt("PDV", row, dtsPDVsCaixaFechado);
                        Boolean recebidoWeb = ConvertValue.ToBool("PROCESSADO_SOLUSWEBSERVICE", row, dtsPDVsCaixaFechado);
                        int idFechamentoAtual = ConvertValue.ToInt("IDFECHAMENTO", row, dtsPDVsCaixaFechado);
                        pdvsCaixaFechado.Add(pdvAtual);
                        // Every closing adds its PDV to pdvsCaixaFechado, but only closings not
                        // yet flagged as received go into idsFechamento.
                        if (!recebidoWeb) idsFechamento.Add(idFechamentoAtual);
                    }

                    // Any installed PDV with no closing on that date makes the result false.
                    // Duplicates in either list do not change the outcome.
                    pdvsInstalados.ForEach(pdv =>
                    {
                        if (!pdvsCaixaFechado.Exists(p => pdv == p)) todosPDVsProcessados = false;
                    });

                    // Exactly one closing may still be unsent, and it must be the one asked about.
                    // Example: installed PDVs are 1 and 2; PDV 1 closed as id 10, already flagged,
                    // and PDV 2 closed as id 11, not flagged. For id 11, idsFechamento is [11] and
                    // the result is true. For id 10 the result is false. If neither were flagged
                    // the count is 2 and the result is false.
                    if (todosPDVsProcessados)
                    {
                        if (idsFechamento.Count == 1)
                        {
                            if (!idsFechamento.Exists(id => id == idFechamento)) todosPDVsProcessados = false;
                        }
                        else todosPDVsProcessados = false;
                    }

                    return todosPDVsProcessados;
                }
            }
            catch (Exception exceptionDetail)
            {
                // Errors are logged and reported as false, the same answer as an incomplete day.
                Log.WriteEntry(exceptionDetail.Message, EventLogEntryType.Error);
            }
            return false;
        }
        
        /// <summary>
        /// Consolida os dados para uma exportação.
        /// </summary>
        /// <param name="idFechamento">Id do registro de fechamento a ser consolidado.</param>
        /// <returns>Retorna um Dataset com os dados consolidados.</returns>
        public DataSet ConsolidarDadosById(int idFechamento)
        {
            // Returned with no tables when the closing is not found or any step throws. The caller
            // checks Tables.Count before sending.
            DataSet dtsResult = new DataSet();
            try
            {
                // Must be set first, because GetFechamentoComanda reads this field and adds its
                // row only when IDFECHAMENTO is positive.
                dadosFechamento.fechamento = dadosFechamento.GetStructFechamentoById(idFechamento);
                if (dadosFechamento.fechamento.IDFECHAMENTO > 0)
                {
                    int i = 0;
                    // Copy is needed because a DataTable can belong to only one DataSet, and
                    // adding one owned by another set throws. This table is the parent: its first
                    // column becomes the primary key that every relation below points to.
                    dtsResult.Tables.Add(dadosFechamento.GetFechamento().Tables[0].Copy());
                    dtsResult.Tables[i].TableName = "pdv_fechamento_caixa";
                    dtsResult.Tables[0].PrimaryKey = new DataColumn[] { dtsResult.Tables[0].Columns[0] };

                    dtsResult.Tables.Add(dadosFechamento.GetDiferencaFormasPagtoById(idFechamento).Tables[0].Copy());
                    // ++i moves the index to the table just added. The name must be set before
                    // RelacionarTabelas, because the relation name is built from both table names.
                    dtsResult.Tables[++i].TableName = "pdv_fechamento_diferenca_forma";
                    // Each child table is linked by its first column to the parent key. A failed
                    // link is logged by the controller, and the table stays in the set without a
                    // relation.
                    controller.RelacionarTabelas(dtsResult.Tables[i], dtsResult.Tables[0].PrimaryKey[0], dtsResult.Tables[i].Columns[0]);

                    dtsResult.Tables.Add(dadosFechamento.GetDiferencaProdutosById(idFechamento).Tables[0].Copy());
                    dtsResult.Tables[++i].TableName = "pdv_fechamento_diferenca_item";
                    controller.RelacionarTabelas(dtsResult.Tables[i], dtsResult.Tables[0].PrimaryKey[0], dtsResult.Tables[i].Columns[0]);

                    dtsResult.Tables.Add(dadosFechamento.GetGenerosVendidosByFechamento().Tables[0].Copy());
                    dtsResult.Tables[++i].TableName = "pdv_fechamento_genero";
                    controller.RelacionarTabelas(dtsResult.Tables[i], dtsResult.Tables[0].PrimaryKey[0], dtsResult.Tables[i].Columns[0]);

                    dtsResult.Tables.Add(dadosFechamento.GetGruposVendidos().Tables[0].Copy());
                    dtsResult.Tables[++i].TableName = "pdv_fechamento_grupo";
                    controller.RelacionarTabelas(dtsResult.Tables[i], dtsResult.Tables[0].PrimaryKey[0], dtsResult.Tables[i].Columns[0]);

                    dtsResult.Tables.Add(dadosFechamento.GetSubGruposVendidos().Tables[0].Copy());
                    dtsResult.Tables[++i].TableName = "pdv_fechamento_subgrupo";
                    controller.RelacionarTabelas(dtsResult.Tables[i], dtsResult.Tables[0].PrimaryKey[0], dtsResult.Tables[i].Columns[0]);

                    dtsResult.Tables.Add(dadosFechamento.GetProdutosVendidos().Tables[0].Copy());
                    dtsResult.Tables[++i].TableName = "pdv_fechamento_produto";
                    controller.RelacionarTabelas(dtsResult.Tables[i], dtsResult.Tables[0].PrimaryKey[0], dtsResult.Tables[i].Columns[0]);

                    dtsResult.Tables.Add(dadosFechamento.GetVendasGarcom().Tables[0].Copy());
                    dtsResult.Tables[++i].TableName = "pdv_fechamento_venda_comissao";
                    controller.RelacionarTabelas(dtsResult.Tables[i], dtsResult.Tables[0].PrimaryKey[0], dtsResult.Tables[i].Columns[0]);

                    dtsResult.Tables.Add(dadosFechamento.GetSangriasByFechamento().Tables[0].Copy());
                    dtsResult.Tables[++i].TableName = "pdv_fechamento_sangria";
                    controller.RelacionarTabelas(dtsResult.Tables[i], dtsResult.Tables[0].PrimaryKey[0], dtsResult.Tables[i].Columns[0]);

                    // This table is assembled in this class from the counts and averages computed
                    // here.
                    dtsResult.Tables.Add(GetFechamentoComanda().Tables[0].Copy());
                    dtsResult.Tables[++i].TableName = "pdv_fechamento_comanda";
                    controller.RelacionarTabelas(dtsResult.Tables[i], dtsResult.Tables[0].PrimaryKey[0], dtsResult.Tables[i].Columns[0]);

                    dtsResult.Tables.Add(dadosFechamento.GetProdutosCanceladosComanda().Tables[0].Copy());
                    dtsResult.Tables[++i].TableName = "pdv_fechamento_comanda_produto_cancelado";
                    controller.RelacionarTabelas(dtsResult.Tables[i], dtsResult.Tables[0].PrimaryKey[0], dtsResult.Tables[i].Columns[0]);
                }
            }
            catch (Exception ex) 
            {
                Log.WriteEntry(ex.Message, EventLogEntryType.Error);
                // Drops any tables added before the failure, so the caller never receives a
                // partial export.
                dtsResult = new DataSet();
            }
            return dtsResult;
        }

        /// <summary>
        /// Flags the closing as received by the web service, so later IsTodosFechamentosProcessados
        /// checks no longer count it as pending. A false result from ToModify is logged with
        /// LastError, not thrown.
        /// </summary>
        public void SetInfoFechamentoProcessado(int idFechamento)
        {
            if (!Db.ToModify(@"update fechamentocaixa " +
                  @"set processado_soluswebservice = " + Dbu.QuotedStr("S") +
                  @" where idfechamento = " + idFechamento))
            {
                Log.WriteEntry(Db.LastError, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Returns the average stay per paid mesa as TimeSpan text. Example: 2:30:00 over 4 paid
        /// mesas is 9000 s / 4, giving 00:37:30. With zero paid mesas the divisor becomes 1 and the
        /// total is returned. Any error yields 00:00:00 without logging.
        /// </summary>
        private string GetPermanenciaMediaMesa()
        {
            try
            {
                TimeSpan tsResult;
                TimeSpan tsTotalPermanencia = dadosFechamento.GetTotalPermanenciaMesa();
                int intNrMesasPagas = dadosFechamento.GetNumeroTotalMesasPagas();

                tsResult = TimeSpan.FromTicks(tsTotalPermanencia.Ticks / (intNrMesasPagas == 0 ? 1 : intNrMesasPagas));

                return tsResult.ToString();
            }
            catch
            {
                return new TimeSpan(0,0,0).ToString();
            }

        }

        /// <summary>
        /// Recupera o valor do Ticket Médio por Cliente por Mesa.
        /// </summary>
        /// <returns>Valor Decimal</returns>
        public decimal GetVlrTicketMedioClienteMesa()
        {
            try
            {
                decimal TKC = 0;
                decimal vlrTotalMesasPagas = 0;
                int intTotalPessoasMesaPagas = 0;
                
                intTotalPessoasMesaPagas = dadosFechamento.GetNumeroTotalPessoasMesasPagas();
                vlrTotalMesasPagas = dadosFechamento.GetVlrTotalMesasPagas();
                
                // Zero people makes the divisor 1, so the total value itself is returned. Example:
                // 300.00 over 12 people gives 25.00.
                TKC = (vlrTotalMesasPagas / (intTotalPessoasMesaPagas == 0 ? 1 : intTotalPessoasMesaPagas));

                return TKC;
                
            }
            catch(Exception ex)
            {
               Log.WriteEntry(ex.Message, EventLogEntryType.Error);
            }
            // Reached only after an exception, which has already been logged.
            return 0;
        }

        /// <summary>
        /// Recupera o valor do Ticket Médio por Mesas Pagas.
        /// </summary>
        /// <returns>Valor Decimal</returns>
        public decimal GetVlrTicketMedioMesasPagas()
        {
            try
            {
                int TotalMesasPagas = dadosFechamento.GetNumeroTotalMesasPagas();
                decimal vlrTotalMesasPagas = dadosFechamento.GetVlrTotalMesasPagas();
                decimal TKM = 0;
                
                // Both values must be positive, otherwise 0 is returned. Example: 300.00 over 4
                // paid mesas gives 75.00.
                if(TotalMesasPagas > 0 && vlrTotalMesasPagas > 0)
                    TKM = (vlrTotalMesasPagas / (TotalMesasPagas == 0 ? 1 : TotalMesasPagas));

                return TKM;
            }
            catch (Exception ex)
            {
                Log.WriteEntry(ex.Message, EventLogEntryType.Error);
            }
            return 0;
        }

        private DataSet GetFechamentoComanda()
        {
            DataSet dtsComandaFechamento = new DataSet();
            
            // One empty table is added up front, so the returned set always has a Tables[0] for
            // ConsolidarDadosById to copy, even when no row is written.
            dtsComandaFechamento.Tables.Add();
            
            try
            {
                // Relies on ConsolidarDadosById having set dadosFechamento.fechamento; otherwise
                // the table stays without columns or rows.
                if (dadosFechamento.fechamento.IDFECHAMENTO > 0)
                {
                    int TKC_TotalPessoas = dadosFechamento.GetNumeroTotalPessoasMesasPagas();
                    int TKM_TotalMesasPagas = dadosFechamento.GetNumeroTotalMesasPagas();
                    decimal vlrTotalMesasPagas = dadosFechamento.GetVlrTotalMesasPagas();
                    decimal vlrTicketMedio = GetVlrTicketMedioMesasPagas();
                    decimal vlrTicketMedioClienteMesa = GetVlrTicketMedioClienteMesa();
                    string tempoTotalPermanencia = dadosFechamento.GetTotalPermanenciaMesa().ToString();
                    string tempoMedioPermanencia = GetPermanenciaMediaMesa();
                    
                   
                    if(dtsComandaFechamento.Tables.Count > 0)
                    {
                        dtsComandaFechamento.Tables[0].Columns.Add("idfechamento", typeof(int));
                        dtsComandaFechamento.Tables[0].Columns.Add("qtd_total_pessoas_mesas_pagas", typeof(int));
                        dtsComandaFechamento.Tables[0].Columns.Add("qtd_total_mesas_pagas", typeof(int));
                        dtsComandaFechamento.Tables[0].Columns.Add("vlr_total_mesas_pagas", typeof(decimal));
                        dtsComandaFechamento.Tables[0].Columns.Add("vlr_ticket_medio_mesas", typeof(decimal));
                        dtsComandaFechamento.Tables[0].Columns.Add("vlr_ticket_medio_clientes", typeof(decimal));
                        dtsComandaFechamento.Tables[0].Columns.Add("tempo_medio_permanencia_mesas", typeof(string));
                        dtsComandaFechamento.Tables[0].Columns.Add("tempo_total_permanencia_mesas", typeof(string));

                        // Values are positional and must follow the column order above, with the
                        // average time before the total.
                        dtsComandaFechamento.Tables[0].Rows.Add(dadosFechamento.fechamento.IDFECHAMENTO, 
                                                                TKC_TotalPessoas, 
                                                                TKM_TotalMesasPagas,
                                                                vlrTotalMesasPagas,
                                                                vlrTicketMedio,
                                                                vlrTicketMedioClienteMesa,
                                                                tempoMedioPermanencia,
                                                                tempoTotalPermanencia);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteEntry(ex.Message, EventLogEntryType.Error);
            }
            return dtsComandaFechamento;
        }
    }
}
