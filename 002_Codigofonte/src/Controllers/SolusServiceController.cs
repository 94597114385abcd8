/*
 * Holds copies of the caller's Log, connection and dbUtils, and links tables within a DataSet.
 * RelacionarTabelas adds a relation on the child table, named from both table names, for example
 * fk_pdv_fechamento_caixa_pdv_fechamento_sangria. Errors such as mismatched column types or a
 * duplicate relation name are logged to Log and not thrown, which leaves the tables unrelated.
 */
using System;
using System.Data;
using Draberix.Database;
using Draberix.Solus.Service.Interfaces;

namespace Draberix.Solus.Service.Controllers
{
    internal class SolusServiceController : IServiceAttributes
    {
        #region IServiceAttributes Members

        public System.Diagnostics.EventLog Log
        {
            get;
            set;
        }

        public DatabaseConnection Db
        {
            get;
            set;
        }

        public dbUtils Dbu
        {
            get;
            set;
        }

        #endregion


        public SolusServiceController(IServiceAttributes att)
        {
            Log = att.Log;
            Db = att.Db;
            Dbu = att.Dbu;
        }

        public void RelacionarTabelas(DataTable tabelaFilha, DataColumn colunaPai, DataColumn colunaFilha)
        {
            try
            {
                tabelaFilha.ParentRelations.Add(new DataRelation("fk_" + colunaPai.Table.TableName + "_" + colunaFilha.Table.TableName, colunaPai, colunaFilha));
            }
            catch (Exception ex)
            {
                Log.WriteEntry(ex.Message, System.Diagnostics.EventLogEntryType.Error);
            }
        }
    }
}
