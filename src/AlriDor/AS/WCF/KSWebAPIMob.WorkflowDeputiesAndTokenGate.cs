/*
 * Serves mobile-app requests that list and change a request's workflow state and that list, show,
 * switch on and switch off employee deputies (people the caller stands in for). Every request
 * handler reads the bearer token and calls OnOperationContractStart, which checks the token and
 * then sets up the session, the database, the rights, the action roles and the represented person
 * in Globals and SessionInfo. If that setup fails, the handler returns its ErrorText at once. The
 * deputy handlers also check the deputy permission, fetch or change data through GetDataRequest or
 * _ProcessRequest, and turn exceptions into responses through _ProcessException. Each result is a
 * KSWebAPI_Response serialized to JSON, and after a successful switch on or off the session state
 * is rebuilt by _zapnoutZastup or _vypnoutZastup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Net;
using System.Text;
using System.Threading;
using System.Data;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.ServiceModel.Configuration;
using System.Xml.Serialization;
using AlriDor;
using AlriDor.PB;
using AlriDor.AS;
using AlriDor.AS.ASClasses;
using AlriDor.Ciselniky;
using AlriDor.Obecne;
using AlriDor.PB.DataStore;
using AlriDor.Pozadavky;
using AlriDor.Funkce;
using AlriDor.KSDataAPI;
using AlriDor.Prava;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Security.Cryptography;
using WCFLib.KSWebAPI.MobileApp;
using WCFLib.KSWebAPI.MobileApp.models;
using WCFLib.KSWebAPI.Token;
using AlriDor.Extensions;
using Newtonsoft.Json;
using System.Web.Script.Serialization;

namespace AlriDor.AS.WCF
{
    public partial class KSWebAPIMob : KSWebAPI, IKSWebAPIMob
    {
        public string GetWFVyberStavuRequests(int id_poz)
        {
            // The token must be checked first, because OnOperationContractStart fills Globals and
            // the session that GetDataRequest and the permission checks read later.
            string token = this.GetTokenFromHeader();
            var opconStart = new OperationContractStart();
            OnOperationContractStart(token, ref opconStart);
            if (opconStart.Error) return opconStart.ErrorText;

            string user = opconStart.User;
            decimal? os_cislo = opconStart.Os_cislo;
            // Reading .Value relies on OnOperationContractStart having assigned Os_cislo whenever
            // it reports no error.
            decimal osCislo = os_cislo.Value;

            var response = new KSWebAPI_Response();
            var pars = new KSWebAPI_Parameters();
            pars.ItemGroup = "WorkflowVyberStavu";
            pars.Items = "IdPoz, Hodnota, Popis, SysStav";
            // Single quotes are swapped for double quotes to build valid JSON, so id_poz 42 gives
            // {"IdPozadavku":"42"}.
            pars.JsonOptions = ("{ 'IdPozadavku':'" + id_poz.ToString() + "'}").Replace("'", "\"");

            // A second query against a different item group reads the request's current phase
            // (FazeAkt) for the same id.
            var pars2 = new KSWebAPI_Parameters();
            pars2.ItemGroup = "SeznamPozadavku";
            pars2.Items = "IdPoz, FazeAkt";
            pars2.JsonOptions = ("{ 'IdPozadavku':'" + id_poz.ToString() + "'}").Replace("'", "\"");

            DataTable dtStavy;
            DataTable dtFaze;

            // Both queries share one try, so a failure in either one returns a single exception
            // response and no partial workflow.
            try
            {
                dtStavy = GetDataRequest(pars, user);
                dtFaze = GetDataRequest(pars2, user);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response response2 = this._ProcessException(ex, user);
                JavaScriptSerializer serializer2 = new JavaScriptSerializer();

                return serializer2.Serialize(response2);
            }

            WorkflowStavy workflow = new WorkflowStavy();
            // If the phase query returns no row, Faze keeps its default value and only the state
            // list is filled.
            if (AlriDor.PB.DataStore.DataStore.RowCount(dtFaze) > 0) 
                workflow.Faze = Convert.ToInt32(dtFaze.Rows[0]["FazeAkt"]);

            workflow.Stavy = new List<WorkflowStavItem>();

            // Each state row becomes one item in query order; Convert.ToString turns a DBNull
            // column into an empty string.
            foreach (DataRow dr in dtStavy.Rows)
            {
                WorkflowStavItem item= new WorkflowStavItem();

                item.Hodnota = Convert.ToString(dr["Hodnota"]);
                item.Popis = Convert.ToString(dr["Popis"]);
                item.SysStav = Convert.ToString(dr["SysStav"]);
                
                workflow.Stavy.Add( item );
            }

            // Create an instance of the KSData class using APIType.Json
            KSData ks = new KSData(APIType.Json);

            // Set the status code of the response
            response.StatusCode = "200";

            // Convert the workflow object to a JSON string using the GetJson method of the KSData class
            response.Data = ks.GetJson(workflow, DateFormatHandling.MicrosoftDateFormat);


            OnOperationContractEnd();

            JavaScriptSerializer serializer = new JavaScriptSerializer();

            return serializer.Serialize(response);
        }

        public string ZmenaStavu()
        {
            var request = WebOperationContext.Current.IncomingRequest;
            OperationContext oc = OperationContext.Current;
            // The raw body is read as bytes and decoded as UTF-8 before the token check, because
            // it is needed to know which request id to test.
            string reqBody = System.Text.Encoding.UTF8.GetString(oc.RequestContext.RequestMessage.GetBody<byte[]>());

            var jsonSerializer = new JavaScriptSerializer();
            ZmenaStavu body = jsonSerializer.Deserialize<ZmenaStavu>(reqBody);

            string token = this.GetTokenFromHeader();
            var opconStart = new OperationContractStart();
            OnOperationContractStart(token, ref opconStart);
            if (opconStart.Error) return opconStart.ErrorText;

            string user = opconStart.User;
            decimal? os_cislo = opconStart.Os_cislo;

            // The expiry check has three results: null means the request is missing or the caller
            // cannot see it, true means it has expired, and false lets the change go ahead.
            bool? pozadavekExpiroval = WCFLib.KSWebAPI.MobileApp.Pozadavky.pozadavekExpiroval(os_cislo.Value, user, body.IdPoz, this.GetDataRequest);

            if (pozadavekExpiroval == null)
            {
                KSWebAPI_Response response = _getGeneralErrorResponse("Požadavek neexistuje, nebo k němu nemá přihlášený uživatel přístup");

                JavaScriptSerializer serializer = new JavaScriptSerializer();

                return serializer.Serialize(response);
            }
            if (pozadavekExpiroval == true)
            {
                // An instance is built for the request's type only to read its expiry details for
                // the error payload.
                var pzw = PozadavekZpracovaniAbstract.GenerujInstanciPozadavkuPodleTypu(Convert.ToInt32(body.IdPoz));
                ExpiraceInfo expiraceIdPoz = ((Pozadavky.PozadavekZpracovaniAbstract)pzw).Expirace;

                var response = new KSWebAPI_Response();
                response.StatusCode = "400";
                response.ErrorCode = 422;
                response.ErrorText = "Požadavek expiroval, nelze s ním dále pracovat.";
                KSData ks = new KSData(APIType.Json);
                // obdobiPopisek is "datum" when the expiry is given as a fixed end date and
                // "obdobi" for any other spec; both dates are read through .Value, so they must be
                // set on an expired request.
                response.Data = ks.GetJson(new ExpiraceError { referencniDatum = expiraceIdPoz.ReferencniDatum.Value, platnostDo = expiraceIdPoz.PlatnostDo.Value, obdobiPopisek = expiraceIdPoz.PlatnostDoSpec == ExpiraceDatumSpec.KONECNE_DATUM ? "datum" : "obdobi" }, DateFormatHandling.MicrosoftDateFormat);

                JavaScriptSerializer serializer = new JavaScriptSerializer();

                return serializer.Serialize(response);
            }

            var pars = new KSWebAPI_Parameters();
            // The id is inserted as a bare JSON number, so IdPoz 42 gives [{ "Item": "IdPoz",
            // "Operator": "=", "Value": 42 }].
            pars.JsonSearchCriteria = "[{ \"Item\": \"IdPoz\", \"Operator\": \"=\", \"Value\": "+body.IdPoz+" }]";
            pars.ItemGroup = "WorkflowProcess";

            // Only the new state and the reason are sent as change data; null values from the body
            // are serialized as JSON null.
            var json = new Dictionary<string, string>
            {
                { "Stav", body.Stav },
                { "Duvod", body.Duvod }
            };

            KSWebAPI_Response response2 = new KSWebAPI_Response();

            try
            {
                string jsonString = new JavaScriptSerializer().Serialize(json);

                pars.JsonChangeData = jsonString;

                response2 = this._ProcessRequest(pars, OperationType.Update, user);
                // Data is replaced with the change data that was sent, so the client gets back
                // {"Stav":...,"Duvod":...} and not whatever _ProcessRequest put there.
                response2.Data = pars.JsonChangeData;
            }
            catch (Exception ex)
            {
                KSWebAPI_Response response3 = this._ProcessException(ex, user);
                JavaScriptSerializer serializer2 = new JavaScriptSerializer();

                return serializer2.Serialize(response3);
            }

            // The status is set to "200" whenever _ProcessRequest returns without throwing,
            // overwriting any status it set.
            response2.StatusCode = "200";

            OnOperationContractEnd();

            JavaScriptSerializer serializerfinal = new JavaScriptSerializer();

            return serializerfinal.Serialize(response2);
        }

        public string GetZastupyZamestnancePovoleneRequests()
        {
            string token = this.GetTokenFromHeader();
            var requestData = new RequestData();
            var opconStart = new OperationContractStart();
            OnOperationContractStart(token, ref opconStart);
            if (opconStart.Error) return opconStart.ErrorText;

            string user = opconStart.User;
            decimal? os_cislo = opconStart.Os_cislo;
            var osCislo = os_cislo.Value;

            string cas = DateTime.Now.ToString("yyyy-MM-dd HHmmss");

            // The permission is read from the action list that OnOperationContractStart stored in
            // the session, so it already reflects any role limit from an active deputy.
            if (!PravaAkce.PristupPovolen((int)Permissions.ZapnutiZastupu)) //112 - je definována  příslušná role pro přístup na na osoby, které mohu zastupovat 
            {
                // A missing permission is reported as status "204" inside the body only; the HTTP
                // status is not changed.
                var permResponse = this._getMissingPermissionResponse();
                JavaScriptSerializer serializerFinal = new JavaScriptSerializer();

                return serializerFinal.Serialize(permResponse);
            }

            var response = new KSWebAPI_Response();

            try
            {

              // The data delegate is passed in so that the query runs with this service's request
              // handling and the caller's login.
              response.Data = Zastupy.getPovoleneZastupy(osCislo, user, this.GetDataRequest);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response response2 = this._ProcessException(ex, user);
                JavaScriptSerializer serializer2 = new JavaScriptSerializer();

                return serializer2.Serialize(response2);
            }

            response.StatusCode = "200";

            OnOperationContractEnd();

            JavaScriptSerializer serializer = new JavaScriptSerializer();

            return serializer.Serialize(response);
        }

        /// <summary>
        /// Returns the caller's currently active deputy entry, together with the UI permission list
        /// built by _getUIPermissions.
        /// </summary>
        public string GetAktivniZastupRequests()
        {
            string token = this.GetTokenFromHeader();
            var requestData = new RequestData();
            var opconStart = new OperationContractStart();
            OnOperationContractStart(token, ref opconStart);
            if (opconStart.Error) return opconStart.ErrorText;

            string user = opconStart.User;
            decimal osCislo = opconStart.Os_cislo.Value;

            string cas = DateTime.Now.ToString("yyyy-MM-dd HHmmss");

            if (!PravaAkce.PristupPovolen((int)Permissions.ZapnutiZastupu)) //112 - je definována  příslušná role pro přístup na na osoby, které mohu zastupovat 
            {
                var permResponse = this._getMissingPermissionResponse();
                JavaScriptSerializer serializerFinal = new JavaScriptSerializer();

                return serializerFinal.Serialize(permResponse);
            }

            var response = new KSWebAPI_Response();

            try
            {

                // _getUIPermissions is passed as a delegate, so the permission list is built from
                // the action roles loaded during the start step.
                response.Data = Zastupy.GetAktivniZastup(osCislo, user, this.GetDataRequest, _getUIPermissions);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response response2 = this._ProcessException(ex, user);
                JavaScriptSerializer serializer2 = new JavaScriptSerializer();

                return serializer2.Serialize(response2);
            }

            response.StatusCode = "200";

            OnOperationContractEnd();

            JavaScriptSerializer serializer = new JavaScriptSerializer();

            return serializer.Serialize(response);
        }

        public string ZastupyZapnutiRequest()
        {
            var request = WebOperationContext.Current.IncomingRequest;
            OperationContext oc = OperationContext.Current;
            string reqBody = System.Text.Encoding.UTF8.GetString(oc.RequestContext.RequestMessage.GetBody<byte[]>());

            var jsonSerializer = new JavaScriptSerializer();

            // The body is expected to be a flat JSON object of string values; the deputy entry to
            // switch on is taken from its "id" key.
            Dictionary<string, string> jsonBody = jsonSerializer.Deserialize<Dictionary<string, string>>(reqBody);

            string token = this.GetTokenFromHeader();
            var opconStart = new OperationContractStart();
            OnOperationContractStart(token, ref opconStart);
            if (opconStart.Error) return opconStart.ErrorText;

            string user = opconStart.User;
            decimal osCislo = opconStart.Os_cislo.Value;


            if (!PravaAkce.PristupPovolen((int)Permissions.ZapnutiZastupu)) //112 - je definována  příslušná role pro přístup na na osoby, které mohu zastupovat 
            {
                var permResponse = this._getMissingPermissionResponse();
                JavaScriptSerializer serializerFinal = new JavaScriptSerializer();

                return serializerFinal.Serialize(permResponse);
            }

            KSWebAPI_Response response;
            try
            {
                // A body without an "id" key throws KeyNotFoundException inside this try, so it is
                // reported through _ProcessException like any failure.
                response = Zastupy.zapnoutZastup(osCislo, user, jsonBody["id"], this.GetDataRequest, this._ProcessRequest);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response response2 = this._ProcessException(ex, user);
                JavaScriptSerializer serializer2 = new JavaScriptSerializer();

                return serializer2.Serialize(response2);
            }

            // A null result means the deputy could not be switched on; it is turned into a general
            // exception response with a fixed message.
            if (response == null)
            {
                var respo = this._ProcessException(new Exception("Zástup nelze zapnout"), user);

                JavaScriptSerializer serializerRespo = new JavaScriptSerializer();

                return serializerRespo.Serialize(respo);
            }

            // Session state is rebuilt only on success, so that later requests in the same session
            // work as the represented person.
            if (response.StatusCode == "200")
                _zapnoutZastup(user);

            OnOperationContractEnd();

            JavaScriptSerializer serializer = new JavaScriptSerializer();

            return serializer.Serialize(response);
        }

        public string ZastupyVypnutiRequest()
        {
            string token = this.GetTokenFromHeader();
            var opconStart = new OperationContractStart();
            OnOperationContractStart(token, ref opconStart);
            if (opconStart.Error) return opconStart.ErrorText;

            string user = opconStart.User;
            decimal osCislo = opconStart.Os_cislo.Value;


            if (!PravaAkce.PristupPovolen((int)Permissions.ZapnutiZastupu)) //112 - je definována  příslušná role pro přístup na na osoby, které mohu zastupovat 
            {
                var permResponse = this._getMissingPermissionResponse();
                JavaScriptSerializer serializerFinal = new JavaScriptSerializer();

                return serializerFinal.Serialize(permResponse);
            }

            KSWebAPI_Response response;
            try
            {
                // Switching off needs no body; the active deputy is found from the caller's own
                // personal number.
                response = Zastupy.vypnoutZastup(osCislo, user, this.GetDataRequest, this._ProcessRequest);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response response2 = this._ProcessException(ex, user);
                JavaScriptSerializer serializer2 = new JavaScriptSerializer();

                return serializer2.Serialize(response2);
            }

            if (response == null)
            {
                var respo = this._ProcessException(new Exception("Zástup nelze vypnout"), user);

                JavaScriptSerializer serializerRespo = new JavaScriptSerializer();

                return serializerRespo.Serialize(respo);
            }

            // On success the session goes back to the caller's own rights and roles, but only if
            // no active deputy row remains.
            if (response.StatusCode == "200") 
                _vypnoutZastup(user);

            OnOperationContractEnd();

            JavaScriptSerializer serializer = new JavaScriptSerializer();

            return serializer.Serialize(response);
        }

        // Use this to add custom onEnd processing. Will be called after all service method have been processed.
        public void OnOperationContractEnd()
        {

        }

        /// <summary>
        /// A static semaphore that every instance and request shares lets only one thread at a time
        /// build the rad_prava session data.
        /// </summary>
        static readonly SemaphoreSlim _radPravaSemaphore = new SemaphoreSlim(1, 1);

        //Use this to add custom onStart processing. Will be called before all service method start.
        protected void OnOperationContractStart(string token, ref OperationContractStart ocs)
        {
            try
            {
                // ocs is replaced with a fresh instance, which is why it is passed by ref; the
                // caller reads the new instance afterwards.
                ocs = new OperationContractStart();
                //*** Create Header Transaction ID ***
                _createHeaderMobilApp();
                var accessTokenManager = new TokenManager(token);

                string verificationToken_;

            
                try
                {
                    // An ArgumentException from token verification and an empty verification
                    // result are both treated as an expired token.
                    verificationToken_ = accessTokenManager.GetVerification();
                }
                catch (ArgumentException e1)
                {
                    // The expired-token answer uses HTTP 501, and ErrorText holds the TokenExpired
                    // JSON that the handler returns as its body.
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotImplemented;
                    ocs.ErrorText = new TokenExpired().JSON();
                    return;
                }

                if (string.IsNullOrEmpty(verificationToken_))
                {
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotImplemented;
                    ocs.ErrorText = new TokenExpired().JSON();
                    return;
                }

                // The verification string serves both as the user identity and as the session key
                // passed to InitSessionOrRefreshLastUsed.
                ocs.User = verificationToken_;
                ocs.Os_cislo = accessTokenManager.GetOsCislo().SafeDecimal(0);



                TStaticSessionManagement.LoadTimer();
                TStaticSessionManagement sm = new TStaticSessionManagement();
                // The session must be initialised or refreshed before SessionInfo is read below,
                // because every session check that follows depends on it.
                sm.InitSessionOrRefreshLastUsed(verificationToken_);


                // A database connection is created only when no database name is set yet, so later
                // requests reuse the existing one.
                if (string.IsNullOrEmpty(Globals.DBName))
                {
                    Globals.Db = ASDatabase.CreateDatabase();
                }

                // Double-checked locking: the first test avoids waiting on the semaphore in the
                // common case, and the second test inside the lock stops a thread that waited from
                // building rad_prava again.
                if (SessionInfo.GetVariable(GlobalsKeySessions.rad_prava.Key) == null)
                {
                    _radPravaSemaphore.Wait();
                    try
                    {
                        if (SessionInfo.GetVariable(GlobalsKeySessions.rad_prava.Key) == null)
                        {
                            Globals.CreateRadPrava(ocs.Os_cislo.Value);
                        }
                    }
                    finally
                    {
                        // Released even when CreateRadPrava throws, so later requests do not block
                        // on Wait.
                        _radPravaSemaphore.Release();
                    }
                }

                // Globals.User must be set before _nactiRole is called with it just below.
                Globals.OsCislo = ocs.Os_cislo.Value;

                Globals.OsCisloAktUser = ocs.Os_cislo.Value;

                Globals.User = ocs.User;

                // Action roles are loaded only once per session; later requests reuse the stored
                // action list.
                if (SessionInfo.GetVariable(GlobalsKeySessions.PravaAkce.Key) == null)
                {
                    _nactiRole(Globals.User);
                }

                // The represented person is worked out only when the session has no value for it
                // yet.
                if (SessionInfo.GetVariable(GlobalsKeySessions.Zastupovany.Key) == null)
                {
                    DataTable aktZastup = Zastupy.GetAktivniZastupDataTable(Globals.OsCislo, verificationToken_, this.GetDataRequest);

                    // A non-null table is read at row 0, so the query has to return null and not
                    // an empty table when there is no deputy.
                    if (aktZastup != null && Convert.IsDBNull(aktZastup.Rows[0]["IdPmZastupovany"])) //je aktivni zastup a jeho koncova pro roli
                    {
                        Globals.Zastupovany = Convert.ToDecimal(aktZastup.Rows[0]["Zastupovany"]);
                        //pri aktivnim zastupu je roleId role defaultni role docasne prirazene k zastupovanému a platí platnost tohoto role o tom, zda má uživatel zastupovanému zadaného práva
                        if (!Convert.IsDBNull(aktZastup.Rows[0]["Indik"]) && Convert.ToString(aktZastup.Rows[0]["Indik"]) == "3") //zastup
                        {
                            // For a deputy with Indik "3", the action list loaded above is
                            // replaced by the actions of the single role from the deputy row.
                            _nactiRoli(Convert.ToInt32(aktZastup.Rows[0]["RoleId"]));
                        }

                    }
                    else
                    {
                        // A value of 0 means no one is being represented. _aktivniZastupOsCislo
                        // uses the same convention.
                        Globals.Zastupovany = 0;
                        // The caller's own roles are reloaded here even if they were loaded just
                        // above, which leaves the stored action list at the caller's own roles.
                        _nactiRole(Globals.User);
                    }
                }



            }
            catch (Exception e0)
            {
                // Any other failure is reported as a text message with the exception message
                // appended; the HTTP status is left as it is.
                ocs.ErrorText = "Nastala chyba v inicializační části contractu:" + e0.Message;
                return;
            }
        }

        //Use this to add custom onStart processing. Will be called before all service method start.
        protected void OnOperationContractStartRefreshToken(string refreshToken, ref OperationContractStart ocs)
        {
            // This follows the same steps as OnOperationContractStart, but the identity comes from
            // the refresh token and the represented person is not worked out.
            try
            {
                ocs = new OperationContractStart();
                //*** Create Header Transaction ID ***
                _createHeaderMobilApp();
                // The TokenManager is built without a token; the refresh token is read through
                // GetVerificationFromRefreshToken.
                var refreshTokenManager = new TokenManager();


                string verificationToken_;


                try
                {
                    verificationToken_ = refreshTokenManager.GetVerificationFromRefreshToken();
                }
                catch (ArgumentException e1)
                {
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotImplemented;
                    ocs.ErrorText = new TokenExpired().JSON();
                    return;
                }

                if (string.IsNullOrEmpty(verificationToken_))
                {
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotImplemented;
                    ocs.ErrorText = new TokenExpired().JSON();
                    return;
                }

                ocs.User = verificationToken_;
                // As in the access-token path, SafeDecimal(0) is used to turn the personal number
                // from the token into a decimal.
                ocs.Os_cislo = refreshTokenManager.GetOsCisloFromRefreshToken().SafeDecimal(0);

                TStaticSessionManagement.LoadTimer();
                TStaticSessionManagement sm = new TStaticSessionManagement();
                sm.InitSessionOrRefreshLastUsed(verificationToken_);


                if (string.IsNullOrEmpty(Globals.DBName))
                {
                    Globals.Db = ASDatabase.CreateDatabase();
                }

                if (SessionInfo.GetVariable(GlobalsKeySessions.rad_prava.Key) == null)
                {
                    _radPravaSemaphore.Wait();
                    try
                    {
                        if (SessionInfo.GetVariable(GlobalsKeySessions.rad_prava.Key) == null)
                        {
                            Globals.CreateRadPrava(ocs.Os_cislo.Value);
                        }
                    }
                    finally
                    {
                        _radPravaSemaphore.Release();
                    }
                }

                Globals.OsCislo = ocs.Os_cislo.Value;

                Globals.OsCisloAktUser = ocs.Os_cislo.Value;

                Globals.User = ocs.User;

                if (SessionInfo.GetVariable(GlobalsKeySessions.PravaAkce.Key) == null)
                {
                    _nactiRole(Globals.User);
                }



            }
            catch (Exception e0)
            {
                ocs.ErrorText = "Nastala chyba v inicializační části contractu:" + e0.Message;
                return;
            }
        }

        private void _loadExpirationToTokenManager(TokenManager tm)
        {

            // Both expiry values default to 0 when the setting is missing or cannot be read as an
            // int, and they are passed to the manager as they are.
            int accessExpiration = AppConfiguration.GetAppSetting("AccessTokenExpiration", 0);
            int refreshExpiration = AppConfiguration.GetAppSetting("RefreshTokenExpiration", 0);

            tm.setExpiration(accessExpiration, refreshExpiration);
        }

        private void _createHeaderMobilApp()
        {
            MessageHeader mh =
                MessageHeader.CreateHeader("KSMobilClient", string.Empty, "a");
            WebHeaderCollection headers = WebOperationContext.Current.IncomingRequest.Headers;
            //*** Set 'KSMobilClient' parameter to KSWeb headers ***
            if (headers.Get("KSMobilClient") == null) headers.Add("KSMobilClient", "a");

        }

        private string GetTokenFromHeader()
        {
            // Only the Authorization header is read; the token is not taken from any other place.
            var AuthHeader = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];

            // Check if the header starts with 'Bearer ' and extract the token
            if (AuthHeader != null && AuthHeader.StartsWith("Bearer "))
            {
                return AuthHeader.Substring("Bearer ".Length).Trim();
            }
            else return "";


        }

        private KSWebAPI_Response _getMissingPermissionResponse()
        {
            return new KSWebAPI_Response { StatusCode = "204", Message = "Functionality is not available." };
        }

        /// <summary>
        /// statusCode is written to both StatusCode and ErrorCode, and the HTTP status changes only
        /// when httpStatus is given; for example, ZmenaStavu passes only a message, so its body
        /// says 500 while the HTTP status is left unchanged.
        /// </summary>
        private KSWebAPI_Response _getGeneralErrorResponse(string msg, int statusCode = 500, HttpStatusCode? httpStatus = null)
        {
            if (httpStatus.HasValue)
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = httpStatus.Value;
            }
            return new KSWebAPI_Response
            {
                ErrorMessage = msg,
                StatusCode = statusCode.ToString(),
                ErrorCode = statusCode,
                ErrorText = msg,
                IsError = true

            };
        }

        // nacte role, ktere uzivatel pouziva pro akce
        private void _nactiRole(string login)
        {
            var role_akce = new List<int>();

            if (Parametry.ParametrCti("PristupProfily") == "a")
            {
                SpravaUziv.Prava_pro_uzivatele(login);  // ruzne update aktualizace profilu
                role_akce = UzivProfily.UzivRole(login).ToList();
            }
            else
            {
                var user_role = new KSRoleProvider().GetRolesForUser(login);
                var role_users = new List<string>();
                if (user_role != null)
                {
                    role_users = user_role.ToList();
                }

                // Default roles are added when the user has no provider roles, or always when
                // VychoziRoleVzdy is "a", so the list can end up holding the same role twice.
                if (role_users.Count() == 0
                    || AppConfiguration.GetAppSetting("VychoziRoleVzdy", "n") == "a")
                {
                    List<string> default_user_Roles = PravaAkce.VychoziRole(login);
                    if (default_user_Roles != null && default_user_Roles.Count() > 0)
                    {
                        foreach (var role in default_user_Roles)
                        {
                            role_users.Add(role);
                        }
                    }
                }

                foreach (var name_role in role_users)
                {
                    // Empty role names are skipped so that they do not reach GetRoleId.
                    if (name_role.Length > 0)
                    {
                        int id_role = PravaAkce.GetRoleId(name_role);
                        role_akce.Add(id_role);
                    }
                }
            }
            // The stored value is the action set for all collected role ids, and it replaces
            // whatever action list the session held before.
            SessionInfo.SetVariable(GlobalsKeySessions.PravaAkce.Key, PravaAkce.AkceProRole(role_akce.ToArray()));
        }

        // nacte roli, ktera se vraci v idRole z aktivniho zastupu
        private void _nactiRoli(int roleId)
        {
            // Only the one role is used, so the actions drop to that role alone, whatever the
            // user's own roles are.
            int[] role_akce = new int[] { roleId };

            SessionInfo.SetVariable(GlobalsKeySessions.PravaAkce.Key, PravaAkce.AkceProRole(role_akce));
        }

        /// <summary>
        /// Returns a JSON array of feature keys in a fixed order; for example, if only the deputy
        /// and anniversary permissions are granted, the result is ["zastupy","jubilea"].
        /// </summary>
        private string _getUIPermissions()
        {

            List<String> permissions = new List<string>();
            // Some keys also need an extension to be active, so having the permission alone is not
            // enough for them.
            if (PravaAkce.PristupPovolen((int)Permissions.Vyveska)  && this._isExtensionActive("VYVESKA"))
                permissions.Add("vyveska");
            if (PravaAkce.PristupPovolen((int)Permissions.Anketa)  && this._isExtensionActive("ANKETY_VYVESKA"))
                permissions.Add("ankety");
            if (PravaAkce.PristupPovolen((int)Permissions.ZapnutiZastupu))
                permissions.Add("zastupy");
            if (PravaAkce.PristupPovolen((int)Permissions.SluzebniCestyVytvoritWF))
                permissions.Add("sluzebni_cesta_vytvorit_wf");
            if (PravaAkce.PristupPovolen((int)Permissions.DovolenaWF))
                permissions.Add("dovolena_wf");
            if (PravaAkce.PristupPovolen((int)Permissions.NepritomnostWF))
                permissions.Add("nepritomnost_wf");
            if (PravaAkce.PristupPovolen((int)Permissions.ZmenaUctuWf))
                permissions.Add("zmena_uctu_wf");
            if (PravaAkce.PristupPovolen((int)Permissions.ZmenaOsUdajuWF))
                permissions.Add("osobni_udaje_wf");
            if (PravaAkce.PristupPovolen((int)Permissions.Jubilea))
                permissions.Add("jubilea");
            if (PravaAkce.PristupPovolen((int)Permissions.DochTerminal) && this._isExtensionActive("DOCHAZKA_D4"))
                permissions.Add("dochazka_terminal");
            if (PravaAkce.PristupPovolen((int)Permissions.DochSumace) && this._isExtensionActive("DOCHAZKA_D4"))
                permissions.Add("dochazka_sumace");
            
            // With no permissions the method returns the literal "[]" without calling the
            // serializer.
            if (permissions.Count == 0)
            {
                return "[]";
            }
            else
            {
                
                return Newtonsoft.Json.JsonConvert.SerializeObject(permissions);
            }

        }

        /// <summary>
        /// Like the deputy step in OnOperationContractStart, but the rad_prava data is also rebuilt
        /// for the represented person, because the session already holds the caller's own.
        /// </summary>
        private void _zapnoutZastup(string verification)
        {
            DataTable aktZastup = Zastupy.GetAktivniZastupDataTable(Globals.OsCislo, verification , this.GetDataRequest);

            if (aktZastup != null && Convert.IsDBNull(aktZastup.Rows[0]["IdPmZastupovany"])) //je aktivni zastup a jeho koncova pro roli
            {
                Globals.Zastupovany = Convert.ToDecimal(aktZastup.Rows[0]["Zastupovany"]);
                Globals.CreateRadPrava(Globals.Zastupovany);
                //pri aktivnim zastupu je roleId role defaultni role docasne prirazene k zastupovanému a platí platnost tohoto role o tom, zda má uživatel zastupovanému zadaného práva
                if (!Convert.IsDBNull(aktZastup.Rows[0]["Indik"]) && Convert.ToString(aktZastup.Rows[0]["Indik"]) == "3") //zastup
                {
                    _nactiRoli(Convert.ToInt32(aktZastup.Rows[0]["RoleId"]));
                }

            }
            else
            {
                // If no usable active deputy is found after switching on, the session falls back
                // to the caller's own roles and no represented person.
                Globals.Zastupovany = 0;
                _nactiRole(verification);
            }
        }

        /// <summary>
        /// Session state is reset only when no active deputy remains; if a row is still returned,
        /// the represented person and roles stay unchanged.
        /// </summary>
        private void _vypnoutZastup(string verification)
        {
            DataTable aktZastup = Zastupy.GetAktivniZastupDataTable(Globals.OsCislo, verification, this.GetDataRequest);

            if (aktZastup == null)
            {
          
                Globals.Zastupovany = 0;
                // rad_prava is rebuilt for the caller's own personal number, undoing the rebuild
                // that _zapnoutZastup made for the represented person.
                Globals.CreateRadPrava(Globals.OsCislo);
                _nactiRole(verification);
            }
        }

        /// <summary>
        /// Returns the represented person's number for an active deputy without a
        /// represented-person id, and 0 in every other case.
        /// </summary>
        private decimal _aktivniZastupOsCislo(string verification)
        {
            DataTable aktZastup = Zastupy.GetAktivniZastupDataTable(Globals.OsCislo, verification, this.GetDataRequest);
            if (aktZastup != null && Convert.IsDBNull(aktZastup.Rows[0]["IdPmZastupovany"])) //je aktivni zastup a jeho koncova pro roli
            {
                return Convert.ToDecimal(aktZastup.Rows[0]["Zastupovany"]);
            }

            return 0;
        }

        private bool _zastupJePlatny()
        {
            // Returns true in every case and checks nothing.
            return true;
        }

        private bool _isExtensionActive(string extensionName)
        {
            // An extension counts as active either through RAActive or, always, for the customer
            // code MELRETIA.
            return Globals.RAActive(extensionName) || Zakaznik.IsCurrent("MELRETIA");
        }

        #region Helpers
        private JavaScriptSerializer getJSONSerializer()
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            // MaxJsonLength is raised to int.MaxValue so that large payloads do not go over the
            // serializer's default length limit.
            js.MaxJsonLength = int.MaxValue;
            return js;
        }

        #endregion helper

        //zaokrouhli hodnotu na 2 desetinna mista a omezi ji na nejvyse 999.99
        internal static decimal? zaokrouhliAOmez(decimal? value)
        {
            if (value == null)
            {
                return value;
            }

            // Rounding is to two places with midpoints away from zero, so 12.345 becomes 12.35 and
            // 999.995 becomes 1000.00, which the next check then caps.
            value = decimal.Round(value.Value, 2, MidpointRounding.AwayFromZero);

            // Only the upper bound is enforced: 1500 becomes 999.99, but -2000 is returned
            // unchanged.
            if (value > 999.99m)
            {
                return 999.99m;
            }

            return value;
        }



        /// <summary>
        /// Carries the result of the start step from OnOperationContractStart to the request
        /// handler: the verified user, the personal number and any error text.
        /// </summary>
        protected class OperationContractStart
        {
            public OperationContractStart()
            {
                this.User = null;
                this.Os_cislo = null;
                this.ErrorText = null;
            }

            public string User { get; set; }

            public decimal? Os_cislo { get; set; }

            public string ErrorText { get; set; }

            public bool Error
            {
                // Error is true only when ErrorText is neither null nor empty; on null, ?.Length
                // gives null and the comparison is false.
                get { return this.ErrorText?.Length > 0; }
            }
        }


    }
}
