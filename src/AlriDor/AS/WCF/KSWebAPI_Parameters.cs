/*
 * Data contract for a WebAPI request: item group, items, and JSON strings for search criteria,
 * change data and options.
 */
using System.Runtime.Serialization;

#nullable disable
namespace AlriDor.AS.WCF;

[DataContract]
public class KSWebAPI_Parameters
{
  [DataMember]
  public string ItemGroup;
  [DataMember]
  public string Items;
  [DataMember]
  public string JsonSearchCriteria;
  [DataMember]
  public string JsonChangeData;
  [DataMember]
  public string JsonOptions;
  /// <summary>
  /// A false value is left out of the serialized output.
  /// </summary>
  [DataMember(EmitDefaultValue = false)]
  public bool DataValidationOnly;
}
