// Stand-in for the HR system's process-wide state (AlriDor.Globals), its session variables
// (SessionInfo) and the session keys (GlobalsKeySessions).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using AlriDor.Data;
using AlriDor.Extensions;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace AlriDor
{
    public static class Globals
    {
        private static string _dbName;

        public static Database Db { get; set; }

        /// <summary>Jméno databáze: nastavené, jinak jméno souboru z připojovacího řetězce Db.</summary>
        public static string DBName
        {
            get
            {
                if (!string.IsNullOrEmpty(_dbName) || Db == null)
                    return _dbName;
                var builder = new DbConnectionStringBuilder { ConnectionString = Db.ConnectionString };
                return builder.TryGetValue("Data Source", out object zdroj)
                    ? Path.GetFileNameWithoutExtension(Convert.ToString(zdroj, CultureInfo.InvariantCulture))
                    : null;
            }
            set { _dbName = value; }
        }

        /// <summary>Produkční databáze: vždy ano, žádné nastavení to nemění.</summary>
        public static bool DbJeOstra
        {
            get { return true; }
        }

        /// <summary>Licenční kontrola rozšíření: licence neexistuje, žádné rozšíření není aktivní.</summary>
        public static bool RAActive(string extension)
        {
            return false;
        }

        /// <summary>Aktuální období (první den měsíce): parametr "AktObdobi", jinak aktuální měsíc.</summary>
        public static DateTime AktObdobi
        {
            get
            {
                return (DbPomocnik.NaDatum(Parametry.ParametrCti("AktObdobi")) ?? DateTime.Today).PrvniDen();
            }
        }

        public static decimal Zastupovany { get; set; }

        public static decimal OsCislo { get; set; }

        public static decimal OsCisloAktUser { get; set; }

        /// <summary>Zastupovaný, je-li zástup aktivní (nenulový), jinak přihlášený uživatel.</summary>
        public static decimal OsCisloAktUserNeboZastupovany
        {
            get { return Zastupovany != 0 ? Zastupovany : OsCisloAktUser; }
        }

        public static string User { get; set; }

        /// <summary>
        /// Sestaví řádková práva: seznam osobních čísel, jejichž data smí zaměstnanec osCislo vidět
        /// (on sám a čísla z tabulky rad_prava), a uloží ho do session.
        /// </summary>
        public static void CreateRadPrava(decimal osCislo)
        {
            var povolene = new List<decimal> { osCislo };
            foreach (object hodnota in DbPomocnik.PrvniSloupec("SELECT os_cislo_povolene FROM rad_prava WHERE os_cislo = @p0", osCislo))
            {
                decimal cislo = Convert.ToDecimal(hodnota, CultureInfo.InvariantCulture);
                if (!povolene.Contains(cislo))
                    povolene.Add(cislo);
            }
            SessionInfo.SetVariable(GlobalsKeySessions.rad_prava.Key, povolene);
        }
    }

    public class SessionKey
    {
        public SessionKey(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }

    public static class GlobalsKeySessions
    {
        public static SessionKey rad_prava { get; } = new SessionKey("rad_prava");

        public static SessionKey PravaAkce { get; } = new SessionKey("PravaAkce");

        public static SessionKey Zastupovany { get; } = new SessionKey("Zastupovany");
    }

    /// <summary>Proměnné session: každý uživatel (Globals.User) má svůj slovník.</summary>
    public static class SessionInfo
    {
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, object>> _session =
            new ConcurrentDictionary<string, ConcurrentDictionary<string, object>>();

        public static object GetVariable(string key)
        {
            return _session.TryGetValue(Globals.User ?? string.Empty, out var promenne) && promenne.TryGetValue(key, out object value)
                ? value
                : null;
        }

        public static void SetVariable(string key, object value)
        {
            var promenne = _session.GetOrAdd(Globals.User ?? string.Empty, _ => new ConcurrentDictionary<string, object>());
            if (value == null)
                promenne.TryRemove(key, out _);
            else
                promenne[key] = value;
        }

        /// <summary>Zahodí všechny proměnné session uživatele (při vypršení session).</summary>
        internal static void ZrusSession(string user)
        {
            _session.TryRemove(user ?? string.Empty, out _);
        }
    }
}
