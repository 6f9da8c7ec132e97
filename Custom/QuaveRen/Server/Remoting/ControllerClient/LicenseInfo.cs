using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace QuaveRen.Server.Remoting.ControllerClient
{
  [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
  [DebuggerStepThrough]
  [DataContract(Name="LicenseInfo", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
  internal class LicenseInfo : IExtensibleDataObject
  {
    private ExtensionDataObject extensionDataField;
    private int DaysLeftField;
    private PackageCode PackageField;
    private string SerialKeyField;
    private LicenseStatus StatusField;
    
    public ExtensionDataObject ExtensionData
    {
      get
      {
        return this.extensionDataField;
      }
      set
      {
        this.extensionDataField = value;
      }
    }
    
    [DataMember]
    internal int DaysLeft
    {
      get
      {
        return this.DaysLeftField;
      }
      set
      {
        this.DaysLeftField = value;
      }
    }
    
    [DataMember]
    internal PackageCode Package
    {
      get
      {
        return this.PackageField;
      }
      set
      {
        this.PackageField = value;
      }
    }
    
    [DataMember]
    internal string SerialKey
    {
      get
      {
        return this.SerialKeyField;
      }
      set
      {
        this.SerialKeyField = value;
      }
    }
    
    [DataMember]
    internal LicenseStatus Status
    {
      get
      {
        return this.StatusField;
      }
      set
      {
        this.StatusField = value;
      }
    }
  }
}
