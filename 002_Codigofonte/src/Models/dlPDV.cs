/*
 * Reads installed PDVs through the connection inherited from ServiceBase. blFechamentoCaixa reads
 * the result's first table by the column name PDV.
 */
using System.Data;
using Draberix.Solus.Service.Abstratas;
using Draberix.Solus.Service.Interfaces;

namespace Draberix.Solus.Service.Models
{
    class dlPDV : ServiceBase
    {
        public dlPDV(IServiceAttributes att)
            : base(att)
        { }

        /// <summary>
        /// Recupera os dados do PDV instalados.
        /// </summary>
        public DataSet GetPDVsInstalados()
        {
            return Db.AsDataset("select pdv from param_pdv where instalado = 'S'");
        }
    }
}
