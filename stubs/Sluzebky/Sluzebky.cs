// Stand-in for the HR system's business-trip functions (AlriDor.Sluzebky): vehicles (slc_vozidla),
// the fuel list (slc_cis_phm) and the trip-overlap check (slc_cesty).
using System;
using System.Data;
using System.Globalization;
using AlriDor.Data;

namespace AlriDor.Sluzebky
{
    public static class SlcVozidla
    {
        /// <summary>
        /// Údaje vozidla podle SPZ do ref parametrů; u neznámé SPZ zůstanou beze změny.
        /// transakce: spojení/transakce volajícího, zde se nepoužívá (každé čtení má vlastní spojení).
        /// </summary>
        public static void NactiInfoOvozidle(string spz, ref decimal evCislo, ref string typDopravy, ref string nazev, ref decimal spotreba,
            ref decimal zal, ref decimal cisloFiremniKarty, ref string celyNazev, ref decimal cislo1, ref decimal cislo2, ref decimal cislo3,
            ref string osCislo, object transakce)
        {
            DataRow v = DbPomocnik.PrvniRadek(
                "SELECT ev_cislo, typ_dopravy, nazev, spotreba, zal, cislo_karty, cely_nazev, cislo1, cislo2, cislo3, os_cislo " +
                "FROM slc_vozidla WHERE upper(trim(spz)) = upper(trim(@p0)) LIMIT 1",
                spz ?? string.Empty);
            if (v == null)
                return;

            evCislo = _cislo(v["ev_cislo"]);
            typDopravy = GetNullOrData.GetString(v["typ_dopravy"]);
            nazev = GetNullOrData.GetString(v["nazev"]);
            spotreba = _cislo(v["spotreba"]);
            zal = _cislo(v["zal"]);
            cisloFiremniKarty = _cislo(v["cislo_karty"]);
            celyNazev = GetNullOrData.GetString(v["cely_nazev"]);
            cislo1 = _cislo(v["cislo1"]);
            cislo2 = _cislo(v["cislo2"]);
            cislo3 = _cislo(v["cislo3"]);
            osCislo = v["os_cislo"] is DBNull ? string.Empty : _cislo(v["os_cislo"]).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Osobní číslo soukromého uživatele vozidla; bez něj 0.</summary>
        public static decimal SoukromyUzivatel(string spz)
        {
            object osCislo = DbPomocnik.Hodnota(
                "SELECT soukromy_uzivatel FROM slc_vozidla WHERE upper(trim(spz)) = upper(trim(@p0)) LIMIT 1", spz ?? string.Empty);
            return osCislo == null ? 0 : Convert.ToDecimal(osCislo, CultureInfo.InvariantCulture);
        }

        private static decimal _cislo(object hodnota)
        {
            return hodnota is DBNull ? 0 : Convert.ToDecimal(hodnota, CultureInfo.InvariantCulture);
        }
    }

    public class SlcCisPhm
    {
        /// <summary>Pohonné hmoty: id, nazev.</summary>
        public DataTable Select()
        {
            return DbPomocnik.Tabulka("SELECT id, nazev FROM slc_cis_phm ORDER BY id");
        }
    }

    public static class SlcFunkce
    {
        /// <summary>
        /// Je termín volný? Hledá jinou cestu zaměstnance (ev_cislo různé od evCislo), která se
        /// s termínem překrývá; chybějící čas od je 00:00, do 23:59. Při překryvu vrací false a do
        /// datum dá začátek té cesty (d.M.yyyy).
        /// </summary>
        public static bool of_TerminVolny(decimal osCislo, int evCislo, DateTime datOd, string casOd, DateTime datDo, string casDo, ref string datum)
        {
            string od = DbPomocnik.Datum(datOd) + " " + _cas(casOd, "00:00");
            string @do = DbPomocnik.Datum(datDo) + " " + _cas(casDo, "23:59");

            object zacatek = DbPomocnik.Hodnota(
                "SELECT dat_od FROM slc_cesty WHERE os_cislo = @p0 AND ev_cislo <> @p1 " +
                "AND substr(dat_od, 1, 10) || ' ' || COALESCE(NULLIF(trim(cas_od), ''), '00:00') < @p3 " +
                "AND substr(dat_do, 1, 10) || ' ' || COALESCE(NULLIF(trim(cas_do), ''), '23:59') > @p2 " +
                "ORDER BY dat_od LIMIT 1",
                osCislo, evCislo, od, @do);
            if (zacatek == null)
                return true;

            DateTime? d = DbPomocnik.NaDatum(zacatek);
            datum = d.HasValue ? d.Value.ToString("d.M.yyyy", CultureInfo.InvariantCulture) : Convert.ToString(zacatek, CultureInfo.InvariantCulture);
            return false;
        }

        private static string _cas(string cas, string vychozi)
        {
            return string.IsNullOrWhiteSpace(cas) ? vychozi : cas.Trim();
        }
    }
}
