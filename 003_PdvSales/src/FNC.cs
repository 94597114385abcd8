/*
 * Drives the transfer service. ProcessoInicio connects through DataManager and calls Start, which
 * builds the log, the sales-file receiver and the PDV upload generator and wires the generator's
 * events to the log and the main form. ProcessoInicio then loads the company data, the PDV list
 * and the saved coupons. Each later ProcessoTransferencia cycle writes maintenance markers,
 * optionally sends updated products, receives sales files, generates the files for the PDVs and
 * saves the Stv parameters. All state lives in static properties shared with the other Functions2
 * parts. Most routines catch their own exceptions, log them and return false or a fallback value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Draberix.Database;
using System.Windows.Forms;
using System.IO;
using Draberix.Class;
using Draberix.Functions;
using Draberix.Solus.EnviaCargaPDV;
using Draberix.Solus.MovEstoque;
using Draberix.Solus.EnviaProdPDV;
using Draberix.Solus.Service;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Draberix.Log_Events;
using Draberix.Solus.Structs;

namespace PdvSales
{
    public static partial class Functions2
    {
        /// <summary>
        /// Start replaces this with a new AppLog, so the one created in
        /// DataManager.ConectarServidor is discarded after startup.
        /// </summary>
        public static AppLog Log { get; set; }

        /// <summary>
        /// Both processors exist only after Start runs. ProcTabSrv is bound to the DataManager
        /// connection and helpers as they were at that moment.
        /// </summary>
        private static _ProcTabPdv ProcTabPdv { get; set; }
        private static EnviaCargaPDV ProcTabSrv { get; set; }

        public static frmPrincipal Principal { get; set; }

        public static AlterarEstoque AlteradorEstoque;

        public static bool Reiniciar { get; set; }

        public static int TentativasReconectar { get; set; }

        /// <summary>
        /// PDV numbers read from PARAM_PDV by CarregaParam, and empty until then; VerManutDB writes
        /// one marker file per entry.
        /// </summary>
        public static int[] ListaPDV { get; set; }

        /// <summary>
        /// Cycle counter advanced by ProcessoTransferencia; it runs from 0 to Stv.NrCicloAtuParam
        /// and then wraps back to 0.
        /// </summary>
        public static int NrCiclo { get; set; }

        public static string Empresa { get; set; }

        public static List<string> listaErros { get; set; }

        public static List<string> listaProcessos { get; set; }

        //Properties Servico do Solus
        public static ISolusService ServicoSolus { get; set; }

        /// <summary>
        /// Must run after DataManager.ConectarServidor has succeeded, because the upload generator
        /// takes MainDatabase, DatabaseUtils and SqlAssistant as they are now. Calling it again
        /// replaces every object and clears the PDV list, the company name and both message lists.
        /// </summary>
        public static void Start ()
        {
            Log = new AppLog();
            ProcTabPdv = new _ProcTabPdv();
            ProcTabSrv = new EnviaCargaPDV(DataManager.MainDatabase, DataManager.DatabaseUtils, DataManager.SqlAssistant);
            ProcTabSrv.ExibeErro += new Draberix.Solus.EnviaCargaPDV.EnviaCargaPDV.LogEventHandler(ProcTabSrv_ExibeErro);
            ProcTabSrv.ExibeInfo += new Draberix.Solus.EnviaCargaPDV.EnviaCargaPDV.LogEventHandler(ProcTabSrv_ExibeInfo);
            ProcTabSrv.ExibeProcesso += new Draberix.Solus.EnviaCargaPDV.EnviaCargaPDV.ProcessoEventHandler(ProcTabSrv_ExibeProcesso);

            ListaPDV = new int[0];
            Empresa = "";
            listaErros = new List<string>();
            listaProcessos = new List<string>();
        }

        private static void ProcTabSrv_ExibeProcesso(int PassoAtual, int PassosTotais)
        {
            // Progress events go to the main form, so Principal must be set before the generator
            // raises them.
            Principal.InformaProcesso(PassoAtual, PassosTotais);
        }

        static void ProcTabSrv_ExibeInfo(string Texto)
        {
            Log.Informacoes(Texto);
        }

        static void ProcTabSrv_ExibeErro(string Texto)
        {
            Log.ExibeErro(Texto);
        }

        //Metodos utilitarios para a execução do serviço
        #region Funções Banco Dados

        public static string QuotedStr(string Valor)
        {
            try
            {
                return DataManager.DatabaseUtils.QuotedStr(Valor);
            }
            catch
            {
                // On any failure, including DatabaseUtils not yet being built, the value comes
                // back unquoted.
                return Valor;
            }
        }

        public static int GeneratorID(string NomeTabela, string CodTabela)
        {
            try
            {
                return DataManager.DatabaseUtils.GeneratorID(NomeTabela, CodTabela, enmTypeGenerator.NextReal);
            }
            catch
            {
                // Any failure, including DatabaseUtils not yet being built, returns 0.
                return 0;
            }
        }

        /// <summary>
        /// Clamps three Stv values into fixed ranges on the in-memory parameters: TmpEntreCiclos to
        /// 5..6000, TmpDlyProcess to 1..200 and NrVendasCache to 500..5000. For example, a stored
        /// TmpEntreCiclos of 2 becomes 5 and one of 9000 becomes 6000.
        /// </summary>
        private static void AnalizaValoresTMP()
        {
            if (DataManager.Parameters.Stv.TmpEntreCiclos < 5)
            {
                DataManager.Parameters.Stv.TmpEntreCiclos = 5;
            }
            if (DataManager.Parameters.Stv.TmpEntreCiclos > 6000)
            {
                DataManager.Parameters.Stv.TmpEntreCiclos = 6000;
            }
            if (DataManager.Parameters.Stv.TmpDlyProcess < 1)
            {
                DataManager.Parameters.Stv.TmpDlyProcess = 1;
            }
            if (DataManager.Parameters.Stv.TmpDlyProcess > 200)
            {
                DataManager.Parameters.Stv.TmpDlyProcess = 200;
            }
            if (DataManager.Parameters.Stv.NrVendasCache < 500)
            {
                DataManager.Parameters.Stv.NrVendasCache = 500;
            }
            if (DataManager.Parameters.Stv.NrVendasCache > 5000)
            {
                DataManager.Parameters.Stv.NrVendasCache = 5000;
            }
        }

        public static bool ExisteServerFiles()
        {
            return Directory.Exists(DataManager.Parameters.Stv.PastaServer);
        }

        /// <summary>
        /// Returns true once the company data, time limits and PDV list are loaded. It returns
        /// false after a missing server folder (when that check is requested) or after any
        /// exception, and both of these also add an entry to the error list.
        /// </summary>
        private static bool CarregaParam(bool verificaServerFiles)
        {
            try
            {
                DataSet dsEmpresa = DataManager.MainDatabase.AsDataset("SELECT * FROM EMPRESA");
                // With no EMPRESA rows, DataManager.Empresa and the Empresa name keep their
                // previous values.
                if (dsEmpresa.Tables.Count > 0 && dsEmpresa.Tables[0].Rows.Count > 0)
                {
                    DataManager.Empresa = new stcEmpresa
                    {
                        BAIRRO = ConvertValue.ToString("BAIRRO", dsEmpresa),
                        CEP = ConvertValue.ToString("CEP", dsEmpresa),
                        CIDADE = ConvertValue.ToString("CIDADE", dsEmpresa),
                        CNPJ = ConvertValue.ToString("CNPJ", dsEmpresa),
                        CODLOJA = ConvertValue.ToString("CODLOJA", dsEmpresa),
                        COMPLEMENTO = ConvertValue.ToString("COMPLEMENTO", dsEmpresa),
                        EMAIL = ConvertValue.ToString("EMAIL", dsEmpresa),
                        ENDERECO = ConvertValue.ToString("ENDERECO", dsEmpresa),
                        ESTADO = ConvertValue.ToString("ESTADO", dsEmpresa),
                        FANTASIA = ConvertValue.ToString("FANTASIA", dsEmpresa),
                        FAX = ConvertValue.ToString("FAX", dsEmpresa),
                        FONE = ConvertValue.ToString("FONE", dsEmpresa),
                        IE = ConvertValue.ToString("IE", dsEmpresa),
                        IM = ConvertValue.ToString("IM", dsEmpresa),
                        NOME_CONTATO = ConvertValue.ToString("NOME_CONTATO", dsEmpresa),
                        NRCASA = ConvertValue.ToString("NRCASA", dsEmpresa),
                        NRREGISTRO = ConvertValue.ToString("NRREGISTRO", dsEmpresa),
                        RAZAOSOCIAL = ConvertValue.ToString("RAZAOSOCIAL", dsEmpresa),
                        WEBSITE = ConvertValue.ToString("WEBSITE", dsEmpresa)
                    };

                    Empresa = DataManager.Empresa.FANTASIA;
                }

                Log.Informacoes("Carregando os parâmetros do servidor...");
                // The single & evaluates ExisteServerFiles every time. A missing folder stops
                // loading, sets Principal.Parar and returns false only when verificaServerFiles is
                // true.
                if (!ExisteServerFiles() & verificaServerFiles)
                {
                    Log.ExibeErro("A pasta de arquivos não foi encontrada, \n Possível problema com sua conexão de rede!");
                    Principal.Parar = true;
                    PreenchelstErros("Pasta ServerFiles não existe!");
                    return false;
                }
                else
                {
                    //Analisa os valores de tempo
                    AnalizaValoresTMP();

                    //Lista PDVs
                    var dsRes = DataManager.MainDatabase.AsDataset("SELECT PDV FROM PARAM_PDV", "PARAM");

                    // The array is rebuilt with one entry per PARAM_PDV row, in the order the
                    // query returns them; zero rows give an empty list.
                    ListaPDV = new int[dsRes.Tables[0].Rows.Count];
                    for (int i = 0; i < dsRes.Tables[0].Rows.Count; i++)
                    {
                        ListaPDV[i] = ConvertValue.ToInt("PDV", i, dsRes);
                    }

                    dsRes.Dispose();

                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.ExibeErro(ex, "Não foi possível carregar os parâmetros do servidor");
                PreenchelstErros("NÃO FOI POSSIVEL CARREGAR PARAMETROS DO SERVIDOR");
            }

            return false;
        }

        /// <summary>
        /// Writes maintenance markers when the last run date is not today and falls strictly before
        /// today minus DiasManutDbPdv days. With DiasManutDbPdv 7, a last run 8 days ago triggers
        /// it and one 7 days ago does not.
        /// </summary>
        private static void VerManutDB()
        {
            if (DataManager.Parameters.Stv.DtManutDbPdv != DateTime.Now.Date && DataManager.Parameters.Stv.DtManutDbPdv < DateTime.Now.Date.AddDays(-DataManager.Parameters.Stv.DiasManutDbPdv))
            {
                Log.Informacoes("Gerando arquivos de manutenção do banco de dados");

                for (int i = 0; i < ListaPDV.Length; i++)
                {
                    string pasta = string.Format(@"{0}\fix_bkp_rst.pdv{1}", DataManager.Parameters.Stv.PastaServer, ListaPDV[i]);

                    // Opening in append mode and then closing creates an empty file if none exists
                    // and leaves an existing file's contents untouched.
                    StreamWriter spw = new StreamWriter(pasta, true);

                    spw.Close();
                }
                // Today's date is saved at once, so the markers are not rewritten on later cycles
                // of the same day, even if the rest of the transfer fails.
                DataManager.Parameters.Stv.DtManutDbPdv = DateTime.Now.Date;
                DataManager.Parameters.Stv.Save();
            }
        }

        /// <summary>
        /// Runs one transfer cycle with its steps in a fixed order. Any exception stops the cycle,
        /// logs it and returns false without the final Stv.Save, though the maintenance date and
        /// the product send date may already have been written.
        /// </summary>
        public static bool ProcessoTransferencia()
        {
            //Recebe os dados dos PDVs
            //Envia as informações para os PDVs

            try
            {
                VerManutDB();

                #region CONSIDERAR HISTORICO VENDAS
                //Define se o historico de cupons de vendas sera ou nao guardado dentro do servidor.
                ProcTabPdv.PermGravarHistorico = (DataManager.MainDatabase.SQL("SELECT DH_HISTORICO FROM CFG_STV").ToDateTime() > DateTime.Now);
                #endregion

                #region LIMPAR SCRIPT ANTERIOR
                Log.Informacoes("Limpando script anterior...");
                ProcTabSrv.DeletaScriptSql();
                #endregion

                Log.Informacoes("Iniciando um novo processo de transferência...");

                #region PROCESSAR PRODUTOS
                if (DataManager.Parameters.Stv.ProcessaProd)
                {
                    // The Stv parameters are read again from the database before products are
                    // sent.
                    DataManager.Parameters.Stv.Open();
                    Log.Informacoes("Processando produtos...");

                    #region PROCESSAR PRODUTOS ATU

                    // This progress bar is not placed on any form; it is passed to EnviaProdutoPDV
                    // and disposed after the call.
                    ProgressBar pb = new ProgressBar();

                    EnviaProdutoPDV prdpdv = new EnviaProdutoPDV(DataManager.Parameters.Stv.DtUltimoEnvioProd, DataManager.DatabaseUtils, DataManager.MainDatabase, pb, false);

                    bool processou = false;
                    // The product send date in CFG_STV moves to the server time only when
                    // ApenasAtualizados returns true.
                    if (prdpdv.ApenasAtualizados(ref processou))
                    {
                        DataManager.MainDatabase.ToModify("UPDATE CFG_STV SET DTULTIMOENVIOPROD = " + DataManager.DatabaseUtils.QuotedStr(DataManager.MainDatabase.getDbDateValue(enmTypeDateField.Complete, DataManager.MainDatabase.DateTimeServer())));
                    }


                    //Libera os objetos da memoria
                    pb.Dispose();
                    pb = null;

                    prdpdv = null;

                    #endregion

                }
                #endregion
                #region PROCESSAR VENDAS
                Log.Informacoes("Recebendo arquivos de vendas...");
                ProcTabPdv.Processa();
                #endregion
                #region ENVIAR DADOS AO PDV
                Log.Informacoes("Gerando os arquivos de envio...");

                // The previous current date becomes DtAnterior, and DtAtual takes the local clock
                // time.
                DataManager.Parameters.Stv.DtAnterior = DataManager.Parameters.Stv.DtAtual;
                DataManager.Parameters.Stv.DtAtual = DataManager.DtHrAtual();

                //Gerar os arquivos para os PDVs
                NrCiclo++;
                // ProcessoInicio sets NrCiclo to NrCicloAtuParam, so the first cycle increments
                // past it and wraps to 0. With NrCicloAtuParam 3, the values then go 0, 1, 2, 3,
                // 0.
                if (NrCiclo > DataManager.Parameters.Stv.NrCicloAtuParam)
                {
                    NrCiclo = 0;
                }

                if (DataManager.Parameters.Stv.ProcessaDado)
                {
                    DateTime currdt = DateTime.Now;
                    ProcTabSrv.DtInicio = DataManager.Parameters.Stv.DtUltimoEnvioDado;
                    // Generation starts from the last data send date; only a successful
                    // GeraArquivoPdvs moves that date to the server time.
                    ProcTabSrv.Processa(currdt);

                    if (ProcTabSrv.GeraArquivoPdvs(DataManager.Parameters.Stv.PastaServer))
                    {
                        DataManager.Parameters.Stv.DtUltimoEnvioDado = DataManager.MainDatabase.DateTimeServer();
                    }
                }
                #endregion

                #region VERIFICA REFAZER ATUALIZACAO
                if (DataManager.Parameters.Stv.RefazerAtu)
                {
                    // RefazerAtu is a one-shot request: it is cleared after the cycle that sees it
                    // and saved with the rest below.
                    DataManager.Parameters.Stv.RefazerAtu = false;
                }
                #endregion
                #region LIMPAR SCRIPT
                Log.Informacoes("Limpando script... ");
                ProcTabSrv.DeletaScriptSql();

                #region Parametro - DATA ENVIO PDV
                if (DataManager.Parameters.Stv.ProcessaDado && ProcTabSrv.RetornoAtualizouDtCargaDados)
                {
                    // When the generator reports that it updated the load date, its own
                    // DtUltimoEnvioDado replaces the server time set above.
                    DataManager.Parameters.Stv.DtUltimoEnvioDado = Convert.ToDateTime(ProcTabSrv.DtUltimoEnvioDado);
                }
                #endregion
                #endregion

                // Persists the in-memory Stv changes made during the cycle, including the shifted
                // dates and the cleared RefazerAtu.
                DataManager.Parameters.Stv.Save();

                return true;
            }
            catch (Exception ex)
            {
                Log.ExibeErro(ex, "Não foi possível concluir o processo de transferência");
                return false;
            }
        }

        /// <summary>
        /// Startup sequence. It returns true only when the connection, Start, the stock changer,
        /// parameter loading and the saved-coupon load all complete.
        /// </summary>
        public static bool ProcessoInicio(bool verificaServerFiles)
        {
            try
            {
                if (DataManager.ConectarServidor())
                {
                    Start();

                    if (DataManager.MainDatabase.Status == enmDatabaseStatus.Connected)
                    {
                        Log.Informacoes("Status conexão = OK");

                        //Cria o objeto de alteração de estoque
                        AlteradorEstoque = new AlterarEstoque(DataManager.MainDatabase, DataManager.DatabaseUtils, DataManager.Parameters.Vendas.IdCdTipoEstoque, 0, "", true);

                        if (CarregaParam(verificaServerFiles))
                        {

                            //Carrega todos cupons ja gravados
                            ProcTabPdv.CarregaCuponsGravados();

                            ProcTabSrv.OnOpen = true;
                            ProcTabSrv.RefazAtualizacao = DataManager.Parameters.Stv.RefazerAtu;
                            NrCiclo = DataManager.Parameters.Stv.NrCicloAtuParam;
                            return true;
                        }
                    }
                    else
                    {
                        Log.Informacoes("Não foi possível conectar-se ao banco de dados!");
                    }
                }
                else
                {
                    // When connecting fails, a separate LogEvents records the message and the
                    // application is asked to exit; the method still returns false.
                    LogEvents logEv = new LogEvents();
                    logEv.Save("Não foi possível conectar-se ao banco de dados!");
                    Application.Exit();
                }
            }
            catch (Exception ex)
            {
                Log.ExibeErro(ex, "Não foi possível iniciar o processo");
            }
            return false;
        }

        #endregion

        /// <summary>
        /// Preenche o objeto lstErros com outros erros e barra o objeto caso chegue a um numero de erros maior que 20
        /// </summary>
        public static void PreenchelstErros(string erro)
        {
            string time = DateTime.Now.ToLongTimeString();
            // Keeps a rolling window of 20 entries. At 20 the oldest is dropped before the new one
            // is added, prefixed with the local time and a bar separator.
            if (listaErros.Count == 20)
            {
                listaErros.RemoveAt(0);
            }
            listaErros.Add(time + "   |   " + erro);
        }

        /// <summary>
        /// Preenche o objeto lstProcessos com outros processos e barra o objeto caso chegue a um numero de processos maior que 20
        /// </summary>
        public static void PreenchelstProcessos(string processo)
        {
            string time = DateTime.Now.ToLongTimeString();
            // Uses the same 20-entry rolling window as the error list.
            if (listaProcessos.Count == 20)
            {
                listaProcessos.RemoveAt(0);
            }
            listaProcessos.Add(time + "   |   " + processo);
        }
    }
}
