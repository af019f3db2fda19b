using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.ServiceModel;
using System.Text;
using System.Threading;
using AlriDor.AS.ASClasses;

namespace AlriDor.AS.WCF
{
    public partial class KSWebAPIMob
    {
        /// <summary>
        /// One lock per employee for attendance-terminal writes (InsertDochazkaTerminal), shared by
        /// all instances, so two punches of one employee are not processed at the same time.
        /// </summary>
        private static readonly ConcurrentDictionary<decimal, SemaphoreSlim> _dochazkaUserLock = new ConcurrentDictionary<decimal, SemaphoreSlim>();

        /// <summary>
        /// The body of the current request as text, read as the other operations read it: the raw
        /// bytes of the request message, decoded as UTF-8.
        /// </summary>
        public string GetJSONdata()
        {
            return Encoding.UTF8.GetString(OperationContext.Current.RequestContext.RequestMessage.GetBody<byte[]>());
        }

        /// <summary>
        /// Checks the user's credentials with Authentication and gives the outcome as Login reads it.
        /// With the app setting "TypOvereni" = "ad" the check is SpravaUziv's forms or Windows
        /// sign-in with the authenticator code (Authentication.Authenticate2); otherwise it is the
        /// portal account in prtl_users (Authentication.Authenticate), where authCode plays no part.
        /// On success osCislo is the user's personal number, StatusCode "200" and Message
        /// "user name/personal number". Refused credentials give StatusCode "400", a failure of the
        /// check itself (database, directory) "503"; ErrorMessage then says why.
        /// </summary>
        public KSWebAPI_Response Authenticate(string user, string password, string authCode, ref decimal? osCislo)
        {
            KSWebAPI_Response response = new KSWebAPI_Response();
            global::WCFLib.KSWebAPI.MobileApp.Authentication authentication = new global::WCFLib.KSWebAPI.MobileApp.Authentication();

            try
            {
                string signedIn;

                if (Funkce.AppConfiguration.GetAppSetting<string>("TypOvereni", string.Empty).ToLower() == "ad")
                {
                    // SpravaUziv answers "user name/personal number".
                    signedIn = authentication.Authenticate2(user, password, authCode, ref osCislo);
                }
                else
                {
                    // The portal answers the user name as prtl_users holds it.
                    signedIn = authentication.Authenticate(user, password, ref osCislo);
                }

                if (String.IsNullOrEmpty(signedIn))
                {
                    signedIn = user;
                }

                if (!signedIn.Contains("/"))
                {
                    signedIn = signedIn + "/" + osCislo;
                }

                response.StatusCode = "200";
                response.Message = signedIn;

                KSWebAPIAudit.WriteAuthenticate(user, "Přihlášení proběhlo úspěšně.");
            }
            catch (Exception e)
            {
                // Refused credentials: a LoginException or SecurityException, or the plain
                // Exception that Authentication.Authenticate makes of a LoginException (the only
                // plain Exception either sign-in path throws); anything else is a failing check.
                bool refused = e is AlriDor.Exceptions.LoginException || e is System.Security.SecurityException || e.GetType() == typeof(Exception);
                string text = e.Message ?? String.Empty;

                response.StatusCode = refused ? "400" : "503";
                response.ErrorCode = refused ? 400 : 503;
                response.ErrorMessage = text;
                response.ErrorText = text;

                KSWebAPIAudit.WriteAuthenticate(user, text, true);

                // Refused credentials are the user's business; a failing check is the server's.
                if (!refused)
                {
                    new AsServerException("Chyba při ověřování uživatele '" + user + "'.", e, e.StackTrace, EventLogEntryType.Error);
                }
            }

            response.IsError = !String.IsNullOrEmpty(response.ErrorMessage);
            response.ResponseDatetime = DateTime.Now;

            return response;
        }
    }
}
