/*
 * Keeps an in-memory list of logged-in sessions in a static field shared by all callers. LogIn
 * builds a session through MakeSeance, which accepts only instance number 0 and a check string
 * equal to the hex MD5 digest that GetControllCheck computes from machine name, process id, user
 * name and connection name. That check string plus a new GUID form the credential that
 * CheckAsCredential later validates and refreshes, expiring idle sessions, and that Disconnect
 * removes. Both of those catch every exception and return false.
 */
using AlriDor.AS.ASClasses;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

#nullable disable
namespace AlriDor.AS.WCF;

public class AsLoggerService
{
  /// <summary>
  /// Stays null until MakeSeance first passes its checks and creates it.
  /// </summary>
  public static List<Seance> SeznamUzivatelu = null;

  public static AsCredential LogIn(
    string pMachineName,
    int pMachineProcId,
    string pUserName,
    string pDbConnectName,
    string pControllCheckFromUser,
    int pInstanceNumber)
  {
    Seance seance = AsLoggerService.MakeSeance(pMachineName, pMachineProcId, pUserName, pDbConnectName, pControllCheckFromUser, pInstanceNumber);
    // A null session means the instance number or the check string was rejected.
    if (seance == null)
      throw new AsCredentialException();
    AsLoggerService.SeznamUzivatelu.Add(seance);
    return new AsCredential(pControllCheckFromUser, seance.UserGuid);
  }

  private static Seance MakeSeance(
    string pMachineName,
    int pMachineProcId,
    string pUserName,
    string pDbConnectName,
    string pControllCheckFromUser,
    int pInstanceNumber)
  {
    if (pInstanceNumber != 0)
      return null;
    // ProcessId records this server's own process, separate from the caller-supplied
    // pMachineProcId.
    int id = Process.GetCurrentProcess().Id;
    DateTime now = DateTime.Now;
    DateTime lastActivity = DateTime.Now;
    string controllCheck = AsLoggerService.GetControllCheck(pMachineName, pMachineProcId, pUserName, pDbConnectName);
    // Ordinal comparison, so the caller must send the identical uppercase hex string: 32
    // characters for the 16-byte digest.
    if (pControllCheckFromUser != controllCheck)
      return null;
    Guid userGuid = Guid.NewGuid();
    if (AsLoggerService.SeznamUzivatelu == null)
      AsLoggerService.SeznamUzivatelu = new List<Seance>();
    bool guidInUse;
    do
    {
      guidInUse = false;
      // A GUID counts as taken only when it is paired with the same check string.
      if (AsLoggerService.SeznamUzivatelu.Where<Seance>(x => x.UserGuid == userGuid && x.ControllCheckFromUser == pControllCheckFromUser).Count<Seance>() != 0)
      {
        guidInUse = true;
        userGuid = new Guid();
      }
    }
    while (guidInUse);
    return new Seance()
    {
      ProcessId = id,
      MachineName = pMachineName,
      MachineProcId = pMachineProcId,
      UserName = pUserName,
      DbConnectName = pDbConnectName,
      StartSession = now,
      LastActivity = lastActivity,
      ControllCheckFromUser = pControllCheckFromUser,
      UserGuid = userGuid
    };
  }

  public static bool Disconnect(string pSmallCheckSum, Guid pUserGuid)
  {
    AsCredential asCredential = new AsCredential(pSmallCheckSum, pUserGuid);
    try
    {
      // Before any login the list is null, so this lookup throws and the catch returns false.
      List<Seance> list = AsLoggerService.SeznamUzivatelu.Where<Seance>(x => x.ControllCheckFromUser == asCredential.SmallCheckSum && x.UserGuid == asCredential.UserGuid).ToList<Seance>();
      // No match counts as already disconnected and returns true; more than one match throws, and
      // the catch turns that into false.
      switch (list.Count<Seance>())
      {
        case 0:
          return true;
        case 1:
          return AsLoggerService.SeznamUzivatelu.Remove(list.FirstOrDefault<Seance>());
        default:
          throw new AsCredentialException(string.Format("Při odpojení uživatele z AS, bylo nalezeno více shodných přihlašovacíh tokenů Hash={0} Guid={1}", asCredential.SmallCheckSum, asCredential.UserGuid));
      }
    }
    catch (Exception ex)
    {
      new AsServerException(ex);
      return false;
    }
  }

  public static string GetControllCheck(
    string pMachineName,
    int pMachineProcId,
    string pUserName,
    string pDbConnectName)
  {
    // The fields are joined between fixed prefix and suffix literals, with the process id appended
    // as decimal text (1234 becomes "1234"). ASCII encoding turns non-ASCII characters into '?'
    // before hashing.
    byte[] hash = MD5.Create().ComputeHash(Encoding.ASCII.GetBytes("Alfa" + pMachineName + pMachineProcId.ToString() + pUserName + pDbConnectName + "KS-Program42"));
    StringBuilder stringBuilder = new StringBuilder();
    foreach (byte num in hash)
      stringBuilder.Append(num.ToString("X2"));
    return stringBuilder.ToString();
  }

  public static bool CheckAsCredential(
    string pSmallCheckSum,
    Guid pUserGuid,
    long pTimeOffsetToDisconnect)
  {
    try
    {
      List<Seance> list = AsLoggerService.SeznamUzivatelu.Where<Seance>(x => x.ControllCheckFromUser == pSmallCheckSum && x.UserGuid == pUserGuid).ToList<Seance>();
      // A missing session returns false, and duplicate matches throw inside the try, so they also
      // end as false.
      switch (list.Count<Seance>())
      {
        case 0:
          return false;
        case 1:
          Seance seance = list.FirstOrDefault<Seance>();
          if (seance == null)
            return false;
          // Example: with LastActivity at 10:00:00 and an offset of 300, the session expires after
          // 10:05:00 and is removed.
          if (seance.LastActivity.AddSeconds(pTimeOffsetToDisconnect) < DateTime.Now)
          {
            AsLoggerService.SeznamUzivatelu.Remove(seance);
            return false;
          }
          // Each successful check slides the idle window forward.
          seance.LastActivity = DateTime.Now;
          return true;
        default:
          throw new AsCredentialException();
      }
    }
    catch (Exception ex)
    {
      new AsServerException(ex);
      return false;
    }
  }
}
