/*
 * Declares the web API audit writer and the data carriers the service exchanges. KSWebAPIAudit
 * formats request, response and authentication lines and hands each one to a new Audit instance,
 * which decides whether auditing is on and supplies the log directory. Every call targets the same
 * file, whose name is built from ASInfo.ServiceName. NotificationWrapper, OutputResult, SqlHelper
 * and NakladovaTransakceMezd are data contracts for serialization. EParam is a plain property bag
 * without contract attributes. NakladovaTransakceMezd turns any null assigned to its string
 * properties into an empty string.
 */
using AlriDor.AS.ASClasses;
using AlriDor.KSDataAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Web;
using System.Xml.Serialization;
using System.IO;

namespace AlriDor.AS.WCF
{
    #region KSWebAPI_Audit

    /// <summary>
    /// Holds only static members, each creating its own Audit objects, so no state is shared
    /// between calls.
    /// </summary>
    public class KSWebAPIAudit 
    {
        /// <summary>
        /// The user name is passed to the path helper but is not used there, so this overload
        /// writes to the same file as the one without a user.
        /// </summary>
        public static void Write(string aUserName, string aMessage, bool aIsErr = false)
        {
            Audit l_audit = new Audit();
            // A fresh Audit is created per call, and nothing is written when it reports auditing
            // as disabled.
            if (l_audit.IsEnabled == false) { return; }

            string l_aud_name_with_path = _GetFileNameWithPath(aUserName);
            l_audit.WriteToLogFile(aMessage, l_aud_name_with_path, aIsErr);
        }

        /// <summary>
        /// WriteRequest, WriteResponse and WriteAuthenticate all end up here, because a (string) or
        /// (string, bool) call resolves to this overload.
        /// </summary>
        public static void Write(string aMessage, bool aIsErr = false)
        {
            Audit l_audit = new Audit();
            if (l_audit.IsEnabled == false) { return; }

            string l_aud_name_with_path = _GetFileNameWithPath();
            l_audit.WriteToLogFile(aMessage, l_aud_name_with_path, aIsErr);
        }

        /// <summary>
        /// aParam must not be null, because its JsonSearchCriteria is read unconditionally.
        /// </summary>
        public static void WriteRequest(string aUserName, string aItemGroup, OperationType aOperationType, KSWebAPI_Parameters aParam)
        {
            string l_searchCriteria = string.Empty;
            if (!String.IsNullOrWhiteSpace(aParam.JsonSearchCriteria))
            {
                l_searchCriteria = aParam.JsonSearchCriteria;
            }

            // Only the length of the search criteria is logged, not its content. A null or
            // whitespace-only value is logged as 0.
            Write(String.Format("| Request | UserName: {0} | ItemGroup: {1} | OperationType: {2} | SearchCriteriaLength: {3}",
                aUserName, aItemGroup, aOperationType.ToString(), l_searchCriteria.Length));
        }

        public static void WriteResponse(string aUserName, string aItemGroup, OperationType aOperationType, KSWebAPI_Response aResponse, string aInfo)
        {
            // The logged text is the error message for errors and the normal message otherwise.
            string l_response_info = aResponse.IsError ? aResponse.ErrorMessage : aResponse.Message;
            string Message = string.Format("| Response | UserName: {0} | ItemGroup: {1} | OperationType: {2} | StatusCode: {3} | IsError: {4} | Message: {5}",
                                            aUserName, aItemGroup, aOperationType.ToString(), aResponse.StatusCode, aResponse.IsError, l_response_info);

            // aInfo must not be null, because its Length is read. It is appended directly, with no
            // separator.
            if (aInfo.Length > 0)
            {
                Message = Message + aInfo;
            }

            // The response's IsError flag is passed on as the entry's error flag.
            Write(Message, aResponse.IsError);
        }

        public static void WriteAuthenticate(string aUserName, string aMessage, bool aIsError = false)
        {
            string l_user_name = aUserName;
            // A null user name is logged as the literal text "NULL".
            if (aUserName == null)
            {
                l_user_name = "NULL";
            }

            Write(String.Format("| Authenticate | UserName: {0} | IsError: {1} | Message: {2}", l_user_name, aIsError, aMessage), aIsError);
        }

        /// <summary>
        /// Combines the Audit log directory with the file name "KSAS__" plus the service name plus
        /// "_N73.log". The aUserName parameter plays no part.
        /// </summary>
        private static string _GetFileNameWithPath(string aUserName)
        {
            string l_file_name_with_path = String.Format("KSAS__{0}_N73.log", ASInfo.ServiceName);
            string l_directory_path = string.Empty;

            try
            {
                string l_log_dir_path = new Audit().LogPath;
                // A null or empty LogPath is returned unchanged, so the caller gets null or an
                // empty path rather than a bare file name.
                if (String.IsNullOrEmpty(l_log_dir_path))
                {
                    return l_log_dir_path;
                }

                l_directory_path = Path.Combine(l_log_dir_path, l_file_name_with_path);
            }
            catch (Exception e)
            {
                // If reading LogPath or combining the paths throws, the error goes to the event
                // log and an empty string is returned.
                EventLogWorker.PutToLog(e.Message, EventLogEntryType.Error);
            }


            return l_directory_path;
        }

