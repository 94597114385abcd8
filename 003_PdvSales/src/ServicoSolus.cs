/*
 * Sends one command to the Solus service over a NetTcp channel when the general parameters enable
 * it, and does nothing otherwise.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Draberix.Solus.Service;

namespace PdvSales
{
    public static partial class Functions2
    {
        /// <summary>
        /// Método que envia o comando de execução para o serviço do Solus
        /// </summary>
        public static void EnviarComandoServico(string[] paramsDatabase, String cnpjEmpresa, ComandoServico comando, int id)
        {
            ChannelFactory<ISolusService> factory = null;
            try
            {
                if (DataManager.Parameters.Geral.UsaSolusService)
                {

                    factory = new ChannelFactory<ISolusService>(new NetTcpBinding(), DataManager.Parameters.Geral.EnderecoHostServico);
                    // Opening waits at most 10 seconds. A timeout or any call failure aborts the
                    // factory and logs the message instead of throwing.
                    factory.Open(new TimeSpan(0, 0, 10));
                    // The last created channel stays in ServicoSolus after the call.
                    ServicoSolus = factory.CreateChannel();

                    ServicoSolus.ExecutarComando(paramsDatabase, cnpjEmpresa, comando, id);

                    factory.Close();
                }
            }
            catch (Exception ex)
            {
                if (factory != null) factory.Abort();
                Log.ExibeErro(ex.Message);
            }
        }
    }
}
