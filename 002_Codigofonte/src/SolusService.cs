/*
 * Service entry point that hands commands to a background worker. The constructor registers the
 * event log source, then starts the worker thread once, held in
 * SolusServiceAppSession.ThreadInterna and running ProcessarListasServices. ExecutarComando packs
 * its arguments into a ServiceProcess and enqueues it on the shared
 * SolusServiceAppSession.FilaProcessos for that worker. All state is shared through
 * SolusServiceAppSession, so every instance feeds the same queue.
 */
namespace Draberix.Solus.Service {
    using System;
    using System.Threading;
    using Draberix.Solus.Service.Controllers;
    using System.Diagnostics;
    using Draberix.Class;
    using System.Net.Mail;

    public class SolusService : ISolusService {
        /// <summary>
        /// Construtor padrão da classe.
        /// </summary>
        public SolusService() {
            try {
                this.RegistrarLogEvents();
                // Locking on the shared queue and checking for null means that creating several
                // instances starts only one worker thread.
                lock (SolusServiceAppSession.FilaProcessos) {
                    if (SolusServiceAppSession.ThreadInterna == null) {
                        SolusServiceAppSession.ThreadInterna = new Thread(new ThreadStart(SolusServiceAppSession.ProcessarListasServices));
                        SolusServiceAppSession.ThreadInterna.Start();
                    }
                }
            }
            catch (Exception ex) {
                // The current date is appended to the message; the constructor then returns
                // without a worker if the failure came before Start.
                SolusServiceAppSession.Log.WriteEntry(ex.Message + DateTime.Now.ToShortDateString());
                return;
            }
        }

        #region ISolusService Members

        /// <summary>
        /// Método para executar operações do serviço
        /// </summary>
        public void ExecutarComando(string[] paramsDatabase, string cnpjEmpresa, ComandoServico tipoComando, int idPrimary) {
            try {
                // If the queue is null, the command is dropped and nothing is logged.
                if (SolusServiceAppSession.FilaProcessos != null)
                    SolusServiceAppSession.FilaProcessos.Enqueue(new ServiceProcess(paramsDatabase, cnpjEmpresa, tipoComando, idPrimary));                
            }
            catch (Exception ex) {                
                SolusServiceAppSession.Log.WriteEntry(ex.Message, EventLogEntryType.Error);     
            }
        }

        #endregion

        private void RegistrarLogEvents() {
            try {
                // Any exception from the check or the creation is swallowed, so the constructor
                // still goes on to start the worker.
                if (!EventLog.SourceExists("Draberix.Solus.Service")) {
                    EventLog.CreateEventSource("Draberix.Solus.Service", "Aplicativos DRABERIX Solus");
                }
            }
            catch {
                return;
            }
        }
    }
}
