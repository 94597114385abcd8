/*
 * WCF contract with one operation taking database values, a CNPJ, a command type and a record id.
 */
using System.ServiceModel;

namespace Draberix.Solus.Service
{
    [ServiceContract]
    public interface ISolusService
    {
        [OperationContract]
        void ExecutarComando(string[] paramsDatabase, string cnpjEmpresa, ComandoServico tipoComando, int idPrimary);
    }

    public enum ComandoServico
    {
        FechamentoCaixa
    }
}
