/*
 * Log, DatabaseConnection and dbUtils references that service classes pass to one another at
 * construction.
 */
using Draberix.Database;
using Draberix.Solus.Service.Controllers;

namespace Draberix.Solus.Service.Interfaces
{
    interface IServiceAttributes
    {
        System.Diagnostics.EventLog Log { get; set; }
        DatabaseConnection Db { get; set; }
        dbUtils Dbu { get; set; }
    }
}
