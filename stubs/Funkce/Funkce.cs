// Stand-in for the HR system's general functions (AlriDor.Funkce): app settings, employment lookup,
// dated parameters, TOTP check, date text and birth-number helpers.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using AlriDor.Data;
using AlriDor.Extensions;

namespace AlriDor.Funkce
{
    public static class AppConfiguration
    {
        /// <summary>Hodnota z appSettings převedená na T; chybí-li nebo nejde převést, vrací defaultValue.</summary>
        public static T GetAppSetting<T>(string key, T defaultValue = default(T))
        {
            string hodnota = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrWhiteSpace(hodnota))
                return defaultValue;

            Type cil = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            try
            {
                if (cil == typeof(string))
                    return (T)(object)hodnota;
                if (cil == typeof(bool))
                {
                    switch (hodnota.Trim().ToLowerInvariant())
                    {
                        case "true": case "1": case "a": case "ano": case "yes":
                            return (T)(object)true;
                        case "false": case "0": case "n": case "ne": case "no":
                            return (T)(object)false;
                        default:
                            return defaultValue;
                    }
                }
                if (cil.IsEnum)
                    return (T)Enum.Parse(cil, hodnota.Trim(), true);
                return (T)Convert.ChangeType(hodnota.Trim(), cil, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException)
            {
                return defaultValue;
            }
        }
    }

