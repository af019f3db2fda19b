/*
 * Applies an update request by passing the parameters' item group, JSON change data and search
 * criteria to KSData.WriteData with OperationType.Update. Every exception is turned into an error
 * response rather than rethrown. A SqlException, whether top-level or nested among inner
 * exceptions, gets a generic message in the response and is logged with the caller's name. Any
 * other exception passes its own message through.
 */
using AlriDor.AS.ASClasses;
using AlriDor.KSDataAPI;
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.ServiceModel;

#nullable disable
namespace AlriDor.AS.WCF;

public class UpdateData
{
  public KSWebAPI_Response Update(KSWebAPI_Parameters aParam)
  {
    KSWebAPI_Response ksWebApiResponse = new KSWebAPI_Response();
    // The caller's primary identity name from the WCF security context, used only in logged
    // messages.
    string uzivatel = ServiceSecurityContext.Current.PrimaryIdentity.Name;
    string itemGroup = aParam.ItemGroup;
    string jsonChangeData = aParam.JsonChangeData;
    string jsonSearchCriteria = aParam.JsonSearchCriteria;
    KSData ksData = new KSData(APIType.WebAPI, "");
    try
    {
      ksData.WriteData(itemGroup, jsonChangeData, jsonSearchCriteria, OperationType.Update, null);
    }
    catch (Exception ex1)
    {
      string sqlServerStr = "Chyba při načítání údajů z databáze. Více informací naleznete v EventLogu u správce webové služby.";
      ksWebApiResponse.ErrorMessage = ex1.Message;
      // Status 500 is set for every failure; on success StatusCode stays null.
      ksWebApiResponse.StatusCode = "500";
      if (ex1 is SqlException)
      {
        ksWebApiResponse.ErrorMessage = sqlServerStr;
        AsServerException asServerException = new AsServerException("Uživatel '" + uzivatel + "'. " + sqlServerStr, ex1, ex1.StackTrace, EventLogEntryType.Error);
      }
      else
      {
        // Walks the inner-exception chain and stops at the first SqlException, so a wrapped
        // database error is masked the same way as a direct one.
        for (Exception innerException = ex1.InnerException; innerException != null; innerException = innerException.InnerException)
        {
          if (innerException is SqlException)
          {
            ksWebApiResponse.ErrorMessage = sqlServerStr;
            AsServerException asServerException = new AsServerException("Uživatel '" + uzivatel + "'. " + sqlServerStr, ex1, ex1.StackTrace, EventLogEntryType.Error);
            break;
          }
        }
      }
    }
    // IsError follows from whether an error message was set, so a successful write leaves it
    // false.
    ksWebApiResponse.IsError = !string.IsNullOrEmpty(ksWebApiResponse.ErrorMessage);
    ksWebApiResponse.ResponseDatetime = DateTime.Now;
    return ksWebApiResponse;
  }
}
