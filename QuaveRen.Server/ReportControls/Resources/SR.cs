namespace QuaveRen.Server.ReportControls.Resources {
  using System;


  /// <summary>
  ///   A strongly-typed resource class, for looking up localized strings, etc.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
  internal class SR {
    private static global::System.Resources.ResourceManager resourceMan;

    private static global::System.Globalization.CultureInfo resourceCulture;

    internal SR () {
    }

    /// <summary>
    ///   Returns the cached ResourceManager instance used by this class.
    /// </summary>
    internal static global::System.Resources.ResourceManager ResourceManager {
      get {
        if ( object.ReferenceEquals( resourceMan, null ) ) {
          global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager( "QuaveRen.Server.ReportControls.Resources.SR", typeof( SR ).Assembly );
          resourceMan = temp;
        }
        return resourceMan;
      }
    }

    /// <summary>
    ///   Overrides the current thread's CurrentUICulture property for all
    ///   resource lookups using this strongly typed resource class.
    /// </summary>
    internal static global::System.Globalization.CultureInfo Culture {
      get {
        return resourceCulture;
      }
      set {
        resourceCulture = value;
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to Help.
    /// </summary>
    internal static string DesignerControl_HelpLink {
      get {
        return ResourceManager.GetString( "DesignerControl_HelpLink", resourceCulture );
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to The ReportList control needs a proxy service ....
    /// </summary>
    internal static string ReportList_AddDefaultProxyProposal {
      get {
        return ResourceManager.GetString( "ReportList_AddDefaultProxyProposal", resourceCulture );
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to ReportList control designer.
    /// </summary>
    internal static string ReportList_MessageBoxCaption {
      get {
        return ResourceManager.GetString( "ReportList_MessageBoxCaption", resourceCulture );
      }
    }
  }
}
