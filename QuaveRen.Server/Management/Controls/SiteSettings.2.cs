using QuaveRen.Server.Configuration;
using QuaveRen.Server.Diagnostics;
using System;
using System.Collections.Generic;
namespace QuaveRen.Server.Management.Controls
{
  /// <summary>
  /// Portal site settings.
  /// </summary>
  public static class SiteSettings
  {
    /// <summary>
    /// Preview formats.
    /// </summary>
    public enum PreviewModes
    {
      /// <summary>
      /// Flash.
      /// </summary>
      Flash,
      /// <summary>
      /// Html5.
      /// </summary>
      HTML5,
      /// <summary>
      /// JSViewer.
      /// </summary>
      JSViewer
    };

    private const string PreviewModeKey = "PreviewMode";
    
    private static IConfiguration ConfigurationService
    {
      get
      {
        // A missing service is only traced; the null is still returned, so callers fail on the
        // dereference.
        var serv = ServiceFactory.Instance.Get<IConfiguration>();
        if (serv == null)
          DiagContext.Global.TraceError("The configuration service not found to get the site configuration.");
        return serv;
      }
    }

    private static IDictionary<string, string> Settings
    {
      // A missing Shell section reads as an empty dictionary, so the getter falls back to its
      // default.
      get { return ConfigurationService.Get(ConfigurationSection.Shell) ?? new Dictionary<string, string>(); }
    }

    /// <summary>
    /// Gets or sets a preview format mode.
    /// </summary>
    public static PreviewModes PreviewMode
    {
      get
      {
        string mode;
        // HTML5 is the default; if Enum.TryParse fails it resets result to 0, which is Flash, so
        // an unparseable stored value reads as Flash.
        var result = PreviewModes.HTML5;
        if (Settings.TryGetValue(PreviewModeKey, out mode))
          Enum.TryParse(mode, true, out result);
        return result;
      }
      set
      {
        // The section is read, changed and written back whole, so the value persists also when
        // the section is missing.
        var settings = Settings;
        settings[PreviewModeKey] = value.ToString();
        ConfigurationService.Set(ConfigurationSection.Shell, settings);
      }
    }
  }
}
