// Stand-in for the HR system's data access helpers (AlriDor.Data): SqlPrikaz, GetNullOrData and the
// command parameters. Every command runs on the configured SQLite database through the Database stand-in.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace AlriDor.Data
{
    /// <summary>Jeden pojmenovaný parametr příkazu (jméno bez nebo s "@").</summary>
    public class KSParameter
    {
        public KSParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    public class ParamsCollection : List<KSParameter>
    {
    }

    public class ParametryPrikazu : ParamsCollection
    {
    }

    public static class SqlPrikaz
    {
        /// <summary>
        /// Spustí příkaz s pojmenovanými parametry. aSelect = true: vrátí řádky výsledku;
        /// false: příkaz se provede bez výsledku a vrátí se prázdná tabulka.
        /// </summary>
        public static DataTable ExecuteCommand(string aSql, bool aSelect, ref ParametryPrikazu aPar)
        {
            Database db = DbPomocnik.Db;
            using (DbCommand cmd = db.GetSqlStringCommand(aSql))
            {
                if (aPar != null)
                {
                    foreach (KSParameter p in aPar)
                        DbPomocnik.Pridej(db, cmd, p.Name.StartsWith("@") ? p.Name : "@" + p.Name, p.Value);
                }

                if (!aSelect)
                {
                    db.ExecuteNonQuery(cmd);
                    return new DataTable();
                }

                using (IDataReader dr = db.ExecuteReader(cmd))
                    return DbPomocnik.Nacti(dr);
            }
        }

        /// <summary>Reader nad načteným výsledkem, takže spojení je zavřené dřív, než volající zapisuje.</summary>
        public static IDataReader ExecuteReader(string aSql)
        {
            return DbPomocnik.Tabulka(aSql).CreateDataReader();
        }

        public static int ExecuteNonQuery(string aSql)
        {
            return DbPomocnik.Proved(aSql);
        }

        /// <summary>
        /// Vloží řádek s novým pořadovým číslem: text příkazu má místo hodnoty sloupce aSerialColumn
        /// zástupný znak {0}, který se nahradí hodnotou max(aSerialColumn) + 1. Vrací přidělené číslo.
        /// aTransakce = true: zjištění čísla a vložení proběhnou v jedné transakci.
        /// </summary>
        public static long InsertWithSerial(DbCommand cmd, string aTable, string aSerialColumn, bool aTransakce)
        {
            DbPomocnik.OverIdentifikator(aTable);
            DbPomocnik.OverIdentifikator(aSerialColumn);

            using (DbConnection conn = DbPomocnik.Db.CreateConnection())
            {
                DbTransaction tran = aTransakce ? conn.BeginTransaction() : null;
                try
                {
                    long serial;
                    using (DbCommand max = conn.CreateCommand())
                    {
                        max.Transaction = tran;
                        max.CommandText = $"SELECT COALESCE(MAX({aSerialColumn}), 0) + 1 FROM {aTable}";
                        serial = Convert.ToInt64(max.ExecuteScalar(), CultureInfo.InvariantCulture);
                    }

                    cmd.CommandText = string.Format(CultureInfo.InvariantCulture, cmd.CommandText, serial);
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    cmd.ExecuteNonQuery();
                    tran?.Commit();
                    return serial;
                }
                catch
                {
                    tran?.Rollback();
                    throw;
                }
                finally
                {
                    tran?.Dispose();
                }
            }
        }
    }

    public static class GetNullOrData
    {
        public static string GetString(object value)
        {
            return value == null || value is DBNull ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static string GetString(IDataReader dr, string column)
        {
            return GetString(dr[column]);
        }

        public static string GetString(IDataReader dr, string column, string defaultValue)
        {
            object value = dr[column];
            return value == null || value is DBNull ? defaultValue : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>Hodnota jako text, null pro prázdnou hodnotu; aTrim = true ořízne mezery.</summary>
        public static string GetString(IDataReader dr, string column, bool aTrim)
        {
            object value = dr[column];
            if (value == null || value is DBNull)
                return null;
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return aTrim ? text.Trim() : text;
        }

        public static DateTime GetDateTime(IDataReader dr, string column, DateTime defaultValue)
        {
            return DbPomocnik.NaDatum(dr[column]) ?? defaultValue;
        }

        public static int GetInt32(IDataReader dr, string column, int defaultValue)
        {
            object value = dr[column];
            if (value == null || value is DBNull)
                return defaultValue;
            try
            {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                return defaultValue;
            }
        }
    }

    /// <summary>Společné provádění SQL pro stand-iny: parametry @p0, @p1, ... podle pořadí hodnot.</summary>
    internal static class DbPomocnik
    {
        private static readonly string[] FormatyData =
        {
            "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm", "yyyy-MM-dd HHmmss", "yyyyMMddHHmmssfff", "yyyyMMdd"
        };

        internal static Database Db => Globals.Db ?? Database.FromConfiguration();

        internal static DataTable Tabulka(string sql, params object[] hodnoty)
        {
            Database db = Db;
            using (DbCommand cmd = Prikaz(db, sql, hodnoty))
            using (IDataReader dr = db.ExecuteReader(cmd))
                return Nacti(dr);
        }

        internal static object Hodnota(string sql, params object[] hodnoty)
        {
            Database db = Db;
            using (DbCommand cmd = Prikaz(db, sql, hodnoty))
            {
                object value = db.ExecuteScalar(cmd);
                return value is DBNull ? null : value;
            }
        }

        internal static int Proved(string sql, params object[] hodnoty)
        {
            Database db = Db;
            using (DbCommand cmd = Prikaz(db, sql, hodnoty))
                return db.ExecuteNonQuery(cmd);
        }

        /// <summary>Hodnoty prvního sloupce výsledku bez NULL, v pořadí řádků.</summary>
        internal static IEnumerable<object> PrvniSloupec(string sql, params object[] hodnoty)
        {
            return Tabulka(sql, hodnoty).Rows.Cast<DataRow>().Select(r => r[0]).Where(v => !(v is DBNull));
        }

        internal static DataRow PrvniRadek(string sql, params object[] hodnoty)
        {
            DataTable dt = Tabulka(sql, hodnoty);
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        private static DbCommand Prikaz(Database db, string sql, object[] hodnoty)
        {
            DbCommand cmd = db.GetSqlStringCommand(sql);
            foreach (object hodnota in hodnoty)
                Pridej(db, cmd, hodnota);
            return cmd;
        }

        /// <summary>Přidá parametr @pN (N = dosavadní počet parametrů příkazu) a vrátí jeho jméno.</summary>
        internal static string Pridej(Database db, DbCommand cmd, object value)
        {
            string name = "@p" + cmd.Parameters.Count.ToString(CultureInfo.InvariantCulture);
            Pridej(db, cmd, name, value);
            return name;
        }

        /// <summary>Přidá parametr; čísla jdou jako celé číslo nebo double, datum jako text yyyy-MM-dd.</summary>
        internal static void Pridej(Database db, DbCommand cmd, string name, object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    db.AddInParameter(cmd, name, DbType.String, DBNull.Value);
                    break;
                case string s:
                    db.AddInParameter(cmd, name, DbType.String, s);
                    break;
                case bool b:
                    db.AddInParameter(cmd, name, DbType.Int64, b ? 1L : 0L);
                    break;
                case byte _:
                case short _:
                case int _:
                case long _:
                    db.AddInParameter(cmd, name, DbType.Int64, Convert.ToInt64(value, CultureInfo.InvariantCulture));
                    break;
                case decimal d:
                    if (d == decimal.Truncate(d) && d >= long.MinValue && d <= long.MaxValue)
                        db.AddInParameter(cmd, name, DbType.Int64, (long)d);
                    else
                        db.AddInParameter(cmd, name, DbType.Double, (double)d);
                    break;
                case float _:
                case double _:
                    db.AddInParameter(cmd, name, DbType.Double, Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    break;
                case DateTime dt:
                    db.AddInParameter(cmd, name, DbType.String, dt.TimeOfDay == TimeSpan.Zero
                        ? dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                        : dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                    break;
                case byte[] bytes:
                    db.AddInParameter(cmd, name, DbType.Binary, bytes);
                    break;
                default:
                    db.AddInParameter(cmd, name, DbType.String, Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
            }
        }

        /// <summary>
        /// Načte celý výsledek do tabulky. Typ sloupce se určí z hodnot: jeden typ zůstane, smíšená
        /// čísla se sjednotí na decimal, jinak text.
        /// </summary>
        internal static DataTable Nacti(IDataReader dr)
        {
            var radky = new List<object[]>();
            while (dr.Read())
            {
                var hodnoty = new object[dr.FieldCount];
                dr.GetValues(hodnoty);
                radky.Add(hodnoty);
            }

            var dt = new DataTable();
            for (int i = 0; i < dr.FieldCount; i++)
            {
                Type typ = null;
                foreach (object[] radek in radky)
                {
                    object v = radek[i];
                    if (v == null || v is DBNull)
                        continue;
                    Type t = v.GetType();
                    if (typ == null)
                        typ = t;
                    else if (typ != t)
                        typ = JeCislo(typ) && JeCislo(t) ? typeof(decimal) : typeof(string);
                }

                if (typ == null)
                {
                    try
                    {
                        typ = dr.GetFieldType(i);
                    }
                    catch (Exception)
                    {
                        typ = null;
                    }
                    if (typ == null || typ == typeof(object))
                        typ = typeof(string);
                }

                string jmeno = dr.GetName(i);
                dt.Columns.Add(dt.Columns.Contains(jmeno) ? jmeno + "_" + i.ToString(CultureInfo.InvariantCulture) : jmeno, typ);
            }

            foreach (object[] radek in radky)
            {
                DataRow row = dt.NewRow();
                for (int i = 0; i < radek.Length; i++)
                {
                    object v = radek[i];
                    Type typ = dt.Columns[i].DataType;
                    if (v == null || v is DBNull)
                        row[i] = DBNull.Value;
                    else if (v.GetType() == typ)
                        row[i] = v;
                    else if (typ == typeof(string))
                        row[i] = Convert.ToString(v, CultureInfo.InvariantCulture);
                    else
                        row[i] = Convert.ChangeType(v, typ, CultureInfo.InvariantCulture);
                }
                dt.Rows.Add(row);
            }

            return dt;
        }

        private static bool JeCislo(Type t)
        {
            return t == typeof(long) || t == typeof(int) || t == typeof(short) || t == typeof(decimal) || t == typeof(double) || t == typeof(float);
        }

        internal static string Datum(DateTime d)
        {
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Hodnota z databáze jako datum (DateTime, nebo text v jednom z obvyklých tvarů, pak invariantní
        /// tvar). mistniNejdriv: před invariantním tvarem zkusí tvar aktuální kultury (text od uživatele).
        /// </summary>
        internal static DateTime? NaDatum(object value, bool mistniNejdriv = false)
        {
            if (value == null || value is DBNull)
                return null;
            if (value is DateTime d)
                return d;
            string text = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            if (DateTime.TryParseExact(text, FormatyData, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime vysledek)
                || (mistniNejdriv && DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out vysledek))
                || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out vysledek))
                return vysledek;
            return null;
        }

        /// <summary>Jméno tabulky nebo sloupce, které se skládá do textu příkazu.</summary>
        internal static string OverIdentifikator(string jmeno)
        {
            if (string.IsNullOrEmpty(jmeno) || !(char.IsLetter(jmeno[0]) || jmeno[0] == '_'))
                throw new ArgumentException($"Neplatný název: {jmeno}");
            foreach (char c in jmeno)
            {
                if (!(char.IsLetterOrDigit(c) || c == '_') || c > 127)
                    throw new ArgumentException($"Neplatný název: {jmeno}");
            }
            return jmeno;
        }
    }
}
