/*
 * Handles two things for the mobile app on top of the KSWebAPI base service: WebAuthn bookkeeping
 * and the login token flow. For WebAuthn, challenges are kept per personal number in
 * webauthn_chlgs. StoreChallenge first deletes expired or used rows and then inserts a new one.
 * GetStoredChallenge returns the newest unused one that has not expired, and MarkChallengeAsUsed
 * retires it. UpdateSignCounter checks a credential's stored counter, last IP and user agent in
 * webauthn_creds, throws SecurityException on a suspicious change, and otherwise writes the new
 * values. Login authenticates through the base class, builds a LoginResponse from several
 * GetDataRequest lookups and sets a refresh-token cookie. RenewAccessToken and RenewLogin read
 * that cookie, and Logout clears it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;
using AlriDor.Data;
using AlriDor.Funkce;
using AlriDor.KSDataAPI;
using AlriDor.Extensions;
using System.ServiceModel;
using System.ServiceModel.Web;
using WCFLib.KSWebAPI.MobileApp;
using WCFLib.KSWebAPI.MobileApp.models;
using WCFLib.KSWebAPI.Token;
using AlriDor.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Collections.Concurrent;
using AlriDor.AS.ASClasses;
using Newtonsoft.Json;
using System.ServiceModel.Channels;

namespace AlriDor.AS.WCF
{
    public partial class KSWebAPIMob : KSWebAPI, IKSWebAPIMob
    {
        /// <summary>
        /// Seconds a stored challenge stays valid when the challengeExpirationInterval setting is
        /// absent; read only in StoreChallenge.
        /// </summary>
        private const int CHLGEXPIRESDEFAULT = 10; // 10s

        #region WebAuthn Methods

        /// <summary>
        /// Checks one WebAuthn use of credentialId for os_cislo against its stored tracking row,
        /// then records it. Each check throws before the UPDATE runs, so a rejected attempt leaves
        /// the row unchanged. If no row matches, the defaults below stay in place (counter 0, no
        /// last use, no agent), every check passes and the UPDATE affects zero rows.
        /// </summary>
        private void UpdateSignCounter(decimal os_cislo, string credentialId, uint newCounter, string verification)
        {
            // Anti-cloning kontrola
            string trackingQuery = @"SELECT sign_counter, last_used, last_ip_address, last_user_agent, auth_count 
                   FROM webauthn_creds 
                   WHERE os_cislo = @OsCislo AND credential_id = @CredentialId";

            // Defaults standing for "no history"; each one is replaced only when the matching
            // column is not NULL.
            uint oldCounter = 0;
            DateTime? lastUsed = null;
            string lastIp = null;
            string lastUserAgent = null;
            int authCount = 0;

            using (DbCommand cmd = Globals.Db.GetSqlStringCommand(trackingQuery))
            {
                Globals.Db.AddInParameter(cmd, "@OsCislo", DbType.Decimal, os_cislo);
                Globals.Db.AddInParameter(cmd, "@CredentialId", DbType.String, credentialId);

                using (IDataReader reader = Globals.Db.ExecuteReader(cmd))
                {
                    if (reader.Read())
                    {
                        if (reader["sign_counter"] != DBNull.Value)
                            oldCounter = Convert.ToUInt32(reader["sign_counter"]);
                        
                        if (reader["last_used"] != DBNull.Value)
                            lastUsed = reader.GetDateTimeFromString17("last_used");
                        
                        // A NULL column comes back as DBNull, whose ToString is an empty string,
                        // so the IsNullOrEmpty tests below treat it as missing history.
                        lastIp = reader["last_ip_address"]?.ToString();
                        lastUserAgent = reader["last_user_agent"]?.ToString();
                        
                        if (reader["auth_count"] != DBNull.Value)
                            authCount = Convert.ToInt32(reader["auth_count"]);
                    }
                }
            }

            // Získej aktuální kontextové informace
            string currentIp = GetClientIpAddress();
            string currentUserAgent = GetUserAgent();
            // Local time, the same clock used when last_used was written, so the five-minute gap
            // below compares like with like.
            DateTime currentTime = DateTime.Now;

            // Detekce clonování authenticatoru
            if (oldCounter > 0 || newCounter > 0) // WebAuthn counter pravidla
            {
                // The enclosing test lets the case where both counters are 0 through, for
                // authenticators that keep no counter. Once inside, at least one counter is
                // non-zero, so the inner test holds and any counter that fails to grow throws.
                // Examples: stored 7 and new 8 passes; stored 7 and new 7 throws; stored 5 and new
                // 0 throws.
                if (newCounter <= oldCounter)
                {
                    // Pokud counter není 0, normálně by měl růst
                    if (newCounter != 0 || oldCounter != 0)
                    {
                        throw new System.Security.SecurityException("Possible cloned authenticator detected");
                    }
                }
            }

            // Detekce podezřelých wzorců použití
            if (lastUsed.HasValue && !string.IsNullOrEmpty(lastIp))
            {
                // Both times come from DateTime.Now. Example: last use 3 minutes ago from IP A and
                // now from IP B gives TotalMinutes 3 < 5, so the check throws; 6 minutes later, or
                // the same IP, passes.
                var timeDifference = currentTime - lastUsed.Value;
                
                // Pokud se pokoušejí o autentifikaci příliš rychle z různých IP adres
                if (timeDifference.TotalMinutes < 5 && currentIp != lastIp)
                {
                    // The IP text compared here is whatever GetClientIpAddress returned on each
                    // request, including the placeholder "Unknown", so two "Unknown" values count
                    // as the same location.
                    throw new System.Security.SecurityException("Suspicious authentication pattern detected: rapid location change");
                }
            }

            // Detekce neobvyklého device fingerprint
            if (!string.IsNullOrEmpty(lastUserAgent) && authCount > 5)
            {
                // Pokud se user agent dramaticky změnil po několika úspěšných autentifikacích
                if (!AreSimilarUserAgents(lastUserAgent, currentUserAgent))
                {
                    // Applies only after more than five recorded uses (auth_count 6 or higher) and
                    // when a user agent was stored. AreSimilarUserAgents must report both the same
                    // browser family and the same platform; otherwise the attempt is refused.
                    throw new System.Security.SecurityException("Suspicious authentication pattern detected: device change");
                }
            }

            // Aktualizuj tracking informace
            string updateQuery = @"UPDATE webauthn_creds 
            SET sign_counter = @SignCounter, 
                last_used = @LastUsed,
                last_ip_address = @IpAddress,
                last_user_agent = @UserAgent,
                auth_count = ISNULL(auth_count, 0) + 1
            WHERE os_cislo = @OsCislo AND credential_id = @CredentialId";

            // Writes the new counter and context, and increments auth_count with NULL counted as
            // 0. A first successful use therefore stores 1, and the device check above starts
            // applying once the stored count has passed 5.
            using (DbCommand cmd = Globals.Db.GetSqlStringCommand(updateQuery))
            {
                Globals.Db.AddInParameter(cmd, "@SignCounter", DbType.Decimal, newCounter);
                Globals.Db.AddInParameter(cmd, "@LastUsed", DbType.String, F_DateTime.DateTimeToString17(currentTime));
                Globals.Db.AddInParameter(cmd, "@IpAddress", DbType.String, currentIp ?? "");
                Globals.Db.AddInParameter(cmd, "@UserAgent", DbType.String, currentUserAgent ?? "");
                Globals.Db.AddInParameter(cmd, "@OsCislo", DbType.Decimal, os_cislo);
                Globals.Db.AddInParameter(cmd, "@CredentialId", DbType.String, credentialId);
                Globals.Db.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Compares two user-agent strings by case-sensitive substring tests on a few browser and
        /// platform tokens. Both a browser token and a platform token must appear in both strings.
        /// Example: two Chrome agents, one on Windows and one on Android, share "Chrome" but no
        /// platform token, so the result is false.
        /// </summary>
        private bool AreSimilarUserAgents(string ua1, string ua2)
        {
            if (string.IsNullOrEmpty(ua1) || string.IsNullOrEmpty(ua2))
                return true; // Pokud nemáme data, neměníme se

            // Základní browser detection
            bool sameBrowser = (ua1.Contains("Chrome") && ua2.Contains("Chrome")) ||
                              (ua1.Contains("Firefox") && ua2.Contains("Firefox")) ||
                              (ua1.Contains("Safari") && ua2.Contains("Safari")) ||
                              (ua1.Contains("Edg") && ua2.Contains("Edg"));

            // Platform detection
            bool samePlatform = (ua1.Contains("Windows") && ua2.Contains("Windows")) ||
                               (ua1.Contains("Mac OS") && ua2.Contains("Mac OS")) ||
                               (ua1.Contains("Android") && ua2.Contains("Android")) ||
                               (ua1.Contains("iPhone") && ua2.Contains("iPhone"));

            // Považujeme za podobné pokud je stejný browser a zároveň stejná platforma
            return sameBrowser && samePlatform;
        }

        /// <summary>
        /// Finds the caller address stored and compared by UpdateSignCounter. It prefers the first
        /// entry of X-Forwarded-For and falls back to the WCF remote endpoint. With no web context
        /// or on any exception it returns "Unknown", so it never returns null.
        /// </summary>
        private string GetClientIpAddress()
        {
            try
            {
                var context = System.ServiceModel.Web.WebOperationContext.Current;
                if (context != null)
                {
                    // Zkus získat IP z headers (pro proxy/load balancer setupy)
                    var forwardedFor = context.IncomingRequest.Headers["X-Forwarded-For"];
                    if (!string.IsNullOrEmpty(forwardedFor))
                    {
                        // Takes the left-most entry of the comma list, e.g. "A, B" yields "A".
                        return forwardedFor.Split(',')[0].Trim();
                    }

                    // Fallback na remote endpoint
                    var endpoint = OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                    // OperationContext.Current is read here without a null test; an exception from
                    // it is swallowed by the catch below, giving "Unknown".
                    return endpoint?.Address ?? "Unknown";
                }
            }
            catch (Exception)
            {
                // Pokud se nepodaří získat IP, vrátit placeholder
            }
            return "Unknown";
        }

        /// <summary>
        /// Returns the User-Agent header, or "Unknown" when there is no web context, no header, or
        /// an exception. "Unknown" is a non-empty value, so UpdateSignCounter stores and compares
        /// it like a real agent.
        /// </summary>
        private string GetUserAgent()
        {
            try
            {
                var context = System.ServiceModel.Web.WebOperationContext.Current;
                return context?.IncomingRequest.Headers["User-Agent"] ?? "Unknown";
            }
            catch (Exception)
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Looks up the login name for a personal number in prtl_users and trims it. Returns null
        /// when there is no row, the value is NULL, or any error occurs; errors are not logged.
        /// </summary>
        private string GetUsernameByOsCislo(decimal? osCislo)
        {
            try
            {
                string sqlUsername = @"
                    SELECT login
                    FROM prtl_users
                    WHERE os_cislo = @OsCislo";

                using (DbCommand cmd = Globals.Db.GetSqlStringCommand(sqlUsername))
                {
                    Globals.Db.AddInParameter(cmd, "@OsCislo", DbType.Decimal, osCislo);
                    object result = Globals.Db.ExecuteScalar(cmd);
                    if (result != null && result != DBNull.Value)
                    {
                        return Convert.ToString(result).Trim();
                    }
                }
            }
            catch (Exception)
            {
                // Tichý fail - username zůstane null
            }
            return null;
        }

        /// <summary>
        /// Builds a "public-key" descriptor for every stored credential of the person, using the
        /// stored credential_id text as the Id with trailing spaces removed. A failure is traced
        /// and the list collected so far is returned, so callers may get a partial or empty list
        /// rather than an exception.
        /// </summary>
        private List<WebAuthnCredentialDescriptor> GetUserCredentialsSimple(decimal? os_cislo)
        {
            var credentials = new List<WebAuthnCredentialDescriptor>();
            
            try
            {
                string query = @"
                    SELECT credential_id, transports 
                    FROM webauthn_creds 
                    WHERE os_cislo = @OsCislo";

                using (DbCommand cmd = Globals.Db.GetSqlStringCommand(query))
                {
                    Globals.Db.AddInParameter(cmd, "@OsCislo", DbType.Decimal, os_cislo);
                    
                    using (IDataReader reader = Globals.Db.ExecuteReader(cmd))
                    {
                        while (reader.Read())
                        {
                            string credentialIdBase64 = reader["credential_id"].ToString().TrimEnd(' ');
                            // NULL or blank transports give an empty array. Otherwise the text is
                            // split on commas with no trimming of each item: "usb,nfc" gives
                            // ["usb","nfc"], while "usb, nfc" keeps the leading space on "nfc".
                            string[] transports = reader["transports"] != DBNull.Value && 
                                                 !string.IsNullOrEmpty(reader["transports"].ToString().TrimEnd(' ')) ? 
                                                 reader["transports"].ToString().TrimEnd(' ').Split(',') : new string[0];

                            credentials.Add(new WebAuthnCredentialDescriptor
                            {
                                Type = "public-key",
                                Id = credentialIdBase64,
                                Transports = transports
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                KSTrace.WriteLine($"Failed to retrieve user credentials: {ex.Message}");
            }
            
            return credentials;
        }

        /// <summary>
        /// Finds a credential by its id alone, without filtering on personal number, and returns
        /// the first matching row. Returns null when there is no match or on error (the error is
        /// traced). The os_cislo and public_key columns are renamed OsCislo and PublicKey, while
        /// credential_id keeps its name.
        /// </summary>
        private DataRow GetCredentialByRawId(string credentialIdBase64, string verification)
        {
            try
            {
                string query = @"
                    SELECT os_cislo, credential_id, public_key
                    FROM webauthn_creds 
                    WHERE credential_id = @CredentialId";

                using (DbCommand cmd = Globals.Db.GetSqlStringCommand(query))
                {
                    Globals.Db.AddInParameter(cmd, "@CredentialId", DbType.String, credentialIdBase64);

                    DataTable result = new DataTable();
                    using (IDataReader reader = Globals.Db.ExecuteReader(cmd))
                    {
                        result.Load(reader);
                    }

                    if (result.Rows.Count > 0)
                    {
                        // Přejmenuj sloupce pro kompatibilitu s existujícím kódem
                        result.Columns["os_cislo"].ColumnName = "OsCislo";
                        result.Columns["public_key"].ColumnName = "PublicKey";
                        return result.Rows[0];
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                KSTrace.WriteLine($"Failed to retrieve credential by rawId: {ex.Message}");
                return null;
            }
        }


        /// <summary>
        /// Turns base64url text into standard base64 by mapping '-' to '+' and '_' to '/' and
        /// restoring '=' padding from the length modulo 4. Examples: "ab-_" (length 4) becomes
        /// "ab+/"; "abc" (remainder 3) becomes "abc="; "ab" (remainder 2) becomes "ab==". A
        /// remainder of 1 is left unchanged.
        /// </summary>
        private string Base64UrlToBase64(string base64Url)
        {
            string base64 = base64Url.Replace('-', '+').Replace('_', '/');
            switch (base64.Length % 4)
            {
                case 2:
                    base64 += "==";
                    break;
                case 3:
                    base64 += "=";
                    break;
            }
            return base64;
        }

        /// <summary>
        /// Must run before GetStoredChallenge, which only finds rows written here. It first removes
        /// this person's expired or used challenges and then inserts the new one with used 0. The
        /// expiry is the current time plus the configured number of seconds, e.g. a setting of 30
        /// gives now + 30 s. Unlike the other challenge helpers, a failure here is traced and
        /// rethrown wrapped, so the caller sees it.
        /// </summary>
        private void StoreChallenge(decimal? os_cislo, string challenge, string type, string verification)
        {
            try
            {
                // Vyčistit starý challenge pro tohoto uživatele
                CleanupExpiredChallenges(os_cislo, verification);

                // Uložit nový challenge
                DateTime now = DateTime.Now;
                DateTime expires = now.AddSeconds(AppConfiguration.GetAppSetting<int>("challengeExpirationInterval", CHLGEXPIRESDEFAULT)); // Challenge platí 10s;

                string sql = @"
                    INSERT INTO webauthn_chlgs
                        (id, os_cislo, challenge, chlg_type, created_at, expires_at, used)
                    VALUES 
                        ({0}, @OsCislo, @Challenge, @Type, @CreatedAt, @ExpiresAt, @Used)";

                using (DbCommand cmd = Globals.Db.GetSqlStringCommand(sql))
                {
                    Globals.Db.AddInParameter(cmd, "@OsCislo", DbType.Decimal, os_cislo);
                    Globals.Db.AddInParameter(cmd, "@Challenge", DbType.String, challenge);
                    Globals.Db.AddInParameter(cmd, "@Type", DbType.String, type);

                    // ZÁPIS DO SQL
                    Globals.Db.AddInParameter(cmd, "@CreatedAt", DbType.String, F_DateTime.DateTimeToString17(now));
                    Globals.Db.AddInParameter(cmd, "@ExpiresAt", DbType.String, F_DateTime.DateTimeToString17(expires));

                    Globals.Db.AddInParameter(cmd, "@Used", DbType.Decimal, 0);
                    // The id column name is handed to SqlPrikaz.InsertWithSerial instead of being
                    // supplied as a parameter like the other columns.
                    SqlPrikaz.InsertWithSerial(cmd, "webauthn_chlgs", "id", true);
                    
                    KSTrace.WriteLine($"Stored WebAuthn challenge for OsCislo={os_cislo}, Type={type}, Expires={expires}");
                }
            }
            catch (Exception ex)
            {
                KSTrace.WriteLine($"Failed to store WebAuthn challenge: {ex.Message}");
                throw new Exception("Nepodařilo se uložit challenge pro WebAuthn.", ex);
            }
        }

        /// <summary>
        /// Returns the newest challenge of the given type for the person that is not marked used
        /// and has not expired. Returns null when none exists, when the parsed expiry has passed,
        /// or on error. It does not retire the challenge; the caller must call MarkChallengeAsUsed
        /// afterwards so the same challenge cannot be returned again.
        /// </summary>
        private string GetStoredChallenge(decimal? os_cislo, string type, string verification)
        {
            try
            {
                string sql = @"
                    SELECT TOP 1 challenge, created_at, expires_at 
                    FROM webauthn_chlgs 
                    WHERE os_cislo = @OsCislo 
                        AND chlg_type = @Type 
                        AND used <> 1
                        AND expires_at > @Now
                    ORDER BY created_at DESC";

                using (DbCommand cmd = Globals.Db.GetSqlStringCommand(sql))
                {
                    Globals.Db.AddInParameter(cmd, "@OsCislo", DbType.Decimal, os_cislo);
                    Globals.Db.AddInParameter(cmd, "@Type", DbType.String, type);
                    // Používáme stejný formát jako při ukládání
                    Globals.Db.AddInParameter(cmd, "@Now", DbType.String, F_DateTime.DateTimeToString17(DateTime.Now));

                    using (IDataReader reader = Globals.Db.ExecuteReader(cmd))
                    {
                        if (reader.Read())
                        {
                            // Trailing spaces are trimmed, so the value can be compared directly
                            // with the client's challenge text.
                            string challenge = reader["challenge"].ToString().TrimEnd(' ');
                            DateTime createdAt = reader.GetDateTimeFromString17("created_at");
                            DateTime expiresAt = reader.GetDateTimeFromString17("expires_at");

                            // Double-check s explicitní validací času
                            if (DateTime.Now <= expiresAt)
                            {
                                KSTrace.WriteLine($"Retrieved valid challenge for OsCislo={os_cislo}, Type={type}, Created={createdAt}, Expires={expiresAt}");
                                return challenge;
                            }
                            else
                            {
                                KSTrace.WriteLine($"Challenge expired: Created={createdAt}, Expires={expiresAt}, Now={DateTime.Now}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                KSTrace.WriteLine($"Failed to retrieve WebAuthn challenge: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Sets used = 1 on every row for the person holding this exact challenge text, whatever
        /// its type. Errors are only traced, not thrown, so the caller does not learn whether the
        /// update happened; the RowsAffected trace is the only record.
        /// </summary>
        private void MarkChallengeAsUsed(decimal? os_cislo, string challenge, string verification)
        {
            try
            {
                string sql = @"
                    UPDATE webauthn_chlgs 
                    SET used = 1, 
                        used_at = @UsedAt
                    WHERE os_cislo = @OsCislo 
                        AND challenge = @Challenge";

                using (DbCommand cmd = Globals.Db.GetSqlStringCommand(sql))
                {
                    Globals.Db.AddInParameter(cmd, "@OsCislo", DbType.Decimal, os_cislo);
                    Globals.Db.AddInParameter(cmd, "@Challenge", DbType.String, challenge);
                    // Používáme stejný formát jako při ukládání
                    Globals.Db.AddInParameter(cmd, "@UsedAt", DbType.String, F_DateTime.DateTimeToString17(DateTime.Now));

                    int rowsAffected = Globals.Db.ExecuteNonQuery(cmd);
                    KSTrace.WriteLine($"Challenge marked as used for OsCislo={os_cislo}, RowsAffected={rowsAffected}");
                }
            }
            catch (Exception ex)
            {
                KSTrace.WriteLine($"Failed to mark WebAuthn challenge as used: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes this person's challenges that are expired or already used. StoreChallenge calls
        /// it before each insert. Failures are traced and swallowed, so the insert still goes ahead
        /// when cleanup fails.
        /// </summary>
        private void CleanupExpiredChallenges(decimal? os_cislo, string verification)
        {
            try
            {
                DateTime now = DateTime.Now;

                // ZÁPIS DO SQL ve formátu yyyy-MM-dd HHmmss
                string nowStr = now.ToString("yyyy-MM-dd HHmmss");

                string sql = @"
                    DELETE FROM webauthn_chlgs 
                    WHERE os_cislo = @OsCislo
                      AND (expires_at < @Now 
                           OR used = 1)";  // Smazat i použité challenge

                using (DbCommand cmd = Globals.Db.GetSqlStringCommand(sql))
                {
                    Globals.Db.AddInParameter(cmd, "@OsCislo", DbType.Decimal, os_cislo);
                    Globals.Db.AddInParameter(cmd, "@Now", DbType.String, nowStr);

                    int deletedRows = Globals.Db.ExecuteNonQuery(cmd);
                    KSTrace.WriteLine($"Cleaned up {deletedRows} expired/used challenges for OsCislo={os_cislo}");
                }
            }
            catch (Exception ex)
            {
                KSTrace.WriteLine($"Failed to cleanup expired WebAuthn challenges: {ex.Message}");
            }
        }

        /// <summary>
        /// Serializes a KSWebAPI_Response carrying status "400" and error code 400 in its body.
        /// Only the JSON text carries the code; nothing here changes the HTTP response status.
        /// </summary>
        private string CreateErrorResponse(string errorMessage)
        {
            var response = new KSWebAPI_Response
            {
                StatusCode = "400",
                ErrorMessage = errorMessage,
                ErrorCode = 400
            };

            JavaScriptSerializer js = new JavaScriptSerializer();
            return js.Serialize(response);
        }

        #endregion

        /// <summary>
        /// Reports whether the person in the request body has any stored WebAuthn credential. The
        /// raw body is read as UTF-8 JSON into string pairs before the try, so malformed JSON
        /// throws out of the method. Data holds a second, nested JSON string, e.g.
        /// {"isRegistered":true,"os_cislo":123}, inside the outer response.
        /// </summary>
        public string GetWebauthnRegistrationState()
        {
            WebOperationContext context = WebOperationContext.Current;
            IncomingWebRequestContext request = context.IncomingRequest;
            string jsonString = System.Text.Encoding.UTF8.GetString(OperationContext.Current.RequestContext.RequestMessage.GetBody<byte[]>());

            var serializer = new JavaScriptSerializer();
            var authData = serializer.Deserialize<Dictionary<string, string>>(jsonString);

            _createHeaderMobilApp();

            // When no database name is set, the shared Globals.Db is created here, and a failure
            // is returned as a 400 error body carrying the exception message.
            if (string.IsNullOrEmpty(Globals.DBName))
            {
                try
                {
                    Globals.Db = ASDatabase.CreateDatabase();
                }
                catch (Exception ex)
                {
                    return CreateErrorResponse("Při inicializaci databáze nastala chyba: " + ex.Message);
                }
            }

            try
            {
                // Only a missing key yields null. A value that is not numeric throws
                // FormatException, which the catch below turns into the generic error; a null
                // value converts to 0.
                decimal? os_cislo = authData.ContainsKey("os_cislo") ? Convert.ToDecimal(authData["os_cislo"]) :
                                  null;

                if (!os_cislo.HasValue)
                {
                    return CreateErrorResponse("Missing os_cislo parameter");
                }

                string sql = @"
            SELECT os_cislo
            FROM webauthn_creds 
            WHERE os_cislo = @OsCislo";

                using (DbCommand cmd = Globals.Db.GetSqlStringCommand(sql))
                {
                    Globals.Db.AddInParameter(cmd, "@OsCislo", DbType.Decimal, os_cislo);

                    DataTable result = new DataTable();
                    using (IDataReader reader = Globals.Db.ExecuteReader(cmd))
                    {
                        result.Load(reader);
                    }

                    // One or more credential rows mean registered; the rows' contents are not
                    // used.
                    bool isRegistered = result.Rows.Count > 0;

                    var responseData = new Dictionary<string, object>
            {
                { "isRegistered", isRegistered },
                { "os_cislo", os_cislo }
            };

                    var response = new KSWebAPI_Response
                    {
                        StatusCode = "200",
                        Data = new JavaScriptSerializer().Serialize(responseData)
                    };

                    return new JavaScriptSerializer().Serialize(response);
                }
            }
            catch (Exception ex)
            {
                KSTrace.WriteLine($"Failed to get WebAuthn registration state: {ex.Message}");
                return CreateErrorResponse("Při zjišťování stavu registrace nastala chyba");
            }
        }

        /// <summary>
        /// Reads username, password, loginAuthcode and verification from the JSON body; rememberMe
        /// is optional. The dictionary indexer throws when a required key is missing, outside any
        /// try. Authenticate fills os_cislo by ref and returns a Message whose first '/'-separated
        /// part must equal the username for the success path. That path builds the response and
        /// then sets the refresh-token cookie.
        /// </summary>
        public string Login()
        {
            // Načtení JSON dat požadavku
            string jsonString = GetJSONdata();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, string> loginRequest = serializer.Deserialize<Dictionary<string, string>>(jsonString);

            LoginResponse loginResponse = new LoginResponse();
            _createHeaderMobilApp();

            // Ověření uživatele a získání os_cislo pomocí metody z KSWebAPI
            decimal? os_cislo = null;
            KSWebAPI_Response authResponse = Authenticate(
                loginRequest["username"],
                loginRequest["password"],
                loginRequest["loginAuthcode"],
                ref os_cislo
            );

            //overování podle AD, v authresponse je username vzdy jméno jako lidské, ale v prihlasovaci obrazovce je to log in windows a je to malým.., pak nevygeneruje refresh token a nefunguje rememberMe na MAUI
            string[] names = authResponse.Message?.Split('/');
            // Example: Message "abc/def" and typed name "ABC". With TypOvereni "ad"
            // (case-insensitive) and status 200, the username becomes "abc", so the equality test
            // below passes and the tokens carry that name.
            if (AppConfiguration.GetAppSetting<string>("TypOvereni", string.Empty).ToLower() == "ad" && names is not null && authResponse.StatusCode == "200")
            {
                loginRequest["username"] = names[0];
            }

            // Outside that case the comparison is exact and case-sensitive. A null Message leaves
            // names null and goes straight to the error mapping.
            if (names is not null && loginRequest["username"] == names[0])
            {
                try
                {
                    // success
                    loginResponse = _getLoginResponseData(loginRequest["verification"], loginRequest["username"], os_cislo);

                    // kontrola rememberMe pro refresh token
                    bool rememberMe = false;
                    // rememberMe is honoured only when the RememberMe setting is on and the
                    // request has the key. Its value is compared case-insensitively with "true",
                    // so any other text counts as false.
                    if (loginRequest.ContainsKey("rememberMe") && Funkce.AppConfiguration.GetAppSetting<bool>("RememberMe", false))
                    {
                        rememberMe = loginRequest["rememberMe"].ToLower() == "true";
                    }

                    TokenManager tokenManager = new TokenManager();
                    // The refresh token is placed in a cookie, which RenewAccessToken and
                    // RenewLogin later read back.
                    string refreshToken = tokenManager.CreateRefreshToken(loginRequest["username"], os_cislo.ToString(), null, rememberMe);
                    tokenManager.SetRefreshTokenCookie(refreshToken);
                }
                catch (Exception ex)
                {
                    // Exceptions from building the response or from token creation become an error
                    // body, and no cookie is set when the failure comes before
                    // SetRefreshTokenCookie. A role failure inside _getLoginResponseData returns
                    // error fields instead of throwing, so that path still sets the cookie and
                    // returns the response.
                    KSWebAPI_Response errorResponse = _ProcessException(ex, loginRequest["verification"].SafeTrim());
                    return serializer.Serialize(errorResponse);
                }
            }
            else
            {
                // Mapování různých status kódů na error response
                if (authResponse.StatusCode == "503")
                {
                    // Status 503 and any status other than 400 are reported with error code 503,
                    // and 400 with code 400. All three branches pass
                    // HttpStatusCode.InternalServerError.
                    KSWebAPI_Response errorResponse1 = _getGeneralErrorResponse(authResponse.ErrorMessage, 503, HttpStatusCode.InternalServerError);
                    return serializer.Serialize(errorResponse1);
                }
                else if (authResponse.StatusCode == "400")
                {
                    KSWebAPI_Response errorResponse2 = _getGeneralErrorResponse(authResponse.ErrorMessage, 400, HttpStatusCode.InternalServerError);
                    return serializer.Serialize(errorResponse2);
                }
                else
                {
                    KSWebAPI_Response errorResponse3 = _getGeneralErrorResponse(authResponse.ErrorMessage, 503, HttpStatusCode.InternalServerError);
                    return serializer.Serialize(errorResponse3);
                }
            }

            return serializer.Serialize(loginResponse);
        }

        /// <summary>
        /// Issues a new access token from the refresh cookie. OnOperationContractStartRefreshToken
        /// fills contractStart, and its ErrorText is returned unchanged on error. On success, Data
        /// holds a JSON object with a single access_token entry, built with the current UI
        /// permissions.
        /// </summary>
        public string RenewAccessToken()
        {

            TokenManager tokenManager = new TokenManager();
            string refreshToken = tokenManager.GetRefreshTokenFromCookie();
            if (string.IsNullOrEmpty(refreshToken))
            {
                KSWebAPI_Response errorResponse = _getGeneralErrorResponse("Refresh token is invalid", 500, HttpStatusCode.InternalServerError);
                return new JavaScriptSerializer().Serialize(errorResponse);
            }

            var contractStart = new OperationContractStart();
            OnOperationContractStartRefreshToken(refreshToken, ref contractStart);

            if (contractStart.Error)
            {
                return contractStart.ErrorText;
            }

            string user = contractStart.User;
            string os_cislo = contractStart.Os_cislo.ToString();

            Dictionary<string, string> msgJson = new Dictionary<string, string>();
            KSWebAPI_Response response = new KSWebAPI_Response();
            KSData d = new KSData(AlriDor.KSDataAPI.APIType.WebAPI);

            try
            {
                string roles = _getUIPermissions();
                string accessToken = tokenManager.RefreshAccessToken(refreshToken, user, roles);

                msgJson.Add("access_token", accessToken);
                response.Data = d.GetJson<Dictionary<string, string>>(msgJson);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response errorResponse = _ProcessException(ex, user.SafeTrim());
                return new JavaScriptSerializer().Serialize(errorResponse);
            }

            response.StatusCode = "200";
            return new JavaScriptSerializer().Serialize(response);
        }

        /// <summary>
        /// Rebuilds the full login response from the refresh cookie. The RememberMe setting must be
        /// on, and the token must exist and carry rememberMe = true. The payload is read before
        /// these checks, so GetRefreshTokenPayload may receive an empty token. No new refresh token
        /// is issued; the existing cookie is kept.
        /// </summary>
        public string RenewLogin()
        {

            TokenManager tokenManager = new TokenManager();
            string refreshToken = tokenManager.GetRefreshTokenFromCookie();
            var payload = tokenManager.GetRefreshTokenPayload(refreshToken);

            // cookies nejsou brane v potaz
            if (!Funkce.AppConfiguration.GetAppSetting<bool>("RememberMe", false))
            {
                KSWebAPI_Response response = _getGeneralErrorResponse("Remember me funkcionalita není povolena", 500, HttpStatusCode.InternalServerError);
                return new JavaScriptSerializer().Serialize(response);
            }

            if (string.IsNullOrEmpty(refreshToken) || payload == null || !payload.rememberMe)
            {
                KSWebAPI_Response errorResponse = _getGeneralErrorResponse("Refresh token není validní", 500, HttpStatusCode.InternalServerError);
                return new JavaScriptSerializer().Serialize(errorResponse);
            }

            var contractStart = new OperationContractStart();
            OnOperationContractStartRefreshToken(refreshToken, ref contractStart);

            if (contractStart.Error)
            {
                return contractStart.ErrorText;
            }

            string user = contractStart.User;
            decimal? os_cislo = contractStart.Os_cislo;

            // The user name is passed as both the verification value for the data lookups and the
            // username.
            LoginResponse loginResponse = _getLoginResponseData(user, user, os_cislo);
            return new JavaScriptSerializer().Serialize(loginResponse);
        }

        /// <summary>
        /// Only clears the refresh-token cookie, and returns an empty string rather than a JSON
        /// response.
        /// </summary>
        public string Logout()
        {
            TokenManager tokenManager = new TokenManager();

            tokenManager.ClearRefreshTokenCookie();

            return "";
        }

        /// <summary>
        /// Builds a LoginResponse from four GetDataRequest lookups. KmenoveUdaje gives the person
        /// data, PracovniPomery valid today gives PovFunkce, PracovniMista gives the work position,
        /// and Podniky gives Ico. Roles are then loaded, and an access token is created and its
        /// verification value activated. os_cislo is written unquoted as a JSON number, e.g. 123
        /// gives "Value": 123.
        /// </summary>
        private LoginResponse _getLoginResponseData(string verificationParam, string username, decimal? os_cislo)
        {
            LoginResponse loginResponse = new LoginResponse();
            string idPodniku = "";

            KSWebAPI_Parameters parameters = new KSWebAPI_Parameters
            {
                ItemGroup = "KmenoveUdaje",
                Items = "OsCislo, Jmeno, Prijmeni, Titul, TitulZa, RodneJmeno, IdPodniku",
                JsonSearchCriteria = $"[{{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": {os_cislo} }}]"
            };

            DataTable dataTable = null;
            dataTable = this.GetDataRequest(parameters, verificationParam);
            // IdPodniku is read from the first row and then removed, so it feeds the Podniky
            // lookup without appearing in the data sent to the client. An empty result throws
            // here, and the exception reaches the caller.
            idPodniku = dataTable.Rows[0]["IdPodniku"].ToString();
            dataTable.Columns.Remove("IdPodniku");

            KSData d = new KSData(AlriDor.KSDataAPI.APIType.WebAPI);
            string data = d.GetJson(dataTable);

            // Asks for employment records valid at midnight today. For example, any time today
            // yields today's date followed by 000000.
            parameters = new KSWebAPI_Parameters
            {
                ItemGroup = "PracovniPomery",
                Items = "PovFunkce",
                JsonOptions = "{\"VychoziPlatnyPomerDatum\":\"" + DateTime.Now.Date.ToString("yyyy-MM-dd 000000") + "\"}",
                JsonSearchCriteria = $"[{{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": {os_cislo} }}]"
            };

            DataTable dataTable2 = null;
            dataTable2 = this.GetDataRequest(parameters, verificationParam);

            string work;
            try
            {
                string kodFunkce = "";
                // Only the first row's function code is used. An empty result, or any failure in
                // this block, makes work the literal text "Více pozic" instead of position JSON.
                kodFunkce = dataTable2.Rows[0]["PovFunkce"].SafeString();

                parameters = new KSWebAPI_Parameters()
                {
                    ItemGroup = "PracovniMista",
                    Items = "IdPracmist, NazPracmist, CisPracmist",
                    JsonSearchCriteria = "[{ \"Item\": \"CisPracmist\", \"Operator\": \"=\", \"Value\":\"" + kodFunkce + "\" }]"
                };

                DataTable dataTable3 = null;
                dataTable3 = this.GetDataRequest(parameters, verificationParam);

                work = d.GetJson(dataTable3);
            }
            catch
            {
                work = "Více pozic";
            }

            // ico podniku
            parameters = new KSWebAPI_Parameters()
            {
                ItemGroup = "Podniky",
                Items = "Ico",
                JsonSearchCriteria = "[{ \"Item\": \"IdPodniku\", \"Operator\": \"=\", \"Value\": " + idPodniku + " }]"
            };
            string ico = "";
            // Takes Ico from the first row; an empty result throws out of this method.
            ico = this.GetDataRequest(parameters, verificationParam).Rows[0]["Ico"].ToString();

            try
            {
                // A role-loading failure returns early with error and error_description set, and
                // without an access token or any person data.
                this._nactiRole(username);
            }
            catch (Exception ex)
            {
                loginResponse.error = "invalid_roles";
                loginResponse.error_description = ex.Message;
                return loginResponse;
            }

            string roles = this._getUIPermissions();

            TokenManager tm = new TokenManager();
            _loadExpirationToTokenManager(tm);
            string accessToken = tm.Create(username, null, os_cislo.ToString(), verificationParam, roles);
            // The verification value is read back from the token just created, and that value, not
            // verificationParam, is passed to _zapnoutZastup.
            tm.LoadToken(accessToken);
            string verification = tm.GetVerification();

            this._zapnoutZastup(verification);

            loginResponse.userName = username;
            loginResponse.access_token = accessToken;
            // expires_in is a fixed string and is not read from the token manager.
            loginResponse.expires_in = "10000";
            loginResponse.msg = "Přihlášení proběhlo v pořádku.";
            loginResponse.data = data;
            loginResponse.work = work;
            loginResponse.ico = ico;

            return loginResponse;
        }
    }
}
