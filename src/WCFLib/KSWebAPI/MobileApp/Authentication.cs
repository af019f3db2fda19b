/*
 * Checks mobile-app login credentials and returns either the login name stored in prtl_users or
 * the result of the shared user-management login. Authenticate calls AutentizaceKs, which applies
 * the table-based checks and throws LoginException messages wrapped in "[%" and "%]". Authenticate
 * then strips those markers. Authenticate2 goes through SpravaUziv instead (Windows or form
 * login), builds a token and header, starts or refreshes the session, and initialises the user. It
 * then validates a two-factor code when that is enabled. TokenExpired builds a fixed error
 * response and serialises it to JSON.
 */
using AlriDor;
using System;
using System.Collections.Generic;

namespace WCFLib.KSWebAPI.MobileApp
{
    public class Authentication        
    {        
        /// <summary>
        /// True only when the TOTP portal feature is active and the AuthenticatorMobiCl parameter
        /// equals "a"; Authenticate2 checks the authenticator code only in that case.
        /// </summary>
        protected bool UseAuthenticationCode => Globals.RAActive("TOTP_AUTHENTICATOR_PORTAL") && Parametry.ParametrCti("AuthenticatorMobiCl") == "a";        
        
        /// <summary>
        /// On success this returns the login name found in prtl_users and sets os_cislo from that
        /// row; exception types other than LoginException pass through unchanged.
        /// </summary>
        public string Authenticate(string aUserName, string aPassword, ref decimal? os_cislo)
        {
            string token = string.Empty;

            try
            {
                token = AutentizaceKs(aUserName, aPassword, ref os_cislo);
            }
            catch (AlriDor.Exceptions.LoginException ex)
            {
                // Removes the markers, so "[%Účet je zablokován%]" becomes "Účet je zablokován";
                // the result is a plain Exception, so callers lose the LoginException type and any
                // code given to it.
                throw new Exception(ex.Message.Replace("[%", "").Replace("%]", ""));
            }

            return token;
        }

        
        /// <summary>
        /// Returns whatever the Windows or form login returned, and overwrites os_cislo with the
        /// current user's number once the user is initialised.
        /// </summary>
        public string Authenticate2(string aUserName, string aPassword, string authCode, ref decimal? os_cislo)
        {
            string DBName = Globals.DBName;
            
            var SoucetPlusOsCislo = string.Empty;

            try
            {
                // verze 2018-04-02 pridani podpory jak forms tak windows auth
                if (SpravaUziv.LoginType == SpravaUziv.LoginTypes.WindowsLogin)
                {
                    // WindowsLogin alone does not apply the user's login settings, so the call
                    // after it is needed on this branch.
                    SoucetPlusOsCislo = SpravaUziv.WindowsLogin();
                    // toto volani aplikuje nastaveni prihlaseni uzivatele, je nutne pouzit jak pro forms tak windows login
                    SpravaUziv.PrihlaseniOverenehoUzivatele(DBName);
                }
                else
                {
                    SoucetPlusOsCislo = SpravaUziv.FormPrihlaseni(DBName, aUserName, aPassword);                     
                }

                #region header WCF token ***************************************
                Dictionary<string, string> dict = null;
                AlriDor.AS.WCF.KSWebAPI_Parameters Param = new AlriDor.AS.WCF.KSWebAPI_Parameters();
                WCFLib.KSWebAPI.Token.TokenManager XTM = new WCFLib.KSWebAPI.Token.TokenManager();
                // Uses the os_cislo passed in by the caller, because it is overwritten only
                // further down.
                var XToken = new WCFLib.KSWebAPI.Token.TokenManager().Create(aUserName, aPassword, os_cislo?.ToString(), "test");
                string JSONString = XTM.Decode(XToken);
                dict = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, string>>(JSONString);
                XTM.CreateHeader(aUserName);
                #endregion

                // Session start and user initialisation run before the two-factor check, so a
                // failed code throws after these steps and is rewrapped below.
                new AlriDor.Obecne.TStaticSessionManagement().InitSessionOrRefreshLastUsed(aUserName);
                SpravaUziv.InicializaceUzivatele(aUserName);
                os_cislo = AlriDor.Globals.OsCisloAktUser;

                // Skipped entirely when UseAuthenticationCode is false, so authCode may then hold
                // anything, including null.
                if (UseAuthenticationCode && !AlriDor.Funkce.Authenticator.ValidateTwoFactorPIN(authCode))
                {
                    throw new AlriDor.Exceptions.LoginException("Ověření authentifikatorem dopadlo neúspěšně");
                }
            }
            catch (AlriDor.Exceptions.LoginException ex)
            {
                // Each handler rethrows the same exception type with its message passed through
                // ZmenaTextu; exception types not caught here pass through as they are.
                throw new AlriDor.Exceptions.LoginException(AlriDor.Obecne.ReadGlobalResource.ZmenaTextu(ex.Message));
            }
            catch (System.Security.SecurityException ex)
            {
                throw new System.Security.SecurityException(AlriDor.Obecne.ReadGlobalResource.ZmenaTextu(ex.Message));
            }
            catch (AlriDor.AD.ADQueryException ex)
            {
                throw new AlriDor.AD.ADQueryException(AlriDor.Obecne.ReadGlobalResource.ZmenaTextu(ex.Message));
            }

            return SoucetPlusOsCislo;
        }

