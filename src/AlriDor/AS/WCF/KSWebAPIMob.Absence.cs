/*
 * Files an absence request sent from a mobile client. The raw body is read as UTF-8 JSON into a
 * flat string dictionary, and the caller is authenticated from the header token. The code then
 * looks up the employment relation valid on the start date and inserts a row into the
 * PozadavkyNepritomnost group. OnOperationContractStart must run before User and Os_cislo are
 * read. An authentication error returns its plain error text, while lookup or insert results come
 * back as a serialized KSWebAPI_Response.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using AlriDor.Extensions;

namespace AlriDor.AS.WCF
{
    [ServiceBehavior(
     InstanceContextMode = InstanceContextMode.PerCall)]

    public partial class KSWebAPIMob : KSWebAPI, IKSWebAPIMob
    {
        #region Pracovní volna

        public string InsertNepritomnost()
        {
            var request = WebOperationContext.Current.IncomingRequest;
            // The body is decoded by hand instead of being bound to parameters. The Dictionary
            // indexer throws KeyNotFoundException if any key read below (kod, start, end, casOd,
            // casDo, doba, duvod) is absent.
            var data = OperationContext.Current.RequestContext.RequestMessage.GetBody<byte[]>();
            string requestString = Encoding.UTF8.GetString(data);

            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            var dictionary = serializer.Deserialize<Dictionary<string, string>>(requestString);
            string token = GetTokenFromHeader();

            OperationContractStart operationContractStart = new OperationContractStart();
            OnOperationContractStart(token, ref operationContractStart);

            if (operationContractStart.Error)
            {
                return operationContractStart.ErrorText;
            }
            string user = operationContractStart.User;
            decimal? osCislo = operationContractStart.Os_cislo;

            // A nonzero Globals.Zastupovany replaces the caller's own number, so the absence is
            // filed for that person.
            if (Globals.Zastupovany != 0)
                osCislo = Globals.Zastupovany;

            Int32 kod = Convert.ToInt32(dictionary["kod"]);
            DateTime datumOd = Convert.ToDateTime(dictionary["start"]);
            DateTime datumDo = Convert.ToDateTime(dictionary["end"]);
            DateTime? casOdTmp;
            DateTime? casDoTmp;
            DateTime? dobaTmp;
            int? CasOd = null;
            int? CasDo = null;
            int? Doba = null;

            // A JSON null leaves the field null. Otherwise the value is parsed as a time and only
            // hour and minute are kept, as minutes since midnight; "08:30" gives 30 + 8*60 = 510.
            if (dictionary["casOd"] != null)
            {
                casOdTmp = Convert.ToDateTime(dictionary["casOd"]);
                CasOd = casOdTmp.Value.Minute + casOdTmp.Value.Hour * 60;
            }

            if (dictionary["casDo"] != null)
            {
                casDoTmp = Convert.ToDateTime(dictionary["casDo"]);
                CasDo = casDoTmp.Value.Minute + casDoTmp.Value.Hour * 60;
            }

            if (dictionary["doba"] != null)
            {
                // Doba is parsed the same way as a clock time, so a duration of "01:15" becomes 75
                // minutes.
                dobaTmp = Convert.ToDateTime(dictionary["doba"]);
                Doba = dobaTmp.Value.Minute + dobaTmp.Value.Hour * 60;
            }

            string Duvod = dictionary["duvod"];

            #region Pokus najit aktualni pomer

            KSWebAPI_Parameters req = new KSWebAPI_Parameters();
            req.ItemGroup = "PracovniPomery";
            req.Items = "CisloPom";
            // osCislo is concatenated unquoted, so it goes into the criteria JSON as a number.
            req.JsonSearchCriteria = "[{ \"Item\": \"" + "OsCislo" +
                  "\", \"Operator\": \"=\", \"Value\": " + osCislo + " }]";
            // Asks for the relation valid on the start date, formatted as year-month-day followed
            // by a literal 000000.
            req.JsonOptions = "[{\"" + "VychoziPlatnyPomerDatum" + "\": \"" + datumOd.ToString("yyyy-MM-dd 000000") + "\" }]";
            DataTable dt = null;

            try
            {
                dt = GetDataRequest(req, user);
            }
            catch (Exception exc)
            {
                KSWebAPI_Response response = _ProcessException(exc, user);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(response);
            }

            Int16 CisloPom = -1;

            // Only the first returned row's CisloPom is used. With no rows, the caller gets a
            // serialized error response and no insert happens.
            if (dt.Rows.Count > 0)
                CisloPom = Convert.ToInt16(dt.Rows[0]["CisloPom"]);
            else
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(_ProcessException(new Exception("Zaměstnanec nemá platný poměr"), user));

            #endregion

            req = new KSWebAPI_Parameters();
            req.ItemGroup = "PozadavkyNepritomnost";

            Dictionary<string, string> newTable = new Dictionary<string, string>();

            newTable.Add("Kod", kod.ToString());
            newTable.Add("OsCislo", osCislo.ToString());
            newTable.Add("CisloPom", CisloPom.ToString());
            // DatumOd, DatumDo and VyriditDo use DateTime's default ToString, so their text
            // depends on the server culture; VyriditDo is set to the start date.
            newTable.Add("DatumOd", datumOd.ToString());
            newTable.Add("DatumDo", datumDo.ToString());
            newTable.Add("MinOd", CasOd.SafeString());
            newTable.Add("MinDo", CasDo.SafeString());
            newTable.Add("Doba", Doba.SafeString());
            // Datumy is always sent as an empty string.
            newTable.Add("Datumy", "");
            newTable.Add("Duvod", Duvod);
            newTable.Add("VyriditDo", datumOd.ToString());

            var tableJson = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(newTable);
            req.JsonChangeData = tableJson;

            KSWebAPI_Response response2;

            // Insert results, including failures reported in the response, are serialized and
            // returned the same way.
            response2 = _ProcessRequest(req, AlriDor.KSDataAPI.OperationType.Insert, user);
            OnOperationContractEnd();

            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(response2);
        }
        #endregion
    }
}
