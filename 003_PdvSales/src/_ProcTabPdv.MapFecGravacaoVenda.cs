/*
 * Imports map-summary (.map) and till-closing (.fec) files left in the server folder, and writes
 * point-of-sale sales with their items, payment forms and card-transaction data into the database.
 * Each file goes through the same path: skip it if busy or badly named, deserialize it, check for
 * duplicates, write it, then delete it on success or move it aside on failure. The sale writers
 * all build their statements in the shared DataManager.SqlAssistant, which each one clears and
 * fills in turn, so one writer must finish its Insert or Update before the next starts.
 * GravarVdaPdv writes the VDAPDV header first because every child row needs the id that insert
 * returns.
 */
using Draberix.Database;
using Draberix.Functions;
using Draberix.Solus;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace PdvSales
{
    public partial class _ProcTabPdv
    {
        #region [ Funções ]

        /// <summary>
        /// Handles every .map file found in one pass and returns false only when something outside
        /// the per-file try throws, such as listing the folder. A file that fails on its own is
        /// logged and the loop moves on to the next file.
        /// </summary>
        private bool ProcessaMAP()
        {
            try
            {
                // Directory.GetFiles treats a three-character extension pattern as a prefix, so
                // "*.map" also matches names like "x.mapx". ExtensaoCorreta checks the extension
                // again further down.
                string[] filesList = Directory.GetFiles(DataManager.Parameters.Stv.PastaServer, "*.map");

                if (filesList.Length > 0)
                {
                    // Waits one second, and only when at least one file was found, before it
                    // starts reading any file.
                    Thread.Sleep(1000);

                    for (int i = 0; i < filesList.Length; i++)
                    {
                        try
                        {
                            // A file that Files.InUse reports as busy stays in the folder and is
                            // picked up again on a later pass.
                            if (Files.InUse(filesList[i]))
                                continue;

                            if (!ExtensaoCorreta(filesList[i], ".map"))
                                continue;

                            // Caps the in-memory list of handled maps. When the count goes above
                            // 100 the oldest entry is removed before a new one is added, so the
                            // list never holds more than 101 entries.
                            if (MapasProcessados.Count > 100)
                                MapasProcessados.RemoveAt(0);

                            // The stop flag is checked once per file, after the cheap skips, so a
                            // stop request ends the loop before the next file is deserialized.
                            if (Functions2.Principal.Parar)
                                break;

                            Functions2.Log.Informacoes("Processando arquivo do mapa resumo: " + Path.GetFileName(filesList[i]));

                            ClsSerializar.MapaResumo MapaResumo = new ClsSerializar.MapaResumo();
                            // A file that cannot be deserialized goes to EnviarLixo, not to the
                            // not-processed folder, and is logged as null.
                            if (!Deserializar.MAP(ref MapaResumo, filesList[i]))
                            {
                                EnviarLixo(filesList[i]);
                                Functions2.PreenchelstErros("[ MAP ] [ NULO ]  " + Path.GetFileName(filesList[i]));
                                continue;
                            }

                            // VALIDA SE O MAPA JÁ FOI PROCESSADO ANTERIORMENTE
                            if (MapaJaProcessado(MapaResumo))
                            {
                                // Runs when MapaJaProcessado matches the map. The file is moved
                                // aside and never written.
                                EnviaNaoProcessados(filesList[i]);
                                exibeErroGravaLog(new List<string>() { "[ MAP ] [ ARQUIVO JÁ PROCESSADO ANTERIORMENTE ]", "[ MAP ] [ NÃO PROCESSADO ]  " + Path.GetFileName(filesList[i]) });
                                continue;
                            }

                            // CONSULTA SE O MAPA JÁ EXISTE
                            if (getExistenciaMapa(MapaResumo))
                            {
                                EnviaNaoProcessados(filesList[i]);
                                // getExistenciaMapa found a stored map for the same data. The date
                                // is formatted in the database's date style only so the duplicate
                                // message can show PDV, date and ECF number.
                                string DtFormatada = DataManager.MainDatabase.getDbDateValue(enmTypeDateField.Date, MapaResumo.Data);

                                List<string> listErros = new List<string>();

                                listErros.Add("[ MAP ] [ DUPLICIDADE => PDV " + MapaResumo.PDV.ToString() + " DTMAPA " + DtFormatada + " NRECF " + MapaResumo.NrECF.ToString() + " ]");
                                listErros.Add("[ MAP ] [ NÃO PROCESSADO ]  " + Path.GetFileName(filesList[i]));
                                exibeErroGravaLog(listErros);
                                continue;
                            }

                            // The date/PDV pair is recorded before the write is attempted, so it
                            // stays in MapasProcessados whether GravarMapaResumo succeeds or
                            // fails.
                            DadosMapa Mapa = new DadosMapa();
                            Mapa.DtMapa = MapaResumo.Data;
                            Mapa.Pdv = MapaResumo.PDV;
                            MapasProcessados.Add(Mapa);

                            // GRAVA O MAPA
                            if (GravarMapaResumo(MapaResumo))
                            {
                                // The file is deleted only after a successful write, so any file
                                // still in the folder has not been imported yet.
                                System.IO.File.Delete(filesList[i]);
                                Functions2.PreenchelstProcessos("[ MP ] [ PROCESSADO ] " + Path.GetFileName(filesList[i]));
                            }
                            else
                            {
                                // A failed write moves the file with EnviaNaoProcessados, so the
                                // next pass does not retry it.
                                EnviaNaoProcessados(filesList[i]);
                                Functions2.PreenchelstProcessos("[ MP ] [ NÃO PROCESSADO ] " + Path.GetFileName(filesList[i]));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Exceptions from one file are logged with its name and do not stop
                            // the loop. The file itself is left wherever the failing step left it.
                            exibeErroGravaLog(new List<string>() { "[ MAP ] [ ERRO AO PROCESSAR O ARQUIVO ] " + ex.Message, "[ MAP ] [ NÃO PROCESSADO ]  " + Path.GetFileName(filesList[i]) });
                        }
                    }

                }

                // Returns true even when some files were rejected or failed, because those
                // outcomes are reported through the logs and error lists.
                return true;
            }
            catch (Exception ex)
            {
                Functions2.Log.ExibeErro(ex, "Não foi possível processar os arquivos de mapas resumo.");
                return false;
            }
        }

        /// <summary>
        /// Handles each .fec closing file the same way ProcessaMAP handles maps. There is no
        /// per-file try here, so an exception on one file ends the whole pass, the catch below
        /// returns false, and the remaining files wait for the next call.
        /// </summary>
        private bool ProcessaFEC()
        {
            try
            {
                string[] filesList = Directory.GetFiles(DataManager.Parameters.Stv.PastaServer, "*.fec");

                if (filesList.Length > 0)
                {
                    Thread.Sleep(1000);

                    for (int i = 0; i < filesList.Length; i++)
                    {
                        // Busy files and files whose extension does not pass ExtensaoCorreta are
                        // skipped and stay in the folder.
                        if (Files.InUse(filesList[i]))
                            continue;

                        if (!ExtensaoCorreta(filesList[i], ".fec"))
                            continue;

                        if (Functions2.Principal.Parar)
                            break;

                        Functions2.Log.Informacoes("Processando arquivo de fechamento: " + Path.GetFileName(filesList[i]));

                        ClsSerializar._FechamentoCaixa FechamentoCaixa = new ClsSerializar._FechamentoCaixa();
                        // A closing that cannot be deserialized is sent to EnviarLixo and logged
                        // as null.
                        if (!Deserializar.FEC(ref FechamentoCaixa, filesList[i]))
                        {
                            EnviarLixo(filesList[i]);
                            Functions2.PreenchelstErros("[ FEC ] [ NULO ]  " + Path.GetFileName(filesList[i]));
                            continue;
                        }

                        string DtFormatada;

                        // getExistenciaFechamento reports whether the closing is already stored.
                        // It also returns the date already formatted, and the duplicate message
                        // uses that date together with the PDV and operator code.
                        bool Existe = getExistenciaFechamento(FechamentoCaixa, out DtFormatada);

                        if (Existe)
                        {
                            EnviaNaoProcessados(filesList[i]);

                            List<string> listErros = new List<string>();

                            listErros.Add("[ FEC ] [ DUPLICIDADE => PDV " + FechamentoCaixa.idPDV.ToString() + " DTFECHAMENTO " + DtFormatada + " OPERADOR " + FechamentoCaixa.CodOperador.ToString() + " ]");
                            listErros.Add("[ FEC ] [ NÃO PROCESSADO ]  " + Path.GetFileName(filesList[i]));
                            exibeErroGravaLog(listErros);

                            continue;
                        }

                        // On success the source file is deleted. On failure it is moved aside, so
                        // no file is imported twice from the folder.
                        if (GravarFechamento(FechamentoCaixa))
                        {
                            System.IO.File.Delete(filesList[i]);
                            Functions2.PreenchelstProcessos("[ FEC ] [ PROCESSADO ] " + Path.GetFileName(filesList[i]));
                        }
                        else
                        {
                            EnviaNaoProcessados(filesList[i]);
                            Functions2.PreenchelstProcessos("[ FEC ] [ NÃO PROCESSADO ] " + Path.GetFileName(filesList[i]));
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including one from a single file, lands here and makes the method
                // return false.
                Functions2.Log.ExibeErro(ex, "Não foi possível processar os arquivos de fechamento.");
                return false;
            }
        }

        /// <summary>
        /// Writes one sale in a fixed order: the VDAPDV header, order links, items (adding up
        /// loyalty points), stock movement, the auxiliary stock step, payment forms, the financial
        /// entry, observations and finally loyalty points. Each step after the header runs only
        /// while every earlier step succeeded. IdPdv returns the new header id and idFinanceiro the
        /// id that GravarFinanceiro produces.
        /// </summary>
        private bool GravarVdaPdv(out int IdPdv, ClsSerializar._VendaPDV Venda, out int? idFinanceiro, bool supervisor_pdv, bool ehRecarga = false)
        {
            // Both out values are set before the try, so the caller gets 0 and null when the
            // header insert fails or an exception is thrown.
            IdPdv = 0;
            idFinanceiro = null;

            try
            {
                bool Retorno = true;

                // Clear must come before Table and the fields, because the same builder still
                // holds whatever statement was built last.
                DataManager.SqlAssistant.Clear();
                DataManager.SqlAssistant.Table = "VDAPDV";
                DataManager.SqlAssistant.AddField("CODLOJA", Venda.InfoCaixa.CodLoja);
                DataManager.SqlAssistant.AddField("CODPDV", Venda.InfoCaixa.PDV);
                DataManager.SqlAssistant.AddField("CODCLI", Venda.InfoVenda.DadosCliente.CodCli);
                DataManager.SqlAssistant.AddField("CLI_NOME", Venda.InfoVenda.DadosCliente.RazaoSocial);
                DataManager.SqlAssistant.AddField("CODOPER", Venda.InfoCaixa.CodOper);
                DataManager.SqlAssistant.AddField("CODVENDEDOR", 0);
                DataManager.SqlAssistant.AddField("CODMOVIMENTO", Venda.InfoCaixa.CodMovimento);
                DataManager.SqlAssistant.AddField("COO", Venda.InfoCaixa.Coo);
                DataManager.SqlAssistant.AddField("DTEMISSAO", enmTypeDateField.Date, Venda.InfoCaixa.DtHrAtual);
                DataManager.SqlAssistant.AddField("HREMISSAO", enmTypeDateField.Time, Venda.InfoCaixa.DtHrAtual);
                DataManager.SqlAssistant.AddField("DHEMISSAO", enmTypeDateField.DateTime, Venda.InfoCaixa.DtHrAtual);
                DataManager.SqlAssistant.AddField("CANCELADO", Venda.Cancelado);
                DataManager.SqlAssistant.AddField("TIPO", Venda.InfoVenda.TipoVda);
                DataManager.SqlAssistant.AddField("VLRCOMPRA", Venda.Valores.Compra);
                DataManager.SqlAssistant.AddField("VLRDESC", Venda.Valores.TotalDesconto);
                DataManager.SqlAssistant.AddField("VLRACRES", Venda.Valores.TotalAcrescimo);
                DataManager.SqlAssistant.AddField("VLRTOTAL", Venda.Valores.Pagar);
                DataManager.SqlAssistant.AddField("VLRPAGO", Venda.Valores.Pago);
                DataManager.SqlAssistant.AddField("VLRTROCO", Venda.Valores.Troco);
                DataManager.SqlAssistant.AddField("LANCADO_CONTA", 'S');
                DataManager.SqlAssistant.AddField("DESC_COMISSAO", Venda.InfoVenda.PercDescComissao);
                DataManager.SqlAssistant.AddField("DTMOVTO", enmTypeDateField.Date, Venda.InfoCaixa.DtMovto);
                DataManager.SqlAssistant.AddField("MODELOECF", Venda.InfoCaixa.ModeloEcf);
                DataManager.SqlAssistant.AddField("NUMSERIEECF", Venda.InfoCaixa.NumeroSerieEcf);

                DataManager.SqlAssistant.AddField("REGIME_TRIBUTACAO", Venda.Regime_Tributacao_Empresa);
                DataManager.SqlAssistant.AddField("REGIME_INCIDENCIA", Venda.Regime_Incidencia_Empresa);
                DataManager.SqlAssistant.AddField("ALIQIMPCFSN", Venda.AliqImpCFSN_Empresa);
                DataManager.SqlAssistant.AddField("TOTIMPOSTOCF", Venda.Valores.TotalImposto.vlrTotal);
                DataManager.SqlAssistant.AddField("TOTIMPOSTOFED", Venda.Valores.TotalImposto.vlrFederal);
                DataManager.SqlAssistant.AddField("TOTIMPOSTOEST", Venda.Valores.TotalImposto.vlrEstadual);
                DataManager.SqlAssistant.AddField("TOTIMPOSTOMUN", Venda.Valores.TotalImposto.vlrMunicipal);
                DataManager.SqlAssistant.AddField("PERCIMPOSTOCF", Venda.Valores.TotalImposto.percTotal);

                DataManager.SqlAssistant.AddField("MODELO_DOC", Venda.InfoVenda.ModeloDoc);
                DataManager.SqlAssistant.AddField("CHAVE_ACESSO", Venda.InfoVenda.ChaveAcesso);
                DataManager.SqlAssistant.AddField("ASSINATURA_QRCODE", Venda.InfoVenda.AssinaturaQrCode);
                DataManager.SqlAssistant.AddField("AMBIENTE", Venda.InfoVenda.Ambiente);
                DataManager.SqlAssistant.AddField("DATAHORAAUTORIZACAO", Venda.InfoVenda.DataHoraAutorizacao.ToString());
                DataManager.SqlAssistant.AddField("PROTOCOLOAUTORIZACAO", Venda.InfoVenda.ProtocoloAutorizacao);

                DataManager.SqlAssistant.AddField("SERIE", Venda.InfoCaixa.Serie);
                DataManager.SqlAssistant.AddField("ID_EXTERNO", Venda.InfoVenda.Id_Externo);
                DataManager.SqlAssistant.AddField("CODDEVOLUCAO", Venda.InfoVenda.CODDEVOLUCAO);

                // CLI_DOC gets the CPF when it is valid, otherwise the CNPJ when that is valid.
                // When neither passes, the column is left out of the insert.
                if (Draberix.Functions.Utils.ValidCPF(Venda.InfoVenda.DadosCliente.CPF))
                    DataManager.SqlAssistant.AddField("CLI_DOC", Venda.InfoVenda.DadosCliente.CPF);
                else if (Draberix.Functions.Utils.ValidCNPJ(Venda.InfoVenda.DadosCliente.CNPJ))
                    DataManager.SqlAssistant.AddField("CLI_DOC", Venda.InfoVenda.DadosCliente.CNPJ);
                // The comanda columns are written only for a nonzero comanda code.
                // IDPDV_FEC_COMANDA takes the sale's own IDPDV value.
                if (Venda.InfoVenda.CodComanda != 0)
                {
                    DataManager.SqlAssistant.AddField("CODCOMANDA", Venda.InfoVenda.CodComanda);
                    DataManager.SqlAssistant.AddField("IDPDV_FEC_COMANDA", Venda.InfoVenda.IDPDV);
                }
                // The insert returns the generated IDVDAPDV in IdPdv. Every child row written
                // below refers to this id, which is why the header has to go first.
                Retorno = DataManager.SqlAssistant.Insert(out IdPdv, "IDVDAPDV");

                if (Retorno)
                {
                    // Only orders with a positive CodPedido are linked. The first failed link
                    // stops the loop, and Retorno stays false for every step after it.
                    if (Venda.InfoVenda.CodPedidos.FindIndex(p => p.CodPedido > 0) >= 0)
                    {
                        foreach (ClsSerializar.Pedido Pedido in Venda.InfoVenda.CodPedidos)
                        {
                            if (Pedido.CodPedido > 0)
                            {
                                Retorno &= GravarImportacao(1, IdPdv, Pedido.CodPedido);

                                if (!Retorno)
                                    break;
                            }
                        }
                    }

                    if (Retorno)
                    {
                        // Setting j to the item count on failure ends the loop without break.
                        // Points are added only for items that were written, and they go onto
                        // ValorTotalPontosProdutos on top of whatever value it already held.
                        for (int j = 0; j < Venda.ItensCupom.Count; j++)
                        {
                            // The last argument is true when the sale has any order with CodPedido
                            // > 0. The same test is repeated for each item.
                            Retorno &= GravarVdaPdvItem(IdPdv, Venda.InfoCaixa.DtMovto, Venda.ItensCupom[j], Venda.InfoVenda.CodPedidos.FindIndex((p => p.CodPedido > 0)) >= 0);
                            if (!Retorno)
                                j = Venda.ItensCupom.Count;
                            else
                                Venda.Valores.ValorTotalPontosProdutos += Venda.ItensCupom[j].Pontos;
                        }
                    }

                    // Holds the index of the first order with a positive code, or -1 when there is
                    // none.
                    int resutlPedidoFinalizado = Venda.InfoVenda.CodPedidos.FindIndex(p => p.CodPedido > 0);

                    // Stock moves here only if all writes so far succeeded and either no order is
                    // linked, or orders are linked but PedidoAlteraEstoque is off. For example, a
                    // sale linked to order 15 with PedidoAlteraEstoque on skips this step.
                    if (Retorno && (resutlPedidoFinalizado < 0 || (resutlPedidoFinalizado >= 0 && !DataManager.Parameters.Vendas.PedidoAlteraEstoque)))
                        movimentarEstoque(Venda.InfoCaixa.Coo, Venda.InfoCaixa.PDV, Venda.InfoCaixa.DtMovto, Venda.InfoCaixa.DtHrAtual, Venda.ItensCupom, Venda.InfoCaixa.CodOper, Venda.InfoCaixa.nomeOper);
                    // movimentarEstoqueAux is called whenever the header insert succeeded,
                    // whatever the state of Retorno. It gets the sale's IDPDV and the PDV code.
                    movimentarEstoqueAux(Venda.InfoVenda.IDPDV, Venda.InfoCaixa.PDV);

                    if (Retorno)
                    {
                        // Payment forms are written one per row, and the first failure ends the
                        // loop the same way the item loop does.
                        for (int j = 0; j < Venda.FormasList.Count; j++)
                        {
                            // supervisor_pdv is passed through to decide how each form's surcharge
                            // is calculated.
                            Retorno &= GravarVdaForma(IdPdv, Venda.FormasList[j], supervisor_pdv);
                            if (!Retorno)
                                j = Venda.FormasList.Count;
                        }
                    }

                    if (Retorno)
                    {
                        // The financial entry is written only after all payment forms were stored.
                        // ehRecarga goes through to GravarFinanceiro unchanged.
                        Retorno &= GravarFinanceiro(IdPdv, Venda, out idFinanceiro, ehRecarga);
                    }

                    if (Retorno)
                    {
                        // Observations are written only when the text is not the empty string.
                        if (Venda.Observacoes.Observacao != "")
                            Retorno &= GravarObservacoes(IdPdv, Venda.Observacoes.Observacao);
                    }

                    if (Retorno)
                    {
                        try
                        {
                            // Loyalty points are added only for a registered customer (CodCli >
                            // 0), using the total gathered in the item loop.
                            Draberix.Solus.CartaoFidelidade fidelidade = new Draberix.Solus.CartaoFidelidade(DataManager.MainDatabase);
                            int codcli = Venda.InfoVenda.DadosCliente.CodCli;
                            if (codcli > 0)
                            {
                                int pontos = Venda.Valores.ValorTotalPontosProdutos;
                                fidelidade.somarPontosCliente(codcli, pontos);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A loyalty error is logged but does not change Retorno, so the sale
                            // still counts as written.
                            Functions2.Log.ExibeErro(ex, "Erro ao somar pontos de venda do cliente");
                        }
                    }
                }
                else
                {
                    // When the header insert fails, nothing else is attempted. The method returns
                    // false straight away with IdPdv still 0 or whatever Insert left in it.
                    Functions2.Log.ExibeErroSQL();
                    Functions2.PreenchelstErros("[ VDA ] [ ERRO AO GRAVAR OS DADOS DA VENDA (TABELA VDAPDV) ]  ");
                    return false;
                }

                return Retorno;
            }
            catch (Exception ex)
            {
                Functions2.Log.ExibeErro(ex, "Erro ao gravar as informações do cupom.");
                return false;
            }
        }

        /// <summary>
        /// Rewrites the fiscal and document columns of an existing VDAPDV row chosen by idvdapdv.
        /// Customer, values, items and payment forms are not touched. The result is true only when
        /// the update succeeds.
        /// </summary>
        private bool AtualizarVdaPdv(ClsSerializar._VendaPDV Venda, int idvdapdv)
        {
            try
            {
                bool Retorno = true;

                DataManager.SqlAssistant.Clear();
                DataManager.SqlAssistant.Table = "VDAPDV";
                DataManager.SqlAssistant.AddField("CODPDV", Venda.InfoCaixa.PDV);
                DataManager.SqlAssistant.AddField("CODMOVIMENTO", Venda.InfoCaixa.CodMovimento);
                DataManager.SqlAssistant.AddField("COO", Venda.InfoCaixa.Coo);
                DataManager.SqlAssistant.AddField("DTEMISSAO", enmTypeDateField.Date, Venda.InfoCaixa.DtHrAtual);
                DataManager.SqlAssistant.AddField("HREMISSAO", enmTypeDateField.Time, Venda.InfoCaixa.DtHrAtual);
                DataManager.SqlAssistant.AddField("DHEMISSAO", enmTypeDateField.DateTime, Venda.InfoCaixa.DtHrAtual);
                DataManager.SqlAssistant.AddField("TIPO", Venda.InfoVenda.TipoVda);
                DataManager.SqlAssistant.AddField("DTMOVTO", enmTypeDateField.Date, Venda.InfoCaixa.DtMovto);
                DataManager.SqlAssistant.AddField("MODELO_DOC", Venda.InfoVenda.ModeloDoc);
                DataManager.SqlAssistant.AddField("CHAVE_ACESSO", Venda.InfoVenda.ChaveAcesso);
                DataManager.SqlAssistant.AddField("ASSINATURA_QRCODE", Venda.InfoVenda.AssinaturaQrCode);
                DataManager.SqlAssistant.AddField("AMBIENTE", Venda.InfoVenda.Ambiente);
                DataManager.SqlAssistant.AddField("DATAHORAAUTORIZACAO", Venda.InfoVenda.DataHoraAutorizacao.ToString());
                DataManager.SqlAssistant.AddField("PROTOCOLOAUTORIZACAO", Venda.InfoVenda.ProtocoloAutorizacao);
                DataManager.SqlAssistant.AddField("SERIE", Venda.InfoCaixa.Serie);
                DataManager.SqlAssistant.AddField("NUMSERIEECF", Venda.InfoCaixa.NumeroSerieEcf);
                DataManager.SqlAssistant.AddField("CANCELADO", Venda.Cancelado);

                // The WHERE clause takes the integer id directly, so only that one header row is
                // changed.
                Retorno = DataManager.SqlAssistant.Update(string.Format(" WHERE IDVDAPDV = {0}", idvdapdv));

                if (!Retorno)
                {
                    Functions2.Log.ExibeErroSQL();
                    Functions2.PreenchelstErros("[ VDA ] [ ERRO AO ATUALIZAR OS DADOS DA VENDA (TABELA VDAPDV) ]  ");
                    return false;
                }

                return Retorno;
            }
            catch (Exception ex)
            {
                Functions2.Log.ExibeErro(ex, "Erro ao atualizar as informações do cupom.");
                return false;
            }
        }

        /// <summary>
        /// Inserts one VDAPDVITEM row for the header IdPdv. Tax bases and values are worked out
        /// from the item's net total, and the fixed and variable expense percentages come from the
        /// global parameters, not from the item. A failed insert returns false and also passes
        /// IdPdv to apagaGravacaoParcialArquivo.
        /// </summary>
        private bool GravarVdaPdvItem(int IdPdv, DateTime DtMovto, Draberix.Solus.Prod Item, bool DoPedido)
        {
            try
            {
                // The builder is cleared here again because GravarVdaPdv used it for the header
                // insert just before.
                DataManager.SqlAssistant.Clear();
                DataManager.SqlAssistant.Table = "VDAPDVITEM";
                DataManager.SqlAssistant.AddField("IDVDAPDV", IdPdv);
                DataManager.SqlAssistant.AddField("CODBARRA", Item.CodBarra);
                DataManager.SqlAssistant.AddField("CODGENERO", Item.CodGenero);
                DataManager.SqlAssistant.AddField("CODGRUPO", Item.CodGrupo);
                DataManager.SqlAssistant.AddField("CODSUBGRUPO", Item.CodSubGrupo);
                DataManager.SqlAssistant.AddField("QTDE", Item.Qtde);
                DataManager.SqlAssistant.AddField("PRECOCUSTO", Item.Custo);
                DataManager.SqlAssistant.AddField("PRECOVENDA", Item.VlrVenda);
                DataManager.SqlAssistant.AddField("TOTALITEM", Item.VlrTotal);
                DataManager.SqlAssistant.AddField("PERCICMS", Item.ICMS.Percent);
                DataManager.SqlAssistant.AddField("PERCIPI", Item.IPI.Percent);
                DataManager.SqlAssistant.AddField("PERCDESPFIX", DataManager.Parameters.Geral.PercentualDespesasFixas);
                DataManager.SqlAssistant.AddField("PERCDESPVAR", DataManager.Parameters.Geral.PercentualDespesasVariaveis);
                DataManager.SqlAssistant.AddField("DESCRALIQ", Item.Aliquota);
                DataManager.SqlAssistant.AddField("CODVENDEDOR", Item.CodVendedor);
                // CANCELADO stores the inverse of Ativo, so an inactive item is recorded as
                // cancelled.
                DataManager.SqlAssistant.AddField("CANCELADO", !Item.Ativo);
                DataManager.SqlAssistant.AddField("DTEMISSAO", enmTypeDateField.Date, Item.DtHrAtual);
                DataManager.SqlAssistant.AddField("HREMISSAO", enmTypeDateField.Time, Item.DtHrAtual);

                DataManager.SqlAssistant.AddField("COMISSAO", Item.Comissao.Percent);
                DataManager.SqlAssistant.AddField("DTMOVTO", enmTypeDateField.Date, DtMovto);
                DataManager.SqlAssistant.AddField("NRSERIE", Item.NrSerie);
                DataManager.SqlAssistant.AddField("RECEITA", Item.Receita);
                DataManager.SqlAssistant.AddField("IMPORTADO", Item.Importado);
                DataManager.SqlAssistant.AddField("DHEMISSAO", enmTypeDateField.DateTime, Item.DtHrAtual);
                DataManager.SqlAssistant.AddField("CODBARRA_EMBALAGEM", Item.CodBarraEmbalagem);
                DataManager.SqlAssistant.AddField("UNIDADE", Item.Unidade);
                DataManager.SqlAssistant.AddField("CODPROD", Item.CODPROD);
                DataManager.SqlAssistant.AddField("CODTIPOPRODUTO", Item.CODTIPOPRODUTO);

                DataManager.SqlAssistant.AddField("COD_PEDIDO", Item.CodPedido);
                DataManager.SqlAssistant.AddField("COD_COMANDA", Item.CodComanda);

                DataManager.SqlAssistant.AddField("JUSTIFICATIVA_CANCELAMENTO", Item.JustificativaCancelamento);

                // A zero CST or nature-of-revenue code is stored as null instead of 0. The same
                // rule applies on the next lines.
                if (Item.CSTCOFINS == 0) DataManager.SqlAssistant.AddField("CSTCOFINS", null); else DataManager.SqlAssistant.AddField("CSTCOFINS", Item.CSTCOFINS);
                if (Item.CSTPIS == 0) DataManager.SqlAssistant.AddField("CSTPIS", null); else DataManager.SqlAssistant.AddField("CSTPIS", Item.CSTPIS);
                DataManager.SqlAssistant.AddField("EX_IPI", Item.EX_IPI);
                if (Item.IdNaturezaReceitaPIS == 0) DataManager.SqlAssistant.AddField("NAT_RECEITA_PIS", null); else DataManager.SqlAssistant.AddField("NAT_RECEITA_PIS", Item.IdNaturezaReceitaPIS);
                if (Item.IdNaturezaReceitaCOFINS == 0) DataManager.SqlAssistant.AddField("NAT_RECEITA_COFINS", null); else DataManager.SqlAssistant.AddField("NAT_RECEITA_COFINS", Item.IdNaturezaReceitaCOFINS);
                DataManager.SqlAssistant.AddField("DESCRICAO", Item.DescricaoPDV);

                // IDREF is written only for values of 0 or more. A negative idRef leaves the
                // column out of the insert.
                if (Item.idRef >= 0)
                    DataManager.SqlAssistant.AddField("IDREF", Item.idRef);

                // The net value is the item total minus its discount plus its surcharge. For
                // example, 10.00 − 1.00 + 0.50 = 9.50, and it serves as the ICMS, PIS and COFINS
                // base.
                decimal VlrLiquidoItem = (Item.VlrTotal - Item.Desconto.Value + Item.Acrescimo.Value);

                DataManager.SqlAssistant.AddField("CSTICMS", Item.SitTrib);
                DataManager.SqlAssistant.AddField("ORIGEM", Item.Origem);
                DataManager.SqlAssistant.AddField("CODCFOP", Item.CodCFOP);

                DataManager.SqlAssistant.AddField("TOTALITEMLIQ", VlrLiquidoItem);
                DataManager.SqlAssistant.AddField("BASEICMS", VlrLiquidoItem);
                // The ICMS value is not rounded here. With a 9.50 base and 18% it stores 1.71, and
                // a percentage leaving more decimals keeps them.
                DataManager.SqlAssistant.AddField("VLRICMS", VlrLiquidoItem * (Item.ICMS.Percent / 100));

                DataManager.SqlAssistant.AddField("VLRDESC", Item.Desconto.Value);
                DataManager.SqlAssistant.AddField("VLRACRES", Item.Acrescimo.Value);

                DataManager.SqlAssistant.AddField("TOTIMPOSTO", Item.TotalImposto.vlrTotal);
                DataManager.SqlAssistant.AddField("TOTIMPOSTOFED", Item.TotalImposto.vlrFederal);
                DataManager.SqlAssistant.AddField("TOTIMPOSTOEST", Item.TotalImposto.vlrEstadual);
                DataManager.SqlAssistant.AddField("TOTIMPOSTOMUN", Item.TotalImposto.vlrMunicipal);
                DataManager.SqlAssistant.AddField("TOTIMPOSTO_PERCIBPT", Item.TotalImposto.percTotal);

                DataManager.SqlAssistant.AddField("NCM", Item.Ncm);

                DataManager.SqlAssistant.AddField("PERCPIS", Item.PERCPIS);
                DataManager.SqlAssistant.AddField("BASEPIS", VlrLiquidoItem);
                // PIS is rounded to two places. A 9.50 base at 1.65% gives 0.15675, which becomes
                // 0.16.
                DataManager.SqlAssistant.AddField("VLRPIS", Draberix.Class.ConvertValue.ToDecimal(VlrLiquidoItem * (Item.PERCPIS / 100), Draberix.Class.enmCalcType.Round, 2));

                DataManager.SqlAssistant.AddField("BASECOFINS", VlrLiquidoItem);
                DataManager.SqlAssistant.AddField("PERCCOFINS", Item.PERCCOFINS);
                // COFINS follows the same rule: 9.50 at 7.6% gives 0.722, which becomes 0.72.
                DataManager.SqlAssistant.AddField("VLRCOFINS", Draberix.Class.ConvertValue.ToDecimal(VlrLiquidoItem * (Item.PERCCOFINS / 100), Draberix.Class.enmCalcType.Round, 2));

                DataManager.SqlAssistant.AddField("COD_CEST", Item.Cest);

                DataManager.SqlAssistant.AddField("cartao_promocao", Item.Flags.CartaoPromocao ? 'S' : 'N');

                // The insert returns only success here. Unlike the header, the item's generated id
                // is not read back.
                bool Retorno = DataManager.SqlAssistant.Insert("IDVDAPDVITEM");
                if (!Retorno)
                {
                    Functions2.Log.ExibeErroSQL();
                    Functions2.PreenchelstErros("[ VDA ] [ ERRO AO GRAVAR OS DADOS DO ITEM DA VENDA (TABELA VDAPDVITEM) ]  ");
                    // On failure the header id goes to apagaGravacaoParcialArquivo before
                    // returning false, and GravarVdaPdv then stops writing items.
                    apagaGravacaoParcialArquivo(IdPdv);
                }

                return Retorno;
            }
            catch (Exception ex)
            {
                Functions2.Log.ExibeErro(ex, "Erro ao gravar o item do cupom.");
                return false;
            }
        }

        /// <summary>
        /// Writes one VDAFORMAPGTO row for a payment form. When the form carries TEF data, it then
        /// writes the matching VDAFORMAPGTOTEF row using the new form id. Any failure passes IdPdv
        /// to apagaGravacaoParcialArquivo and returns false.
        /// </summary>
        private bool GravarVdaForma(int IdPdv, ClsSerializar._FormaPGTO Forma, bool supervisor_pdv)
        {
            try
            {
                // The chart-of-accounts id is read from CDFORMAPGTO by form code before the
                // builder is cleared, because it is a separate query on the main database.
                int vlrPlanoDeContas = DataManager.MainDatabase.SQL("SELECT IDPLANOCONTAS FROM CDFORMAPGTO WHERE CODFORMA = " + Forma.CodForma.ToString()).ToInt();

                // With supervisor_pdv the stored surcharge is used as it is. Otherwise it is the
                // fixed fee plus a percentage of the amount, for example 2.00 + 100.00 × 3 / 100 =
                // 5.00.
                decimal vlrAcrescimo = supervisor_pdv ? Forma.VlrAcrescimo : Forma.TaxaForma + (Forma.ValorForma * Forma.PercAcrescimo / 100);

                DataManager.SqlAssistant.Clear();
                DataManager.SqlAssistant.Table = "VDAFORMAPGTO";
                DataManager.SqlAssistant.AddField("IDVDAPDV", IdPdv);
                DataManager.SqlAssistant.AddField("CODFORMA", Forma.CodForma);
                DataManager.SqlAssistant.AddField("IDPLANOCONTA", vlrPlanoDeContas);
                DataManager.SqlAssistant.AddField("VLRACRES", vlrAcrescimo);
                DataManager.SqlAssistant.AddField("VLRFORMAPGTO", Forma.ValorForma);
                DataManager.SqlAssistant.AddField("CODADMINISTRADORA", Forma.IDAdministradora);
                DataManager.SqlAssistant.AddField("CODCOND", Forma.IDCondicao);
                DataManager.SqlAssistant.AddField("ESCRITURA_EFD_ICMS", Forma.EscrituraEFDICMS);
                bool Retorno = false;

                int idvdaformapgto;
                // The generated IDVDAFORMAPGTO is read back because the TEF row needs it as its
                // key.
                Retorno = DataManager.SqlAssistant.Insert(out idvdaformapgto, "IDVDAFORMAPGTO");
                if (!Retorno)
                {
                    Functions2.Log.ExibeErroSQL();
                    Functions2.PreenchelstErros("[ VDA ] [ ERRO AO GRAVAR OS DADOS DA FORMA DE PAGAMENTO (TABELA VDAFORMAPGTO) ]  ");
                    apagaGravacaoParcialArquivo(IdPdv);
                }
                else if (Forma.dadosTEF != null)
                {
                    // The TEF row is written only after the form row exists. If it fails, the same
                    // partial-write call is made as for a form insert failure.
                    Retorno = GravarVdaForma_TEF(idvdaformapgto, Forma.dadosTEF);
                    if (!Retorno)
                        apagaGravacaoParcialArquivo(IdPdv);
                }

                return Retorno;
            }
            catch (Exception ex)
            {
                Functions2.Log.ExibeErro(ex, "Erro ao gravar a forma de pagamento.");
                return false;
            }
        }

        /// <summary>
        /// Inserts the card-transaction details for one stored payment form. It returns true
        /// without inserting anything when every field is empty, so a form with empty TEF data does
        /// not count as a failure.
        /// </summary>
        private bool GravarVdaForma_TEF(int idFormaPgto, ClsSerializar._DadosTEF dadosTEF)
        {
            try
            {
                // The skip applies only when all text fields are null or empty, the receipt date
                // has no value and the total is zero or less. A single filled field is enough to
                // write the row.
                if (string.IsNullOrEmpty(dadosTEF.bin_cartao) &&
                    string.IsNullOrEmpty(dadosTEF.cod_autorizacao) &&
                    string.IsNullOrEmpty(dadosTEF.cod_rede_autorizadora) &&
                    string.IsNullOrEmpty(dadosTEF.cod_transacao) &&
                    string.IsNullOrEmpty(dadosTEF.comando) &&
                    !dadosTEF.data_transacao_comprovante.HasValue &&
                    string.IsNullOrEmpty(dadosTEF.dh_transacao_comprovante) &&
                    string.IsNullOrEmpty(dadosTEF.finalizacao) &&
                    string.IsNullOrEmpty(dadosTEF.identificacao) &&
                    string.IsNullOrEmpty(dadosTEF.mensagem_operador) &&
                    string.IsNullOrEmpty(dadosTEF.nome_produto) &&
                    string.IsNullOrEmpty(dadosTEF.nsu) &&
                    string.IsNullOrEmpty(dadosTEF.qtde_parcelas) &&
                    string.IsNullOrEmpty(dadosTEF.tipo_parcelamento) &&
                    dadosTEF.valor_total <= 0)
                {
                    return true;
                }
                // ^ Esta verificação foi feita para evitar a gravação estranha de um registro com todos os campos nulos.

                DataManager.SqlAssistant.Clear();
                // The builder is cleared again because GravarVdaForma used it for the form insert
                // just before.
                DataManager.SqlAssistant.Table = "VDAFORMAPGTOTEF";
                DataManager.SqlAssistant.AddField("IDVDAFORMAPGTO", idFormaPgto);
                DataManager.SqlAssistant.AddField("BIN_CARTAO", dadosTEF.bin_cartao);
                DataManager.SqlAssistant.AddField("COD_AUTORIZACAO", dadosTEF.cod_autorizacao);
                DataManager.SqlAssistant.AddField("COD_REDE_AUTORIZADORA", dadosTEF.cod_rede_autorizadora);
                DataManager.SqlAssistant.AddField("COD_TRANSACAO", dadosTEF.cod_transacao);
                DataManager.SqlAssistant.AddField("COMANDO", dadosTEF.comando);
                DataManager.SqlAssistant.AddField("DH_TRANSACAO_COMPROVANTE", dadosTEF.dh_transacao_comprovante);
                DataManager.SqlAssistant.AddField("FINALIZACAO", dadosTEF.finalizacao);
                DataManager.SqlAssistant.AddField("IDENTIFICACAO", dadosTEF.identificacao);
                DataManager.SqlAssistant.AddField("MENSAGEM_OPERADOR", dadosTEF.mensagem_operador);
                DataManager.SqlAssistant.AddField("NOME_PRODUTO", dadosTEF.nome_produto);
                DataManager.SqlAssistant.AddField("NSU", dadosTEF.nsu);
                DataManager.SqlAssistant.AddField("QTDE_PARCELAS", dadosTEF.qtde_parcelas);
                DataManager.SqlAssistant.AddField("TIPO_PARCELAMENTO", dadosTEF.tipo_parcelamento);
                DataManager.SqlAssistant.AddField("VALOR_TOTAL", dadosTEF.valor_total);

                // The plain Insert is used because no id from this row is needed afterwards.
                bool Retorno = DataManager.SqlAssistant.Insert();
                if (!Retorno)
                {
                    Functions2.Log.ExibeErroSQL();
                    Functions2.PreenchelstErros("[ VDA ] [ ERRO AO GRAVAR OS DADOS DA TRANSAÇÃO DO TEF (TABELA VDAFORMAPGTOTEF) ]  ");
                }
                // On failure this method only logs. The caller passes the sale id to
                // apagaGravacaoParcialArquivo when it sees false.
                return Retorno;
            }
            catch (Exception ex)
            {
                Functions2.Log.ExibeErro(ex, "Erro ao gravar a transação TEF da forma de pagamento.");
                return false;
            }
        }

        #endregion [ Funções ]
    }
}
