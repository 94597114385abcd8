/*
 * Base for the data and business classes. It copies Log, the DatabaseConnection and dbUtils from
 * an IServiceAttributes source and builds a SolusServiceController over that source for shared
 * DataSet helpers.
 */
using Draberix.Database;
using Draberix.Solus.Service.Controllers;
using System.Diagnostics;
using Draberix.Solus.Service.Interfaces;

namespace Draberix.Solus.Service.Abstratas
{
    abstract class ServiceBase:IServiceAttributes
    {
        #region IServiceAttributes Members

        public EventLog Log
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

        public SolusServiceController controller
        {
            get;
            set;
        }

        #endregion
        
        public ServiceBase() { }

        /// <summary>
        /// References are copied once, here. Assigning the source's properties later does not
        /// update this object.
        /// </summary>
        public ServiceBase(IServiceAttributes att)
        {
            this.Log = att.Log;
            this.Db = att.Db;
            this.Dbu = att.Dbu;
            controller = new SolusServiceController(att);
        }
    }
}