        /// <summary>
        /// Builds the same path as the overload above, with the same null, empty and exception
        /// handling.
        /// </summary>
        private static string _GetFileNameWithPath()
        {
            string l_file_name_with_path = String.Format("KSAS__{0}_N73.log", ASInfo.ServiceName);
            string l_directory_path = string.Empty;

            try
            {
                string l_log_dir_path = new Audit().LogPath;
                if (String.IsNullOrEmpty(l_log_dir_path))
                {
                    return l_log_dir_path;
                }

                l_directory_path = Path.Combine(l_log_dir_path, l_file_name_with_path);
            }
            catch (Exception e)
            {
                EventLogWorker.PutToLog(e.Message, EventLogEntryType.Error);
            }


            return l_directory_path;
        }

    }

    #endregion KSWebAPI_Audit

    #region NOTIFICATIONS

    /// <summary>
    /// Fields rather than properties are the data members here, so they are serialized under these
    /// field names. The list members stay null unless the sender supplies them.
    /// </summary>
    [DataContract]
    public class NotificationWrapper
    {
        [DataMember]
        public string NotifNazev;

        [DataMember]
        public string NotifPredmet;

        [DataMember]
        public string NotifTelo;

        [DataMember]
        public short NotifTyp;

        [DataMember]
        public short NotifTypPodminky;

        [DataMember]
        public short NotifPerioda;

        [DataMember]
        public short NotifSvatky;

        [DataMember]
        public short NotifSqlTyp;

        [DataMember]
        public short NotifGrupa;

        [DataMember]
        public short NotifPriorita;

        [DataMember]
        public short NotifStorno;

        [DataMember]
        public short NotifAktivni;

        [DataMember]
        public short NotifPeriodaTyp;

        [DataMember]
        public DateTime? NotifSpustit;

        [DataMember]
        public DateTime? NotifDatumOd;

        [DataMember]
        public DateTime? NotifDatumDo;

        [DataMember]
        public string NotifCasOd;

        [DataMember]
        public string NotifCasDo;

        [DataMember]
        public List<string> NotifSqlPrikaz;
        [DataMember]
        public string AdresaOj;

        [DataMember]
        public string AdresaAdresa;

        [DataMember]
        public short AdresaTyp;

        [DataMember]
        public short AdresaOjTyp;

        [DataMember]
        public short AdresaVztah;

        [DataMember]
        public short AdresaCil;

        [DataMember]
        public int AdresaNotId;
        [DataMember]
        public List<string> AdresaSqlPrikaz;

        [DataMember]
        public List<AttachedFile> Attachments;
    }

    /// <summary>
    /// Carries an operation result in several encodings (JSON, XML or simple text) together with a
    /// status code and a success flag.
    /// </summary>
    [DataContract]
    public class OutputResult
    {
        [DataMember]
        public ResultCode Code { get; set; }

        [DataMember]
        public bool IsSuccessFull { get; set; }

        [DataMember]
        public string JsonValue { get; set; }

        [DataMember]
        public string XmlValue { get; set; }

        [DataMember]
        public string SimpleValue { get; set; }

        /// <summary>
        /// This enum is nested in OutputResult, so callers refer to it as OutputResult.ResultCode.
        /// </summary>
        public enum ResultCode
        {
            NotRunning,
            Waiting,
            Running,
            Stopped,
            Done,
            Successfull,
            Unseccessfull,
            Exception
        }
    }

    /// <summary>
    /// Pairs a SQL text with a SqlCommandType value.
    /// </summary>
    [DataContract]
    public class SqlHelper
    {
        [DataMember]
        public SqlCommandType OutputType { get; set; }

        [DataMember]
        public string SqlPrikaz { get; set; }

        public enum SqlCommandType
        {
            Scalar,
            Reader,
            NonQuery,
            Unknown
        }
    }

    #endregion NOTIFICATIONS

    #region EParams

    /// <summary>
    /// Carries no DataContract attributes, so it is not part of the contracts above. Every value
    /// except the last three is kept as a string.
    /// </summary>
    public class EParam
    {
        public string Polozka { get; set; }
        public string Hodnota { get; set; }
        public string PlatiOd { get; set; }
        public string PlatiDo { get; set; }
        public string Uzivatel { get; set; }
        public string Datum { get; set; }
        public short Sysko { get; set; }
        public decimal Skupina { get; set; }
        public int IdPodniku { get; set; }
    }

