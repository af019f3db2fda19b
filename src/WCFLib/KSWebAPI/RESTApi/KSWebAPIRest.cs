/*
 * Serves a JSON REST interface over a shared data-processing pipeline, plus three embedded static
 * files, each with its own content type. Autentizace checks credentials and issues a token. Each
 * data endpoint then checks the Accept header, reads the token, verifies it in
 * OnOperationContractStart, builds a KSWebAPI_Parameters with InsertParameters, runs
 * _ProcessRequest, and hands the result to FinalResponse. FinalResponse sets the outgoing headers
 * and maps the outcome onto HTTP status codes, by operation type on success or by error text on
 * failure. State between these steps travels in an OperationContractStart object and in
 * WebOperationContext.Current, so every method here needs a live WCF web request.
 */
using AlriDor.AS;
using AlriDor.AS.WCF;
using AlriDor.KSDataAPI;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using WCFLib.KSWebAPI.MobileApp;
using WCFLib.KSWebAPI.Token;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace WCFLib.KSWebAPI.RESTApi
{
    /// <summary>
    /// REST implementation that inherits the service base and adds HTTP concerns: header checks,
    /// token lookup, status mapping and response headers, around the base class's _ProcessRequest.
    /// </summary>
    public class KSWebAPIRest : AlriDor.AS.WCF.KSWebAPI, IKSWebAPIRest
    {
        // Method to get the homepage HTML
        public Stream GetHomePage()
        {
            // The name is a manifest resource name, which is the default namespace plus the file
            // name, so renaming or moving the file changes the string needed here.
            return GetEmbeddedResourceStream("WCFLib.KSWebAPI.RESTApi.homepage.html", "text/html");
        }

        // Method to get the Stylesheet CSS
        public Stream GetStylesheet()
        {
            return GetEmbeddedResourceStream("WCFLib.KSWebAPI.RESTApi.Stylesheet1.css", "text/css");
        }

        // Method to get the JavaScript file
        public Stream GetScript()
        {
            return GetEmbeddedResourceStream("WCFLib.KSWebAPI.RESTApi.script.js", "application/javascript");
        }

        // Generic method to retrieve embedded resources with a specific content type
        private Stream GetEmbeddedResourceStream(string resourceName, string contentType)
        {
            // Looks the resource up in the assembly that contains this class, so the static files
            // must be compiled into it as embedded resources.
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            // A missing resource yields null rather than an exception, so the null is turned into
            // FileNotFoundException before any content type is set.
            if (stream == null)
            {
                throw new FileNotFoundException($"Resource not found: {resourceName}");
            }

            // Set the content type for the response
            WebOperationContext.Current.OutgoingResponse.ContentType = contentType;
            // The stream is returned open and is not disposed here.
            return stream;
        }

        /// <summary>
        /// Authentication endpoint: unlike the data endpoints, it also requires Content-Type
        /// application/json, and it returns an AuthTokenResponse rather than a KSWebAPI_Response.
        /// </summary>
        public AuthTokenResponse Autentizace(UserData aUserData)
        {
            // Both checks run before the body is inspected; either one sets 406 and throws, so no
            // response object is built.
            CheckContentType();
            CheckHeaderAcceptType();
            AuthTokenResponse Response;
            // A null aUserData means no usable credentials arrived in the body, so the method
            // returns 400 without calling the authentication or the token manager.
            if (aUserData == null)
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                Response = new AuthTokenResponse();
                Response.ResponseDatetime = DateTime.Now;
                Response.StatusCode = 400;
                Response.Message = "BadRequest";
                Response.IsError = true;
                Response.ErrorCode = 400;
                Response.ErrorMessage = "Chyba v autentizaci.";
                Response.ErrorText = "Nejsou předány autentizační údaje v request body.";
                Response.Token = null;
                Response.ValidTo = null;
                // Headers are set on this early-return path too, so the security headers and JSON
                // content type match the normal path.
                SetResponseHeader();
                return Response;
            }

            // The returned text is either the success literal compared below or an error
            // description, which is passed to the client as ErrorText on failure.
            string strError = AlriDor.AS.WCF.Security.AuthenticateRestApi(aUserData.Username, aUserData.Password);

            TokenManager tokenManager = new TokenManager();
            // A token is created before the authentication result is examined; whether it is
            // handed out depends on the check below.
            string encodedToken = tokenManager.Create(aUserData.Username, aUserData.Password, "", aUserData.Username);
            Response = new AuthTokenResponse() { ResponseDatetime = DateTime.Now };

            // Success needs both a non-empty token and strError exactly equal to "Autentizován";
            // any other text, or an empty token, ends in the 400 branch.
            if (!string.IsNullOrEmpty(encodedToken) && strError == "Autentizován")
            {
                // ValidTo is not tracked separately: the token is decoded back to JSON and its
                // "expiration" field is parsed with DateTime.Parse under the current culture.
                DateTime _expiration = DateTime.Parse(JObject.Parse(tokenManager.Decode(encodedToken))["expiration"].ToString());
                // A successful login answers 201 Created, both in the HTTP status and in the
                // body's numeric StatusCode.
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Created;
                Response.StatusCode = 201;
                Response.Message = "Created";
                Response.IsError = false;
                Response.ErrorCode = 0;
                Response.ErrorMessage = null;
                Response.ErrorText = null;
                Response.Token = encodedToken;
                Response.ValidTo = _expiration;
            }
            else
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                Response.StatusCode = 400;
                Response.Message = "BadRequest";
                Response.IsError = true;
                Response.ErrorCode = 400;
                Response.ErrorMessage = "Generace tokenu selhala";
                // The authentication message is passed through unchanged, so the client sees why
                // the check failed.
                Response.ErrorText = strError;
                Response.Token = null;
                Response.ValidTo = null;
            }

            SetResponseHeader();
            return Response;
        }

        /// <summary>
        /// GET over a whole item group; Items, JsonSearchCriteria and JsonOptions are read from the
        /// query string, and any that are missing are left unset by InsertParameters.
        /// </summary>
        public KSWebAPI_Response SelectSouhrnUdaju(string aItemGroup)
        {
            CheckHeaderAcceptType();

            // Nejprve ověříme token
            IncomingWebRequestContext iwrc = WebOperationContext.Current.IncomingRequest;
            // The token comes from the Authorization header if present, otherwise from the Token
            // query parameter.
            var Token = LoadToken(iwrc);

            KSWebAPI_Response Response = new KSWebAPI_Response();
            OperationType OperationType = OperationType.Select;
            OperationContractStart ocs = new OperationContractStart();
            // ocs is passed by ref because OnOperationContractStart replaces it with a new
            // instance, and only the replacement carries User and ErrorText.
            OnOperationContractStart(Token, ref ocs);

            // A failed token check returns 401 through FinalResponse before any query parameter is
            // read or data is touched.
            if (ocs.Error) { return FinalResponse(Response, OperationType, true); }

            string aItems = iwrc.UriTemplateMatch.QueryParameters["Items"];
            string aJsonSearchCriteria = iwrc.UriTemplateMatch.QueryParameters["JsonSearchCriteria"];
            string aJsonOptions = iwrc.UriTemplateMatch.QueryParameters["JsonOptions"];

            // Připravíme parametry pro ProcessRequest
            KSWebAPI_Parameters KSWebAPI_Parameters = InsertParameters(aItems, aItemGroup, "", aJsonSearchCriteria, aJsonOptions, ocs.User);

            // ocs.User is the user resolved from the token, not a value taken from the request, so
            // rights lookups run for that user.
            Response = _ProcessRequest(KSWebAPI_Parameters, OperationType, ocs.User);

            // Zpracování odpovědi pro HTTP GET.
            // Jedním z důležitých kontrolních údajů je odpovídající StatusCode v HTTP hlavičce response, kde by 
            // měl být uveden návratový HTTP stavový kód s odpovídajícím významem. 
            return FinalResponse(Response, OperationType);
        }

        /// <summary>
        /// GET for one record by personal number: the item group is fixed to KmenoveUdaje and the
        /// search criteria are built here instead of being read from the query.
        /// </summary>
        public KSWebAPI_Response SelectZamestnanec(string aOsCislo)
        {
            CheckHeaderAcceptType();

            // Nejprve ověříme token
            IncomingWebRequestContext iwrc = WebOperationContext.Current.IncomingRequest;
            var Token = LoadToken(iwrc);

            KSWebAPI_Response Response = new KSWebAPI_Response();
            OperationType OperationType = OperationType.Select;
            OperationContractStart ocs = new OperationContractStart();
            OnOperationContractStart(Token, ref ocs);

            if (ocs.Error) { return FinalResponse(Response, OperationType, true); }

            string aItems = iwrc.UriTemplateMatch.QueryParameters["Items"];
            string aJsonOptions = iwrc.UriTemplateMatch.QueryParameters["JsonOptions"];
            // JsonConvert.ToString quotes and escapes the value, so aOsCislo 123 becomes [{
            // "Item": "OsCislo", "Operator": "=", "Value": "123" }] and embedded quotes cannot
            // break the array.
            string aJsonSearchCriteria = "[{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + JsonConvert.ToString(aOsCislo) + " }]";

            // Připravíme parametry pro ProcessRequest
            KSWebAPI_Parameters KSWebAPI_Parameters = InsertParameters(aItems, "KmenoveUdaje", "", aJsonSearchCriteria, aJsonOptions, ocs.User);

            Response = _ProcessRequest(KSWebAPI_Parameters, OperationType, ocs.User);

            // Zpracování odpovědi pro HTTP GET.
            // Jedním z důležitých kontrolních údajů je odpovídající StatusCode v HTTP hlavičce response, kde by 
            // měl být uveden návratový HTTP stavový kód s odpovídajícím významem. 
            return FinalResponse(Response, OperationType);
        }

        /// <summary>
        /// GET for records whose single item equals a value, with the item group, item name and
        /// value all taken from the route.
        /// </summary>
        public KSWebAPI_Response SelectJednotlivUdaju(string aItemGroup, string aItem, string aValue)
        {
            CheckHeaderAcceptType();

            // Nejprve ověříme token
            IncomingWebRequestContext iwrc = WebOperationContext.Current.IncomingRequest;
            var Token = LoadToken(iwrc);

            KSWebAPI_Response Response = new KSWebAPI_Response();
            OperationType OperationType = OperationType.Select;
            OperationContractStart ocs = new OperationContractStart();
            OnOperationContractStart(Token, ref ocs);

            if (ocs.Error) { return FinalResponse(Response, OperationType, true); }

            string aItems = iwrc.UriTemplateMatch.QueryParameters["Items"];
            string aJsonOptions = iwrc.UriTemplateMatch.QueryParameters["JsonOptions"];
            // Both the item name and the value go through JsonConvert.ToString. For example, aItem
            // Jmeno and aValue Jan give [{ "Item": "Jmeno", "Operator": "=", "Value": "Jan" }].
            string aJsonSearchCriteria = "[{ \"Item\": " + JsonConvert.ToString(aItem) + ", \"Operator\": \"=\", \"Value\": " + JsonConvert.ToString(aValue) + " }]";

            // Připravíme parametry pro ProcessRequest
            KSWebAPI_Parameters KSWebAPI_Parameters = InsertParameters(aItems, aItemGroup, "", aJsonSearchCriteria, aJsonOptions, ocs.User);

            Response = _ProcessRequest(KSWebAPI_Parameters, OperationType, ocs.User);

            // Zpracování odpovědi pro HTTP GET.
            // Jedním z důležitých kontrolních údajů je odpovídající StatusCode v HTTP hlavičce response, kde by 
            // měl být uveden návratový HTTP stavový kód s odpovídajícím významem. 
            return FinalResponse(Response, OperationType);
        }

        /// <summary>
        /// POST that inserts the JSON body into the item group; no query criteria or options are
        /// used.
        /// </summary>
        public KSWebAPI_Response InsertSouhrnUdaju(Stream aJsonStream, string aItemGroup)
        {
            CheckHeaderAcceptType();

            // Token
            IncomingWebRequestContext iwrc = WebOperationContext.Current.IncomingRequest;
            var Token = LoadToken(iwrc);

            KSWebAPI_Response Response = new KSWebAPI_Response();
            OperationType OperationType = OperationType.Insert;
            OperationContractStart ocs = new OperationContractStart();
            OnOperationContractStart(Token, ref ocs);

            if (ocs.Error) { return FinalResponse(Response, OperationType, true); }

            // Disposing the reader at the end of the using also disposes the request body stream.
            using (StreamReader Sr = new StreamReader(aJsonStream))
            {
                string aJsonChangeData;

                // Only a failure while reading the stream is caught; whether the text is valid
                // JSON is not checked here.
                try { aJsonChangeData = Sr.ReadToEnd(); }
                catch
                {
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                    Response.ErrorMessage = "Špatný formát dat v request body.";
                    Response.IsError = true;
                    // This path returns 400 through FinalResponse, whose error branch then picks
                    // the final status from ErrorMessage.
                    return FinalResponse(Response, OperationType);
                }

                // Items is passed as empty, so InsertParameters still fills it from the user's
                // readable items for this group.
                KSWebAPI_Parameters KSWebAPI_Parameters = InsertParameters("", aItemGroup, aJsonChangeData, "", "", ocs.User);

                Response = _ProcessRequest(KSWebAPI_Parameters, OperationType, ocs.User);

                // Zpracování odpovědi pro HTTP POST.
                // Jedním z důležitých kontrolních údajů je odpovídající StatusCode v HTTP hlavičce response, kde by 
                // měl být uveden návratový HTTP stavový kód s odpovídajícím významem. 
                return FinalResponse(Response, OperationType);
            }
        }

        /// <summary>
        /// PUT that applies the JSON body to the records matched by JsonSearchCriteria from the
        /// query string.
        /// </summary>
        public KSWebAPI_Response UpdateSouhrnUdaju(Stream aJsonStream, string aItemGroup)
        {
            CheckHeaderAcceptType();

            // Token
            IncomingWebRequestContext iwrc = WebOperationContext.Current.IncomingRequest;
            var Token = LoadToken(iwrc);

            KSWebAPI_Response Response = new KSWebAPI_Response();
            OperationType OperationType = OperationType.Update;
            OperationContractStart ocs = new OperationContractStart();
            OnOperationContractStart(Token, ref ocs);

            if (ocs.Error) { return FinalResponse(Response, OperationType, true); }

            using (StreamReader Sr = new StreamReader(aJsonStream))
            {
                string aJsonChangeData;

                try { aJsonChangeData = Sr.ReadToEnd(); }
                catch
                {
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                    Response.ErrorMessage = "Špatný formát dat v request body.";
                    Response.IsError = true;
                    return FinalResponse(Response, OperationType);
                }

                // The query is read only after the body, so a body read failure returns before the
                // criteria are used.
                string aJsonSearchCriteria = iwrc.UriTemplateMatch.QueryParameters["JsonSearchCriteria"];
                string aJsonOptions = iwrc.UriTemplateMatch.QueryParameters["JsonOptions"];

                // Připravíme parametry pro ProcessRequest
                KSWebAPI_Parameters KSWebAPI_Parameters = InsertParameters("", aItemGroup, aJsonChangeData, aJsonSearchCriteria, aJsonOptions, ocs.User);

                Response = _ProcessRequest(KSWebAPI_Parameters, OperationType, ocs.User);

                // Zpracování odpovědi pro HTTP PUT.
                // Jedním z důležitých kontrolních údajů je odpovídající StatusCode v HTTP hlavičce response, kde by 
                // měl být uveden návratový HTTP stavový kód s odpovídajícím významem. 
                return FinalResponse(Response, OperationType);
            }
        }

        /// <summary>
        /// DELETE for records matched by JsonSearchCriteria; no body is read.
        /// </summary>
        public KSWebAPI_Response DeleteSouhrnUdaju(string aItemGroup)
        {
            CheckHeaderAcceptType();

            // Token
            IncomingWebRequestContext iwrc = WebOperationContext.Current.IncomingRequest;
            var Token = LoadToken(iwrc);

            KSWebAPI_Response Response = new KSWebAPI_Response();
            OperationType OperationType = OperationType.Delete;
            OperationContractStart ocs = new OperationContractStart();
            OnOperationContractStart(Token, ref ocs);

            if (ocs.Error) { return FinalResponse(Response, OperationType, true); }

            string aJsonSearchCriteria = iwrc.UriTemplateMatch.QueryParameters["JsonSearchCriteria"];

            // Připravíme parametry pro ProcessRequest
            KSWebAPI_Parameters KSWebAPI_Parameters = InsertParameters("", aItemGroup, "", aJsonSearchCriteria, "", ocs.User);

            Response = _ProcessRequest(KSWebAPI_Parameters, OperationType, ocs.User);

            // Zpracování odpovědi pro HTTP DELETE.
            // Jedním z důležitých kontrolních údajů je odpovídající StatusCode v HTTP hlavičce response, kde by 
            // měl být uveden návratový HTTP stavový kód s odpovídajícím významem. 
            return FinalResponse(Response, OperationType);
        }

        /// <summary>
        /// Builds the pipeline parameters. Empty or null strings leave the matching property unset,
        /// except Items, which is always given a value.
        /// </summary>
        private KSWebAPI_Parameters InsertParameters(string aItems, string aItemGroup, string aJsonChangeData, string aJsonSearchCriteria, string aJsonOptions, string aUser)
        {
            KSWebAPI_Parameters KSWebAPI_Parameters = new KSWebAPI_Parameters();

            // An explicit Items list is used as given. Without one, the list falls back to every
            // item the user may read in the group.
            if (!string.IsNullOrEmpty(aItems))
            {
                KSWebAPI_Parameters.Items = aItems;
            }
            else
            {
                // Rights are looked up for aUser, which callers supply from the verified token.
                KSData KSData = new KSData(APIType.WebAPI);
                List<string> List = KSData.GetAllowedItemsToRead(aUser, aItemGroup);
                // The allowed items are joined with commas, for example ["Jmeno","Prijmeni"]
                // becomes "Jmeno,Prijmeni"; an empty list joins to "".
                string ItemsString = string.Join(",", List);
                if (ItemsString != "")
                {
                    KSWebAPI_Parameters.Items = ItemsString;
                }
                else
                {
                    // With no readable items, Items holds this sentinel text instead of a list;
                    // HandleErrorResponse maps an ErrorMessage with this text to 401.
                    KSWebAPI_Parameters.Items = "Žádná práva.";
                }
            }

            if (!string.IsNullOrEmpty(aItemGroup)) { KSWebAPI_Parameters.ItemGroup = aItemGroup; }
            if (!string.IsNullOrEmpty(aJsonChangeData)) { KSWebAPI_Parameters.JsonChangeData = aJsonChangeData; }
            if (!string.IsNullOrEmpty(aJsonSearchCriteria)) { KSWebAPI_Parameters.JsonSearchCriteria = aJsonSearchCriteria; }
            if (!string.IsNullOrEmpty(aJsonOptions)) { KSWebAPI_Parameters.JsonOptions = aJsonOptions; }

            return KSWebAPI_Parameters;
        }

        /// <summary>
        /// Only Autentizace calls this. The comparison is exact, so a value carrying parameters,
        /// such as a charset suffix, is rejected.
        /// </summary>
        private void CheckContentType()
        {
            if (!(WebOperationContext.Current.IncomingRequest.ContentType == "application/json"))
            {
                // The 406 status is set before throwing, so it is already on the outgoing response
                // when the exception leaves.
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotAcceptable;
                throw new NotSupportedException("'Content-type' musí být application/json");
            }
        }
        private void CheckHeaderAcceptType()
        {
            // Vyjmout parametr Accept s hodnotou application/json z headera
            string acceptHeader = WebOperationContext.Current.IncomingRequest.Headers["Accept"];

            // Pokud parametr Accept není pro JSON ani pro všechny typy, aplikace odmítá komunikovat
            if (acceptHeader == null || (!acceptHeader.Contains("application/json") && !acceptHeader.Contains("*/*")))
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotAcceptable;
                throw new NotSupportedException("Header 'Accept' musí obsahovat hodnotu application/json");
            }
        }

        /// <summary>
        /// Adds the security headers and sets the JSON content type; FinalResponse calls it on
        /// every path and Autentizace calls it before each return.
        /// </summary>
        private void SetResponseHeader()
        {
            // Nastavení hlaviček + odstranění informací o serveru - bezpečnost

            var context = WebOperationContext.Current;
            // Throws outside a WCF web request, because there are no outgoing headers to change.
            if (context == null)
            {
                throw new InvalidOperationException("WebOperationContext.Current is null.");
            }

            // Vytvoření explicitní reference na WebHeaderCollection
            WebHeaderCollection headers = context.OutgoingResponse.Headers;

            // Přidání nebo úprava konkrétní hlavičky
            headers.Add("X-Content-Type-Options", "nosniff");
            // Forbids rendering the response inside a frame.
            headers.Add("X-Frame-Options", "deny");
            // Forbids the response from loading any content if it is ever treated as a page.
            headers.Add("Content-Security-Policy", "default-src 'none'");
            // Removing headers that are absent has no effect, so these calls also run when the
            // host did not add them.
            headers.Remove("X-Powered-By");
            headers.Remove("Server");
            headers.Remove("X-AspNet-Version");

            // Nastavení Content-Type response
            context.OutgoingResponse.ContentType = "application/json";
        }


        // CO SE STALO PŘED DOKONČENÍM OPERACE (POST, DELETE atd. - FinalResponse)
        private void SetResponse(KSWebAPI_Response response, HttpStatusCode statusCode, string statusCodeString, string message = null, string errorMessage = null)
        {
            // Sets the HTTP status and the body's string StatusCode separately, so the two can
            // differ.
            WebOperationContext.Current.OutgoingResponse.StatusCode = statusCode;
            response.StatusCode = statusCodeString;
            // Message and ErrorMessage are always overwritten, and their defaults are null.
            // Success calls therefore clear ErrorMessage, and callers that want to keep either
            // value must pass it back.
            response.Message = message;
            response.ErrorMessage = errorMessage;
        }

        // CO SE STALO PŘED DOKONČENÍM OPERACE (POST, DELETE atd. - FinalResponse)
        private void HandleOperationType(KSWebAPI_Response response, OperationType ot)
        {
            // Runs only for responses without IsError and picks a status from the operation type
            // alone.
            switch (ot)
            {
                case OperationType.Select:
                    // An empty or null Data for a Select is treated as no data found, and the
                    // request gets an HTTP 404 status.
                    if (string.IsNullOrEmpty(response.Data))
                    {
                        SetResponse(response, HttpStatusCode.NotFound, "204", "Data nebyla nalezena.");
                    }
                    else
                    {
                        SetResponse(response, HttpStatusCode.OK, "200", "Data nalezena.");
                    }
                    break;
                case OperationType.Update:
                    SetResponse(response, HttpStatusCode.OK, "200", "Vybraná data byla aktualizována.");
                    break;
                case OperationType.Delete:
                    SetResponse(response, HttpStatusCode.OK, "200", "Vybraná data byla smazána.");
                    break;
                case OperationType.Insert:
                    SetResponse(response, HttpStatusCode.Created, "201", "Vybraná data byla vložena.");
                    break;
                default:
                    // Reached only for an OperationType value with no case above; Message becomes
                    // null and only ErrorMessage is set.
                    SetResponse(response, HttpStatusCode.InternalServerError, "500", errorMessage: "Chyba na straně serveru.");
                    break;
            }
        }

        // CO SE STALO PŘED DOKONČENÍM OPERACE (POST, DELETE atd. - FinalResponse)
        private void HandleErrorResponse(KSWebAPI_Response response)
        {
            // The first matching check decides the status; any other error is 400.
            if (response.ErrorMessage.Contains("Není povoleno provádět operaci"))
            {
                // Each branch passes response.Message and ErrorMessage back into SetResponse so
                // they survive, since SetResponse overwrites both.
                SetResponse(response, HttpStatusCode.MethodNotAllowed, "405", response.Message, response.ErrorMessage);
            }

            else if (response.ErrorMessage.Contains("již v databázi") && response.ErrorMessage.Contains("existuje"))
            {
                SetResponse(response, HttpStatusCode.Conflict, "409", response.Message, response.ErrorMessage);
            }

            else if (response.ErrorMessage.Contains("Není vyplněn parametr"))
            {
                SetResponse(response, HttpStatusCode.BadRequest, "400", response.Message, response.ErrorMessage);
            }

            else if (response.ErrorMessage.Contains("Žádná práva."))
            {
                // Here the original ErrorMessage is replaced with a fixed text for the user, while
                // the status becomes 401.
                SetResponse(response, HttpStatusCode.Unauthorized, "401", response.Message, "Chyba! Pro uživatele není nastaveno právo čtení na žádnou položku.");
            }
            else
            {
                SetResponse(response, HttpStatusCode.BadRequest, "400", response.Message, response.ErrorMessage);
            }
        }

        /// <summary>
        /// Single exit for the data endpoints. It decides the status in this order: token failure,
        /// then missing response, then success by operation type, then failure by message.
        /// </summary>
        public KSWebAPI_Response FinalResponse(KSWebAPI_Response response = null, OperationType ot = OperationType.Select, bool tokenError = false)
        {
            // Headers are set first, so every branch below returns with the security headers and
            // JSON content type.
            SetResponseHeader();
            if (tokenError)
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
                // A null response is allowed here, because a token failure can happen before any
                // response exists.
                response = response ?? new KSWebAPI_Response();
                response.IsError = true;
                response.ErrorCode = 401;
                response.ErrorMessage = "Neplatný token.";
                response.ErrorText = "Zadali jste neplatný token.";
                // Data is cleared so that nothing is returned after a token failure.
                response.Data = null;
                response.StatusCode = "401";
                response.ResponseDatetime = DateTime.Now;
                return response;
            }
            if (response == null)
            {
                // A null response without a token error is treated as a server failure and
                // answered with 500.
                response = new KSWebAPI_Response() { IsError = true, StatusCode = "500", ErrorMessage = "Chyba na straně serveru.", ErrorText = "Chyba na straně serveru.", ResponseDatetime = DateTime.Now };
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                return response;
            }
            // IsError decides the branch: false maps by operation type, true maps by the text of
            // ErrorMessage.
            if (!response.IsError)
            {
                HandleOperationType(response, ot);
            }
            else
            {
                HandleErrorResponse(response);
            }

            return response;
        }

        /// <summary>
        /// Returns the raw token string, or null when neither source has one; the token is verified
        /// later in OnOperationContractStart.
        /// </summary>
        protected string LoadToken(IncomingWebRequestContext aRequest)
        {
            // Vytahuji token:

            // - preferovaná a bezpečnější varianta - zasílán v autorizační hlavičce HTTP, případně s prefixem "Bearer ",
            // - jinak jako parametr Token v query URL.

            // Nejprve zjistím jestli nemám token zkusit načíst z autorizační hlavičky
            string Authorization = aRequest.Headers[HttpRequestHeader.Authorization];

            // An Authorization header, when present and non-empty, always wins over the Token
            // query parameter.
            if (!string.IsNullOrEmpty(Authorization))
            {
                // pokud autorizační hlavička není prázdná, znamená to, že jsme v rámci hlavičky obdrželi autorizaci  
                if (!Authorization.StartsWith("Bearer "))
                {
                    // Without the case-sensitive "Bearer " prefix, the whole header value is used
                    // as the token and is not trimmed.
                    return Authorization;
                }
                // For example, "Bearer abc123 " becomes "abc123", trimmed of spaces left after the
                // prefix is cut.
                return Authorization.Substring("Bearer ".Length).Trim();
            }
            else
            {
                // Získání tokenu jako parametru v query UriTemplate konstruktu base UriTemplate
                return aRequest.UriTemplateMatch.QueryParameters["Token"];
            }           
        }

        /// <summary>
        /// Verifies the token and prepares the session. Failures are never thrown: they are written
        /// to ocs.ErrorText, which makes ocs.Error true.
        /// </summary>
        protected void OnOperationContractStart(string token, ref OperationContractStart ocs)
        {
            // Token verification je akce, která načte token zadaný v query a ověří ho.

            try
            {
                // A fresh instance replaces whatever the caller passed, so no User or ErrorText
                // from earlier can leak into this request.
                ocs = new OperationContractStart();

                TokenManager tokenManager = new TokenManager(token);
                // An empty or null user means the token did not verify; this is treated the same
                // as an expired token.
                string user = tokenManager.GetVerification();

                // Pokud ověření tokenu nevrátí uživatele, nastavím u ocs chybovou zprávu o neplatném nebo vypršelém tokenu.
                if (string.IsNullOrEmpty(user))
                {
                    // ErrorText holds the JSON text of a TokenExpired object. Any non-empty text
                    // makes the caller return 401.
                    ocs.ErrorText = new TokenExpired().JSON();
                    return;
                }

                // Uživatel je authenticked
                ocs.User = user;

                // Implementace Timer
                // Načti timer pokud neběží
                AlriDor.Obecne.TStaticSessionManagement.LoadTimer();

                // Pokud nemám token v session, tak ho vygeneruji.
                new AlriDor.Obecne.TStaticSessionManagement().InitSessionOrRefreshLastUsed(ocs.User);

                // Globals.User nastavíme na uživatele, kterého máme podle tokenu za autentifikovaného.
                AlriDor.Globals.User = ocs.User;
            }
            catch (Exception ex)
            {
                // Any exception, including one from token parsing or session handling, is turned
                // into error text, so the caller returns 401.
                ocs.ErrorText = "Nastala chyba v inicializační části contractu:" + ex.Message;
                return;
            }
        }
        /// <summary>
        /// Carries the outcome of the token check from OnOperationContractStart back to the
        /// endpoint.
        /// </summary>
        protected class OperationContractStart
        {
            public OperationContractStart()
            {
                User = null;
                ErrorText = null;
            }
            public string User { get; set; }
            public string ErrorText { get; set; }
            /// <summary>
            /// Derived, not stored: true exactly when ErrorText is non-null and non-empty, so an
            /// empty string counts as no error.
            /// </summary>
            public bool Error
            {
                get
                {
                    if ((ErrorText != null) && (ErrorText.Length > 0))
                        return true;
                    return false;
                }
            }
        }

    }
}
