using AlriDor.AS.WCF;
using AlriDor.KSDataAPI;
using System.Web.Script.Serialization;
using WCFLib.KSWebAPI.Token;

namespace WCFLib.KSWebAPI.MobileApp
{
    /// <summary>
    /// A generic read for the mobile app: the item group, items and options to read, with the
    /// caller's access token. Process() checks the token and reads through KSWebAPI's pipeline
    /// (_ProcessRequest: audit, licence check, KSData), so nothing here goes around the licence.
    /// </summary>
    public class RequestData
    {
        public string Token { get; set; }
        public string ItemGroup { get; set; }
        public string Items { get; set; }
        public string JsonSearchCriteria { get; set; }
        public string JsonOptions { get; set; }

        /// <summary>
        /// The serialized KSWebAPI_Response of the read. An invalid or expired token gives the
        /// TokenExpired JSON, as the token gate does.
        /// </summary>
        public string Process()
        {
            string verification = new TokenManager(Token).GetVerification();
            if (string.IsNullOrEmpty(verification))
            {
                return new TokenExpired().JSON();
            }

            KSWebAPI_Parameters parameters = new KSWebAPI_Parameters();
            parameters.ItemGroup = ItemGroup;
            parameters.Items = Items;
            parameters.JsonSearchCriteria = JsonSearchCriteria;
            parameters.JsonOptions = JsonOptions;

            KSWebAPI_Response response = new RequestPipeline().Select(parameters, verification);

            return new JavaScriptSerializer().Serialize(response);
        }

        /// <summary>
        /// KSWebAPI itself, as the mobile app calls it: the public GetData cannot take the user
        /// from the token, so this opens the same protected pipeline with it.
        /// </summary>
        private sealed class RequestPipeline : AlriDor.AS.WCF.KSWebAPI
        {
            public RequestPipeline()
            {
                APIType = AlriDor.KSDataAPI.APIType.MobilApp;
            }

            public KSWebAPI_Response Select(KSWebAPI_Parameters parameters, string user)
            {
                return _ProcessRequest(parameters, OperationType.Select, user);
            }
        }
    }
}
