using System;
using System.ServiceModel;

using AlriDor.AS.ASClasses;
using AlriDor.KSDataAPI;

namespace AlriDor.AS.WCF
{
    /// <summary>
    /// Standalone insert handler. It does not run the licence checks or the request and reply
    /// logging done in KSWebAPI._ProcessRequest.
    /// </summary>
    public class InsertData
    {
        public KSWebAPI_Response Insert(KSWebAPI_Parameters aParam)
        {
            KSWebAPI_Response aResponse = new KSWebAPI_Response();

            // This throws if there is no security context, because it does not use the
            // null-conditional form that _ProcessRequest uses.
            string uzivatel = ServiceSecurityContext.Current.PrimaryIdentity.Name;
            string itemGroup = aParam.ItemGroup;
            string jsonChangeData = aParam.JsonChangeData;

            // The API type is fixed to Internal here and is not taken from the caller.
            KSData ksData = new KSData(APIType.Internal);

            try
            {
                // The search criteria are passed as an empty string, so the insert has no filter.
                ksData.WriteData(itemGroup, jsonChangeData, string.Empty, OperationType.Insert);
            }
            catch (Exception e)
            {
                // This generic database message takes the place of the raw SQL text whenever a
                // SqlException is thrown directly or found in the inner chain.
                string sqlServerStr = "Chyba při načítání údajů z databáze. Více informací naleznete v EventLogu u správce webové služby.";
                // The raw exception message is the default. It stays in the reply for any non-SQL fault.
                aResponse.ErrorMessage = e.Message;
                aResponse.StatusCode = "500";

                // A direct SqlException is written to the event log and masked like an inner one.
                if (e is System.Data.SqlClient.SqlException)
                {
                    aResponse.ErrorMessage = sqlServerStr;
                    AsServerException asExc = new AsServerException("Uživatel '" + uzivatel + "'. " + sqlServerStr, e, e.StackTrace, System.Diagnostics.EventLogEntryType.Error);
                }
                else
                {
                    // Pokud je systémová chyba v InnerException, pak update přes WebAPI nepracuje správně.
                    for(Exception ke = e.InnerException; ke != null; ke = ke.InnerException)
                    {
                        // The whole inner chain is walked, so a SqlException wrapped at any depth
                        // is still found. The break stops at the first one so it is logged only
                        // once.
                        if(ke is System.Data.SqlClient.SqlException)
                        {
                            aResponse.ErrorMessage = sqlServerStr;
                            AsServerException asExc = new AsServerException("Uživatel '" + uzivatel + "'. " + sqlServerStr, e, e.StackTrace, System.Diagnostics.EventLogEntryType.Error);
                            break;
                        }
                    }
                }
            }

            // IsError depends only on ErrorMessage being non-empty. A fault whose message is empty
            // is therefore not reported as an error.
            aResponse.IsError = !String.IsNullOrEmpty(aResponse.ErrorMessage);
            aResponse.ResponseDatetime = DateTime.Now;

            return aResponse;
        }
    }
}
