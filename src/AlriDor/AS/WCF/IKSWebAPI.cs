using System.ServiceModel;
using System.ServiceModel.Web;

namespace AlriDor.AS.WCF
{
    /// <summary>
    /// The data API: reads and writes an item group (KSWebAPI_Parameters as the JSON body, POST),
    /// answering KSWebAPI_Response as JSON. The user comes from the transport's credentials.
    /// </summary>
    [ServiceContract]
    public interface IKSWebAPI
    {
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "GetData", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        KSWebAPI_Response GetData(KSWebAPI_Parameters aParam);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "InsertData", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        KSWebAPI_Response InsertData(KSWebAPI_Parameters aParam);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "UpdateData", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        KSWebAPI_Response UpdateData(KSWebAPI_Parameters aParam);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "DeleteData", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        KSWebAPI_Response DeleteData(KSWebAPI_Parameters aParam);
    }
}
