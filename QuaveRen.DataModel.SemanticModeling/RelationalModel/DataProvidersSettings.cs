/*
 * Configuration element that holds the folder the plug-in DLLs are loaded from, plus a static
 * method that reads it.
 */
using System.Configuration;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel
{
  public class DataProvidersSettings : ConfigurationElement
  {
    [ConfigurationProperty("LocationPath", DefaultValue = @"..\DataProviders", IsRequired = false)]
    public string LocationPath
    {
      get { return (string)base["LocationPath"]; }
      set { base["LocationPath"] = value; }
    }

    public static string GetLocationPath()
    {
      var dataModelSection = ConfigurationManager.GetSection(DataModelSection.SectionGroup) as DataModelSection;
      if (dataModelSection == null)
      {
        // With no section at all this returns an empty string, which the registry replaces with
        // its own default; a section without the attribute yields the attribute's default instead.
        return string.Empty;
      }

      return dataModelSection.DataProvidersSettings.LocationPath;
    }
  }
}
