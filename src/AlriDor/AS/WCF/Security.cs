/*
 * Checks WebAPI credentials against the webapi_users table. Authenticate loads the stored hash and
 * salt for the user name, hashes the supplied password with that salt, and compares the results.
 * On a database error or a mismatch it writes an audit entry and throws FaultException.
 * AuthenticateRestApi wraps it to return a status string instead of throwing.
 */
using AlriDor.AS.ASClasses;
using AlriDor.Data;
using AlriDor.KSDataAPI;
using System;
using System.Data;
using System.Diagnostics;
using System.ServiceModel;

#nullable disable
namespace AlriDor.AS.WCF;

public class Security
{
  public static void Authenticate(string aUserName, string aPassword)
  {
    // The two placeholders differ, so when no row matches the user name the final comparison fails
    // and an unknown user is rejected exactly like a wrong password.
    string storedHash = "1";
    string passwordHash = "2";
    try
    {
      string aSql = "SELECT heslo, pws FROM webapi_users WHERE uzivatel = @userName";
      ParametryPrikazu aPar = new ParametryPrikazu();
      aPar.Add(new KSParameter("userName", aUserName));
      DataTable data = SqlPrikaz.ExecuteCommand(aSql, true, ref aPar);
      if (data.Rows.Count > 0)
      {
        storedHash = GetNullOrData.GetString(data.Rows[0]["heslo"]);
        string salt = GetNullOrData.GetString(data.Rows[0]["pws"]);
        passwordHash = HashAndCryptoClass.GenerateSaltedHashBase64(aPassword, salt);
      }
    }
    catch (Exception ex)
    {
      // Any failure while querying or hashing is audited and logged, then reported with one
      // generic fault.
      KSWebAPIAudit.WriteAuthenticate(aUserName, "Vyskytla se chyba při ověřování uživatele! " + ex.Message, true);
      new AsServerException(ex, EventLogEntryType.Error);
      throw new FaultException("Vyskytla se chyba při ověřování uživatele!");
    }
    if (passwordHash == storedHash)
      return;
    KSWebAPIAudit.WriteAuthenticate(aUserName, "Neznámé uživatelské jméno nebo chybné heslo!", true);
    throw new FaultException("Neznámé uživatelské jméno nebo chybné heslo!");
  }

  public static string AuthenticateRestApi(string aUserName, string aPassword)
  {
    try
    {
      Security.Authenticate(aUserName, aPassword);
    }
    catch (FaultException ex)
    {
      // The fault's message becomes the return value, so callers get the failure text instead of
      // an exception.
      return ex.Message;
    }
    return "Autentizován";
  }
}
