using System;
using System.Runtime.Serialization;

namespace WCFLib.KSWebAPI.RESTApi
{
    /// <summary>
    /// Reply of Autentizace: on success StatusCode 201 with Token and ValidTo (the token's
    /// expiration), otherwise 400 with the error fields and no token.
    /// </summary>
    [DataContract]
    public class AuthTokenResponse
    {
        [DataMember]
        public DateTime ResponseDatetime { get; set; }
        [DataMember]
        public int StatusCode { get; set; }
        [DataMember]
        public string Message { get; set; }
        [DataMember]
        public bool IsError { get; set; }
        [DataMember]
        public int ErrorCode { get; set; }
        [DataMember]
        public string ErrorMessage { get; set; }
        [DataMember]
        public string ErrorText { get; set; }
        [DataMember]
        public string Token { get; set; }
        [DataMember]
        public DateTime? ValidTo { get; set; }
    }
}
