using QuaveRen.Server.Configuration;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.DI;
using System;
using System.Collections.Generic;

namespace QuaveRen.Server.Management.Controls
{
  /// <summary>
  /// The class provides access for site configuration.
  /// </summary>
  public static class SiteSettings
  {
    #region Properties

    private static IConfiguration ConfigurationService
    {
      get
      {
        var result = ServiceFactory.Instance.Get<IConfiguration>();
        // A missing service is only traced, and null is returned to the caller.
        if (result == null)
          DiagContext.Global.TraceError("The configuration service not found to get the site configuration.");

        return result;
      }
    }

    /// <summary>
    /// A missing section yields a new empty dictionary on each read.
    /// </summary>
    private static IDictionary<string, string> Settings =>
      ConfigurationService.Get(ConfigurationSection.SiteSettings)
      ?? new Dictionary<string, string>();

    public static PreviewModes PreviewMode
    {
      get
      {
        string value;
        // HTML5 is the mode when the key is absent. Parsing ignores case.
        var mode = PreviewModes.HTML5;
        if (Settings.TryGetValue(PreviewModeKey, out value))
          Enum.TryParse(value, true, out mode);

        return mode;
      }
      set => Settings[PreviewModeKey] = value.ToString();
    }

    #endregion

    #region Constants

    private const string PreviewModeKey = "PreviewMode";
    #endregion

    #region Enums
    public enum PreviewModes
    {
      Flash,
      HTML5,
      JSViewer
    }
    #endregion
  }
}
