/*
 * Returns the database server's current date, time or date-time, formatted by the connection and
 * quoted by DatabaseUtils for direct use in SQL text. Each function returns an empty string when
 * the connection or helpers fail or are missing.
 */
using Draberix.Database;

namespace PdvSales
{
    public static partial class Functions2
    {
        public static string CurrentDate()
        {
            try
            {
                // Takes the time from the server clock, not from the local machine.
                return DataManager.DatabaseUtils.QuotedStr(DataManager.MainDatabase.getDbDateValue(enmTypeDateField.Date, DataManager.MainDatabase.DateTimeServer()));
            }
            catch
            {
                return "";
            }
        }

        public static string CurrentTime()
        {
            try
            {
                return DataManager.DatabaseUtils.QuotedStr(DataManager.MainDatabase.getDbDateValue(enmTypeDateField.Time, DataManager.MainDatabase.DateTimeServer()));
            }
            catch
            {
                return "";
            }
        }

        public static string CurrentDateTime()
        {
            try
            {
                return DataManager.DatabaseUtils.QuotedStr(DataManager.MainDatabase.getDbDateValue(enmTypeDateField.Complete, DataManager.MainDatabase.DateTimeServer()));
            }
            catch
            {
                return "";
            }
        }

    }
}
