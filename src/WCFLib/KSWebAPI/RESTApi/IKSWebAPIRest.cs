using AlriDor.AS.WCF;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace WCFLib.KSWebAPI.RESTApi
{
    /// <summary>
    /// REST face of KS webAPI. Data operations address the item group as a path segment:
    /// GET {group} reads (query parameters Items, JsonSearchCriteria, JsonOptions), POST inserts,
    /// PUT updates (query JsonSearchCriteria, JsonOptions), DELETE deletes (query
    /// JsonSearchCriteria). The token goes in "Authorization: Bearer ..." or the query parameter
    /// Token. Insert and update take the JSON change data as the raw body (text/plain or
    /// application/octet-stream).
    /// The literal templates are declared before the "{aItemGroup}" ones on purpose: Mono's
    /// dispatcher takes the first template that matches, where .NET prefers literals anyway.
    /// </summary>
    [ServiceContract]
    public interface IKSWebAPIRest
    {
        /// <summary>The home page describing the operations.</summary>
        [OperationContract]
        [WebGet(UriTemplate = "")]
        Stream GetHomePage();

        [OperationContract]
        [WebGet(UriTemplate = "Stylesheet1.css")]
        Stream GetStylesheet();

        [OperationContract]
        [WebGet(UriTemplate = "script.js")]
        Stream GetScript();

        /// <summary>
        /// Issues a token for {"Username": ..., "Password": ...} (Content-Type application/json).
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "Autentizace", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        AuthTokenResponse Autentizace(UserData aUserData);

        /// <summary>The basic data (KmenoveUdaje) of one employee.</summary>
        [OperationContract]
        [WebGet(UriTemplate = "Zamestnanec/{aOsCislo}", ResponseFormat = WebMessageFormat.Json)]
        KSWebAPI_Response SelectZamestnanec(string aOsCislo);

        /// <summary>Rows of the item group whose item equals the value.</summary>
        [OperationContract]
        [WebGet(UriTemplate = "{aItemGroup}/{aItem}/{aValue}", ResponseFormat = WebMessageFormat.Json)]
        KSWebAPI_Response SelectJednotlivUdaju(string aItemGroup, string aItem, string aValue);

        [OperationContract]
        [WebGet(UriTemplate = "{aItemGroup}", ResponseFormat = WebMessageFormat.Json)]
        KSWebAPI_Response SelectSouhrnUdaju(string aItemGroup);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "{aItemGroup}", ResponseFormat = WebMessageFormat.Json)]
        KSWebAPI_Response InsertSouhrnUdaju(Stream aJsonStream, string aItemGroup);

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "{aItemGroup}", ResponseFormat = WebMessageFormat.Json)]
        KSWebAPI_Response UpdateSouhrnUdaju(Stream aJsonStream, string aItemGroup);

        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "{aItemGroup}", ResponseFormat = WebMessageFormat.Json)]
        KSWebAPI_Response DeleteSouhrnUdaju(string aItemGroup);
    }
}
