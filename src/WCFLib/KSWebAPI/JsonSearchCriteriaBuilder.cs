using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace WCFLib.KSWebAPI
{
    /// <summary>
    /// Builds the JsonSearchCriteria text that KSData reads: a JSON array of condition objects
    /// { "Item": ..., "Operator": ..., "Value": ... } with "and"/"or" strings between them, for
    /// example [{"Item":"OsCislo","Operator":"=","Value":5},"or",{"Item":"OsCislo","Operator":"=","Value":7}].
    /// Numbers (int, long, decimal) go in bare, null as JSON null (KSData reads it as IS NULL),
    /// dates as "yyyy-MM-dd" (or "yyyy-MM-dd HH:mm:ss" when they carry a time), anything else
    /// as its invariant text, quoted and escaped.
    /// </summary>
    public static class JsonSearchCriteriaBuilder
    {
        /// <summary>
        /// One condition: [{"Item": item, "Operator": op, "Value": value}].
        /// </summary>
        public static string Get(string item, string op, object value)
        {
            return _writeArray(writer => _writeCondition(writer, item, op, value));
        }

        /// <summary>
        /// Any of the values: item = v1 or item = v2 ... An empty list gives "[]", which KSData
        /// treats as no condition.
        /// </summary>
        public static string Get<T>(List<T> values, string item)
        {
            return Get(values, item, "=", "or");
        }

        /// <summary>
        /// One condition per value with the same item and operator, joined by join ("or" or
        /// "and"). An empty list gives "[]", which KSData treats as no condition.
        /// </summary>
        public static string Get<T>(List<T> values, string item, string op, string join)
        {
            if (string.IsNullOrEmpty(join)) join = "or";

            return _writeArray(writer =>
            {
                bool first = true;
                foreach (T value in values ?? new List<T>())
                {
                    if (!first)
                    {
                        writer.WriteValue(join);
                    }
                    _writeCondition(writer, item, op, value);
                    first = false;
                }
            });
        }

        /// <summary>
        /// Joins ready criteria (each a JSON array as this class makes them) with "and", each one
        /// nested as its own group: [[...],"and",[...]]. Empty criteria ("", null or "[]") are left
        /// out; a single remaining criterion is returned as it is.
        /// </summary>
        public static string Get(List<string> criteria)
        {
            return Join(criteria, "and");
        }

        /// <summary>
        /// Joins ready criteria with join ("and" or "or"), each one nested as its own group:
        /// [[...],"or",[...]]. Empty criteria ("", null or "[]") are left out; a single remaining
        /// criterion is returned as it is, none gives "[]".
        /// </summary>
        public static string Join(List<string> criteria, string join)
        {
            if (string.IsNullOrEmpty(join)) join = "and";

            List<string> parts = (criteria ?? new List<string>())
                .Where(c => !string.IsNullOrWhiteSpace(c) && !_isEmptyArray(c))
                .Select(c => c.Trim())
                .ToList();

            if (parts.Count == 0) return "[]";
            if (parts.Count == 1) return parts[0];

            return _writeArray(writer =>
            {
                for (int i = 0; i < parts.Count; i++)
                {
                    if (i > 0)
                    {
                        writer.WriteValue(join);
                    }
                    // Each part is parsed while it is copied, so a broken part throws here instead
                    // of producing broken criteria.
                    using (JsonTextReader reader = new JsonTextReader(new StringReader(parts[i])))
                    {
                        // Values are copied as they are written: no date or float re-parsing.
                        reader.DateParseHandling = DateParseHandling.None;
                        reader.FloatParseHandling = FloatParseHandling.Decimal;
                        writer.WriteToken(reader);
                    }
                }
            });
        }

        private static bool _isEmptyArray(string criteria)
        {
            string compact = new string(criteria.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
            return compact == "[]";
        }

        private static string _writeArray(Action<JsonTextWriter> writeItems)
        {
            using (StringWriter sw = new StringWriter(CultureInfo.InvariantCulture))
            using (JsonTextWriter writer = new JsonTextWriter(sw))
            {
                writer.Formatting = Formatting.None;
                writer.WriteStartArray();
                writeItems(writer);
                writer.WriteEndArray();
                writer.Flush();
                return sw.ToString();
            }
        }

        private static void _writeCondition(JsonTextWriter writer, string item, string op, object value)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("Item");
            writer.WriteValue(item);
            writer.WritePropertyName("Operator");
            writer.WriteValue(string.IsNullOrEmpty(op) ? "=" : op);
            writer.WritePropertyName("Value");
            _writeValue(writer, value);
            writer.WriteEndObject();
        }

        private static void _writeValue(JsonTextWriter writer, object value)
        {
            if (value is DateTime d)
                value = d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            if (value == null)
                writer.WriteNull();
            else if (Type.GetTypeCode(value.GetType()) >= TypeCode.SByte && Type.GetTypeCode(value.GetType()) <= TypeCode.Decimal)
                // Invariant text keeps the number as written: 5m stays 5, not 5.0, the
                // way the hand-written criteria put os_cislo.ToString() in.
                writer.WriteRawValue(((IFormattable)value).ToString(null, CultureInfo.InvariantCulture));
            else
                writer.WriteValue(Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }
}
