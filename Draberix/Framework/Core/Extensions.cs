/*
 * Extension methods placed in namespace System, so they apply to any object or string wherever
 * System is imported. Several delegate to ConvertType. The rest are null-tolerant string helpers,
 * a null test and a rounding helper.
 */
using System.Data;
using System.Text;
using Draberix.Framework.Core;

namespace System
{
    public static class DraberixExtensions
    {
        /// <summary>
        /// A DataSet with no tables counts as null, but a DataSet holding an empty table does not.
        /// </summary>
        public static bool IsNull(this object valor)
        {
            if (valor == null || valor is DBNull) return true;
            if (valor is DataSet) return ((DataSet)valor).Tables.Count == 0;
            if (valor is DataTableCollection) return ((DataTableCollection)valor).Count == 0;
            return false;
        }

        public static string AsString(this object valor) { return ConvertType.ToString(valor); }
        public static int ToInt32(this object valor) { return ConvertType.ToInt32(valor); }
        public static DateTime ToDateTime(this object valor) { return ConvertType.ToDateTime(valor); }
        public static decimal ToDecimal(this object valor) { return ConvertType.ToDecimal(valor); }
        public static bool ToBool(this object valor) { return ConvertType.ToBool(valor); }

        /// <summary>
        /// Arithmetic rounds half away from zero and Round rounds half to even: 2.345 with two
        /// places gives 2.35 and 2.34 respectively.
        /// </summary>
        public static decimal ToDecimal(this decimal valor, int casas, RoundingRule regra)
        {
            return Math.Round(valor, casas, regra == RoundingRule.Arithmetic ? MidpointRounding.AwayFromZero : MidpointRounding.ToEven);
        }

        /// <summary>
        /// The string target is checked first, so null gives an empty string rather than null. For
        /// other targets, null-like input or a failed conversion gives default, e.g. "abc" to int
        /// gives 0. Convert.ChangeType here uses the current culture, unlike ConvertType.
        /// </summary>
        public static T ConvertTo<T>(this object valor)
        {
            if (typeof(T) == typeof(string)) return (T)(object)ConvertType.ToString(valor);
            if (valor.IsNull()) return default(T);
            try { return (T)Convert.ChangeType(valor, typeof(T)); }
            catch { return default(T); }
        }

        public static bool IsNullOrEmpty(this string valor) { return string.IsNullOrEmpty(valor); }
        public static bool IsNotNullOrEmpty(this string valor) { return !string.IsNullOrEmpty(valor); }

        /// <summary>
        /// Keeps digits only, and null gives an empty string; "7891-000.003" becomes "7891000003".
        /// </summary>
        public static string ToNumericString(this string valor)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in valor ?? "")
                if (char.IsDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>
        /// FormD splits accented letters into a base letter plus a combining mark that IsLetter
        /// rejects, so "Ação 2" becomes "Acao".
        /// </summary>
        public static string ToAlphaString(this string valor)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in (valor ?? "").Normalize(NormalizationForm.FormD))
                if (char.IsLetter(c)) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>
        /// Same quoting as dbUtils.QuotedStr.
        /// </summary>
        public static string ToQuoted(this string valor)
        {
            return "'" + (valor ?? "").Replace("'", "''") + "'";
        }
    }
}
