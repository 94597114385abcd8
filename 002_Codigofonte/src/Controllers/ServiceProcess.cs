/*
 * Value carrying one queued command: the database connection values, the company CNPJ, the command
 * type and the id of the record it concerns.
 */
namespace Draberix.Solus.Service.Controllers
{
    struct ServiceProcess
    {
        public string[] ParamsDatabase;

        public string CnpjEmpresa;

        public ComandoServico TipoComando;

        public int IdPrimary;

        public ServiceProcess(string[] aParamsDataBase, string aCnpjEmpresa, ComandoServico aTipoComando, int aIdPrimary)
        {
            ParamsDatabase = aParamsDataBase;
            CnpjEmpresa = aCnpjEmpresa;
            TipoComando = aTipoComando;
            IdPrimary = aIdPrimary;
        }
    }
}
