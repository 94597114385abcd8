/*
 * Starts a WCF host that serves SolusService over NetTcpBinding at the address taken from the
 * general parameters. It then parks the main thread forever, because the process must stay alive
 * for the host to keep listening.
 */
using System;
using System.ServiceModel;
using System.Threading;
using Draberix.Database;
using Draberix.Solus.Param;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace Draberix.Solus.Service
{
    class Program
    {
        static void Main()
        {
            Parametros param = new Parametros(new DatabaseConnection());
            // Geral is opened before its EnderecoHostServico is read, both for the endpoint and
            // for the console message.
            param.Geral.Open();

            ServiceHost host = new ServiceHost(typeof(SolusService));
            host.AddServiceEndpoint(typeof(ISolusService), new NetTcpBinding(), param.Geral.EnderecoHostServico);
            host.Open();

            Console.WriteLine("Draberix.Solus.Service atendendo em " + param.Geral.EnderecoHostServico);
            // The main thread never returns, so the process and the open host run until they are
            // killed from outside.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
