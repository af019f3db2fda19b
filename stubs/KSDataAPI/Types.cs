// Stand-in for the HR system's data API (AlriDor.KSDataAPI): the enums and the exception that the
// service layer uses with KSData. The code spells one meaning several ways; those spellings share
// one value.
using System;

namespace AlriDor.KSDataAPI
{
    /// <summary>Who calls the data API.</summary>
    public enum APIType
    {
        Internal = 0,

        WebAPI = 1,
        KSWebAPI = WebAPI,
        WEB = WebAPI,
        API_KSYNet = WebAPI,
        ADC_WCF_API = WebAPI,

        MobilApp = 2,
        MobileApp = MobilApp,
        Mobile = MobilApp,
        MOBILE = MobilApp,
        mobi = MobilApp,

        Tablet = 3,

        Json = 4,
        JSON = Json,
    }

    /// <summary>What a request does with an item group.</summary>
    public enum OperationType
    {
        Select = 0,

        Insert = 1,
        INSERT = Insert,
        NEW = Insert,
        AddRecord = Insert,
        SetData = Insert,

        Update = 2,
        UPDATE = Update,
        EDIT = Update,

        Delete = 3,
    }

    /// <summary>Why the data API refused a request.</summary>
    public enum DataAPIErrorCode
    {
        MissingParameter = 1,
        UnknownItemGroup = 2,
        UnknownItem = 3,
        InvalidSearchCriteria = 4,
        InvalidChangeData = 5,
        InvalidValue = 6,
        Conflict = 7,
        OperationNotAllowed = 8,
    }

    /// <summary>
    /// A refusal by the data API. Text is meant for the caller and is also the exception message.
    /// </summary>
    public class DataAPIException : Exception
    {
        public DataAPIException(DataAPIErrorCode code, string text, Exception inner = null)
            : base(text, inner)
        {
            Code = code;
            Text = text;
        }

        public DataAPIErrorCode Code { get; }

        public string Text { get; }
    }
}
