using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace QuaveRen.Server.Remoting.ControllerClient
{
  [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
  [DebuggerStepThrough]
  [DataContract(Name="ResourceQuery", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
  internal class ResourceQuery : IExtensibleDataObject
  {
    private ExtensionDataObject extensionDataField;
    private ResourceType TypeField;
    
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
    internal ResourceType Type
    {
      get
      {
        return this.TypeField;
      }
      set
      {
        this.TypeField = value;
      }
    }
  }
  
  [DebuggerStepThrough]
  [DataContract(Name="Resource", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
  [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
  internal class Resource : IExtensibleDataObject
  {
    private ExtensionDataObject extensionDataField;
    private string IdentifierField;
    private Dictionary<string, string> MetaDataField;
    private ResourceType TypeField;
    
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
    internal string Identifier
    {
      get
      {
        return this.IdentifierField;
      }
      set
      {
        this.IdentifierField = value;
      }
    }
    
    [DataMember]
    internal Dictionary<string, string> MetaData
    {
      get
      {
        return this.MetaDataField;
      }
      set
      {
        this.MetaDataField = value;
      }
    }
    
    [DataMember]
    internal ResourceType Type
    {
      get
      {
        return this.TypeField;
      }
      set
      {
        this.TypeField = value;
      }
    }
  }
  
  [DataContract(Name="ResourceIdentifier", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
  [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
  [DebuggerStepThrough]
  internal class ResourceIdentifier : IExtensibleDataObject
  {
    private ExtensionDataObject extensionDataField;
    private ResourceType TypeField;
    private string ValueField;
    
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
    internal ResourceType Type
    {
      get
      {
        return this.TypeField;
      }
      set
      {
        this.TypeField = value;
      }
    }
    
    [DataMember]
    internal string Value
    {
      get
      {
        return this.ValueField;
      }
      set
      {
        this.ValueField = value;
      }
    }
  }
}
