/*
 * Process-wide state for the service: a shared EventLog, the queue of pending ServiceProcess
 * commands and a worker loop. ProcessarListasServices returns only through an exception. It drains
 * the queue, runs each command in a fresh InternalSolusService that is disposed in finally, and
 * then waits up to 30 seconds on ThreadInterna before checking again. A failing command is logged
 * and the loop continues. An exception outside an item, such as one from a null ThreadInterna, is
 * logged and ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Draberix.Solus.Service.Controllers
{
    internal sealed class SolusServiceAppSession
    {
        public static EventLog Log = new EventLog { Source = "Draberix.Solus.Service" };
        public static Thread ThreadInterna { get; set; }
        public static Queue<ServiceProcess> FilaProcessos = new Queue<ServiceProcess>();

        public static void ProcessarListasServices()
        {
            try
            {
                while (true)
                {
                    if (FilaProcessos != null )
                        while (FilaProcessos.Count > 0)
                        {
                            InternalSolusService service = null;
                            try
                            {
                                service = new InternalSolusService();
                                service.ExecutarComandoGeral(FilaProcessos.Dequeue());
                            }
                            catch (Exception ex)
                            {
                                Log.WriteEntry(ex.Message, EventLogEntryType.Error);
                            }
                            finally
                            {
                                if (service != null) service.Dispose();
                            }
                        }
                    ThreadInterna.Join(30000);
                }
            }
            catch (Exception ex)
            {
                Log.WriteEntry(ex.Message, EventLogEntryType.Error);
            }
        }   
    }
}
