// Stand-in for the HR system's user management (AlriDor.SpravaUziv): sign-in against the table
// uzivatele, the configured sign-in type, and the user's default profiles.
using System;
using System.Data;
using System.Globalization;
using AlriDor.Data;
using AlriDor.Exceptions;
using AlriDor.Funkce;

namespace AlriDor
{
    public static class SpravaUziv
    {
        public enum LoginTypes
        {
            FormsLogin,
            WindowsLogin
        }

        /// <summary>
        /// Typ ověření z nastavení "TypOvereni": "windows" je přihlášení účtem Windows, jinak formulář
        /// (i pro "ad": uživatel zadá svůj login a heslo).
        /// </summary>
        public static LoginTypes LoginType
        {
            get
            {
                string typ = AppConfiguration.GetAppSetting<string>("TypOvereni", string.Empty).Trim().ToLowerInvariant();
                return typ == "windows" ? LoginTypes.WindowsLogin : LoginTypes.FormsLogin;
            }
        }

        /// <summary>Přihlášení externích uživatelů povoluje nastavení "ExterniUzivatele".</summary>
        public static bool ExterniUzivEnabled
        {
            get { return AppConfiguration.GetAppSetting("ExterniUzivatele", false); }
        }

        /// <summary>Přihlášení účtem Windows (Environment.UserName); vrací "login/os_cislo".</summary>
        public static string WindowsLogin()
        {
            string login = Environment.UserName;
            DataRow uzivatel = _najdiUzivatele(login);
            if (uzivatel == null)
                throw new LoginException($"[%Uživatel {login} není v systému evidován%]");
            if (Convert.ToString(uzivatel["zamek"], CultureInfo.InvariantCulture) == "a")
                throw new LoginException("[%Účet je zablokován%]");
            return _vysledek(uzivatel);
        }

        /// <summary>Nastaví přihlášeného uživatele Windows do Globals.</summary>
        public static void PrihlaseniOverenehoUzivatele(string dbName)
        {
            InicializaceUzivatele(Environment.UserName);
        }

        /// <summary>
        /// Ověří jméno a heslo proti tabulce uzivatele (heslo = HashAndCrypto.GetHash(heslo, Sha384, 0)).
        /// Vrací "login/os_cislo"; odmítnuté údaje a zamčený účet hlásí LoginException.
        /// </summary>
        public static string FormPrihlaseni(string dbName, string user, string password)
        {
            DataRow uzivatel = string.IsNullOrEmpty(user) ? null : _najdiUzivatele(user);
            if (uzivatel == null || string.IsNullOrEmpty(password)
                || Convert.ToString(uzivatel["heslo"], CultureInfo.InvariantCulture) != HashAndCrypto.GetHash(password, HashAndCrypto.HashType.Sha384, 0))
            {
                throw new LoginException("[%Neplatné přihlašovací údaje.%]");
            }

            if (Convert.ToString(uzivatel["zamek"], CultureInfo.InvariantCulture) == "a")
                throw new LoginException("[%Účet je zablokován%]");

            return _vysledek(uzivatel);
        }

        /// <summary>Nastaví Globals.User, OsCislo a OsCisloAktUser podle záznamu uživatele.</summary>
        public static void InicializaceUzivatele(string user)
        {
            DataRow uzivatel = _najdiUzivatele(user);
            if (uzivatel == null)
                throw new LoginException($"[%Uživatel {user} není v systému evidován%]");

            decimal osCislo = uzivatel["os_cislo"] is DBNull ? 0 : Convert.ToDecimal(uzivatel["os_cislo"], CultureInfo.InvariantCulture);
            Globals.User = Convert.ToString(uzivatel["login"], CultureInfo.InvariantCulture);
            Globals.OsCislo = osCislo;
            Globals.OsCisloAktUser = osCislo;
            Globals.Zastupovany = 0;
        }

        /// <summary>Login uživatele, jak je uložen v tabulce (bez ohledu na velikost písmen), nebo null.</summary>
        public static string SparovaniUzivatele(string userName, string table)
        {
            DbPomocnik.OverIdentifikator(table);
            object login = DbPomocnik.Hodnota($"SELECT login FROM {table} WHERE lower(login) = lower(@p0) LIMIT 1", userName ?? string.Empty);
            return login == null ? null : Convert.ToString(login, CultureInfo.InvariantCulture);
        }

        /// <summary>Uživateli bez profilu přidělí výchozí profily (profily.vychozi = 'a').</summary>
        public static void Prava_pro_uzivatele(string login)
        {
            DbPomocnik.Proved(
                "INSERT INTO uziv_profily (login, id_profil) SELECT @p0, id_profil FROM profily WHERE vychozi = 'a' " +
                "AND NOT EXISTS (SELECT 1 FROM uziv_profily WHERE login = @p0)",
                login ?? string.Empty);
        }

        private static DataRow _najdiUzivatele(string login)
        {
            return DbPomocnik.PrvniRadek("SELECT login, heslo, os_cislo, zamek FROM uzivatele WHERE lower(login) = lower(@p0) LIMIT 1", login ?? string.Empty);
        }

        private static string _vysledek(DataRow uzivatel)
        {
            string osCislo = uzivatel["os_cislo"] is DBNull
                ? string.Empty
                : Convert.ToDecimal(uzivatel["os_cislo"], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            return Convert.ToString(uzivatel["login"], CultureInfo.InvariantCulture) + "/" + osCislo;
        }
    }
}
