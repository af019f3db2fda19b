/*
 * Serves the mobile app's notice-board, survey and attendance-terminal requests over WCF, and each
 * operation returns a JSON string. Each method takes the token from the request header and passes
 * it to OnOperationContractStart, which fills an OperationContractStart with the user, the
 * personal number (Os_cislo) or an error text. Most methods then check that an extension module is
 * active and that PravaAkce grants a permission. After that they either load data through the
 * Vyvesky, Ankety, Dochazka or Misc helpers or send a write through _ProcessRequest with an
 * ItemGroup and JSON change data. Successful results are wrapped in KSWebAPI_Response with
 * StatusCode "200". Every early return in these methods comes before OnOperationContractEnd, so
 * only the success path reaches it. Attendance inserts are serialized per personal number through
 * a semaphore kept in _dochazkaUserLock.
 */
using AlriDor.Prava;
using WCFLib.KSWebAPI;
using WCFLib.KSWebAPI.MobileApp;
using WCFLib.KSWebAPI.MobileApp.models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Security.Tokens;
using System.ServiceModel.Web;
using System.Text;
using System.Threading;
using System.Transactions;
using System.Xml.Serialization;
using static System.Net.Mime.MediaTypeNames;
using System.Data.SqlClient;

namespace AlriDor.AS.WCF
{
    public partial class KSWebAPIMob : KSWebAPI , IKSWebAPIMob
    {

        //--------------------------------------------------------------NOVE API PRO MOBILNI APLIKACI-----------------------------------------------------------------
        public string GetVyveskaDataDokument(int id_vyveska )
        {
            // The bearer token comes from the request header; it is the only input that identifies
            // the caller in every method here.
            string accessTokenP = this.GetTokenFromHeader();
            RequestData jsondataobj = new RequestData();

            OperationContractStart opstart = new OperationContractStart();
            // opstart is passed by ref and filled in place, so User, Os_cislo and Error are read
            // from it afterwards, never from a return value.
            OnOperationContractStart(accessTokenP, ref opstart);
            if (opstart.Error)
            {
                // A failed start returns ErrorText as the whole response body, not wrapped in a
                // KSWebAPI_Response.
                return opstart.ErrorText;
            }
            // Os_cislo is nullable, and .Value is taken outside any try block, so a successful
            // start must always supply a personal number.
            string user = opstart.User; decimal os_cislo = opstart.Os_cislo.Value;

            // Both gates must pass: the VYVESKA extension has to be active and the user needs the
            // Vyveska permission. If either fails, the same missing-permission response is
            // returned.
            if (!_isExtensionActive("VYVESKA")
                || !PravaAkce.PristupPovolen((int)Permissions.Vyveska))
            {
                KSWebAPI_Response result_ = this._getMissingPermissionResponse();
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result_);
            }

            System.Data.DataTable dt;
            try
            {
                // The helper takes the notice id as a string and returns a DataTable, which still
                // has to be converted to JSON below.
                dt = Vyvesky.getVyveskaDokument(os_cislo, user, id_vyveska.ToString(), GetDataRequest);
            }
            catch (Exception ex)
            {
                // Failures from the data layer go through _ProcessException, which builds the
                // error response for this user; the method then returns early without reaching
                // OnOperationContractEnd.
                KSWebAPI_Response result__ = this._ProcessException(ex, user);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result__);
            }

            // KSData with APIType.MobilApp converts the DataTable into the mobile JSON shape;
            // IsoDateFormat makes date columns come out as ISO 8601 strings.
            AlriDor.KSDataAPI.KSData data = new AlriDor.KSDataAPI.KSData(AlriDor.KSDataAPI.APIType.MobilApp);
            var result = new KSWebAPI_Response();
            // The converted JSON becomes Data, so the final serialization nests it inside the
            // response envelope.
            result.Data = data.GetJson(dt, Newtonsoft.Json.DateFormatHandling.IsoDateFormat);
            result.StatusCode = "200";

            this.OnOperationContractEnd();

