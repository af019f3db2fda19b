namespace WCFLib.KSWebAPI.MobileApp.models
{
    /// <summary>
    /// Reply of the mobile Login and RenewLogin, serialized with JavaScriptSerializer under these
    /// (lower-case) names. On a failed role load only error and error_description are set.
    /// </summary>
    public class LoginResponse
    {
        public string error { get; set; }
        public string error_description { get; set; }
        public string userName { get; set; }
        public string access_token { get; set; }
        public string expires_in { get; set; }
        public string msg { get; set; }
        /// <summary>JSON of the employee's basic data (KmenoveUdaje).</summary>
        public string data { get; set; }
        /// <summary>JSON of the work position, or a text when there is none or several.</summary>
        public string work { get; set; }
        public string ico { get; set; }
    }
}
