/*
 * Runs one queued service command. It opens a database connection from the command's values,
 * checks the general parameter that enables the service, sends the company and admin users to the
 * web service, and then dispatches by command type. For a cash-register closing it asks
 * blFechamentoCaixa whether the closing is the last pending one, builds the export, sends it and
 * flags it as processed on success. The instance implements IServiceAttributes, so the data and
 * business objects it creates copy its Log and connection. Dispose releases the connection.
 */
using System;
using System.Data;
using Draberix.Database;
using Draberix.Solus.Param;
using Draberix.Solus.Service.Controle;
using Draberix.Solus.Service.Interfaces;
using Draberix.Solus.Service.Models;
using Draberix.Solus.Service.SolusWebService;

namespace Draberix.Solus.Service.Controllers
{
    internal sealed class InternalSolusService : IServiceAttributes, IDisposable
    {
        public System.Diagnostics.EventLog Log { get; set; }
        public DatabaseConnection Db { get; set; }
        public dbUtils Dbu { get; set; }
        /// <summary>
        /// Static, so every instance shares one proxy. Each command overwrites its Url before use,
        /// and each constructor sets the timeout again.
        /// </summary>
        static SolusWebService.Service svcWeb = new SolusWebService.Service();

        public InternalSolusService()
        {
            Log = SolusServiceAppSession.Log;
            svcWeb.Timeout = 1800000; // 30 minutos
        }

        /// <summary>
        /// Escolhe qual comando para a execução da tarefa com base no tipo de comando passado por parâmetro.
        /// </summary>
        /// <param name="processo">Objeto contendo os parâmetros necessários ESPECIFICOS para cada comando.</param>
        public void ExecutarComandoGeral(ServiceProcess processo)
        {
            try
            {
                if (AbrirConexaoDataBase(processo.ParamsDatabase))
                {
                    // Must come before the data objects are created, because ServiceBase copies
                    // Log, Db and Dbu at construction and would otherwise keep a null Dbu.
                    Dbu = new dbUtils(Db);
                    Parametros param = new Parametros(Db);
                    param.Geral.Open();

                    // When this parameter is off, the method returns without sending or logging
                    // anything.
                    if (param.Geral.UsaSolusService)
                    {
                        dlEmpresa dadosEmpresa = new dlEmpresa(this);
                        dlUsuario dadosUsuario = new dlUsuario(this);

                        svcWeb.Url = param.Geral.EnderecoWebServiceServico;
                        DataSet dtsEmpresa = dadosEmpresa.GetEmpresaByCNPJ(processo.CnpjEmpresa);
                        DataSet dtsUsuarios = dadosUsuario.GetUsuariosAdmin();

                        // An empty company result ends processing silently. Users are sent only
                        // after the company is accepted, and the command runs only when both calls
                        // return true.
                        if (dtsEmpresa.Tables.Count > 0 && dtsEmpresa.Tables[0].Rows.Count > 0)
                        {
                            if (svcWeb.ProcessarDadosEmpresa(processo.CnpjEmpresa, dtsEmpresa))
                            {
                                if (svcWeb.ProcessarDadosUsuarios(processo.CnpjEmpresa, dtsUsuarios))
                                {
                                    // Only FechamentoCaixa is handled; any other value is ignored.
                                    switch (processo.TipoComando)
                                    {
                                        case ComandoServico.FechamentoCaixa:
                                            ExecutarComandoFechamento(processo.CnpjEmpresa, processo.IdPrimary);
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    Log.WriteEntry(
                        "Não foi possível se conectar ao banco de dados.Verifique se existe comunicação com o banco de dados.",
                        System.Diagnostics.EventLogEntryType.Warning);
                }
            }
            catch (Exception ex)
            {
                Log.WriteEntry(ex.Message, System.Diagnostics.EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Consolida e envia os dados do fechamento de caixa ao serviço web.
        /// </summary>
        /// <param name="cnpjEmpresa">CNPJ da empresa.</param>
        /// <param name="primaryKey">Identificador do fechamento.</param>
        private void ExecutarComandoFechamento(string cnpjEmpresa, int primaryKey)
        {
            try
            {
                blFechamentoCaixa blFechamento = new blFechamentoCaixa(this);

                // Evaluated before the send and before SetInfoFechamentoProcessado. Once this
                // closing is flagged it is no longer pending, and the answer would become false.
                Boolean isTodosFechamentosProcessados = blFechamento.IsTodosFechamentosProcessados(primaryKey);
                DataSet dtsFechamento = blFechamento.ConsolidarDadosById(primaryKey);

                // An empty DataSet means the closing was not found or consolidation failed, so
                // nothing is sent or flagged.
                if (dtsFechamento != null && dtsFechamento.Tables.Count > 0)
                {
                    if (svcWeb.ProcessarDadosFechamentoCaixa(cnpjEmpresa, dtsFechamento, isTodosFechamentosProcessados))
                    {
                        blFechamento.SetInfoFechamentoProcessado(primaryKey);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteEntry(ex.Message, System.Diagnostics.EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Abre uma conexão com o banco de dados.
        /// </summary>
        /// <param name="args">Parâmetros necessários ao processamento.</param>
        /// <returns>Retorna o status da conexão.</returns>
        private bool AbrirConexaoDataBase(string[] args)
        {
            try
            {
                // Three values use the three-argument constructor. Four or more use the first four
                // plus a fixed fifth argument, and any extra values are ignored. Fewer than three
                // only log a message and return false.
                if (args.Length >= 3)
                {
                    if (args.Length == 3) Db = new DatabaseConnection(args[0], args[1], args[2]);
                    else if (args.Length >= 4) Db = new DatabaseConnection(args[0], args[1], args[2], args[3], "<database-password>");

                    // The connection counts as open only when Status is Connected. Exceptions,
                    // including one from a null args array, are logged and return false.
                    if (Db != null)
                        return Db.Status == enmDatabaseStatus.Connected;
                }
                else 
                    Log.WriteEntry("Não foi possível se conectar ao banco de dados pela ausência de um ou mais parâmetros de conexão com o banco de dados que não foi passado pelo aplicativo cliente.");
            }
            catch (Exception ex)
            {
                Log.WriteEntry(ex.Message);
            }
            return false;
        }


        /// <summary>
        /// Called from the queue loop's finally block, so the connection is released even when a
        /// command fails.
        /// </summary>
        public void Dispose()
        {
            if (Db != null)
                Db.Dispose();
        }
    }
}
