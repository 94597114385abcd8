/*
 * Turns cells from the first table of a DataSet, or loose values, into int, decimal, DateTime,
 * string or bool, with fixed fallbacks for missing data. Every column/row overload first goes
 * through Valor, which yields null when the cell can't be reached. The object overloads then
 * handle null and blank values themselves or pass them on to ConvertType. The overloads without a
 * row always read row 0.
 */
using System;
using System.Data;
using System.Globalization;
using Draberix.Framework.Core;

namespace Draberix.Class
{
    public enum enmCalcType { Round }

    public static class ConvertValue
    {
        /// <summary>
        /// Returns null instead of throwing in four cases: the DataSet is null, it has no tables,
        /// the row index is at or past Rows.Count, or the column is absent. Only Tables[0] is ever
        /// read.
        /// </summary>
        private static object Valor(string column, int row, DataSet ds)
        {
            if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count <= row || !ds.Tables[0].Columns.Contains(column)) return null;
            return ds.Tables[0].Rows[row][column];
        }

        /// <summary>
        /// Text that is empty after trimming counts as blank, so "   " is treated like null or
        /// DBNull.
        /// </summary>
        private static bool Vazio(object value)
        {
            return value == null || value == DBNull.Value || value.ToString().Trim() == "";
        }

        public static int ToInt(string column, int row, DataSet ds) { return ToInt(Valor(column, row, ds)); }
        public static int ToInt(string column, DataSet ds) { return ToInt(Valor(column, 0, ds)); }
        public static int ToInt(string value) { return ToInt((object)value); }
        /// <summary>
        /// Blank gives 0. Any other value becomes a decimal first and Convert.ToInt32 then rounds
        /// halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        public static int ToInt(object value) { return Vazio(value) ? 0 : Convert.ToInt32(ToDecimal(value)); }

        public static decimal ToDecimal(string column, int row, DataSet ds) { return ToDecimal(Valor(column, row, ds)); }
        public static decimal ToDecimal(string column, DataSet ds) { return ToDecimal(Valor(column, 0, ds)); }
        public static decimal ToDecimal(object value) { return ConvertType.ToDecimal(value); }
        /// <summary>
        /// Rounds halves away from zero, so 2.345 with 2 decimals gives 2.35 and -2.345 gives
        /// -2.35.
        /// </summary>
        public static decimal ToDecimal(decimal value, enmCalcType calc, int decimals) { return Math.Round(value, decimals, MidpointRounding.AwayFromZero); }

        public static DateTime ToDateTime(string column, int row, DataSet ds) { return ToDateTime(Valor(column, row, ds)); }
        public static DateTime ToDateTime(string column, DataSet ds) { return ToDateTime(Valor(column, 0, ds)); }
        public static DateTime ToDateTime(object value)
        {
            if (Vazio(value)) return DateTime.MinValue;
            // A TimeSpan is added to DateTime.MinValue, so a time of 13:45 becomes
            // DateTime.MinValue plus 13 hours 45 minutes. The date part carries no meaning.
            if (value is TimeSpan) return DateTime.MinValue.Add((TimeSpan)value);
            return Convert.ToDateTime(value);
        }

        public static string ToString(string column, int row, DataSet ds) { return ToString(Valor(column, row, ds)); }
        public static string ToString(string column, DataSet ds) { return ToString(Valor(column, 0, ds)); }
        public static string ToString(string value) { return value ?? ""; }
        /// <summary>
        /// Uses the invariant culture, so decimal 1.5 always becomes "1.5" whatever the machine's
        /// locale. Null and DBNull give "".
        /// </summary>
        public static string ToString(object value) { return value == null || value == DBNull.Value ? "" : Convert.ToString(value, CultureInfo.InvariantCulture); }

        public static bool ToBool(string column, int row, DataSet ds) { return ToBool(Valor(column, row, ds)); }
        public static bool ToBool(string column, DataSet ds) { return ToBool(Valor(column, 0, ds)); }
        public static bool ToBool(string value) { return ToBool((object)value); }
        private static bool ToBool(object value) { return ConvertType.ToBool(value); }
    }
}
