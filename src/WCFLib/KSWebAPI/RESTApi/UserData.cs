using System.Runtime.Serialization;

namespace WCFLib.KSWebAPI.RESTApi
{
    /// <summary>
    /// Request body of Autentizace: {"Username": "...", "Password": "..."}.
    /// </summary>
    [DataContract]
    public class UserData
    {
        [DataMember]
        public string Username { get; set; }
        [DataMember]
        public string Password { get; set; }
    }
}
