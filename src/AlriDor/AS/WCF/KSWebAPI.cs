/*
 * WCF service that answers select, insert, update and delete requests through one shared pipeline.
 * Each public operation forwards to _ProcessRequest with its OperationType. That method resolves
 * the calling user, writes a request audit, checks feature flags, and then either reads a
 * DataTable and turns it into JSON or passes change data to KSData.WriteData. Any exception is
 * turned into an error reply by _ProcessException, which masks SQL errors behind a fixed text and
 * creates AsServerException objects for event-log reporting. The feature flags are read lazily
 * through Globals.RAActive and Connectors, then cached per instance in tri-state int fields.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Security.Principal;
using System.Reflection;
using System.Xml.Serialization;
using System.Data;
using System.Diagnostics;

using AlriDor.Data;
using AlriDor.AS.ASClasses;
using AlriDor.KSDataAPI;

namespace AlriDor.AS.WCF
{
    /// <summary>
    /// AddressFilterMode.Any makes WCF accept messages no matter what their To address is, so the
    /// service still answers behind proxies or rewritten endpoint addresses.
    /// </summary>
    [ServiceBehavior(AddressFilterMode = AddressFilterMode.Any)]
    public class KSWebAPI : IKSWebAPI
    {
        /// <summary>
        /// Tri-state cache: -1 means not yet read, 1 means active, 0 means inactive. Each getter
        /// reads its flag only on first access and reuses the stored value for the rest of this
        /// instance's life.
        /// </summary>
        private int _IsWebAPIFree = -1;
        public bool IsWebAPIFree
        {
            get
            {
                if(this._IsWebAPIFree == -1)
                {
                    // Comparing with `!= false` gives the same result as the bool itself; it is
                    // then stored as 1 or 0.
                    this._IsWebAPIFree = Globals.RAActive("WEBAPI") != false ? 1 : 0;
                }

                return this._IsWebAPIFree == 1;
            }
        }

        private int _IsWebAPIReader = -1;
        public bool IsWebAPIReader
        {
            get
            {
                if (this._IsWebAPIReader == -1)
                {
                    this._IsWebAPIReader = Globals.RAActive("WEBAPI_READER") != false ? 1 : 0;
                }

                return this._IsWebAPIReader == 1;
            }
        }

        private int _IsWebAPIWriter = -1;
        public bool IsWebAPIWriter
        {
            get
            {
                if (this._IsWebAPIWriter == -1)
                {
                    this._IsWebAPIWriter = Globals.RAActive("WEBAPI_WRITER") != false ? 1 : 0;
                }

                return this._IsWebAPIWriter == 1;
            }
        }

        private int _IsMobilApp = -1;
        public bool IsMobilApp
        {
            get
            {
                if (this._IsMobilApp == -1)
                {
                    this._IsMobilApp = Globals.RAActive("MOBI_APP") != false ? 1 : 0;
                }

                return this._IsMobilApp == 1;
            }
        }

        private int _IsConnector = -1;
        public bool IsConnector
        {
            get
            {
                if (this._IsConnector == -1)
                {
                    // Unlike the other flags, this one comes from a new Connectors object rather
                    // than from Globals.RAActive; the result is cached the same way.
                    Connectors connectors = new Connectors();

                    this._IsConnector = connectors.IsActivated != false ? 1 : 0;
                }

                return this._IsConnector == 1;
            }
        }

        /// <summary>
        /// Defaults to Internal. Both _ProcessRequest and _GetDataRequest pass this value to
        /// KSData, and the Internal value opens extra checks in _ProcessRequest.
        /// </summary>
        private APIType _APIType = APIType.Internal;
        public APIType APIType
        {
            get { return this._APIType; }
            set { this._APIType = value; }
        }



        public KSWebAPI_Response GetData(KSWebAPI_Parameters aParam)
        {
            return this._ProcessRequest(aParam, OperationType.Select);
        }


        public KSWebAPI_Response InsertData(KSWebAPI_Parameters aParam)
        {
            return this._ProcessRequest(aParam, OperationType.Insert);
        }


        public KSWebAPI_Response UpdateData(KSWebAPI_Parameters aParam)
        {
            return this._ProcessRequest(aParam, OperationType.Update);
        }


        public KSWebAPI_Response DeleteData(KSWebAPI_Parameters aParam)
        {
            return this._ProcessRequest(aParam, OperationType.Delete);
        }


        /// <summary>
        /// All four public operations go through here. aUser overrides the identity taken from the
        /// security context. The request audit is written inside the try block, so failures there
        /// and all later failures are caught, and the response audit is always written. The only
        /// throw that escapes is the missing-user check.
        /// </summary>
        protected KSWebAPI_Response _ProcessRequest(KSWebAPI_Parameters aParam, OperationType aOperationType, string aUser = "")
        {
            KSWebAPI_Response aResponse = new KSWebAPI_Response();
            string _audit = String.Empty;
            string _user = String.Empty;

            if (String.IsNullOrEmpty(aUser))
            {
                // ServiceSecurityContext.Current is null when the binding carries no security, so
                // the null-conditionals leave _user null instead of throwing.
                _user = ServiceSecurityContext.Current?.PrimaryIdentity?.Name;
            }
            else
            {
                _user = aUser;
            }

            // An empty user is rejected unless the current customer is "ALRATO". This throw
            // happens before the try block, so it is neither logged nor turned into a reply.
            if (String.IsNullOrEmpty(_user) && !Zakaznik.IsCurrent("ALRATO"))
            {
                // This throw comes before the try block, so it reaches the WCF caller as a raw
                // fault and no audit record is written.
                throw new Exception("Nebyl zjištěn uživatel!");
            }

            string itemGroup = aParam.ItemGroup;
            string jsonSearchCriteria = aParam.JsonSearchCriteria;
            string jsonOptions = aParam.JsonOptions;

            KSData ksData = new KSData(this._APIType);
            ksData.DataValidationOnly = aParam.DataValidationOnly;

            try
            {
                // The request is audited before any licence check, so rejected calls are recorded
                // too.
                KSWebAPIAudit.WriteRequest(_user, itemGroup, aOperationType, aParam);

                if (aOperationType == OperationType.Select)
                {
                    // A read needs at least one of the five features. Example: Reader alone
                    // passes; if all five are off, the request fails here.
                    if (!this.IsWebAPIFree && !this.IsWebAPIReader && !this.IsWebAPIWriter && !this.IsMobilApp && !this.IsConnector)
                    {
                        throw new Exception("Požadovaná metoda není k dispozici. Není aktivováno některé z rozšíření: 'KS webAPI Free', 'KS webAPI Reader', 'KS webAPI Writer', 'Mobilní aplikace', 'Konektor'.");
                    }

                    // With only Free active, Internal reads are limited to "KmenoveUdaje".
                    // Example: itemGroup "Other" is rejected, but an empty itemGroup gets past
                    // this check and goes on to KSData.
                    if (this._APIType == APIType.Internal && this.IsWebAPIFree && !this.IsWebAPIReader && !this.IsWebAPIWriter && !this.IsConnector && !String.IsNullOrEmpty(itemGroup) && itemGroup != "KmenoveUdaje")
                    {
                        throw new Exception("Pro rozšíření 'KS webAPI Free' je povoleno čtení pouze pro skupinu údajů 'KmenoveUdaje'.");
                    }

                    // Calls the private method directly because the feature check in
                    // GetDataRequest has already been done above.
                    DataTable aDataTable = this._GetDataRequest(aParam, _user);

                    // An empty result leaves aResponse.Data unset and adds nothing to the audit,
                    // while StatusCode is still "200".
                    if (aDataTable.Rows.Count > 0)
                    {
                        string _returnData = ksData.GetJson(aDataTable);

                        aResponse.Data = _returnData;
                        _audit += " | ReturnDataRowsCount: " + aDataTable.Rows.Count + " | ReturnDataLength: " + _returnData.Length;
                    }
                }
                else
                {
                    // Connector activation is only worked out for Internal calls with a known
                    // user. Otherwise it stays false, and writes then depend on Writer or on
                    // MobilApp.
                    bool areConnectorsActivated = false;

                    if (this._APIType == APIType.Internal && !String.IsNullOrEmpty(_user))
                    {
                        Connectors connectors = new Connectors();
                        string connector = connectors.GetConnector(_user);

                        // Either condition is enough. When Globals.DbJeOstra is false, this alone
                        // allows writes. Otherwise Connector must be active and the user's
                        // connector must be non-empty and differ from
                        // Connectors.DefautConnector.Key. Example: user mapped to connector "X"
                        // with Connector active gives true.
                        areConnectorsActivated = !Globals.DbJeOstra || (this.IsConnector && !String.IsNullOrEmpty(connector) && connector != Connectors.DefautConnector.Key);
                    }

                    // Writes are allowed by Writer, by the mobile feature only when APIType is
                    // MobilApp, or by the connector result above. Free and Reader alone never
                    // allow writes.
                    if(     !(this.IsWebAPIWriter || (this.IsMobilApp && this._APIType == APIType.MobilApp) 
                        || areConnectorsActivated))
                    {
                        throw new Exception("Požadovaná metoda není k dispozici. Není aktivováno některé z rozšíření: 'KS webAPI Writer', 'Konektor'.");
                    }

                    string jsonChangeData = aParam.JsonChangeData;

                    // The reply returns whatever KSData exposes in JsonChangedData after the
                    // write. With DataValidationOnly set from the request, KSData receives that
                    // flag before this call.
                    ksData.WriteData(_user, itemGroup, jsonChangeData, jsonSearchCriteria, aOperationType, jsonOptions);

                    aResponse.Data = ksData.JsonChangedData;
                }

                // StatusCode is set only on the success path; the catch replaces the whole
                // response object.
                aResponse.StatusCode = "200";
            }
            catch (Exception e)
            {
                aResponse = this._ProcessException(e, _user);

                // DataAPIException messages are left out of the audit text; every other exception
                // gets its full text through Audit.GetTextMessage.
                if (!(e is DataAPIException))
                {
                    // V případě chyby V KSDataAPI.KSData vyhodí hlášku jen vlastní udělaný chybný text.
                    string exceptionStr = new Audit().GetTextMessage(e);
                    _audit += " | Exception: " + exceptionStr;
                }
            }

            // IsError is derived only from ErrorMessage, so a successful reply has IsError false
            // and an error reply has it true.
            aResponse.IsError = !String.IsNullOrEmpty(aResponse.ErrorMessage);
            aResponse.ResponseDatetime = DateTime.Now;

            KSWebAPIAudit.WriteResponse(_user, itemGroup, aOperationType, aResponse, _audit);

            return aResponse;
        }


        /// <summary>
        /// Builds a fresh error reply. Defaults are StatusCode "500", ErrorCode 500 and both text
        /// fields set to the exception message. A DataAPIException supplies its own code and text,
        /// and an SQL error anywhere in the chain overrides all of these with code 512 and a fixed
        /// message.
        /// </summary>
        protected KSWebAPI_Response _ProcessException(Exception aException, string aUser)
        {
            KSWebAPI_Response aResponse = new KSWebAPI_Response();

            aResponse.ErrorMessage = aException.Message;
            aResponse.StatusCode = "500";
            aResponse.ErrorCode = 500;
            aResponse.ErrorText = aException.Message;

            if (aException is DataAPIException)
            {
                DataAPIException dataAPIException = (DataAPIException)aException;
                aResponse.ErrorCode = ((int)dataAPIException.Code);
                aResponse.ErrorText = dataAPIException.Text;
            }

            bool isSqlException = false;
            string dataBaseError = "Vyskytla se databázová chyba. Více informací je uvedeno v EventLogu systému windows u správce webové služby KS webAPI.";

            if (aException is System.Data.SqlClient.SqlException)
            {
                isSqlException = true;
                aResponse.ErrorMessage = dataBaseError;
                aResponse.ErrorText = dataBaseError;
                aResponse.ErrorCode = 512;

                // The AsServerException is created with EventLogEntryType.Error and then neither
                // kept nor thrown. The caller only ever sees dataBaseError, never the SQL text.
                AsServerException asExc = new AsServerException("Uživatel '" + aUser + "'. " + dataBaseError, aException, aException.StackTrace, System.Diagnostics.EventLogEntryType.Error);
            }
            else
            {
                // Pokud je systémová chyba v InnerException, pak update přes WebAPI nepracuje správně.
                for (Exception ke = aException.InnerException; ke != null; ke = ke.InnerException)
                {
                    if (ke is System.Data.SqlClient.SqlException)
                    {
                        isSqlException = true;
                        aResponse.ErrorMessage = dataBaseError;
                        aResponse.ErrorText = dataBaseError;
                        aResponse.ErrorCode = 512;

                        AsServerException asExc = new AsServerException("Uživatel '" + aUser + "'. " + dataBaseError, aException, aException.StackTrace, System.Diagnostics.EventLogEntryType.Error);
                        break;
                    }
                }
            }

            if (!isSqlException)
            {
                // For a type-load failure, the loader messages are joined with spaces. If the
                // array is empty the joined string stays empty, so the message and codes are left
                // unchanged and no AsServerException is created.
                if (aException is System.Reflection.ReflectionTypeLoadException)
                {
                    System.Exception[] loaderExceptions = ((System.Reflection.ReflectionTypeLoadException)aException).LoaderExceptions;

                    if (loaderExceptions != null)
                    {
                        string loaderException = String.Empty;

                        foreach (Exception e in loaderExceptions)
                        {
                            loaderException += e.Message + " ";
                        }

                        if (!String.IsNullOrEmpty(loaderException))
                        {
                            loaderException = "LoaderExceptions [" + loaderException + "]";
                            // Only ErrorMessage gets the pointer to the event log; ErrorText keeps
                            // the plain exception message.
                            aResponse.ErrorMessage = aException.Message + ". Více informací je uvedeno v EventLogu systému windows u správce webové služby.";

                            AsServerException asExc = new AsServerException("Uživatel '" + aUser + "'. " + loaderException, aException, aException.StackTrace, System.Diagnostics.EventLogEntryType.Error);
                        }
                    }
                }
                else
                {
                    // A DataAPIException is not reported through AsServerException; any other
                    // non-SQL exception, apart from the type-load case above, is.
                    if (!(aException is DataAPIException))
                    {
                        AsServerException asExc = new AsServerException("Chyba při volání KS WebAPI. Uživatel '" + aUser + "'.", aException, aException.StackTrace, System.Diagnostics.EventLogEntryType.Error);
                    }
                }
            }

            return aResponse;
        }

        /// <summary>
        /// Získání dat u příslušného item groupu v určitém rozsahu a s určitým filtrem.
        /// </summary>
        /// <param name="aParam">Parametry volání na WebAPI.</param>
        protected DataTable GetDataRequest(KSWebAPI_Parameters aParam, string aUser = "")
        {
            // Repeats the read feature check from _ProcessRequest for callers that come in through
            // this method instead.
            if (!this.IsWebAPIFree && !this.IsWebAPIReader && !this.IsWebAPIWriter && !this.IsMobilApp && !this.IsConnector)
            {
                throw new Exception("Požadovaná metoda není k dispozici. Není aktivováno některé z rozšíření: 'KS webAPI Free', 'KS webAPI Reader', 'KS webAPI Writer', 'Mobilní aplikace', 'Konektor'.");
            }

            return this._GetDataRequest(aParam, aUser);
        }

        private DataTable _GetDataRequest(KSWebAPI_Parameters aParam, string aUser = "")
        {
            KSData ksData = new KSData(this.APIType);

            string itemGroup = aParam.ItemGroup;
            string jsonSearchCriteria = aParam.JsonSearchCriteria;
            string jsonOptions = aParam.JsonOptions;

            // Items must list at least one column name; null, empty or whitespace input is
            // rejected before KSData is created.
            if (String.IsNullOrWhiteSpace(aParam.Items))
            {
                throw new Exception("Není zadán seznam položek, které mají být vráceny.");
            }

            // Splits on commas and trims each part. Example: "a, b ,c" becomes ["a","b","c"].
            // "a,,b" keeps an empty entry, which is passed on to KSData.GetData as it is.
            string[] items = Array.ConvertAll(aParam.Items.Split(','), p => p.Trim());

            return ksData.GetData(aUser, itemGroup, items, jsonSearchCriteria, jsonOptions);
        }

        private void _ClearCache()
        {
            // Empties CacheInfo. This does not reset the per-instance feature flag fields.
            CacheInfo.Clear();
        }
    }
}
