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
            try
            {
                if (DataManager.Parameters.Geral.UsaSolusService)
                {

                    var factory = new ChannelFactory<ISolusService>(new NetTcpBinding(), DataManager.Parameters.Geral.EnderecoHostServico);
                    factory.Open(new TimeSpan(10000));
                    ServicoSolus = factory.CreateChannel();

                    ServicoSolus.ExecutarComando(paramsDatabase, cnpjEmpresa, comando, id);

                    factory.Close();
                }
            }
            catch (Exception ex)
            {
                Log.ExibeErro(ex.Message);
            }
        }
    }
}
