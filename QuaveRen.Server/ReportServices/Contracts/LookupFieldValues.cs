using System.Collections.Generic;
using System.Runtime.Serialization;


namespace QuaveRen.Server.ReportServices.Contracts
{
  /// <summary>
  /// Represents the values of a lookup dataset field
  /// </summary>
  [CollectionDataContract(Namespace = ServerNamespaces.Contracts)]
  [KnownType(typeof(int[]))]
  [KnownType(typeof(string[]))]
  [KnownType(typeof(float[]))]
  [KnownType(typeof(System.DateTime[]))]
  [KnownType(typeof(bool[]))]
  public class LookupFieldValues : List<object>
  {
  }
}
