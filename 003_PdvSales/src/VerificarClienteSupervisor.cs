/*
 * Tells whether any installed PDV in PARAM_PDV is flagged CARGA_SEM_ARQUIVO, by counting the
 * matching rows.
 */
using System;

namespace PdvSales
{
    public static partial class Functions2
    {
        /// <summary>
        /// Retorna True caso exista algum cliente cadastrado no supervisor que não foi gerado o arquivo de carga de dados.
        /// </summary>
        public static bool VerificaCargaSupervisorPdvs()
        {
            try
            {
                System.Data.DataSet ds = DataManager.MainDatabase.AsDataset(@"  SELECT COUNT(*) AS ARQUIVO FROM PARAM_PDV WHERE INSTALADO = 'S' AND CARGA_SEM_ARQUIVO = 'S'");

                
                // Each level is checked before the next is read. A missing table, missing row or
                // null count ends in false, and any exception is logged and also returns false.
                if (!ds.Tables.IsNull())
                {
                    if (!ds.Tables[0].IsNull())
                    {
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            if (!ds.Tables[0].Rows[0]["ARQUIVO"].IsNull())
                            {
                                // A count above 0, such as one installed PDV with the flag set,
                                // returns true.
                                if (ds.Tables[0].Rows[0]["ARQUIVO"].ToString().ToInt32() > 0)
                                    return true;
                            }
                        }
                    }
                }

                return false;
            }
            catch (Exception E)
            {
                Functions2.Log.ExibeErro(E, "Erro ao verificar vendas do supervisor");
                return false;
            }
        }
    }
}