            // This method serializes through getJSONSerializer(), unlike the detail method below,
            // which creates a new JavaScriptSerializer.
            return this.getJSONSerializer().Serialize(result);
        }

        public string GetVyveskaDetailRequest(int id_vyveska )
        {
            string accessTokenP = this.GetTokenFromHeader();

            OperationContractStart opstart = new OperationContractStart();
            OnOperationContractStart(accessTokenP, ref opstart);
            if (opstart.Error)
            {
                return opstart.ErrorText;
            }
            string user = opstart.User;
            decimal os_cislo = opstart.Os_cislo.Value;


            if (!_isExtensionActive("VYVESKA")
                || !PravaAkce.PristupPovolen((int)Permissions.Vyveska))
            {
                KSWebAPI_Response result_ = this._getMissingPermissionResponse();
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result_);
            }

            KSWebAPI_Response result = new KSWebAPI_Response();

            try
            {
                // Unlike the document method, the detail result is assigned to Data directly,
                // without a DataTable-to-JSON conversion.
                result.Data = Vyvesky.getVyveskaDetail(os_cislo, user, id_vyveska.ToString(), GetDataRequest);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response result_ = this._ProcessException(ex, user);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result_);
            }

            result.StatusCode = "200";

            this.OnOperationContractEnd();

            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result);
        }

        /// <summary>
        /// Marks a notice as read for the calling employee. The body must be a flat JSON object of
        /// string values that includes "id_vyveska". The body is read and deserialized before the
        /// token is validated.
        /// </summary>
        public string InsertVyveskaPrecteno()
        {
            string token = this.GetTokenFromHeader();
            var request = WebOperationContext.Current.IncomingRequest;
            // GetBody<byte[]> reads the raw message body, and the bytes are decoded as UTF-8
            // before the JSON is deserialized.
            string request_body = Encoding.UTF8.GetString(OperationContext.Current.RequestContext.RequestMessage.GetBody<byte[]>());
            Dictionary<string, string> jsondata = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, string>>(request_body);

            WCFLib.KSWebAPI.Token.TokenManager mng = new WCFLib.KSWebAPI.Token.TokenManager();
            // TokenManager loads the header token, and its Token property, not the raw header
            // string, is what gets validated next.
            mng.LoadToken(token);

            // validace platnosti tokenu
            KSWebAPIMob.OperationContractStart opstart = new KSWebAPIMob.OperationContractStart();
            OnOperationContractStart(mng.Token, ref opstart);
            if (opstart.Error)
            {
                return opstart.ErrorText;
            }
            string user = opstart.User;
            decimal? os_cislo = opstart.Os_cislo;

            // Any nonzero Globals.Zastupovany refuses the write before the module and permission
            // checks. This write therefore runs only while that global is 0.
            if (Globals.Zastupovany != 0)
            {
                KSWebAPI_Response result3 = this._getMissingPermissionResponse();
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result3);
            }

            if (!_isExtensionActive("VYVESKA")
                || !PravaAkce.PristupPovolen((int)Permissions.Vyveska))
            {
                KSWebAPI_Response result2 = this._getMissingPermissionResponse();
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result2);
            }

            int id_vyveska;
            // The indexer throws if the key is missing, and that happens outside any try block. A
            // value that is not an integer, such as "abc", gets a 400 response; "12" parses to 12.
            if (!int.TryParse(jsondata["id_vyveska"], out id_vyveska))
            {
                KSWebAPI_Response result4 = this._getGeneralErrorResponse("Neplatné id vývěsky", (int)HttpStatusCode.BadRequest);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result4);
            }

            // provedeni inserteu
            KSWebAPI_Parameters parameters = new KSWebAPI_Parameters();
            // Sends an update to the VyveskaZamestnanci item group, setting Precteno to "a" on the
            // rows the search criteria select.
            parameters.ItemGroup = "VyveskaZamestnanci";

            var data = new Dictionary<string, string>();
            data.Add("Precteno", "a");
            var jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(data);

            parameters.JsonChangeData = jsonString;
            // Builds a two-condition filter joined by "and". For notice 12 and personal number
            // 1005 the string is [{ "Item": "IdVyveska", "Operator": "=", "Value": 12 }, "and", {
            // "Item": "OsCislo", "Operator": "=", "Value": 1005 }], with both values written as
            // bare numbers.
            var jsonSearchCrit = "[{ \"Item\": \"IdVyveska\", \"Operator\": \"=\", \"Value\": " + id_vyveska.ToString()
                               + " }, \"and\", { \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + os_cislo.ToString() + " }]";

            parameters.JsonSearchCriteria = jsonSearchCrit;

            KSWebAPI_Response result;

            try
            {
                // _ProcessRequest performs the update and produces the full response, status
                // included, so it is serialized unchanged on success.
                result = this._ProcessRequest(parameters, AlriDor.KSDataAPI.OperationType.Update, user);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response result_ = this._ProcessException(ex, user);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result_);
            }
            this.OnOperationContractEnd();
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result);
        }

        /// <summary>
        /// Follows the same path as InsertVyveskaPrecteno, with the same body, Zastupovany, module
        /// and permission rules, but flags the notice as displayed instead of read.
        /// </summary>
        public string InsertVyveskaZobrazeno()
        {
            string token = this.GetTokenFromHeader();
            var request = WebOperationContext.Current.IncomingRequest;
            string request_body = Encoding.UTF8.GetString(OperationContext.Current.RequestContext.RequestMessage.GetBody<byte[]>());
            Dictionary<string, string> jsondata = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, string>>(request_body);

            WCFLib.KSWebAPI.Token.TokenManager mng = new WCFLib.KSWebAPI.Token.TokenManager();
            mng.LoadToken(token);

            // validace platnosti tokenu
            KSWebAPIMob.OperationContractStart opstart = new KSWebAPIMob.OperationContractStart();
            OnOperationContractStart(mng.Token, ref opstart);
            if (opstart.Error)
            {
                return opstart.ErrorText;
            }
            string user = opstart.User;
            decimal? os_cislo = opstart.Os_cislo;

            if (Globals.Zastupovany != 0)
            {
                KSWebAPI_Response result3 = this._getMissingPermissionResponse();
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result3);
            }

            if (!_isExtensionActive("VYVESKA")
                || !PravaAkce.PristupPovolen((int)Permissions.Vyveska))
            {
                KSWebAPI_Response result2 = this._getMissingPermissionResponse();
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result2);
            }

            int id_vyveska;
            if (!int.TryParse(jsondata["id_vyveska"], out id_vyveska))
            {
                KSWebAPI_Response result4 = this._getGeneralErrorResponse("Neplatné id vývěsky", (int)HttpStatusCode.BadRequest);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result4);
            }

            // provedeni inserteu
            KSWebAPI_Parameters parameters = new KSWebAPI_Parameters();
            parameters.ItemGroup = "VyveskaZamestnanci";

            var data = new Dictionary<string, string>();
            // Zobrazeno is the only column changed; the search criteria below again restrict the
            // update to this notice and this employee.
            data.Add("Zobrazeno", "a");
            var jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(data);

            parameters.JsonChangeData = jsonString;
            // The filter has the same shape as in the read marker: the notice id and the caller's
            // personal number joined by "and".
            var jsonSearchCrit = "[{ \"Item\": \"IdVyveska\", \"Operator\": \"=\", \"Value\": " + id_vyveska.ToString()
                               + " }, \"and\", { \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + os_cislo.ToString() + " }]";

            parameters.JsonSearchCriteria = jsonSearchCrit;

            KSWebAPI_Response result;

            try
            {
                result = this._ProcessRequest(parameters, AlriDor.KSDataAPI.OperationType.Update, user);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response result_ = this._ProcessException(ex, user);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result_);
            }
            this.OnOperationContractEnd();
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result);
        }

        /// <summary>
        /// Lists surveys for the caller. It is gated by the ANKETY_VYVESKA extension and the Anketa
        /// permission, which are separate from the notice-board gates.
        /// </summary>
        public string GetAnketyRequest()
        {
            string accessTokenP = this.GetTokenFromHeader();

            OperationContractStart opstart = new OperationContractStart();
            OnOperationContractStart(accessTokenP, ref opstart);
            if (opstart.Error)
            {
                return opstart.ErrorText;
            }
            string user = opstart.User;
            decimal os_cislo = opstart.Os_cislo.Value;


            if (!_isExtensionActive("ANKETY_VYVESKA")
                || !PravaAkce.PristupPovolen((int)Permissions.Anketa))
            {
                KSWebAPI_Response result_ = this._getMissingPermissionResponse();
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result_);
            }

            KSWebAPI_Response result = new KSWebAPI_Response();

            try
            {
                // The survey list from Ankety.getAnkety becomes Data directly, with no KSData
                // conversion.
                result.Data = Ankety.getAnkety(os_cislo,user, GetDataRequest);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response result_ = this._ProcessException(ex, user);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result_);
            }

            result.StatusCode = "200";

            this.OnOperationContractEnd();

            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result);
        }


        /// <summary>
        /// Returns a survey's image data through the same DataTable-to-JSON path as the notice
        /// document.
        /// </summary>
        public string GetAnketaImageRequest(int id_anketa)
        {
            string accessTokenP = this.GetTokenFromHeader();
            RequestData jsondataobj = new RequestData();


            OperationContractStart opstart = new OperationContractStart();
            OnOperationContractStart(accessTokenP, ref opstart);
            if (opstart.Error)
            {
                return opstart.ErrorText;
            }
            string user = opstart.User; decimal os_cislo = opstart.Os_cislo.Value;

            if (!_isExtensionActive("ANKETY_VYVESKA")
                || !PravaAkce.PristupPovolen((int)Permissions.Anketa))
            {
                KSWebAPI_Response result_ = this._getMissingPermissionResponse();
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result_);
            }

            DataTable dt = null;
            try
            {
                // dt starts as null, so a helper that returns null leaves it null for the branch
                // below.
                dt = Ankety.getAnketaImage(os_cislo, user, id_anketa.ToString(), GetDataRequest);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response result_ = this._ProcessException(ex, user);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result_);
            }

            AlriDor.KSDataAPI.KSData data = new AlriDor.KSDataAPI.KSData(AlriDor.KSDataAPI.APIType.MobilApp);
            var result = new KSWebAPI_Response();
            // If the helper returns no table, GetJson is called on an empty string instead, so the
            // response still carries a Data value with status 200.
            if (dt == null)
            {
                result.Data = data.GetJson("", Newtonsoft.Json.DateFormatHandling.IsoDateFormat);
            }
            else
            {
            result.Data = data.GetJson(dt, Newtonsoft.Json.DateFormatHandling.IsoDateFormat);
            }
            result.StatusCode = "200";

            this.OnOperationContractEnd();

            return this.getJSONSerializer().Serialize(result);
        }

        /// <summary>
        /// Returns one survey's detail under the same survey gates; the id is passed to the helper
        /// as a string.
        /// </summary>
        public string GetAnketaDetailRequest(int id_anketa)
        {
            string accessTokenP = this.GetTokenFromHeader();

            OperationContractStart opstart = new OperationContractStart();
            OnOperationContractStart(accessTokenP, ref opstart);
            if (opstart.Error)
            {
                return opstart.ErrorText;
            }
            string user = opstart.User; decimal os_cislo = opstart.Os_cislo.Value;

            if (!_isExtensionActive("ANKETY_VYVESKA")
                || !PravaAkce.PristupPovolen((int)Permissions.Anketa))
            {
                KSWebAPI_Response result_ = this._getMissingPermissionResponse();
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result_);
            }

            KSWebAPI_Response result = new KSWebAPI_Response();

            try
            {
                result.Data = Ankety.getAnketaDetail(os_cislo, user, id_anketa.ToString(), GetDataRequest);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response result_ = this._ProcessException(ex, user);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result_);
            }

            result.StatusCode = "200";

            this.OnOperationContractEnd();

            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result);
        }

        /// <summary>
        /// Stores the caller's survey answers. The raw body is passed on unparsed, so parsing and
        /// validating it are left to Ankety.insertAnketaOdpovedi.
        /// </summary>
        public string InsertAnketaOdpovedi()
        {

            string token = this.GetTokenFromHeader();
            var request = WebOperationContext.Current.IncomingRequest;
            string request_body = Encoding.UTF8.GetString(OperationContext.Current.RequestContext.RequestMessage.GetBody<byte[]>());

            WCFLib.KSWebAPI.Token.TokenManager mng = new WCFLib.KSWebAPI.Token.TokenManager();
            mng.LoadToken(token);

            // validace platnosti tokenu
            KSWebAPIMob.OperationContractStart opstart = new KSWebAPIMob.OperationContractStart();
            OnOperationContractStart(mng.Token, ref opstart);
            if (opstart.Error)
            {
                return opstart.ErrorText;
            }
            string user = opstart.User; decimal os_cislo = opstart.Os_cislo.Value;

            // All three conditions lead to the same missing-permission response: an inactive
            // extension, a missing Anketa permission or a nonzero Globals.Zastupovany.
            if (!_isExtensionActive("ANKETY_VYVESKA")
                || !PravaAkce.PristupPovolen((int)Permissions.Anketa) || Globals.Zastupovany != 0)
            {
                KSWebAPI_Response result2 = this._getMissingPermissionResponse();
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result2);
            }

            KSWebAPI_Response result;
            try
            {
             // The helper receives _ProcessRequest as a delegate, so the writes it makes go
             // through this service's request pipeline, and the response it returns is serialized
             // as-is.
             result = Ankety.insertAnketaOdpovedi(os_cislo, user, request_body, GetDataRequest, _ProcessRequest);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response result_ = this._ProcessException(ex, user);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result_);
            }

            this.OnOperationContractEnd();
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result);


        }

        /// <summary>
        /// Builds the attendance-terminal screen: its buttons, the server time and, when enabled,
        /// the active employment relations. A cisloPom of -1, the default, means the caller did not
        /// pick a relation.
        /// </summary>
        public string GetDochazkaTerminalData(short cisloPom = -1)
        {
            string accessTokenP = this.GetTokenFromHeader();
            RequestData jsondataobj = new RequestData();

            OperationContractStart opstart = new OperationContractStart();
            OnOperationContractStart(accessTokenP, ref opstart);
            if (opstart.Error)
            {
                return opstart.ErrorText;
            }
            string user = opstart.User;
            decimal os_cislo = opstart.Os_cislo.Value;
            AlriDor.KSDataAPI.KSData data = new AlriDor.KSDataAPI.KSData(AlriDor.KSDataAPI.APIType.MobilApp);

            if (!_isExtensionActive("DOCHAZKA_D4") || !PravaAkce.PristupPovolen((int)Permissions.DochTerminal) )
            {
                KSWebAPI_Response result_ = this._getMissingPermissionResponse();
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result_);
            }
            var result = new KSWebAPI_Response();

            try
            {
                // The active relations as of now are loaded once. They are used to validate a
                // caller-supplied cisloPom and, when PoPoměrech is on, they are returned as
                // Pomery.
                DataTable pomerydt = WCFLib.KSWebAPI.MobileApp.Misc.getAktPracovniPomery(os_cislo, user, DateTime.Now, GetDataRequest);

                //Kontrola cisla pomeru
                if (cisloPom < 0)
                {
                    // value neni nastavena 
                    Funkce.Prac_pom.Platny_Pomer_Den(Globals.OsCisloAktUser,DateTime.Now.Date , ref cisloPom);
                }
                else
                {
                    // A non-negative cisloPom has to match a CisloPom row among the active
                    // relations. With active relations 1 and 3, a request for 2 gets a 500
                    // response with the message text. When cisloPom is negative, Platny_Pomer_Den
                    // instead fills it by ref for Globals.OsCisloAktUser and today's date.
                    var pomer = pomerydt.AsEnumerable().FirstOrDefault(r => r.Field<short>("CisloPom") == cisloPom);
                    if (pomer == null)
                    {
                        KSWebAPI_Response result_invalid = this._getGeneralErrorResponse("Cislo poměru není aktivní či neexistuje", (int)HttpStatusCode.InternalServerError);
                        return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result_invalid);
                    }
                }

                
                // The buttons are computed for Globals.OsCisloAktUser and the relation number
                // resolved above.
                List<DochazkaTerminalButton> buttons = WCFLib.KSWebAPI.MobileApp.Dochazka.GetTerminalButtons(GetDataRequest, Globals.OsCisloAktUser, cisloPom);

                DochazkaTerminalData dd = new DochazkaTerminalData();
                dd.Buttons  = buttons.ToArray();

                // The PoPoměrech parameter turns on per-relation mode only when it is exactly "a".
                // Any other value leaves Pomery null.
                dd.PoPomerech = Parametry.ParametrCti("PoPoměrech") == "a";

                dd.Pomery = null;
                // requireGps is always sent as false from this method.
                dd.requireGps = false;
                if (dd.PoPomerech)
                {
                    dd.Pomery = pomerydt;
                }

                DateTime dt2 = DateTime.Now;

                // The month is passed as Month - 1, so a March timestamp is sent as month 2, while
                // the day and time fields are passed unchanged.
                dd.ServerTime = new DochazkaServerTime(dt2.Year, dt2.Month - 1, dt2.Day, dt2.Hour, dt2.Minute, dt2.Second);
                result.Data = data.GetJson(dd, Newtonsoft.Json.DateFormatHandling.IsoDateFormat);
                     

            }
            catch (Exception ex)
            {
                KSWebAPI_Response result_ = this._ProcessException(ex, user);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result_);
            }

            result.StatusCode = "200";

            this.OnOperationContractEnd();

            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result);
        }

        /// <summary>
        /// Returns only the server time. It checks that the DOCHAZKA_D4 extension is active but
        /// does not check a PravaAkce permission.
        /// </summary>
        public string GetTerminalServerTimeData()
        {
            string accessTokenP = this.GetTokenFromHeader();
            RequestData jsondataobj = new RequestData();

            OperationContractStart opstart = new OperationContractStart();
            OnOperationContractStart(accessTokenP, ref opstart);
            if (opstart.Error)
            {
                return opstart.ErrorText;
            }
            string user = opstart.User;
            decimal os_cislo = opstart.Os_cislo.Value;
            AlriDor.KSDataAPI.KSData data = new AlriDor.KSDataAPI.KSData(AlriDor.KSDataAPI.APIType.MobilApp);

            if (!_isExtensionActive("DOCHAZKA_D4"))
            {
                KSWebAPI_Response result_ = this._getMissingPermissionResponse();
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result_);
            }

            var result = new KSWebAPI_Response();

            var d = new Dictionary<string, object>();

            var dt_ = DateTime.Now;
            // ServerTime uses the same Month - 1 encoding as the terminal data, so clients read
            // both the same way.
            d.Add("ServerTime", new DochazkaServerTime(dt_.Year, dt_.Month - 1, dt_.Day, dt_.Hour, dt_.Minute, dt_.Second));
           
             result.Data = data.GetJson(d, Newtonsoft.Json.DateFormatHandling.IsoDateFormat);

            result.StatusCode = "200";

            this.OnOperationContractEnd();

            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result);
        }

        /// <summary>
        /// Records a terminal punch. The body must contain "Kod", and the write is serialized per
        /// personal number. The body is deserialized before the token is checked, so malformed JSON
        /// fails before authentication.
        /// </summary>
        public string InsertDochazkaTerminal()
        {


            var request = WebOperationContext.Current.IncomingRequest;
            string request_body = Encoding.UTF8.GetString(OperationContext.Current.RequestContext.RequestMessage.GetBody<byte[]>());
            Dictionary<string, string> jsondata = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, string>>(request_body);

            string token = this.GetTokenFromHeader();
            // validace platnosti tokenu
            KSWebAPIMob.OperationContractStart opstart = new KSWebAPIMob.OperationContractStart();
            OnOperationContractStart(token, ref opstart);
            if (opstart.Error)
            {
                return opstart.ErrorText;
            }
            string user = opstart.User;
            decimal? os_cislo = opstart.Os_cislo;


            KSWebAPI_Response result = new KSWebAPI_Response();
            if (!_isExtensionActive("DOCHAZKA_D4") || !PravaAkce.PristupPovolen((int)Permissions.DochTerminal))
            {
                KSWebAPI_Response result_ = this._getMissingPermissionResponse();
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result_);
            }


            // provedeni inserteuu

            if (!jsondata.ContainsKey("Kod"))
                return "";

            // Calls without a "Kod" key have already returned an empty string before this line.
            // One SemaphoreSlim(1,1) per personal number is kept in _dochazkaUserLock, and
            // GetOrAdd gives concurrent callers with the same number the same instance. Wait then
            // lets only one punch for that employee run at a time, while different employees run
            // in parallel.
            var datalock = _dochazkaUserLock.GetOrAdd(os_cislo.Value, _ => new SemaphoreSlim(1, 1));
            datalock.Wait();
            try
            {

                // ziskání cisla platného poměru která jsou dány jako dotaz
                short cisloPom = 0;
                // Convert.ToInt32 throws on a non-numeric Kod. No inner catch covers this line, so
                // the exception leaves the method, and the finally block still releases the lock.
                int kod = Convert.ToInt32(jsondata["Kod"]);

                // One timestamp is taken and used both to pick the relation and as the stored
                // punch time, so the two always refer to the same instant.
                DateTime dtime = DateTime.Now;

                DataTable pomerydt;
                try
                {
                     // If loading the relations fails, the error response is returned from inside
                     // the try, and the finally block still releases the semaphore.
                     pomerydt  = WCFLib.KSWebAPI.MobileApp.Misc.getAktPracovniPomery(os_cislo.Value, user, dtime, GetDataRequest, "VychoziPomer");
                }
                catch (Exception r)
                {
                  KSWebAPI_Response result__ = this._ProcessException(r, user);
                    return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result__);
                }

                // In per-relation mode the body's "CisloPom" is accepted only if it is among the
                // active relations; otherwise cisloPom stays 0. With active relations 1 and 2, "2"
                // is kept and "5" becomes 0. Outside that mode Platny_Pomer derives the relation
                // for this person at dtime, and its two restriction outputs are not used here.
                if (Parametry.ParametrCti("PoPoměrech") == "a")
                {
                    if (pomerydt.AsEnumerable().FirstOrDefault(r => r.Field<short>("CisloPom") == Convert.ToInt16(jsondata["CisloPom"])) != null)
                        cisloPom = Convert.ToInt16(jsondata["CisloPom"]);
                }
                else
                {
                    string Omez_Ruzne_Prac2, Omez_Ruzne_Proj2;
                    Funkce.Prac_pom.Platny_Pomer(os_cislo.Value, dtime, out cisloPom, out Omez_Ruzne_Prac2, out Omez_Ruzne_Proj2);
                }
            
                KSWebAPI_Parameters par = new KSWebAPI_Parameters();
                // The punch is inserted into the ImportPruchodu item group as one row of string
                // fields.
                par.ItemGroup = "ImportPruchodu";

                var data = new Dictionary<string, string>();
                data.Add("OsCislo", os_cislo.ToString());
                data.Add("CisloPom", cisloPom.ToString());
                // Kod is stored as the original string from the body, not as the integer parsed
                // above.
                data.Add("Kod", jsondata["Kod"]);

                // The time part has no separators, so 14:05:09 on a given day is stored as the
                // date, a space and then "140509".
                data.Add("Cas", dtime.ToString("yyyy-MM-dd HHmmss"));
                // A fixed device name tags every punch inserted through this method.
                data.Add("NazevZarizeni", "MobiApp");
                    var jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(data);

                par.JsonChangeData = jsonString;

                try
                {
                    result = _ProcessRequest(par, AlriDor.KSDataAPI.OperationType.Insert, user);
                }
                catch (Exception r)
                {
               
                    KSWebAPI_Response result_ = this._ProcessException(r, user);

                    return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result_);
                }
            }
            finally
            {
                // Releasing in finally keeps the per-person semaphore usable after any return or
                // exception between Wait and this line.
                datalock.Release();
            }
            this.OnOperationContractEnd();

            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result);
        }


        /// <summary>
        /// Returns today's attendance data for one relation. Unlike GetDochazkaTerminalData, a
        /// negative cisloPom is not resolved here and is passed to denniData unchanged.
        /// </summary>
        public string GetDochazkaTerminalDnesniDenData(short cisloPom = -1 )
        {
            string accessTokenP = this.GetTokenFromHeader();
            RequestData jsondataobj = new RequestData();

            OperationContractStart opstart = new OperationContractStart();
            OnOperationContractStart(accessTokenP, ref opstart);
            if (opstart.Error)
            {
                return opstart.ErrorText;
            }
            string user = opstart.User;
            decimal os_cislo = opstart.Os_cislo.Value;
            AlriDor.KSDataAPI.KSData data = new AlriDor.KSDataAPI.KSData(AlriDor.KSDataAPI.APIType.MobilApp);


            if (!_isExtensionActive("DOCHAZKA_D4") || !PravaAkce.PristupPovolen((int)Permissions.DochTerminal))
            {
                KSWebAPI_Response result_ = this._getMissingPermissionResponse();
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result_);
            }
            DateTime datum = DateTime.Today;
            var result = new KSWebAPI_Response();
            try
            {

                DataTable pomerydt = WCFLib.KSWebAPI.MobileApp.Misc.getAktPracovniPomery(os_cislo, user, DateTime.Now, GetDataRequest);

                //Kontrola cisla pomeru
                if (cisloPom >= 0)
                {
                    // Only a non-negative cisloPom is checked against the active relations. A
                    // number that does not match gets a 500 response with the same message as the
                    // terminal data call.
                    var pomer = pomerydt.AsEnumerable().FirstOrDefault(r => r.Field<short>("CisloPom") == cisloPom);
                    if (pomer == null){
                        KSWebAPI_Response result_invalid = this._getGeneralErrorResponse("Cislo poměru není aktivní či neexistuje", (int)HttpStatusCode.InternalServerError);
                        return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result_invalid);
                    }
                }

                // denniData receives DateTime.Today, taken once before the try block, as the day
                // to report.
                result.Data = WCFLib.KSWebAPI.MobileApp.Dochazka.denniData(user, GetDataRequest, datum, os_cislo, cisloPom);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response result_ = this._ProcessException(ex, user);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result_);
            }

            result.StatusCode = "200";

            this.OnOperationContractEnd();

            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result);
        }
     
        /// <summary>
        /// Returns monthly attendance totals for the period given in obdobi. This call requires the
        /// DochSumace permission instead of DochTerminal.
        /// </summary>
        public string GetDochazkaMesicniData(string obdobi)
        {
            string accessTokenP = this.GetTokenFromHeader();
            RequestData jsondataobj = new RequestData();

            OperationContractStart opstart = new OperationContractStart();
            OnOperationContractStart(accessTokenP, ref opstart);
            if (opstart.Error)
            {
                return opstart.ErrorText;
            }
            string user = opstart.User;
            decimal os_cislo = opstart.Os_cislo.Value;
            AlriDor.KSDataAPI.KSData data = new AlriDor.KSDataAPI.KSData(AlriDor.KSDataAPI.APIType.MobilApp);


            if (!_isExtensionActive("DOCHAZKA_D4") || !PravaAkce.PristupPovolen((int)Permissions.DochSumace))
            {
                KSWebAPI_Response result_ = this._getMissingPermissionResponse();
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result_);
            }
            DateTime today = DateTime.Today;
            // The period string is parsed before the try block, so a parse failure does not go
            // through _ProcessException.
            DateTime datum = WCFLib.KSWebAPI.MobileApp.Misc.parseObdobiString(obdobi);
            var result = new KSWebAPI_Response();
            try
            {

                // cislo poemru nasjtavime na -1. tj metoda co chceme se postara o zjisteni cisla aktualniho poměru 
                Int16 cisloPom = (-1);
                AlriDor.Funkce.Prac_pom.Platny_Pomer_Den(os_cislo, today, ref cisloPom);

                result.Data = WCFLib.KSWebAPI.MobileApp.Dochazka.mesicniData(user, GetDataRequest, datum, os_cislo, -1 );
            }
            catch (Exception ex)
            {
                KSWebAPI_Response result_ = this._ProcessException(ex, user);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result_);
            }

            result.StatusCode = "200";

            this.OnOperationContractEnd();

            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result);
        }

        /// <summary>
        /// Inserts a cancellation request for an absence. The body must contain "IdPozStorno" and a
        /// lowercase "duvod", which are stored as IdPozStorno and Duvod. After token validation the
        /// insert runs with no extension or permission check, and an exception from _ProcessRequest
        /// is not converted by _ProcessException.
        /// </summary>
        public string insertStornoAbsence()
        {
            var request = WebOperationContext.Current.IncomingRequest;
            string request_body = Encoding.UTF8.GetString(OperationContext.Current.RequestContext.RequestMessage.GetBody<byte[]>());
            Dictionary<string, string> jsondata = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, string>>(request_body);

            string token = this.GetTokenFromHeader();
            // validace platnosti tokenu
            KSWebAPIMob.OperationContractStart opstart = new KSWebAPIMob.OperationContractStart();
            OnOperationContractStart(token, ref opstart);
            if (opstart.Error)
            {
                return opstart.ErrorText;
            }
            string user = opstart.User;


            decimal? os_cislo = opstart.Os_cislo;




            // provedeni inserteuu

            KSWebAPI_Parameters par = new KSWebAPI_Parameters();
            // The row goes to the PozadavkyStornoNepritomnosti item group; os_cislo is read above
            // but is not part of the inserted data.
            par.ItemGroup = "PozadavkyStornoNepritomnosti";

             var data = new Dictionary<string, string>();
                data.Add("IdPozStorno", jsondata["IdPozStorno"]);

            data.Add("Duvod", jsondata["duvod"]);
            var jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(data);
            par.JsonChangeData = jsonString;

            // The response from _ProcessRequest is serialized unchanged, in the same way as the
            // other writes.
            KSWebAPI_Response result = _ProcessRequest(par, AlriDor.KSDataAPI.OperationType.Insert, user);
            this.OnOperationContractEnd();
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result);
        }

        //---------------------------------------------------------- END -------------------------------------------------------------------
    }
}
