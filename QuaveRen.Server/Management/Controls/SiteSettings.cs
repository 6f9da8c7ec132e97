using QuaveRen.Server.Configuration;
using QuaveRen.Server.Diagnostics;
using System;
using System.Collections.Generic;
using System.Web;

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
    /// A missing section yields a new empty dictionary. Within a request the section is read
    /// once, so the setters change one dictionary that Apply stores.
    /// </summary>
    private static IDictionary<string, string> Settings
    {
      get
      {
        var items = HttpContext.Current?.Items;
        var settings = items?[SettingsItemKey] as IDictionary<string, string>;
        if (settings == null)
        {
          settings = new Dictionary<string, string>(ConfigurationService.Get(ConfigurationSection.SiteSettings)
            ?? new Dictionary<string, string>());
          if (items != null)
            items[SettingsItemKey] = settings;
        }
        return settings;
      }
    }

    /// <summary>
    /// The site address the server's mails link to (password recovery, distributed results);
    /// empty when the requests' own address is used.
    /// </summary>
    public static string NotificationLinkUrl
    {
      get
      {
        string value;
        return Settings.TryGetValue(NotificationLinkUrlKey, out value) ? value : string.Empty;
      }
      set => Settings[NotificationLinkUrlKey] = value ?? string.Empty;
    }

    /// <summary>
    /// Whether the storage keeps non-administrators from granting rights to the Everyone role.
    /// </summary>
    public static bool IsEveryoneRoleDisabled
    {
      get
      {
        string value;
        return Settings.TryGetValue(IsEveryoneRoleDisabledKey, out value) && bool.TrueString.Equals(value);
      }
      set => Settings[IsEveryoneRoleDisabledKey] = value.ToString();
    }

    /// <summary>
    /// Stores the settings changed in this request.
    /// </summary>
    public static void Apply()
    {
      ConfigurationService.Set(ConfigurationSection.SiteSettings, Settings);
      HttpContext.Current?.Items.Remove(SettingsItemKey);
    }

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
    private const string NotificationLinkUrlKey = "NotificationLinkUrl";
    private const string IsEveryoneRoleDisabledKey = "IsEveryoneRoleDisabled";
    private const string SettingsItemKey = "QuaveRen.Server.Management.Controls.SiteSettings";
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
