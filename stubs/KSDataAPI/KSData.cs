// Stand-in for the HR system's data API (AlriDor.KSDataAPI.KSData). An item group is a table of the
// SQLite database whose name starts with a capital letter (the tables of stubs/stubs.sql) and its
// items are the table's columns. Search criteria become a parameterised WHERE; writes go through
// one transaction, which is rolled back when DataValidationOnly is set. There is no rights model:
// every column of an item group can be read and written.
//
// Column types: the declared type decides the .NET type of the returned column, as the callers
// read it (INTEGER/INT -> int, SMALLINT -> short, BIGINT -> long, NUMERIC/DECIMAL -> decimal,
// REAL/FLOAT -> double, DATETIME/DATE -> DateTime, BIT/BOOLEAN -> bool, BLOB -> byte[], anything
// else -> string). A column declared with a full .NET class name (e.g. "AlriDor.Dochazka.ResultD4")
// holds that object as JSON text and is returned as the deserialised object.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using AlriDor.Data;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlriDor.KSDataAPI
{
    public class KSData
    {
        private readonly string _connectionString;

        public KSData(APIType apiType) : this(apiType, "") { }

        /// <param name="apiType">Who calls; the stand-in has no rights model, so it is not kept.</param>
        /// <param name="connectionString">SQLite connection string; empty for the configured database.</param>
        public KSData(APIType apiType, string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>When set, WriteData checks and performs the change, reports it, and rolls it back.</summary>
        public bool DataValidationOnly { get; set; }

        /// <summary>JSON array of the rows the last WriteData inserted, updated or deleted.</summary>
        public string JsonChangedData { get; private set; }

        public string GetJson<T>(T value) => JsonConvert.SerializeObject(value);

        public string GetJson<T>(T value, DateFormatHandling dateFormat)
            => JsonConvert.SerializeObject(value, new JsonSerializerSettings { DateFormatHandling = dateFormat });

        /// <summary>The items of the group (its columns); empty when the group does not exist.</summary>
        public List<string> GetAllowedItemsToRead(string user, string itemGroup)
        {
            using (DbConnection connection = Open())
            {
                Table table = FindTable(connection, itemGroup);
                return table == null ? new List<string>() : table.Columns.Select(c => c.Name).ToList();
            }
        }

        /// <summary>
        /// Reads the given items (all of them when none are given) of the rows that match the
        /// criteria. Options are ignored, except an object whose keys are all items of the group:
        /// those are equality filters.
        /// </summary>
        public DataTable GetData(string user, string itemGroup, string[] items, string jsonSearchCriteria, string jsonOptions)
        {
            using (DbConnection connection = Open())
            using (DbCommand command = connection.CreateCommand())
            {
                Table table = GetTable(connection, itemGroup);
                List<Column> columns = SelectedColumns(table, items);
                string where = And(Where(table, jsonSearchCriteria, command), OptionFilter(table, jsonOptions, command));
                command.CommandText = "SELECT " + SelectList(columns) + " FROM " + Quote(table.Name) + (where == null ? "" : " WHERE " + where) + " ORDER BY rowid";
                return Read(table, columns, command);
            }
        }

        public void WriteData(string itemGroup, string jsonChangeData, string jsonSearchCriteria, OperationType operationType, string jsonOptions = null)
        {
            WriteData(null, itemGroup, jsonChangeData, jsonSearchCriteria, operationType, jsonOptions);
        }

        /// <summary>
        /// Insert: jsonChangeData is an object or an array of objects of item:value, one row each.
        /// Update: one object of item:value, set on every row matching the criteria. Delete: the
        /// rows matching the criteria. Update and Delete need criteria. Options are ignored.
        /// </summary>
        public void WriteData(string user, string itemGroup, string jsonChangeData, string jsonSearchCriteria, OperationType operationType, string jsonOptions)
        {
            JsonChangedData = null;
            using (DbConnection connection = Open())
            {
                Table table = GetTable(connection, itemGroup);
                using (DbTransaction transaction = connection.BeginTransaction())
                {
                    DataTable changed;
                    try
                    {
                        switch (operationType)
                        {
                            case OperationType.Insert:
                                changed = Insert(connection, table, jsonChangeData);
                                break;
                            case OperationType.Update:
                                changed = Update(connection, table, jsonChangeData, jsonSearchCriteria);
                                break;
                            case OperationType.Delete:
                                changed = Delete(connection, table, jsonSearchCriteria);
                                break;
                            default:
                                throw new DataAPIException(DataAPIErrorCode.OperationNotAllowed,
                                    "Není povoleno provádět operaci " + operationType + " zápisem dat; data se čtou metodou GetData.");
                        }
                    }
                    catch (SqliteException e) when (e.Message.IndexOf("constraint", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (e.Message.IndexOf("UNIQUE", StringComparison.OrdinalIgnoreCase) >= 0)
                            throw new DataAPIException(DataAPIErrorCode.Conflict, "Záznam se stejným klíčem již v databázi existuje (skupina údajů '" + table.Name + "').", e);
                        throw new DataAPIException(DataAPIErrorCode.InvalidChangeData, "Data porušují omezení skupiny údajů '" + table.Name + "': " + e.Message, e);
                    }

                    JsonChangedData = GetJson(changed);
                    if (DataValidationOnly)
                        transaction.Rollback();
                    else
                        transaction.Commit();
                }
            }
        }

        // ---- writing

        private DataTable Insert(DbConnection connection, Table table, string jsonChangeData)
        {
            var rowIds = new List<long>();
            foreach (JObject row in ChangeRows(table, jsonChangeData))
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    List<string> names = new List<string>(), values = new List<string>();
                    foreach (JProperty property in row.Properties())
                    {
                        Column column = table.Require(property.Name);
                        names.Add(Quote(column.Name));
                        values.Add(AddParameter(command, StoredValue(table, column, property.Value)));
                    }
                    command.CommandText = "INSERT INTO " + Quote(table.Name)
                        + (names.Count == 0 ? " DEFAULT VALUES" : " (" + string.Join(", ", names) + ") VALUES (" + string.Join(", ", values) + ")");
                    command.ExecuteNonQuery();
                    command.Parameters.Clear();
                    command.CommandText = "SELECT last_insert_rowid()";
                    rowIds.Add(Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture));
                }
            }
            return ReadRows(connection, table, rowIds);
        }

        private DataTable Update(DbConnection connection, Table table, string jsonChangeData, string jsonSearchCriteria)
        {
            List<JObject> rows = ChangeRows(table, jsonChangeData);
            if (rows.Count != 1 || !rows[0].HasValues)
                throw new DataAPIException(DataAPIErrorCode.InvalidChangeData, "Pro změnu dat musí JsonChangeData obsahovat právě jeden neprázdný objekt položek.");

            // The items and values are checked before the rows are looked up, so even an update
            // that matches nothing refuses unknown items.
            var changes = rows[0].Properties().Select(p => new { column = table.Require(p.Name), p.Value })
                .Select(c => new { c.column, value = StoredValue(table, c.column, c.Value) }).ToList();
            List<long> rowIds = MatchingRowIds(connection, table, jsonSearchCriteria);
            if (rowIds.Count > 0)
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    string assignments = string.Join(", ", changes.Select(c => Quote(c.column.Name) + " = " + AddParameter(command, c.value)));
                    command.CommandText = "UPDATE " + Quote(table.Name) + " SET " + assignments + " WHERE rowid IN (" + string.Join(", ", rowIds) + ")";
                    command.ExecuteNonQuery();
                }
            }
            return ReadRows(connection, table, rowIds);
        }

        private DataTable Delete(DbConnection connection, Table table, string jsonSearchCriteria)
        {
            List<long> rowIds = MatchingRowIds(connection, table, jsonSearchCriteria);
            DataTable deleted = ReadRows(connection, table, rowIds);
            if (rowIds.Count > 0)
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = "DELETE FROM " + Quote(table.Name) + " WHERE rowid IN (" + string.Join(", ", rowIds) + ")";
                    command.ExecuteNonQuery();
                }
            }
            return deleted;
        }

        private List<long> MatchingRowIds(DbConnection connection, Table table, string jsonSearchCriteria)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                string where = Where(table, jsonSearchCriteria, command);
                if (where == null)
                    throw new DataAPIException(DataAPIErrorCode.MissingParameter, "Není vyplněn parametr JsonSearchCriteria: změna a mazání dat potřebují podmínku výběru.");
                command.CommandText = "SELECT rowid FROM " + Quote(table.Name) + " WHERE " + where + " ORDER BY rowid";
                var rowIds = new List<long>();
                using (DbDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        rowIds.Add(Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture));
                return rowIds;
            }
        }

        private DataTable ReadRows(DbConnection connection, Table table, List<long> rowIds)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT " + SelectList(table.Columns) + " FROM " + Quote(table.Name) + " WHERE rowid IN (" + string.Join(", ", rowIds) + ") ORDER BY rowid";
                return Read(table, table.Columns, command);
            }
        }

        private static List<JObject> ChangeRows(Table table, string jsonChangeData)
        {
            if (string.IsNullOrWhiteSpace(jsonChangeData))
                throw new DataAPIException(DataAPIErrorCode.MissingParameter, "Není vyplněn parametr JsonChangeData.");
            JToken token = ParseJson(jsonChangeData, DataAPIErrorCode.InvalidChangeData, "JsonChangeData");
            if (token is JObject single)
                return new List<JObject> { single };
            if (token is JArray array && array.All(t => t is JObject))
                return array.Cast<JObject>().ToList();
            throw new DataAPIException(DataAPIErrorCode.InvalidChangeData, "JsonChangeData musí být objekt položek nebo pole takových objektů (skupina údajů '" + table.Name + "').");
        }

        /// <summary>The value to store: dates as "yyyy-MM-dd HH:mm:ss", empty text in other than text columns as NULL.</summary>
        private static object StoredValue(Table table, Column column, JToken value)
        {
            switch (value.Type)
            {
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return DBNull.Value;
                case JTokenType.Integer:
                    return column.Type == typeof(string) ? (object)value.ToString() : (long)value;
                case JTokenType.Float:
                    return column.Type == typeof(string) ? (object)value.ToString() : (double)value;
                case JTokenType.Boolean:
                    return (bool)value ? 1L : 0L;
                case JTokenType.String:
                    string text = (string)value;
                    if (column.Type == typeof(string))
                        return text;
                    if (string.IsNullOrWhiteSpace(text))
                        return DBNull.Value;
                    if (column.Type != typeof(DateTime))
                        return text;
                    if (DbPomocnik.NaDatum(text, true) is DateTime date)
                        return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    throw new DataAPIException(DataAPIErrorCode.InvalidValue, "Hodnota '" + text + "' položky '" + column.Name + "' (skupina údajů '" + table.Name + "') není datum.");
                default:
                    return value.ToString(Formatting.None);
            }
        }

        // ---- search criteria

        /// <summary>
        /// Criteria: an object {"Item", "Operator", "Value"}, or an array of criteria joined by "and"
        /// or "or" (any case); arrays nest for grouping. A Value of null or "NULL" means IS NULL
        /// (IS NOT NULL with "&lt;&gt;"). Empty criteria select everything.
        /// </summary>
        private static string Where(Table table, string json, DbCommand command)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            return Condition(table, ParseJson(json, DataAPIErrorCode.InvalidSearchCriteria, "JsonSearchCriteria"), command);
        }

        private static string Condition(Table table, JToken token, DbCommand command)
        {
            if (token is JObject criterion)
                return Comparison(table, criterion, command);
            if (!(token is JArray array))
                throw BadCriteria("očekává se objekt podmínky nebo pole podmínek, ne " + token.ToString(Formatting.None));

            var sql = new StringBuilder();
            string connective = null;
            bool expectCondition = true;
            foreach (JToken element in array)
            {
                if (element.Type == JTokenType.String)
                {
                    connective = ((string)element).Trim().ToUpperInvariant();
                    if (expectCondition || (connective != "AND" && connective != "OR"))
                        throw BadCriteria("na místě \"" + (string)element + "\" se očekává podmínka, mezi podmínkami \"and\" nebo \"or\"");
                    expectCondition = true;
                    continue;
                }
                if (!expectCondition)
                    throw BadCriteria("mezi podmínkami chybí \"and\" nebo \"or\"");
                expectCondition = false;
                string part = Condition(table, element, command);
                if (part == null)
                    continue;
                if (sql.Length > 0)
                    sql.Append(' ').Append(connective).Append(' ');
                sql.Append(part);
            }
            if (expectCondition && array.Count > 0)
                throw BadCriteria("pole podmínek končí spojkou");
            return sql.Length == 0 ? null : "(" + sql + ")";
        }

        private static readonly string[] Operators = { "=", "<>", "<", "<=", ">", ">=" };

        private static string Comparison(Table table, JObject criterion, DbCommand command)
        {
            string item = (string)criterion.GetValue("Item", StringComparison.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(item))
                throw BadCriteria("podmínka nemá položku Item: " + criterion.ToString(Formatting.None));
            Column column = table.Require(item);
            string op = ((string)criterion.GetValue("Operator", StringComparison.OrdinalIgnoreCase) ?? "=").Trim();
            if (op == "!=")
                op = "<>";
            if (!Operators.Contains(op))
                throw BadCriteria("neznámý operátor '" + op + "' u položky '" + item + "'");

            JToken value = criterion.GetValue("Value", StringComparison.OrdinalIgnoreCase);
            if (value == null || value.Type == JTokenType.Null || (value.Type == JTokenType.String && ((string)value).Trim().Equals("NULL", StringComparison.OrdinalIgnoreCase)))
            {
                if (op == "=" || op == "<>")
                    return Quote(column.Name) + (op == "=" ? " IS NULL" : " IS NOT NULL");
                throw BadCriteria("hodnotu NULL lze porovnat jen operátorem = nebo <> (položka '" + item + "')");
            }
            if (value is JContainer)
                throw BadCriteria("hodnota položky '" + item + "' musí být číslo, text nebo logická hodnota");

            object stored = StoredValue(table, column, value);
            if (stored == DBNull.Value)
                return op == "=" ? Quote(column.Name) + " IS NULL" : op == "<>" ? Quote(column.Name) + " IS NOT NULL" : "0";
            string parameter = AddParameter(command, stored);
            return column.Type == typeof(DateTime)
                ? "datetime(" + Quote(column.Name) + ") " + op + " datetime(" + parameter + ")"
                : Quote(column.Name) + " " + op + " " + parameter;
        }

        /// <summary>Options that name only items of the group filter on them for equality; other options are ignored.</summary>
        private static string OptionFilter(Table table, string jsonOptions, DbCommand command)
        {
            JObject options;
            try
            {
                options = string.IsNullOrWhiteSpace(jsonOptions) ? null : ParseJson(jsonOptions, DataAPIErrorCode.InvalidSearchCriteria, "JsonOptions") as JObject;
            }
            catch (DataAPIException)
            {
                return null;
            }
            if (options == null || !options.HasValues || options.Properties().Any(p => table.Find(p.Name) == null || p.Value is JContainer))
                return null;
            var criteria = new JArray();
            foreach (JProperty option in options.Properties())
            {
                if (criteria.Count > 0)
                    criteria.Add("and");
                criteria.Add(new JObject { ["Item"] = option.Name, ["Operator"] = "=", ["Value"] = option.Value });
            }
            return Condition(table, criteria, command);
        }

        private static DataAPIException BadCriteria(string detail)
            => new DataAPIException(DataAPIErrorCode.InvalidSearchCriteria, "Chybné JsonSearchCriteria: " + detail + ".");

        // ---- reading

        private static DataTable Read(Table table, List<Column> columns, DbCommand command)
        {
            var result = new DataTable(table.Name);
            foreach (Column column in columns)
                result.Columns.Add(column.Name, column.Type);
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    DataRow row = result.NewRow();
                    for (int i = 0; i < columns.Count; i++)
                        row[i] = ReadValue(table, columns[i], reader.GetValue(i));
                    result.Rows.Add(row);
                }
            }
            return result;
        }

        private static object ReadValue(Table table, Column column, object raw)
        {
            if (raw == null || raw is DBNull)
                return DBNull.Value;
            Type type = column.Type;
            string text = raw is byte[] bytes ? Encoding.UTF8.GetString(bytes) : Convert.ToString(raw, CultureInfo.InvariantCulture);
            try
            {
                if (type == typeof(string))
                    return text;
                if (type == typeof(byte[]))
                    return raw as byte[] ?? Encoding.UTF8.GetBytes(text);
                if (type == typeof(DateTime))
                {
                    if (DbPomocnik.NaDatum(text, true) is DateTime date)
                        return date;
                }
                else if (type == typeof(bool))
                {
                    if (raw is long number)
                        return number != 0;
                    if (text == "1" || text == "0")
                        return text == "1";
                    return bool.Parse(text);
                }
                else if (type.IsPrimitive || type == typeof(decimal))
                {
                    return Convert.ChangeType(raw is byte[]? text : raw, type, CultureInfo.InvariantCulture);
                }
                else
                {
                    return JsonConvert.DeserializeObject(text, type) ?? (object)DBNull.Value;
                }
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is JsonException)
            {
            }
            throw new DataAPIException(DataAPIErrorCode.InvalidValue, "Uloženou hodnotu '" + text + "' položky '" + column.Name + "' (skupina údajů '" + table.Name + "') nelze číst jako " + type.Name + ".");
        }

        // ---- tables and columns

        private sealed class Column { public string Name; public Type Type; }

        private sealed class Table
        {
            public string Name;
            public List<Column> Columns;

            public Column Find(string item)
                => Columns.FirstOrDefault(c => string.Equals(c.Name, item?.Trim(), StringComparison.OrdinalIgnoreCase));

            public Column Require(string item)
                => Find(item) ?? throw new DataAPIException(DataAPIErrorCode.UnknownItem, "Položka '" + item + "' ve skupině údajů '" + Name + "' neexistuje.");
        }

        private DbConnection Open()
            => (string.IsNullOrEmpty(_connectionString) ? DbPomocnik.Db : new Database(_connectionString)).CreateConnection();

        private static Table GetTable(DbConnection connection, string itemGroup)
        {
            if (string.IsNullOrWhiteSpace(itemGroup))
                throw new DataAPIException(DataAPIErrorCode.MissingParameter, "Není vyplněn parametr ItemGroup.");
            return FindTable(connection, itemGroup)
                ?? throw new DataAPIException(DataAPIErrorCode.UnknownItemGroup, "Skupina údajů '" + itemGroup + "' neexistuje.");
        }

        /// <summary>Found tables by database and item group as asked; groups not found are looked up again.</summary>
        private static readonly ConcurrentDictionary<string, Table> Tables = new ConcurrentDictionary<string, Table>();

        private static readonly ConcurrentDictionary<string, Type> ClrTypes = new ConcurrentDictionary<string, Type>();

        private static Table FindTable(DbConnection connection, string itemGroup)
        {
            if (string.IsNullOrWhiteSpace(itemGroup))
                return null;
            string key = connection.ConnectionString + "\n" + itemGroup.Trim();
            if (Tables.TryGetValue(key, out Table cached))
                return cached;
            using (DbCommand command = connection.CreateCommand())
            {
                // Item groups are the tables named with a capital letter; the other stand-ins'
                // own tables (parametry, uzivatele, prtl_users, ...) are lower case and not served.
                command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND substr(name, 1, 1) BETWEEN 'A' AND 'Z' AND name = "
                    + AddParameter(command, itemGroup.Trim()) + " COLLATE NOCASE";
                if (!(command.ExecuteScalar() is string name))
                    return null;
                var table = new Table { Name = name, Columns = new List<Column>() };
                command.Parameters.Clear();
                command.CommandText = "PRAGMA table_info(" + Quote(name) + ")";
                using (DbDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        table.Columns.Add(new Column { Name = Convert.ToString(reader["name"]), Type = ClrType(Convert.ToString(reader["type"])) });
                return Tables.GetOrAdd(key, table);
            }
        }

        private static Type ClrType(string declaredType) => ClrTypes.GetOrAdd(declaredType, FindClrType);

        private static Type FindClrType(string declaredType)
        {
            string type = declaredType.Split('(')[0].Trim();
            switch (type.ToUpperInvariant())
            {
                case "INTEGER": case "INT": case "MEDIUMINT": return typeof(int);
                case "SMALLINT": case "TINYINT": return typeof(short);
                case "BIGINT": return typeof(long);
                case "NUMERIC": case "DECIMAL": case "MONEY": return typeof(decimal);
                case "REAL": case "FLOAT": case "DOUBLE": return typeof(double);
                case "DATETIME": case "DATE": case "TIMESTAMP": return typeof(DateTime);
                case "BIT": case "BOOLEAN": case "BOOL": return typeof(bool);
                case "BLOB": return typeof(byte[]);
            }
            if (type.Contains("."))
            {
                Type clrType = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(type, false)).FirstOrDefault(t => t != null);
                if (clrType != null)
                    return clrType;
            }
            return typeof(string);
        }

        private static List<Column> SelectedColumns(Table table, string[] items)
        {
            List<string> names = (items ?? new string[0]).Where(i => !string.IsNullOrWhiteSpace(i)).Select(i => i.Trim()).ToList();
            if (names.Count == 0)
                return table.Columns;
            return names.Select(table.Require).Distinct().ToList();
        }

        // ---- helpers

        private static string And(string first, string second) => first == null ? second : second == null ? first : first + " AND " + second;

        private static string AddParameter(DbCommand command, object value) => DbPomocnik.Pridej(DbPomocnik.Db, command, value);

        /// <summary>The columns as expressions ("+col"), so the driver hands over the stored values unconverted.</summary>
        private static string SelectList(List<Column> columns) => string.Join(", ", columns.Select(c => "+" + Quote(c.Name) + " AS " + Quote(c.Name)));

        private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

        private static JToken ParseJson(string json, DataAPIErrorCode code, string parameterName)
        {
            try
            {
                using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
                {
                    JToken token = JToken.ReadFrom(reader);
                    if (reader.Read())
                        throw new JsonReaderException("za koncem JSON následuje další obsah");
                    return token;
                }
            }
            catch (JsonException e)
            {
                throw new DataAPIException(code, parameterName + " není platný JSON: " + e.Message, e);
            }
        }
    }
}
