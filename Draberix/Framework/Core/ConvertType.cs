/*
 * Lenient conversions where null, DBNull, blank or unparsable input gives 0, false, an empty
 * string or DateTime.MinValue. Numbers accept both Brazilian and invariant notation. Dates are
 * printed and parsed in pt-BR.
 */
using System;
using System.Globalization;

namespace Draberix.Framework.Core
{
    public enum RoundingRule { Round, Arithmetic }

    public static class ConvertType
    {
        static readonly CultureInfo BR = new CultureInfo("pt-BR");

        public static int ToInt32(object valor)
        {
            // Truncates toward zero, so "2,9" gives 2 and -2.9 gives -2. A value outside the int
            // range falls into the catch and yields 0.
            try { return Convert.ToInt32(Math.Truncate(ToDecimal(valor))); }
            catch { return 0; }
        }

        public static decimal ToDecimal(object valor)
        {
            string s = ToString(valor).Trim();
            if (s == "") return 0;
            if (valor is bool) return (bool)valor ? 1 : 0;
            decimal d;
            if (valor is string)
                return decimal.TryParse(s.Contains(",") ? s.Replace(".", "").Replace(",", ".") : s, NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? d : 0;
            try { return Convert.ToDecimal(valor, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        public static DateTime ToDateTime(object valor)
        {
            if (valor is DateTime) return (DateTime)valor;
            DateTime d;
            // pt-BR parsing puts the day before the month.
            return DateTime.TryParse(ToString(valor), BR, DateTimeStyles.None, out d) ? d : DateTime.MinValue;
        }

        public static bool ToBool(object valor)
        {
            if (valor is bool) return (bool)valor;
            string s = ToString(valor).Trim().ToUpper();
            // Only "S", "1" and "TRUE" are true, in any case and trimmed. "SIM" is false, and a
            // decimal 1.0 prints as "1.0" and is false.
            return s == "S" || s == "1" || s == "TRUE";
        }

        public static string ToString(object valor)
        {
            // Dates use the pt-BR format, which ToDateTime parses back.
            if (valor is DateTime) return ((DateTime)valor).ToString(BR);
            return valor == null || valor is DBNull ? "" : Convert.ToString(valor, CultureInfo.InvariantCulture);
        }
    }
}
