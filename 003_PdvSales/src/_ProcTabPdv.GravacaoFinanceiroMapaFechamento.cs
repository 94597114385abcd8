/*
 * Records a point-of-sale sale's payments in the financial tables, and also writes the summary
 * map, import links and cash-register closing. GravarFinanceiro works through the sale's payment
 * entries one at a time. For each entry it resolves the operation, account plan and cost center,
 * builds a title number and history text, then calls GravarFin, then GravarCheques when the form
 * is the cheque form, then GravarRateios. Any failure logs the error, asks
 * apagaGravacaoParcialArquivo to undo partial work and stops. Most methods share
 * DataManager.SqlAssistant, so each one calls Clear before filling it and the calls must not
 * overlap; the closing methods create their own SqlAssistant instances instead.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Windows.Forms;
using Draberix.Class;
using Draberix.Database;
using Draberix.Sql_Assistant;
using Draberix.Solus.MovEstoque;
using Draberix.Dialog;
using ClsSerializar;
using Draberix.Solus.Service;
using Draberix.Help;

namespace PdvSales
{
    public partial class _ProcTabPdv
    {        

        #region Financeiro

        /// <summary>
        /// Returns true when every payment entry and its linked rows were written. IdFinanceiro
        /// ends as the LANC_FIN id of the last entry written. It stays null on the early return
        /// below or when FinancList is empty.
        /// </summary>
        private bool GravarFinanceiro(int IdPdv, _VendaPDV Venda, out int? IdFinanceiro, bool ehRecarga = false)
        {
            IdFinanceiro = null;
            try
            {
                bool Retorno = true;
                // The negated FindIndex test is true when at least one linked order has CodPedido
                // > 0. Example: orders [0, 15] give index 1, which is not below 0. When
                // AlterLancFinPedido is off and such an order exists, nothing is written and the
                // method reports success.
                if (!DataManager.Parameters.PdvGeral.AlterLancFinPedido && !(Venda.InfoVenda.CodPedidos.FindIndex(p => p.CodPedido > 0) < 0)) return true;

                int CodPlanoCreditoConta = 0;
                if (ehRecarga)
                {
                    // For a recharge, this plan from PARAM_PDV_GERAL replaces the resolved account
                    // plan, but only when it is greater than 0. The cost center is still resolved
                    // as usual.
                    CodPlanoCreditoConta = DataManager.MainDatabase.SQL("select top 1 PLANO_CONTA_RECARGA from PARAM_PDV_GERAL").ToInt();
                }

                // Debit and credit entries keep separate counters, so each type numbers its
                // sequence from 1. Example: entries [Debito, Credito, Debito] get sequences 1, 1,
                // 2.
                int SequenciaFin = 0, NrCredContaAssinada = 0, NrDebContaAssinada = 0, CodAdministradora = 0;
                for (int i = 0; i < Venda.FinancList.Count; i++)
                {
                    int TipoTrans = 0;
                    // Debito maps to 1 and every other type to 2. This digit goes into the title
                    // number, so a debit and a credit with the same sequence still get different
                    // titles.
                    if (Venda.FinancList[i].TipoTrans == _Financeiro._TipoTrans.Debito)
                    {
                        TipoTrans = 1;
                        NrDebContaAssinada++;
                        SequenciaFin = NrDebContaAssinada;
                    }
                    else
                    {
                        TipoTrans = 2;
                        NrCredContaAssinada++;
                        SequenciaFin = NrCredContaAssinada;
                    }

                    DataSet ds = new DataSet();
                    // The inner joins return a row only when the payment form has both an account
                    // plan and a cost center that exist in their tables.
                    string SQL = " SELECT F.CODOPERACAO,F.IDPLANOCONTAS,F.IDCENTROCUSTO,P.DESCRICAO AS PLANOCONTAS,C.DESCRICAO AS CENTROCUSTO, F.DESCRICAO AS FORMA FROM CDFORMAPGTO F "
                        + " INNER JOIN PLANO_CONTAS P ON P.IDPLANOCONTAS = F.IDPLANOCONTAS INNER JOIN CDCENTROCUSTO C ON C.IDCENTROCUSTO = F.IDCENTROCUSTO WHERE F.CODFORMA = " + Venda.FinancList[i].CodFormaPgto.ToString();

                    ds = DataManager.MainDatabase.AsDataset(SQL, "SQL");
                    //coditem==594 :Para consórcio os dados utilizados são da administradora (a operação é a da forma de pagamento)
                    DataSet dsadmconsorcio = new DataSet();
                    // The administrator query is built for every entry but runs only when the
                    // entry has an administrator. Otherwise dsadmconsorcio stays an empty DataSet.
                    string SQL2 = " SELECT A.CODPLANOCONTAPAGAR, P.SUP_ID,A.CODCENTROCUSTOPAGAR,P.DESCRICAO AS PLANOCONTAS,C.DESCRICAO AS CENTROCUSTO FROM CDADMINISTRADORAS A "
                        + " INNER JOIN PLANO_CONTAS P ON P.IDPLANOCONTAS = A.CODPLANOCONTAPAGAR INNER JOIN CDCENTROCUSTO C ON C.IDCENTROCUSTO = A.CODCENTROCUSTOPAGAR WHERE A.CODADMINISTRADORA = " + Venda.FinancList[i].IDAdministradora.ToString();

                    if (Venda.FinancList[i].IDAdministradora > 0)
                    {
                        dsadmconsorcio = DataManager.MainDatabase.AsDataset(SQL2, "SQL");
                        // CodAdministradora receives SUP_ID from the account plan joined to the
                        // administrator's payable plan, not the administrator code. It is read
                        // later only together with IDAdministradora > 0, so in that test it always
                        // belongs to the current entry.
                        CodAdministradora = ConvertValue.ToInt("SUP_ID", dsadmconsorcio);
                    }

                    DataSet dsRecebimentoCartao = new DataSet();
                    //verifico se dados utilizados serão da administradora de cartão
                    bool ehAdminCartao = Venda.FinancList[i].TipoTrans == _Financeiro._TipoTrans.Debito && Venda.FinancList[i].IDAdministradora > 0;
                    // The flag starts true only for a debit entry with an administrator. It stays
                    // true only if the administrator has a receivable plan above 0; otherwise the
                    // entry falls back to the payment form's plan and cost center.
                    if (ehAdminCartao)
                    {
                        string SQL3 = " SELECT A.CODPLANOCONTARECEBER as IDPLANOCONTAS, A.CODCENTROCUSTORECEBER as IDCENTROCUSTO " +
                            "  ,P.DESCRICAO AS PLANOCONTAS, C.DESCRICAO AS CENTROCUSTO FROM CDADMINISTRADORAS A "
                            + " INNER JOIN PLANO_CONTAS P ON P.IDPLANOCONTAS = A.CODPLANOCONTARECEBER INNER JOIN CDCENTROCUSTO C ON C.IDCENTROCUSTO = A.CODCENTROCUSTORECEBER WHERE A.CODADMINISTRADORA = " + Venda.FinancList[i].IDAdministradora.ToString();

                        dsRecebimentoCartao = DataManager.MainDatabase.AsDataset(SQL3, "SQL");
                        ehAdminCartao = ConvertValue.ToInt("IDPLANOCONTAS", dsRecebimentoCartao) > 0 ? true : false;
                    }

                    int CodOperacao = 0;
                    int IDCentroCusto = 0;
                    int IDPlanoConta = 0;
                    string PlanoContas = "";
                    // Signed-account detection is a case-insensitive substring test on the payment
                    // form description. The result decides which client balance routine GravarFin
                    // calls.
                    bool ehCartaoAssinado = ConvertValue.ToString("FORMA", ds).ToUpper().Contains("CONTA ASSINADA");

                    // In this branch the recharge plan override still applies, and PlanoContas
                    // takes the description of the administrator's payable plan.
                    if (Venda.FinancList[i].TipoTrans == _Financeiro._TipoTrans.Credito && Venda.FinancList[i].IDAdministradora > 0 && CodAdministradora == 594)
                    {
                        CodOperacao = ConvertValue.ToInt("CODOPERACAO", ds);
                        IDPlanoConta = ehRecarga && CodPlanoCreditoConta > 0 ? CodPlanoCreditoConta : ConvertValue.ToInt("CODPLANOCONTAPAGAR", dsadmconsorcio);
                        IDCentroCusto = ConvertValue.ToInt("CODCENTROCUSTOPAGAR", dsadmconsorcio);
                        PlanoContas = ConvertValue.ToString("PLANOCONTAS", dsadmconsorcio);
                    }
                    else
                    {
                        CodOperacao = ConvertValue.ToInt("CODOPERACAO", ds);
                        // Plan, cost center and plan description all come from the same source:
                        // the receivable data when ehAdminCartao holds, otherwise the payment form
                        // row. The recharge override replaces only the plan id.
                        IDPlanoConta = ehRecarga && CodPlanoCreditoConta > 0 ? CodPlanoCreditoConta : ConvertValue.ToInt("IDPLANOCONTAS", ehAdminCartao ? dsRecebimentoCartao : ds);
                        IDCentroCusto = ConvertValue.ToInt("IDCENTROCUSTO", ehAdminCartao ? dsRecebimentoCartao : ds);
                        PlanoContas = ConvertValue.ToString("PLANOCONTAS", ehAdminCartao ? dsRecebimentoCartao : ds);
                    }

                    // Builds the title as "C" + two-digit PDV + type digit + seven-digit Coo + "/"
                    // + sequence. Example: PDV 3, debit, Coo 1234, sequence 2 gives
                    // "C0310001234/2".
                    string NrTitulo = "C" + Venda.InfoCaixa.PDV.ToString("00") + TipoTrans.ToString() + Venda.InfoCaixa.Coo.ToString("0000000") + "/" + SequenciaFin.ToString();
                    // When CodMovimento is 103 the history is fixed text. Otherwise it shows the
                    // PDV, the resolved plan description and the entry's own CodOperacao, not the
                    // one read from the payment form.
                    string Hist = (Venda.InfoCaixa.CodMovimento == 103) ? "Crédito conta assinada" : "VDA PDV " + Venda.InfoCaixa.PDV.ToString() +" / PLANO CONTA " + PlanoContas + " / OPER " + Venda.FinancList[i].CodOperacao.ToString();

                    // Appends every linked order code, zeros included, separated by commas. The
                    // whole history is then cut to 400 characters. Example: orders 10 and 11 add
                    // ". Nº do(s) pedido(s) : 10,11".
                    if (!(Venda.InfoVenda.CodPedidos.FindIndex(p => p.CodPedido > 0) < 0))
                    {
                        string txtpedidos = "";
                        foreach (var ped in Venda.InfoVenda.CodPedidos)
                        {
                            txtpedidos += txtpedidos.IsNullOrEmpty() ? " Nº do(s) pedido(s) : " + ped.CodPedido.ToString() : "," + ped.CodPedido.ToString();
                        }
                        Hist += ". " + txtpedidos;
                        if (Hist.Length > 400) Hist = Hist.Substring(0, 400);
                    }
                    int idFin = 0;
                    // One timestamp per entry, shared by the LANC_FIN, cheque and apportionment
                    // rows so they carry the same alteration time.
                    DateTime DtHrAlter = DateTime.Now;

                    Retorno = GravarFin(out idFin, IdPdv, Venda.InfoCaixa.CodLoja, Venda.InfoVenda.DadosCliente.CodCli, CodOperacao, SequenciaFin, NrTitulo,
                                        Hist, Venda.InfoCaixa.DtHrAtual, Venda.FinancList[i], DtHrAlter, ehCartaoAssinado);

                    if (Retorno)
                    {
                        // The cheque form code is reread from PARAM_GERAL for each entry. A cheque
                        // row is written only when the entry's form matches it.
                        int CodFormaCheque = DataManager.MainDatabase.SQL("SELECT COD_FORMA_CHEQUE FROM PARAM_GERAL").ToInt();
                        // Overwritten on every successful entry, so the caller receives the id of
                        // the last one.
                        IdFinanceiro = idFin;

                        if (CodFormaCheque == Venda.FinancList[i].CodFormaPgto)
                        {
                            // The bank code is zero-padded to three digits, for example 1 becomes
                            // "001".
                            Retorno &= GravarCheques(idFin, Venda.FinancList[i].Banco.ToString("000"), Venda.FinancList[i].Agencia,
                                Venda.FinancList[i].CtCorrente, Venda.FinancList[i].NrCheque, DtHrAlter);
                            if (!Retorno)
                            {
                                Functions2.PreenchelstErros("[ VDA ] [ ERRO AO GRAVAR CHEQUES ]  ");
                                // Cleanup receives the PDV id, the new LANC_FIN id and the client.
                                // Returning here leaves later entries unwritten.
                                apagaGravacaoParcialArquivo(IdPdv, idFin, Venda.InfoVenda.DadosCliente.CodCli);
                                return false;
                            }
                        }

                        // Each entry gets exactly one apportionment row carrying its full VlrTit
                        // against a single cost center and plan.
                        Retorno &= GravarRateios(idFin, IDCentroCusto, IDPlanoConta, Venda.FinancList[i].VlrTit, DtHrAlter);

                        if (!Retorno)
                        {
                            Functions2.PreenchelstErros("[ VDA ] [ ERRO AO GRAVAR RATEIOS ]  ");
                            apagaGravacaoParcialArquivo(IdPdv, idFin, Venda.InfoVenda.DadosCliente.CodCli);
                            return false;
                        }
                    }
                    else
                    {
                        Functions2.PreenchelstErros("[ VDA ] [ ERRO AO GRAVAR FINANCEIRO ]  ");
                        // Cleanup is requested even though GravarFin failed, passing whatever
                        // idFin holds after the failed call.
                        apagaGravacaoParcialArquivo(IdPdv, idFin, Venda.InfoVenda.DadosCliente.CodCli);
                        return false;
                    }
                }

                // Runs only after every entry succeeded. It removes the order's own LANC_FIN rows
                // (IDLANCTELAS 'P'), while the sale's rows written by GravarFin use 'C'. A failed
                // delete is only logged, and Retorno keeps the result of the last delete.
                if (!(Venda.InfoVenda.CodPedidos.FindIndex(p => p.CodPedido > 0) < 0))
                {
                    foreach (var ped in Venda.InfoVenda.CodPedidos)
                    {
                        if (ped.CodPedido > 0)
                        {
                            Retorno = DataManager.MainDatabase.ToModify(" DELETE FROM LANC_FIN WHERE IDLANCTELAS = 'P' AND IDREF = " + ped.CodPedido);
                            if (!Retorno)
                            {
                                Functions2.PreenchelstErros("[ VDA ] [ ERRO AO APAGAR FINANCEIRO DO PEDIDO " + ped.CodPedido + " ]  ");
                            }
                        }
                    }
                }

                // With no payment entries and no linked orders this returns true having written
                // nothing.
                return Retorno;
            }
            catch
            {
                Functions2.PreenchelstErros("[ VDA ] [ EXCEÇÃO AO GRAVAR FINANCEIRO ]  ");
                // An exception has no single financial id to hand over, so cleanup receives only
                // the PDV id.
                apagaGravacaoParcialArquivo(IdPdv);
                return false;
            }
        }

        /// <summary>
        /// Inserts one LANC_FIN row for a payment entry and returns its IDLANCFIN through IdFinan.
        /// A settled debit entry also gets a LANC_CONTAS movement and a new CDCONTACORR balance.
        /// The client balance is updated only after those writes succeed.
        /// </summary>
        private bool GravarFin(out int IdFinan, int IdPdv, int CodLoja, int CodCli, int CodOperacao, int NrSeqParc, string NrTitulo, string Historico, DateTime DtHrAtual, _Financeiro Fin, DateTime DtHrAlter, bool contaAssinada)
        {
            IdFinan = 0;
            try
            {   
                // The assistant is shared, so it must be cleared before the table and fields are
                // set, or fields left by an earlier call would be inserted too.
                DataManager.SqlAssistant.Clear();
                DataManager.SqlAssistant.Table = "LANC_FIN";
                DataManager.SqlAssistant.AddField("IDREF", IdPdv);
                DataManager.SqlAssistant.AddField("IDLANCTELAS", "C");
                DataManager.SqlAssistant.AddField("CODLOJA", CodLoja);
                DataManager.SqlAssistant.AddField("CODFORN", Fin.CodForn);
                DataManager.SqlAssistant.AddField("CODVENDEDOR", 0);
                DataManager.SqlAssistant.AddField("CODCLI", CodCli);
                DataManager.SqlAssistant.AddField("CODOPERACAO", CodOperacao);
                DataManager.SqlAssistant.AddField("CODFORMA", Fin.CodFormaPgto);
                DataManager.SqlAssistant.AddField("NRSEQPARC", NrSeqParc);
                DataManager.SqlAssistant.AddField("NRTITULO", NrTitulo);
                DataManager.SqlAssistant.AddField("HISTORICO", Historico);
                // The stored letter is the reverse of the entry type: Debito is written as "C" and
                // Credito as "D".
                DataManager.SqlAssistant.AddField("TIPOTRANS", (Fin.TipoTrans == _Financeiro._TipoTrans.Debito ? "C" : "D"));
                DataManager.SqlAssistant.AddField("STATUS", (Fin.Aberto ? "AB" : "BT"));
                DataManager.SqlAssistant.AddField("DTENTRADA", enmTypeDateField.WithHour, DtHrAtual);
                DataManager.SqlAssistant.AddField("DTEMISSAO", enmTypeDateField.WithHour, DtHrAtual);

                DataManager.SqlAssistant.AddField("DTVENC_INICIAL", enmTypeDateField.WithHour, Fin.DtVenc);
                DataManager.SqlAssistant.AddField("DTVENC", enmTypeDateField.WithHour, Fin.DtVenc);
                // DTPGTO is set only for settled entries; open entries ("AB") leave it out.
                // VLRPAGO below follows the same rule: 0 when open, full VlrTit when settled
                // ("BT").
                if (!Fin.Aberto)
                {
                    DataManager.SqlAssistant.AddField("DTPGTO", enmTypeDateField.WithHour, DtHrAtual);
                }
                DataManager.SqlAssistant.AddField("VLRTITULO", Fin.VlrTit);
                DataManager.SqlAssistant.AddField("VLR_SEMTXADM", Fin.VlrSemTxAdm);
                DataManager.SqlAssistant.AddField("VLRINICIAL", (Fin.VlrTit));
                DataManager.SqlAssistant.AddField("VLRPAGO", (Fin.Aberto ? 0 : Fin.VlrTit));
                DataManager.SqlAssistant.AddField("DTALTER", enmTypeDateField.WithHour, DtHrAlter);
                DataManager.SqlAssistant.AddField("HRALTER", enmTypeDateField.onlyTime, DtHrAlter);
                DataManager.SqlAssistant.AddField("PERJUROS", DataManager.Parameters.Financeiro.PercentualJuros);
                DataManager.SqlAssistant.AddField("CODADMINISTRADORA", Fin.IDAdministradora);

                // Insert returns success and fills IdFinan with the generated IDLANCFIN key.
                bool Retorno = DataManager.SqlAssistant.Insert(out IdFinan, "IDLANCFIN");

                if (Retorno)
                {  
                    // Only entries that are both settled and Debito move the bank account. Open
                    // entries and credits skip straight to the client balance update.
                    if (!Fin.Aberto && Fin.TipoTrans == _Financeiro._TipoTrans.Debito)
                    {
                        // Takes the first row this query returns from CDCONTACORR. With no rows,
                        // codconta and vlrsaldo both stay 0.
                        string sSQLconta = "select top 1  codconta, saldo from cdcontacorr ";
                        decimal vlrsaldo;
                        vlrsaldo = 0;
                        int codconta = 0;

                        var ds = DataManager.MainDatabase.AsDataset(sSQLconta);
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            vlrsaldo = ConvertValue.ToDecimal(ds.Tables[0].Rows[0]["saldo"]);
                            codconta = ConvertValue.ToInt(ds.Tables[0].Rows[0]["codconta"]);
                        }

                        DataManager.SqlAssistant.Clear();
                        DataManager.SqlAssistant.Table = "LANC_CONTAS";
                        DataManager.SqlAssistant.AddField("CODCONTA", codconta);
                        DataManager.SqlAssistant.AddField("DTMOVTO", enmTypeDateField.WithHour, DataManager.MainDatabase.DateTimeServer());
                        DataManager.SqlAssistant.AddField("HRALTER", enmTypeDateField.onlyTime, DtHrAlter);
                        // The movement records the balance after the entry. Example: saldo 100.00
                        // plus VlrTit 25.50 gives 125.50.
                        DataManager.SqlAssistant.AddField("SALDO", (vlrsaldo + Fin.VlrTit));
                        DataManager.SqlAssistant.AddField("TIPOTRANS", "C");
                        DataManager.SqlAssistant.AddField("NRCHEQUE", "");
                        DataManager.SqlAssistant.AddField("BAIXADO", "S");
                        DataManager.SqlAssistant.AddField("HISTORICO", "REFERENTE TÍTULO NR: " + NrTitulo);
                        DataManager.SqlAssistant.AddField("CODFORMA", Fin.CodFormaPgto);
                        DataManager.SqlAssistant.AddField("VLRTOTAL", Fin.VlrTit);
                        DataManager.SqlAssistant.AddField("ESTORNOS", "N");
                        DataManager.SqlAssistant.AddField("DTALTER", enmTypeDateField.WithHour, DtHrAtual);

                        Retorno = DataManager.SqlAssistant.Insert("IDLANCCONTAS");

                        if (Retorno)
                        {
                            DataManager.SqlAssistant.Clear();
                            DataManager.SqlAssistant.Table = "CDCONTACORR";
                            DataManager.SqlAssistant.AddField("SALDO", (vlrsaldo + Fin.VlrTit));
                            DataManager.SqlAssistant.AddField("DTALTER", enmTypeDateField.WithHour, DataManager.MainDatabase.DateTimeServer());
                            DataManager.SqlAssistant.AddField("HRALTER", enmTypeDateField.onlyTime, DtHrAlter);

                            // The decimal is formatted with the current culture, then any comma
                            // becomes a dot so the SQL literal parses. Example: "125,50" becomes
                            // "125.50". DTALTER and HRALTER here come from DtHrAtual, not
                            // DtHrAlter.
                            string NewValor = (vlrsaldo + Fin.VlrTit).ToString().Replace(',', '.');
                            Retorno = DataManager.MainDatabase.ToModify(@"UPDATE CDCONTACORR SET SALDO = '" + NewValor + "', DTALTER = '" + DtHrAtual.ToShortDateString() + "', HRALTER = '" + DtHrAtual.TimeOfDay.ToString() + "' WHERE CODCONTA = " + codconta.ToString());
                        }
                        // A failed movement or balance update returns false before the client
                        // balance routine runs. The caller then performs its cleanup.
                        if (!Retorno) return false;
                    }
                    // A signed-account entry adjusts that client's signed-account balance by
                    // VlrTit. Any other entry calls the general routine with only the database and
                    // client code.
                    if (contaAssinada)
                    {
                        Draberix.Solus.Financeiro.FinanceiroBL.Atualiza_Saldo_Conta_Assinada_Cliente(DataManager.MainDatabase, CodCli, Fin.VlrTit);
                    }
                    else
	                {
                        Draberix.Solus.Financeiro.FinanceiroBL.Atualiza_Saldo_Cliente(DataManager.MainDatabase, CodCli);
                    }
                    return true;
                }
                else
                {
                    // Shows the SQL error and adds to the error list, then returns the false
                    // insert result.
                    Functions2.Log.ExibeErroSQL();
                    Functions2.PreenchelstErros("[ VDA ] [ ERRO AO GRAVAR OS DADOS DO FINANCEIRO (TABELA LANC_FIN) ]  ");
                    return Retorno;
                }
            }
            catch (Exception ex)
            {
                Functions2.Log.ExibeErro(ex, "Erro ao gravar o financeiro.");
                return false;
            }
        }

        /// <summary>
        /// Writes the single apportionment row for a LANC_FIN entry. On failure it only logs and
        /// returns false, leaving cleanup to GravarFinanceiro.
        /// </summary>
        private bool GravarRateios(int IdFin, int IdCusto, int IdPlano, decimal VlrTitulo, DateTime DtHrAlter)
        {
            try
            {
                DataManager.SqlAssistant.Clear();
                DataManager.SqlAssistant.Table = "LANC_FIN_RATEIOS";
                DataManager.SqlAssistant.AddField("IDLANCFIN", IdFin);
                DataManager.SqlAssistant.AddField("IDCUSTO", IdCusto);
                DataManager.SqlAssistant.AddField("IDPLANOCONTAS", IdPlano);
                DataManager.SqlAssistant.AddField("VLRRATEIO", VlrTitulo);
                DataManager.SqlAssistant.AddField("DTALTER", enmTypeDateField.WithHour, DtHrAlter);
                DataManager.SqlAssistant.AddField("HRALTER", enmTypeDateField.onlyTime, DtHrAlter);
                bool Retorno = DataManager.SqlAssistant.Insert("IDLANCRATEIOS");

                if (!Retorno)
                {
                    Functions2.Log.ExibeErroSQL();
                    Functions2.PreenchelstErros("[ VDA ] [ ERRO AO GRAVAR OS DADOS DO RATEIO (TABELA LANC_FIN_RATEIOS) ]  ");
                }
                return Retorno;
            }
            catch (Exception ex)
            {
                Functions2.Log.ExibeErro(ex, "Erro ao gravar o rateio.");
                return false;
            }
        }

        /// <summary>
        /// Writes one LANC_CHEQUES row tied to the LANC_FIN id. Bank, branch, account and cheque
        /// number are stored as strings exactly as given.
        /// </summary>
        private bool GravarCheques(int IdFin, string CodBanco, string Agencia, string CtaCorrente, string NrCheque, DateTime DtHrAlter)
        {
            try
            {
                DataManager.SqlAssistant.Clear();
                DataManager.SqlAssistant.Table = "LANC_CHEQUES";
                DataManager.SqlAssistant.AddField("IDLANCFIN", IdFin);
                DataManager.SqlAssistant.AddField("CODBANCO", CodBanco);
                DataManager.SqlAssistant.AddField("AGENCIA", Agencia);
                DataManager.SqlAssistant.AddField("CTACORRENTE", CtaCorrente);
                DataManager.SqlAssistant.AddField("NRCHEQUE", NrCheque);
                DataManager.SqlAssistant.AddField("DTALTER", enmTypeDateField.WithHour, DtHrAlter);
                DataManager.SqlAssistant.AddField("HRALTER", enmTypeDateField.onlyTime, DtHrAlter);
                bool Retorno = DataManager.SqlAssistant.Insert("IDLANCCHEQUES");

                if (!Retorno)
                {
                    Functions2.Log.ExibeErroSQL();
                    Functions2.PreenchelstErros("[ VDA ] [ ERRO AO GRAVAR OS DADOS DO CHEQUE (TABELA LANC_CHEQUES) ]  ");
                }
                return Retorno;
            }
            catch (Exception ex)
            {
                Functions2.Log.ExibeErro(ex, "Erro ao gravar o cheque.");
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Inserts one CDMAPARESUMO row from the summary map. The id from GeneratorID is used only
        /// to derive IDSERVER; the row's own key comes back from Insert("ID").
        /// </summary>
        private bool GravarMapaResumo(MapaResumo MP)
        {
            try
            {
                bool Retorno = false;
                // The net total is written to the log through ExibeErro before any insert is
                // attempted.
                Functions2.Log.ExibeErro("Total do Mapa Resumo = " + MP.Total.Liquido.ToString());
                var idMapa = Functions2.GeneratorID("CDMAPARESUMO", "ID");

                DataManager.SqlAssistant.Clear();
                DataManager.SqlAssistant.Table = "CDMAPARESUMO";
                DataManager.SqlAssistant.AddField("DTMAPA", enmTypeDateField.WithHour, MP.Data);
                DataManager.SqlAssistant.AddField("PDV", MP.PDV);
                DataManager.SqlAssistant.AddField("NRECF", MP.NrECF);
                DataManager.SqlAssistant.AddField("NRREDUC", MP.NrReducoes);
                DataManager.SqlAssistant.AddField("COREINICIO", MP.CoReinicio);
                DataManager.SqlAssistant.AddField("COOINICIAL", MP.CoInicial);
                DataManager.SqlAssistant.AddField("COOFINAL", MP.CoFinal);
                DataManager.SqlAssistant.AddField("COCANCELFISCAL", MP.CoCancelFiscal);
                DataManager.SqlAssistant.AddField("GTINICIAL", MP.GTInicial);
                DataManager.SqlAssistant.AddField("GTTOTAL", MP.GTTotal);
                DataManager.SqlAssistant.AddField("TOTBRUTO", MP.Total.Bruto);
                DataManager.SqlAssistant.AddField("TOTLIQ", MP.Total.Liquido);
                DataManager.SqlAssistant.AddField("TOTCANCEL", MP.Total.Cancelamento);
                DataManager.SqlAssistant.AddField("TOTDESC", MP.Total.Desconto);
                DataManager.SqlAssistant.AddField("TOTISENTO", MP.Total.Isento);
                DataManager.SqlAssistant.AddField("TOTNTRIB", MP.Total.NaoTributado);
                DataManager.SqlAssistant.AddField("TOTSUBSTRIB", MP.Total.SubsTributaria);
                DataManager.SqlAssistant.AddField("TOTTA", MP.Total.TA);
                DataManager.SqlAssistant.AddField("TOTTB", MP.Total.TB);
                DataManager.SqlAssistant.AddField("TOTTC", MP.Total.TC);
                DataManager.SqlAssistant.AddField("TOTTD", MP.Total.TD);
                DataManager.SqlAssistant.AddField("TOTTE", MP.Total.TE);
                DataManager.SqlAssistant.AddField("TOTTF", MP.Total.TF);
                DataManager.SqlAssistant.AddField("TOTTG", MP.Total.TG);
                DataManager.SqlAssistant.AddField("TOTTH", MP.Total.TH);
                DataManager.SqlAssistant.AddField("TOTTI", MP.Total.TI);
                DataManager.SqlAssistant.AddField("TOTTJ", MP.Total.TJ);
                DataManager.SqlAssistant.AddField("TOTTK", MP.Total.TK);
                DataManager.SqlAssistant.AddField("TOTTL", MP.Total.TL);
                DataManager.SqlAssistant.AddField("TOTTM", MP.Total.TM);
                DataManager.SqlAssistant.AddField("TOTTN", MP.Total.TN);
                DataManager.SqlAssistant.AddField("TOTTO", MP.Total.TO);
                DataManager.SqlAssistant.AddField("TOTTP", MP.Total.TP);
                DataManager.SqlAssistant.AddField("TOTACRES", MP.Total.Acrescimo);
                DataManager.SqlAssistant.AddField("TOTNFISCAL", MP.Total.TotalOperNF);
                DataManager.SqlAssistant.AddField("TOTACRESNFISCAL", MP.Total.AcrescimoNF);
                DataManager.SqlAssistant.AddField("TOTDESCNFISCAL", MP.Total.DescontoNF);
                DataManager.SqlAssistant.AddField("TOTCANCNFISCAL", MP.Total.CancelamentoNF);
                // DTALTER and HRALTER come from two separate DtHrAtual calls.
                DataManager.SqlAssistant.AddField("DTALTER", enmTypeDateField.WithHour, DataManager.DtHrAtual());
                DataManager.SqlAssistant.AddField("HRALTER", enmTypeDateField.onlyTime, DataManager.DtHrAtual());
                DataManager.SqlAssistant.AddField("IDSERVER", this.getIdServer("CDMAPARESUMO", idMapa));
                // New maps are stored with ENVIADO = "N".
                DataManager.SqlAssistant.AddField("ENVIADO", "N");

                Retorno = DataManager.SqlAssistant.Insert("ID");

                if (!Retorno)
                {
                    Functions2.Log.ExibeErroSQL();
                    Functions2.PreenchelstErros("[ MP ] [ ERRO AO GRAVAR OS DADOS DO MAPA RESUMO (TABELA CDMAPARESUMO) ]  ");
                }
                return Retorno;
            }
            catch (Exception ex)
            {
                Functions2.Log.ExibeErro(ex, "Erro ao gravar o mapa resumo.");
                return false;
            }
        }

        /// <summary>
        /// Inserts one VDAIMPORTACAO row linking a screen, a PDV sale and a reference id. Only the
        /// failed-insert path calls apagaGravacaoParcialArquivo with the sale id; an exception just
        /// logs and returns false.
        /// </summary>
        private bool GravarImportacao(int IdTela, int IdVdaPdv, int IdRef)
        {
            try
            {
                DataManager.SqlAssistant.Clear();
                DataManager.SqlAssistant.Table = "VDAIMPORTACAO";
                DataManager.SqlAssistant.AddField("IDTELAS", IdTela);
                DataManager.SqlAssistant.AddField("IDVDAPDV", IdVdaPdv);
                DataManager.SqlAssistant.AddField("IDREF", IdRef);
                bool Retorno = DataManager.SqlAssistant.Insert();

                if (!Retorno)
                {
                    Functions2.Log.ExibeErroSQL();
                    Functions2.PreenchelstErros("[ VDA ] [ ERRO AO GRAVAR OS DADOS DA IMPORTACAO (TABELA VDAIMPORTACAO) ]  ");
                    apagaGravacaoParcialArquivo(IdVdaPdv);
                    return false;
                }
                return Retorno;
            }
            catch (Exception ex)
            {
                Functions2.Log.ExibeErro(ex, "Erro ao gravar a importação.");
                return false;
            }
        }

        /// <summary>
        /// Inserts the FECHAMENTOCAIXA header first to obtain IDFECHAMENTO, then writes the
        /// payment-form, item and sold-item child rows under that id. It uses its own SqlAssistant
        /// instance instead of the shared one.
        /// </summary>
        private bool GravarFechamento(_FechamentoCaixa oFec)
        {
            try
            {
                bool blnSucesso = true;
                int intIdFechamento = 0;

                // The table is fixed in the constructor here, so Clear only resets fields.
                SqlAssistant oDadosFecha = new SqlAssistant(DataManager.MainDatabase, "FECHAMENTOCAIXA");
                oDadosFecha.Clear();
                oDadosFecha.AddField("PDV", ConvertValue.ToInt(oFec.idPDV));
                oDadosFecha.AddField("DTFECHAMENTO", enmTypeDateField.WithHour, ConvertValue.ToDateTime(oFec.dtFechamento));
                oDadosFecha.AddField("DTMOVTO", enmTypeDateField.onlyDate, ConvertValue.ToDateTime(oFec.dtMovto));
                oDadosFecha.AddField("VLRTOTALVENDAS", ConvertValue.ToDecimal(oFec.TotalVendas));
                oDadosFecha.AddField("VLRTOTALSUPRIMENTO", ConvertValue.ToDecimal(oFec.TotalSuprimento));
                oDadosFecha.AddField("VLRTOTALABERTURA", ConvertValue.ToDecimal(oFec.TotalAbertura));
                oDadosFecha.AddField("VLRTOTALSANGRIA", ConvertValue.ToDecimal(oFec.TotalSangria));
                oDadosFecha.AddField("VLRTOTALCONTRAVALE", ConvertValue.ToDecimal(oFec.TotalContraVale));
                oDadosFecha.AddField("VLRTOTALDESCONTO", ConvertValue.ToDecimal(oFec.TotalDesconto));
                oDadosFecha.AddField("VLRTOTALACRESCIMO", ConvertValue.ToDecimal(oFec.TotalAcrescimo));
                oDadosFecha.AddField("VLRTOTALCANCELADOS", ConvertValue.ToDecimal(oFec.TotalCancelados));
                oDadosFecha.AddField("NRCANCELAMENTOS", ConvertValue.ToInt(oFec.NrCancelamentos));
                oDadosFecha.AddField("VLRINFORMADO", ConvertValue.ToDecimal(oFec.VlrInfoOperador));
                oDadosFecha.AddField("CODOPER", ConvertValue.ToInt(oFec.CodOperador));
                oDadosFecha.AddField("VLRTOTALRECARGA", ConvertValue.ToDecimal(oFec.TotalRecargaCelular));
                oDadosFecha.AddField("VLRTOTALBAIXATITULO", ConvertValue.ToDecimal(oFec.TotalBaixaTitulos));
                oDadosFecha.AddField("VLR_TROCO", ConvertValue.ToDecimal(oFec.TotalTroco));
                oDadosFecha.AddField("VLR_TROCO_RECARGA", ConvertValue.ToDecimal(oFec.TotalTrocoRecarga));

                // intIdFechamento is valid only when the insert succeeds; every child row depends
                // on it.
                blnSucesso = oDadosFecha.Insert(out intIdFechamento, "IDFECHAMENTO");

                if (blnSucesso)
                {
                    if (oFec.Formas.Count > 0)
                    {
                        for (int i = 0; i < oFec.Formas.Count; i++)
                        {
                            // The compound &= still calls the writer after an earlier failure, so
                            // every child row is attempted and the result records whether any of
                            // them failed.
                            blnSucesso &= GravarFormasFechamento(oFec.Formas[i], intIdFechamento);
                        }
                    }

                    if (oFec.ItensFechamento.Count > 0)
                    {
                        for (int i = 0; i < oFec.ItensFechamento.Count; i++)
                        {
                            blnSucesso &= GravarItemFechamento(oFec.ItensFechamento[i], intIdFechamento);
                        }
                    }

                    if (oFec.ItemVendidosFechamento.Count > 0)
                    {
                        for (int i = 0; i < oFec.ItemVendidosFechamento.Count; i++)
                        {
                            blnSucesso &= GravarItemVendidosFechamento(oFec.ItemVendidosFechamento[i], intIdFechamento);
                        }
                    }

                    // The service is told about the closing only when the header and every child
                    // row were written.
                    if (blnSucesso)
                        Functions2.EnviarComandoServico(DataManager.MainDatabase.ConnectionParams, DataManager.Empresa.CNPJ, ComandoServico.FechamentoCaixa, intIdFechamento);
                }
                else
                {
                    Functions2.Log.ExibeErroSQL();
                    Functions2.PreenchelstErros("[ FEC ] [ ERRO AO GRAVAR OS DADOS DO FECHAMENTO (TABELA FECHAMENTOCAIXA) ]  ");
                }

                return blnSucesso;
            }
            catch (Exception ex)
            {
                Functions2.Log.ExibeErro(ex, "Falha ao gravar o arquivo de Fechamento de Caixa!");
                return false;
            }
        }

        /// <summary>
        /// Writes one FORMASFECHAMENTOCAIXA row under the closing id; the form's CodForma is stored
        /// in IDCONDFORMA.
        /// </summary>
        private bool GravarFormasFechamento(_FormasFechamento aFormaFec, int oIdFechamento)
        {
            try
            {
                SqlAssistant oSqlFormasFechamento = new SqlAssistant(DataManager.MainDatabase, "FORMASFECHAMENTOCAIXA");
                oSqlFormasFechamento.Clear();
                oSqlFormasFechamento.AddField("IDFECHAMENTO", ConvertValue.ToInt(oIdFechamento));
                oSqlFormasFechamento.AddField("VLRFORMA", ConvertValue.ToDecimal(aFormaFec.VlrForma));
                oSqlFormasFechamento.AddField("VLRRECARGA", ConvertValue.ToDecimal(aFormaFec.VlrTotalRecargaForma));
                oSqlFormasFechamento.AddField("DESCRICAO", ConvertValue.ToString(aFormaFec.Descricao));
                oSqlFormasFechamento.AddField("IDCONDFORMA", ConvertValue.ToInt(aFormaFec.CodForma));
                oSqlFormasFechamento.AddField("VLRINFORMADO", ConvertValue.ToDecimal(aFormaFec.VlrInformado));
                oSqlFormasFechamento.AddField("VLRSANGRIAFORMA", ConvertValue.ToDecimal(aFormaFec.VlrSangria));
                oSqlFormasFechamento.AddField("VLRSUPRIMENTOFORMA", ConvertValue.ToDecimal(aFormaFec.VlrSuprimento));
                oSqlFormasFechamento.AddField("VLR_TOTAL_VENDA_FORMA", ConvertValue.ToDecimal(aFormaFec.VlrTotalVendaForma));

                // Failure is logged and returned to GravarFechamento, which folds it into its
                // overall result.
                bool blnSucesso = oSqlFormasFechamento.Insert("IDFORMAFECHAMENTOCAIXA");

                if (!blnSucesso)
                {
                    Functions2.Log.ExibeErroSQL();
                    Functions2.PreenchelstErros("[ FEC ] [ ERRO AO GRAVAR OS DADOS DA FORMA DE PAGAMENTO DO FECHAMENTO (TABELA FORMASFECHAMENTOCAIXA) ]  ");
                }

                return blnSucesso;
            }
            catch (Exception ex)
            {
                Functions2.Log.ExibeErro(ex, "Erro ao gravar a forma de pagamento do Fechamento do Caixa.");
                return false;
            }
        }

        /// <summary>
        /// Writes one ITEMFECHAMENTOCAIXA row with sold and informed quantities; IDREF is stored as
        /// a string.
        /// </summary>
        private bool GravarItemFechamento(_ItemFechamentoCaixa aItemFec, int oIdFechamento)
        {
            try
            {
                SqlAssistant oSqlItemFechamento = new SqlAssistant(DataManager.MainDatabase, "ITEMFECHAMENTOCAIXA");
                oSqlItemFechamento.Clear();
                oSqlItemFechamento.AddField("IDFECHAMENTO", ConvertValue.ToInt(oIdFechamento));
                oSqlItemFechamento.AddField("TIPOFECHAMENTO", ConvertValue.ToString(aItemFec.Tipo));
                oSqlItemFechamento.AddField("IDREF", ConvertValue.ToString(aItemFec.IDRef));
                oSqlItemFechamento.AddField("QTDEVENDIDO", ConvertValue.ToDecimal(aItemFec.QtdVendido));
                oSqlItemFechamento.AddField("QTDEINFORMADO", ConvertValue.ToDecimal(aItemFec.QtdInformado));

                // As with the forms, a failed insert is logged and returned so the closing does
                // not notify the service.
                bool blnSucesso = oSqlItemFechamento.Insert("IDITEMFECHAMENTO");

                if (!blnSucesso)
                {
                    Functions2.Log.ExibeErroSQL();
                    Functions2.PreenchelstErros("[ FEC ] [ ERRO AO GRAVAR OS DADOS DO ITEM DO FECHAMENTO (TABELA ITEMFECHAMENTOCAIXA) ]  ");
                }

                return blnSucesso;
            }
            catch (Exception ex)
            {
                Functions2.Log.ExibeErro(ex, "Erro ao gravar o item do Fechamento do Caixa.");
                return false;
            }
        }

    }
}
