// Stand-in for the HR system's extension methods (AlriDor.Extensions): safe conversions, string and
// date helpers, DataTable column retyping.
using System;
using System.Data;
using System.Globalization;

namespace AlriDor.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>Text hodnoty; null a DBNull dávají prázdný text.</summary>
        public static string SafeString(this object o)
        {
            return SafeString(o, string.Empty);
        }

        public static string SafeString(this object o, string defaultValue)
        {
            return o == null || o is DBNull ? defaultValue : Convert.ToString(o, CultureInfo.CurrentCulture);
        }

        /// <summary>Číselná hodnota; null, DBNull a nečíselný text dávají 0.</summary>
        public static decimal SafeDecimal(this object o)
        {
            return SafeDecimal(o, 0m);
        }

        public static decimal SafeDecimal(this object o, decimal defaultValue)
        {
            switch (o)
            {
                case null:
                case DBNull _:
                    return defaultValue;
                case string s:
                    s = s.Trim();
                    if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal invariant))
                        return invariant;
                    if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal mistni))
                        return mistni;
                    return defaultValue;
                case IConvertible c:
                    try
                    {
                        return c.ToDecimal(CultureInfo.InvariantCulture);
                    }
                    catch (Exception ex) when (ex is InvalidCastException || ex is OverflowException || ex is FormatException)
                    {
                        return defaultValue;
                    }
                default:
                    return defaultValue;
            }
        }

        /// <summary>Oříznutý text; null dává prázdný text.</summary>
        public static string SafeTrim(this string s)
        {
            return s == null ? string.Empty : s.Trim();
        }

        public static bool IsNullOrEmpty(this string s)
        {
            return string.IsNullOrEmpty(s);
        }

        public static string ReplaceAll(this string s, string oldValue, string newValue)
        {
            return s?.Replace(oldValue, newValue ?? string.Empty);
        }

        /// <summary>Poslední den měsíce data (čas 0:00).</summary>
        public static DateTime PosledniDen(this DateTime d)
        {
            return new DateTime(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month));
        }

        /// <summary>První den měsíce data (čas 0:00).</summary>
        public static DateTime PrvniDen(this DateTime d)
        {
            return new DateTime(d.Year, d.Month, 1);
        }

        /// <summary>Počet celých let od data from do data to.</summary>
        public static int YearsAfter(this DateTime from, DateTime to)
        {
            int roky = to.Year - from.Year;
            if (to.Date < from.Date.AddYears(roky))
                roky--;
            return roky;
        }

        /// <summary>
        /// Změní datový typ sloupce: hodnoty se převedou (prázdný text je DBNull), sloupec zůstane
        /// na svém místě. Vrací false, když sloupec neexistuje.
        /// </summary>
        public static bool ChangeColumnDataType(this DataTable dt, string columnName, Type newType)
        {
            if (dt == null || !dt.Columns.Contains(columnName))
                return false;

            DataColumn puvodni = dt.Columns[columnName];
            if (puvodni.DataType == newType)
                return true;

            int poradi = puvodni.Ordinal;
            DataColumn novy = new DataColumn(columnName + "_" + Guid.NewGuid().ToString("N"), newType);
            dt.Columns.Add(novy);
            foreach (DataRow row in dt.Rows)
            {
                object hodnota = row[puvodni];
                row[novy] = hodnota is DBNull || (hodnota is string s && s.Trim().Length == 0)
                    ? DBNull.Value
                    : _preved(hodnota, newType);
            }
            dt.Columns.Remove(puvodni);
            novy.ColumnName = columnName;
            novy.SetOrdinal(poradi);
            return true;
        }

        /// <summary>Datum a čas z textu o 17 číslicích yyyyMMddHHmmssfff.</summary>
        public static DateTime GetDateTimeFromString17(this IDataReader reader, string columnName)
        {
            string text = Convert.ToString(reader[columnName], CultureInfo.InvariantCulture).Trim();
            return DateTime.ParseExact(text, "yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
        }

        private static object _preved(object hodnota, Type typ)
        {
            if (typ == typeof(string))
                return Convert.ToString(hodnota, CultureInfo.InvariantCulture);
            if (typ == typeof(DateTime) && hodnota is string text)
            {
                if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime invariant))
                    return invariant;
                return DateTime.Parse(text, CultureInfo.CurrentCulture);
            }
            return Convert.ChangeType(hodnota, Nullable.GetUnderlyingType(typ) ?? typ, CultureInfo.InvariantCulture);
        }
    }

    public static class StringExtensions
    {
        /// <summary>První znak velkým písmenem; null dává prázdný text.</summary>
        public static string FirstCharToUpper(this string input)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;
            return char.ToUpper(input[0], CultureInfo.CurrentCulture) + input.Substring(1);
        }
    }
}