    #endregion EParams

    #region NakladoveTransakce

    /// <summary>
    /// Nákladová transakce mezd
    /// </summary>
    [DataContract]
    public class NakladovaTransakceMezd
    {
        /// <summary>
        /// These fields stay null until their property is first set, so a freshly constructed
        /// instance can still return null from its getters.
        /// </summary>
        private string _doklad,
                       _typUctu,
                       _ucet,
                       _mena,
                       _d1,
                       _d2,
                       _d3,
                       _d4,
                       _d5,
                       _profil,
                       _typProtiuctu,
                       _protiucet,
                       _od1,
                       _od2,
                       _od3,
                       _od4,
                       _od5,
                       _text;

        /// <summary>
        /// První část položky v dokladu
        /// </summary>
        [DataMember]
        public string Doklad
        {
            get
            {
                return _doklad;
            }
            set
            {
                // Each string setter below follows this pattern: assigning null stores an empty
                // string. For example, setting Doklad = null makes Doklad return "".
                _doklad = (value == null) ? "" : value;
            }
        }

        /// <summary>
        /// Typ účtu
        /// </summary>
        [DataMember]
        public string TypUctu
        {
            get
            {
                return _typUctu;
            }
            set
            {
                _typUctu = (value == null) ? "" : value;
            }
        }
        [DataMember]
        public string Ucet
        {
            get
            {
                return _ucet;
            }
            set
            {
                _ucet = (value == null) ? "" : value;
            }
        }
        /// <summary>
        /// The date and decimal members are plain auto-properties, defaulting to DateTime.MinValue
        /// and 0 when not set.
        /// </summary>
        [DataMember]
        public DateTime Datum
        {
            get;
            set;
        }
        [DataMember]
        public decimal CastkaMdMena
        {
            get;
            set;
        }
        [DataMember]
        public decimal CastkaDalMena
        {
            get;
            set;
        }
        [DataMember]
        public string Mena
        {
            get
            {
                return _mena;
            }
            set
            {
                _mena = (value == null) ? "" : value;
            }
        }
        [DataMember]
        public decimal CastkaMdczk
        {
            get;
            set;
        }
        [DataMember]
        public decimal CastkaDalczk
        {
            get;
            set;
        }
        [DataMember]
        public string D1
        {
            get
            {
                return _d1;
            }
            set
            {
                _d1 = (value == null) ? "" : value;
            }
        }
        [DataMember]
        public string D2
        {
            get
            {
                return _d2;
            }
            set
            {
                _d2 = (value == null) ? "" : value;
            }
        }
        [DataMember]
        public string D3
        {
            get
            {
                return _d3;
            }
            set
            {
                _d3 = (value == null) ? "" : value;
            }
        }
        [DataMember]
        public string D4
        {
            get
            {
                return _d4;
            }
            set
            {
                _d4 = (value == null) ? "" : value;
            }
        }
        [DataMember]
        public string D5
        {
            get
            {
                return _d5;
            }
            set
            {
                _d5 = (value == null) ? "" : value;
            }
        }
        [DataMember]
        public string Profil
        {
            get
            {
                return _profil;
            }
            set
            {
                _profil = (value == null) ? "" : value;
            }
        }
        [DataMember]
        public string TypProtiuctu
        {
            get
            {
                return _typProtiuctu;
            }
            set
            {
                _typProtiuctu = (value == null) ? "" : value;
            }
        }
        [DataMember]
        public string Protiucet
        {
            get
            {
                return _protiucet;
            }
            set
            {
                _protiucet = (value == null) ? "" : value;
            }
        }
        [DataMember]
        public string Od1
        {
            get
            {
                return _od1;
            }
            set
            {
                _od1 = (value == null) ? "" : value;
            }
        }
        [DataMember]
        public string Od2
        {
            get
            {
                return _od2;
            }
            set
            {
                _od2 = (value == null) ? "" : value;
            }
        }
        [DataMember]
        public string Od3
        {
            get
            {
                return _od3;
            }
            set
            {
                _od3 = (value == null) ? "" : value;
            }
        }

        [DataMember]
        public string Od4
        {
            get
            {
                return _od4;
            }
            set
            {
                _od4 = (value == null) ? "" : value;
            }
        }
        [DataMember]
        public string Od5
        {
            get
            {
                return _od5;
            }
            set
            {
                _od5 = (value == null) ? "" : value;
            }
        }
        [DataMember]
        public string Text
        {
            get
            {
                return _text;
            }
            set
            {
                _text = (value == null) ? "" : value;
            }
        }
    }

    #endregion NakladoveTransakce
}