        /// <summary>
        /// Looks up the user in prtl_users and applies the activation, lock, password,
        /// external-user and expiry rules. It either returns the stored login name or throws
        /// LoginException. A wrong password also raises the failure counter and may lock the
        /// account.
        /// </summary>
        private static String AutentizaceKs(String userName, String password, ref decimal? os_cislo)
        {
            // Both inputs go through InputChecker.Heslo first, labelled "login" and "heslo".
            userName = AlriDor.Security.InputChecker.Heslo(userName, "login");
            password = AlriDor.Security.InputChecker.Heslo(password, "heslo");

            bool externi = false;

            // nalezeni uzivatele
            string userNameDB = SpravaUziv.SparovaniUzivatele(userName, "prtl_users");
            // Single quotes are doubled so the name can sit inside the quoted SQL literals below;
            // a null userNameDB leaves userNameSql null as well.
            string userNameSql = userNameDB?.Replace("'", "''");

            // autentizace
            using (var dr = AlriDor.Data.SqlPrikaz.ExecuteReader($"select os_cislo, typ, heslo, heslo_od, spatne_heslo, zamek, aktivovan from prtl_users where login = '{userNameSql}'"))
            {
                // When no row matches, control drops to the generic invalid-credentials exception
                // at the end.
                if (dr.Read())
                {
                    // kontrola na aktivovan
                    if (AlriDor.Data.GetNullOrData.GetString(dr, "aktivovan", "a") == "n")
                    {
                        throw new AlriDor.Exceptions.LoginException("[%Účet není aktivován%]");
                    }

                    // kontrola na zamek
                    if (AlriDor.Data.GetNullOrData.GetString(dr, "zamek") == "a")
                    {
                        throw new AlriDor.Exceptions.LoginException("[%Účet je zablokován%]");
                    }

                    // kontrola hesla
                    string hashHesloData = dr["heslo"].ToString().Trim();

                    // Two checks follow: the entered password against CodePassword of the stored
                    // value, and the SHA-384 hash of the entered password against the stored
                    // value.
                    string hashHesloZadane = HashAndCrypto.CodePassword(hashHesloData,44);
                    string hashHesloSpravne = HashAndCrypto.GetHash(password, HashAndCrypto.HashType.Sha384, 44);
                    #region verze s kontrolou hashe i CodePassword
                    bool bResult2 = password == hashHesloZadane;
                    bool bResult3 = hashHesloData == hashHesloSpravne;
                    // When the CodePassword form matches, the stored value is replaced with the
                    // SHA-384 hash, so later logins match through bResult3.
                    if (bResult2) // pokud se zadane heslo zasifrovane pomoci CodePassword shoduje, je heslo OK
                    {
                        // ulozi kod GetSha384Hash do databaze
                        AlriDor.Data.SqlPrikaz.ExecuteNonQuery($"update prtl_users set heslo = '{hashHesloSpravne}' where login = '{userNameSql}'");
                    }

                    if (bResult3 || bResult2) // pokud se hash zadaneho hesla shoduje s db nebo souhlasi CodePassword, je heslo spravne OK
                    {
                        // test externiho uzivatele
                        string typ = AlriDor.Data.GetNullOrData.GetString(dr, "typ", true);
                        // Only type "e" counts as external; such users are refused when
                        // ExterniUzivEnabled is false and skip the expiry check.
                        if (typ != null && typ.Equals("e"))
                        {
                            externi = true;

                            if (!SpravaUziv.ExterniUzivEnabled)
                            {
                                throw new AlriDor.Exceptions.LoginException("[%Přihlášení externích uživatelů není povoleno v konfiguračním souboru%]");
                            }
                        }

                        // test expirace hesla
                        if (!externi)
                        {
                            int expirace = AlriDor.Funkce.AppConfiguration.GetAppSetting<int>("PasswordExpiration");
                            // A setting of 0 or less turns expiry off. With expirace 90 and
                            // heslo_od 91 days ago, 91 > 90 fails with code -2, while exactly 90
                            // days still passes. A null heslo_od counts as today.
                            if (expirace > 0)
                            {
                                DateTime heslo_od = AlriDor.Data.GetNullOrData.GetDateTime(dr, "heslo_od", DateTime.Today);

                                if ((DateTime.Today - heslo_od).TotalDays > expirace)
                                {
                                    throw new AlriDor.Exceptions.LoginException("[%Platnost hesla vypršela%]", -2);
                                }
                            }
                        }

                        // heslo je spravne
                        AlriDor.Data.SqlPrikaz.ExecuteNonQuery($"update prtl_users set spatne_heslo = null where login = '{userNameSql}'");

                        os_cislo = Convert.ToDecimal(dr["os_cislo"]);

                        dr.Close();
                        return userNameDB;
                    }
                    else
                    {
                        // zaznamename neuspesny vstup pro uzivatele
                        if (!externi)
                        {
                            // A null counter counts as 0, so the first failure stores 1. With
                            // LockAfterWrongPasswords 3, the third wrong password stores 3 and
                            // sets zamek to "a". A setting of 0 or less never locks.
                            int spatne_heslo = AlriDor.Data.GetNullOrData.GetInt32(dr, "spatne_heslo", 0);
                            spatne_heslo++;

                            AlriDor.Data.SqlPrikaz.ExecuteNonQuery($"update prtl_users set spatne_heslo = {spatne_heslo} where login = '{userNameSql}'");

                            int lock_spatne_heslo = AlriDor.Funkce.AppConfiguration.GetAppSetting<int>("LockAfterWrongPasswords");
                            if (lock_spatne_heslo > 0)
                            {
                                if (spatne_heslo >= lock_spatne_heslo)
                                {
                                    AlriDor.Data.SqlPrikaz.ExecuteNonQuery($"update prtl_users set zamek = 'a' where login = '{userNameSql}'");
                                }
                            }
                        }
                    }
                    #endregion
                }
                dr.Close();
                // Reached both for an unknown login and after a wrong password, so both give the
                // same message.
                throw new AlriDor.Exceptions.LoginException("[%Neplatné přihlašovací údaje.%]");
            }
        }

    }

        /// <summary>
        /// Vrací token, pokud je expirovaný, pak vrací text (string), že je expirovaný
        /// </summary>
        internal class TokenExpired
        {
            /// <summary>
            /// Filled once in the constructor; JSON serialises it as it stands, with error code 501
            /// and message "invalid_token".
            /// </summary>
            AlriDor.AS.WCF.KSWebAPI_Response resp = new AlriDor.AS.WCF.KSWebAPI_Response();
            
            public TokenExpired()
            {
                resp.IsError = true;
                resp.ResponseDatetime = DateTime.Now;
                resp.ErrorCode = 501; // kód: token expired;
                resp.Message = "invalid_token";
            }

            public string JSON()
            { 
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(resp); 
            }            
        }

}