    /// <summary>Pracovní poměry zaměstnance z tabulky prac_pomery.</summary>
    public static class Prac_pom
    {
        /// <summary>
        /// Poměr platný k datu (nejnižší číslo poměru, pokud jich platí víc). Bez platného poměru
        /// vrací false a cisloPom = -1.
        /// </summary>
        public static bool Platny_Pomer(decimal osCislo, DateTime datum, out short cisloPom, out string omezRuznePrac, out string omezRuzneProj)
        {
            DataRow pomer = DbPomocnik.PrvniRadek(
                "SELECT cislo_pom, omez_ruzne_prac, omez_ruzne_proj FROM prac_pomery WHERE os_cislo = @p0 " +
                "AND (datum_nastupu IS NULL OR datum_nastupu <= @p1) AND (datum_ukonc IS NULL OR datum_ukonc >= @p1) " +
                "ORDER BY cislo_pom LIMIT 1",
                osCislo, DbPomocnik.Datum(datum));

            if (pomer == null)
            {
                cisloPom = -1;
                omezRuznePrac = null;
                omezRuzneProj = null;
                return false;
            }

            cisloPom = Convert.ToInt16(pomer["cislo_pom"], CultureInfo.InvariantCulture);
            omezRuznePrac = pomer["omez_ruzne_prac"] is DBNull ? null : Convert.ToString(pomer["omez_ruzne_prac"], CultureInfo.InvariantCulture);
            omezRuzneProj = pomer["omez_ruzne_proj"] is DBNull ? null : Convert.ToString(pomer["omez_ruzne_proj"], CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>Doplní číslo poměru platného v daný den; bez platného poměru cisloPom nemění.</summary>
        public static bool Platny_Pomer_Den(decimal osCislo, DateTime datum, ref short cisloPom)
        {
            if (!Platny_Pomer(osCislo, datum.Date, out short platny, out _, out _))
                return false;
            cisloPom = platny;
            return true;
        }
    }

    /// <summary>Parametry s platností od data, případně pro jeden podnik (tabulka parametry).</summary>
    public static class Parametr_cti
    {
        /// <summary>
        /// Hodnota platná k datu; záznam podniku idPodniku má přednost před společným
        /// (id_podniku prázdné nebo 0, obojí stejně; idPodniku 0 je jen společný), mezi
        /// stejně přednostními vyhrává nejnovější platnost_od. Chybějící parametr dává prázdný text.
        /// </summary>
        public static string Get(string name, DateTime datum, int idPodniku)
        {
            return GetNullOrData.GetString(DbPomocnik.Hodnota(
                "SELECT hodnota FROM parametry WHERE nazev = @p0 AND (platnost_od IS NULL OR platnost_od <= @p1) " +
                "AND (id_podniku = @p2 OR id_podniku IS NULL OR id_podniku = 0) " +
                "ORDER BY CASE WHEN COALESCE(id_podniku, 0) = @p2 THEN 0 ELSE 1 END, platnost_od DESC LIMIT 1",
                name, DbPomocnik.Datum(datum), idPodniku));
        }
    }

    /// <summary>Dvoufázové ověření: TOTP (RFC 6238, HMAC-SHA1, 30 s, 6 číslic).</summary>
    public static class Authenticator
    {
        private const string Base32Abeceda = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        /// <summary>
        /// Ověří PIN proti tajemství z nastavení "AuthenticatorSecret" (base32); přijme aktuální
        /// krok a jeden krok před a po. Bez tajemství vrací false.
        /// </summary>
        public static bool ValidateTwoFactorPIN(string pin)
        {
            string tajemstvi = AppConfiguration.GetAppSetting<string>("AuthenticatorSecret", string.Empty);
            byte[] klic = _base32(tajemstvi);
            if (klic == null || klic.Length == 0 || pin == null)
                return false;

            pin = pin.Replace(" ", string.Empty).Trim();
            if (pin.Length != 6 || !pin.All(c => c >= '0' && c <= '9'))
                return false;

            long krok = (long)Math.Floor((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds / 30);
            for (long posun = -1; posun <= 1; posun++)
            {
                if (_kod(klic, krok + posun) == pin)
                    return true;
            }
            return false;
        }

        private static string _kod(byte[] klic, long citac)
        {
            byte[] zprava = BitConverter.GetBytes(citac);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(zprava);

            byte[] hash;
            using (var hmac = new HMACSHA1(klic))
                hash = hmac.ComputeHash(zprava);

            int offset = hash[hash.Length - 1] & 0x0f;
            int binarni = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
            return (binarni % 1000000).ToString("D6", CultureInfo.InvariantCulture);
        }

        /// <summary>Dekódování base32 (RFC 4648); neplatný znak dává null.</summary>
        private static byte[] _base32(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            var vysledek = new List<byte>();
            int buffer = 0, bitu = 0;
            foreach (char c in text.Replace(" ", string.Empty).Replace("-", string.Empty).TrimEnd('=').ToUpperInvariant())
            {
                int hodnota = Base32Abeceda.IndexOf(c);
                if (hodnota < 0)
                    return null;
                buffer = (buffer << 5) | hodnota;
                bitu += 5;
                if (bitu >= 8)
                {
                    bitu -= 8;
                    vysledek.Add((byte)(buffer >> bitu));
                    buffer &= (1 << bitu) - 1;
                }
            }
            return vysledek.ToArray();
        }
    }

    public static class F_DateTime
    {
        /// <summary>Datum a čas jako 17 číslic: yyyyMMddHHmmssfff.</summary>
        public static string DateTimeToString17(DateTime d)
        {
            return d.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Údaje z českého/slovenského rodného čísla.</summary>
    public static class F_RodneCislo
    {
        /// <summary>
        /// Datum narození: RRMMDD, u žen měsíc +50, u náhradních čísel +20 (+70); devítimístné číslo
        /// je před rokem 1954, u desetimístného je rok 54–99 v 19. a 00–53 ve 20. století.
        /// </summary>
        public static DateTime DatumNarozeni(string rodneCislo)
        {
            string cisla = new string((rodneCislo ?? string.Empty).Where(c => c >= '0' && c <= '9').ToArray());
            if (cisla.Length != 9 && cisla.Length != 10)
                throw new ArgumentException($"Neplatné rodné číslo: {rodneCislo}");

            int rok = int.Parse(cisla.Substring(0, 2), CultureInfo.InvariantCulture);
            int mesic = int.Parse(cisla.Substring(2, 2), CultureInfo.InvariantCulture);
            int den = int.Parse(cisla.Substring(4, 2), CultureInfo.InvariantCulture);

            if (mesic > 70)
                mesic -= 70;
            else if (mesic > 50)
                mesic -= 50;
            else if (mesic > 20)
                mesic -= 20;

            rok += cisla.Length == 9 || rok >= 54 ? 1900 : 2000;

            if (mesic < 1 || mesic > 12 || den < 1 || den > DateTime.DaysInMonth(rok, mesic))
                throw new ArgumentException($"Neplatné rodné číslo: {rodneCislo}");
            return new DateTime(rok, mesic, den);
        }

        /// <summary>Věk v celých letech k danému datu.</summary>
        public static int Vek(string rodneCislo, DateTime kDatu)
        {
            return DatumNarozeni(rodneCislo).YearsAfter(kDatu);
        }
    }
}
