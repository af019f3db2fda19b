// Stand-in for the HR system's general services (AlriDor.Obecne): session bookkeeping with expiry,
// text resources and the employer (ICO) of an employee.
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using AlriDor.Data;
using AlriDor.Extensions;
using AlriDor.Funkce;

namespace AlriDor.Obecne
{
    /// <summary>
    /// Sessions uživatelů: čas posledního použití; časovač jednou za minutu zruší sessions nečinné
    /// déle než nastavení "SessionTimeout" (minuty, výchozí 20) včetně jejich proměnných v SessionInfo.
    /// </summary>
    public class TStaticSessionManagement
    {
        private static readonly ConcurrentDictionary<string, DateTime> _posledniPouziti = new ConcurrentDictionary<string, DateTime>();
        private static readonly object _zamek = new object();
        private static Timer _casovac;

        public static void LoadTimer()
        {
            lock (_zamek)
            {
                if (_casovac == null)
                    _casovac = new Timer(_zrusNecinne, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
            }
        }

        public void InitSessionOrRefreshLastUsed(string user)
        {
            _posledniPouziti[user ?? string.Empty] = DateTime.Now;
        }

        private static void _zrusNecinne(object stav)
        {
            int timeout = AppConfiguration.GetAppSetting("SessionTimeout", 20);
            DateTime hranice = DateTime.Now.AddMinutes(-timeout);
            foreach (var session in _posledniPouziti.ToArray())
            {
                if (session.Value < hranice && _posledniPouziti.TryRemove(session.Key, out _))
                    SessionInfo.ZrusSession(session.Key);
            }
        }
    }

    public static class ReadGlobalResource
    {
        /// <summary>
        /// Nahradí značky [%text%] jejich překladem z tabulky texty (klic, text); bez překladu zůstane
        /// text značky bez závorek.
        /// </summary>
        public static string ZmenaTextu(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            return Regex.Replace(text, @"\[%(.*?)%\]", m => _preklad(m.Groups[1].Value));
        }

        private static string _preklad(string klic)
        {
            try
            {
                object preklad = DbPomocnik.Hodnota("SELECT text FROM texty WHERE klic = @p0 LIMIT 1", klic);
                return preklad == null ? klic : Convert.ToString(preklad, CultureInfo.InvariantCulture);
            }
            catch (DbException)
            {
                return klic;
            }
        }
    }

    /// <summary>Více podniků (IČO): podnik zaměstnance podle jeho pracovního poměru.</summary>
    public static class ViceIco
    {
        /// <summary>Podnik poměru platného dnes, jinak posledního poměru; bez poměru 0.</summary>
        public static int GetIdPodnikuZamestnance(decimal osCislo)
        {
            object id = DbPomocnik.Hodnota(
                "SELECT id_podniku FROM prac_pomery WHERE os_cislo = @p0 AND id_podniku IS NOT NULL " +
                "ORDER BY CASE WHEN (datum_nastupu IS NULL OR datum_nastupu <= @p1) AND (datum_ukonc IS NULL OR datum_ukonc >= @p1) THEN 0 ELSE 1 END, " +
                "datum_nastupu DESC, cislo_pom LIMIT 1",
                osCislo, DbPomocnik.Datum(DateTime.Today));
            return id == null ? 0 : Convert.ToInt32(id, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Aktuální období (první den měsíce) podniku zaměstnance z cis_podniky.akt_obdobi; cisloPom
        /// vybere podnik daného poměru (0 = poměr platný dnes). Bez údaje podniku Globals.AktObdobi.
        /// </summary>
        public static DateTime ObdobiPodnikuPodleZamestnance(decimal osCislo, int cisloPom = 0)
        {
            int idPodniku = cisloPom == 0
                ? GetIdPodnikuZamestnance(osCislo)
                : Convert.ToInt32(DbPomocnik.Hodnota("SELECT id_podniku FROM prac_pomery WHERE os_cislo = @p0 AND cislo_pom = @p1 LIMIT 1", osCislo, cisloPom) ?? 0, CultureInfo.InvariantCulture);

            DateTime? obdobi = DbPomocnik.NaDatum(DbPomocnik.Hodnota("SELECT akt_obdobi FROM cis_podniky WHERE id_podniku = @p0 LIMIT 1", idPodniku));
            if (obdobi == null)
                return Globals.AktObdobi;
            return obdobi.Value.PrvniDen();
        }
    }
}
