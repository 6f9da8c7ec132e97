using System.Configuration;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel
{
  /// <summary>
  /// Configuration section read from the "quaveRen.server/dataModel" group; it holds only the
  /// data provider settings element.
  /// </summary>
  public class DataModelSection : ConfigurationSection
  {
    internal const string SectionGroup = "quaveRen.server/dataModel";

    internal const string DataProvidersSectionName = "dataProviders";

    [ConfigurationProperty(DataProvidersSectionName)]
    public DataProvidersSettings DataProvidersSettings
    {
      // The indexer key must match the attribute name on the property above, so both use the same
      // constant.
      get { return (DataProvidersSettings)this[DataProvidersSectionName]; }
      set { this[DataProvidersSectionName] = value; }
    }
  }
}
