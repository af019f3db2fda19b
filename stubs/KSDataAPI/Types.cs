// Stand-in for the HR system's data API (AlriDor.KSDataAPI): the enums and the exception that the
// service layer uses with KSData.
using System;

namespace AlriDor.KSDataAPI
{
    /// <summary>Who calls the data API.</summary>
    public enum APIType
    {
        Internal = 0,
        WebAPI = 1,
        MobilApp = 2,
        Tablet = 3,
        Json = 4,
    }

    /// <summary>What a request does with an item group.</summary>
    public enum OperationType
    {
        Select = 0,
        Insert = 1,
        Update = 2,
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
