// Stand-in for the HR system's code lists (AlriDor.Ciselniky), each in its own table: cis_rodinny_stav,
// cis_typ_kal, cis_typ_mzdy, cis_dch_kody (+ dch_kody_pom), cis_zdrav_poj, cis_statni_prisl, cis_osoby.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using AlriDor.Data;

namespace AlriDor.Ciselniky
{
    internal static class CiselnikPomocnik
    {
        /// <summary>Přidá sloupec cely_nazev: ve formátu se {sloupec} nahradí oříznutou hodnotou řádku.</summary>
        internal static void PridejCelyNazev(DataTable dt, string formatNazvu)
        {
            if (!dt.Columns.Contains("cely_nazev"))
                dt.Columns.Add("cely_nazev", typeof(string));
            foreach (DataRow row in dt.Rows)
            {
                row["cely_nazev"] = Regex.Replace(formatNazvu ?? string.Empty, @"\{([A-Za-z0-9_]+)\}",
                    m => dt.Columns.Contains(m.Groups[1].Value) ? Convert.ToString(row[m.Groups[1].Value], CultureInfo.InvariantCulture).Trim() : m.Value);
            }
        }

        /// <summary>Řazení: seznam sloupců, každý volitelně s ASC/DESC.</summary>
        internal static string Razeni(string razeni)
        {
            if (string.IsNullOrWhiteSpace(razeni))
                return string.Empty;
            var casti = razeni.Split(',').Select(c =>
            {
                string[] slova = c.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                DbPomocnik.OverIdentifikator(slova.Length > 0 ? slova[0] : string.Empty);
                if (slova.Length > 2 || (slova.Length == 2 && !Regex.IsMatch(slova[1], "^(?i:asc|desc)$")))
                    throw new ArgumentException($"Neplatné řazení: {razeni}");
                return string.Join(" ", slova);
            });
            return " ORDER BY " + string.Join(", ", casti);
        }
    }

    public static class CisRodinnyStav
    {
        /// <summary>Celý název rodinného stavu (bez celého názvu název); neznámý kód prázdný text.</summary>
        public static string CelyNazev(string kod)
        {
            return GetNullOrData.GetString(DbPomocnik.Hodnota(
                "SELECT COALESCE(cely_nazev, nazev) FROM cis_rodinny_stav WHERE trim(kod) = @p0 LIMIT 1", (kod ?? string.Empty).Trim()));
        }
    }

    public static class CisTypKal
    {
        public static string Nazev(short kod)
        {
            return GetNullOrData.GetString(DbPomocnik.Hodnota("SELECT nazev FROM cis_typ_kal WHERE kod = @p0 LIMIT 1", kod));
        }
    }

    public static class CisTypMzdy
    {
        public static string Nazev(short kod)
        {
            return GetNullOrData.GetString(DbPomocnik.Hodnota("SELECT nazev FROM cis_typ_mzdy WHERE kod = @p0 LIMIT 1", kod));
        }
    }

    public static class CisDchKody
    {
        /// <summary>
        /// Docházkové kódy pro terminál (terminal = 'a'): má-li poměr zaměstnance vlastní výběr
        /// v dch_kody_pom, jen ty kódy. Sloupce kod, nazev, zkratka, barva_back, barva_fore.
        /// </summary>
        public static DataTable KodyTerminal(decimal osCislo, short cisloPom)
        {
            return DbPomocnik.Tabulka(
                "SELECT k.kod, k.nazev, k.zkratka, k.barva_back, k.barva_fore FROM cis_dch_kody k WHERE k.terminal = 'a' " +
                "AND (NOT EXISTS (SELECT 1 FROM dch_kody_pom p WHERE p.os_cislo = @p0 AND p.cislo_pom = @p1) " +
                "OR EXISTS (SELECT 1 FROM dch_kody_pom p WHERE p.os_cislo = @p0 AND p.cislo_pom = @p1 AND p.kod = k.kod)) " +
                "ORDER BY k.poradi, k.kod",
                osCislo, cisloPom);
        }
    }

    public class CisZdravPoj
    {
        /// <summary>Zdravotní pojišťovny: cislo, nazev, cely_nazev.</summary>
        public DataTable Retrieve()
        {
            return DbPomocnik.Tabulka("SELECT cislo, nazev, cely_nazev FROM cis_zdrav_poj ORDER BY cislo");
        }
    }

    public class CisStatniPrisl
    {
        /// <summary>
        /// Státní příslušnosti se sloupcem cely_nazev podle formatNazvu. pouzeEu: jen členové EU
        /// (clen_eu = 'a'); vybraneKody: výčet kódů kod_znakovy2 k výběru (null = všechny);
        /// prazdnyRadek: na začátek prázdný řádek; razeni: sloupce řazení.
        /// </summary>
        public DataTable Seznam(bool pouzeEu, string formatNazvu, object vybraneKody, bool prazdnyRadek, string razeni)
        {
            DataTable dt = DbPomocnik.Tabulka(
                "SELECT kod_ciselny, kod_znakovy, kod_znakovy2, cesky, anglicky, clen_eu, priorita FROM cis_statni_prisl" +
                (pouzeEu ? " WHERE clen_eu = 'a'" : string.Empty) + CiselnikPomocnik.Razeni(razeni));

            if (vybraneKody is IEnumerable<string> kody)
            {
                var vyber = new HashSet<string>(kody.Select(k => (k ?? string.Empty).Trim()), StringComparer.OrdinalIgnoreCase);
                foreach (DataRow row in dt.Select())
                {
                    if (!vyber.Contains(Convert.ToString(row["kod_znakovy2"], CultureInfo.InvariantCulture).Trim()))
                        row.Delete();
                }
                dt.AcceptChanges();
            }

            CiselnikPomocnik.PridejCelyNazev(dt, formatNazvu);

            if (prazdnyRadek)
            {
                DataRow prazdny = dt.NewRow();
                prazdny["cely_nazev"] = string.Empty;
                dt.Rows.InsertAt(prazdny, 0);
            }
            return dt;
        }
    }

    public static class CisOsoby
    {
        /// <summary>
        /// Seznam osob a institucí druhu druh_seznamu (např. "ba" = banky) ze sloupců pole_seznam,
        /// se sloupcem cely_nazev podle format_nazvu. where_dalsi je další podmínka SQL, kterou
        /// píše volající kód (ne vstup uživatele); razeni jsou sloupce řazení.
        /// </summary>
        public static DataTable Seznam(string druh_seznamu, string pole_seznam, string format_nazvu, string where_dalsi, string razeni)
        {
            string sloupce = string.Join(", ", (pole_seznam ?? "nazev").Split(',').Select(s => DbPomocnik.OverIdentifikator(s.Trim())));
            string sql = $"SELECT {sloupce} FROM cis_osoby WHERE druh = @p0"
                + (string.IsNullOrWhiteSpace(where_dalsi) ? string.Empty : $" AND ({where_dalsi})")
                + CiselnikPomocnik.Razeni(razeni);

            DataTable dt = DbPomocnik.Tabulka(sql, druh_seznamu);
            CiselnikPomocnik.PridejCelyNazev(dt, format_nazvu);
            return dt;
        }
    }
}
