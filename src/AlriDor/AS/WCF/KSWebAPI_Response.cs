/*
 * Data contract for a WebAPI reply, carrying a timestamp, status code, message, error flag, code
 * and texts, and a Data payload string.
 */
using System;
using System.Runtime.Serialization;

#nullable disable
namespace AlriDor.AS.WCF;

[DataContract]
public class KSWebAPI_Response
{
  [DataMember]
  public DateTime ResponseDatetime;
  [DataMember]
  public string StatusCode;
  [DataMember]
  public string Message;
  [DataMember]
  public bool IsError;
  [DataMember]
  public int ErrorCode;
  [DataMember]
  public string ErrorMessage;
  [DataMember]
  public string ErrorText;
  [DataMember]
  public string Data;
}
