/*
 * Hosts a Flash report designer inside an ASP.NET Web Forms page. The Designer control keeps its
 * settings in ViewState, registers client scripts and a zero-size focus element in OnInit, and
 * resolves embedded resource URLs in OnLoad. In OnPreRender it registers the keyboard script. At
 * render time it hands its settings, the browser culture and the user name to a FlashBuilder as
 * FlashVars. FlashBuilder turns them into object or embed markup, wrapped in a call to the client
 * RunFlash function for script-capable browsers, together with markup for the player installer.
 * DesignerControlDesigner provides the design-surface placeholder and offers to create the service
 * proxy file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.IO;
using System.Web.Configuration;
using System.ComponentModel.Design;
using System.Web;
using System.Drawing;
using System.Text;
using QuaveRen.Server.ReportControls.Resources;
using QuaveRen.Server.Management.Controls;
using EmbeddedResourceManager = QuaveRen.Server.Management.Resources.EmbeddedResourceManager;
using System.ComponentModel;
using System.Web.UI.WebControls;
using System.Globalization;
using System.Web.UI.HtmlControls;

namespace QuaveRen.Server.ReportControls
{
    /// <summary>
    /// Designer control.
    /// </summary>
    [ToolboxBitmap(typeof(Designer), "Resources.Images.Designer.ico")]
    [PersistChildren(false)]
    [Designer(typeof (DesignerControlDesigner))]
    [ParseChildren(true)]
    public sealed class Designer : Control
    {
        #region Fields
        /// <summary>
        /// Client id of the Flash element: Render writes it as the id property, and OnPreRender
        /// passes it to the KeyboardAdapter constructor.
        /// </summary>
        private const string DesignerId = "_sidewinderDesigner";
        /// <summary>
        /// Name of the global script variable that holds the KeyboardAdapter; the same name goes to
        /// the movie as a FlashVar, so both sides refer to one variable.
        /// </summary>
        private const string KeyboardAdapter = "_sidewinderDesignerKeyboardAdapter";
        /// <summary>
        /// Web resource URLs set by OnLoad and read by Render and ResourceModuleUrls; on a callback
        /// OnLoad returns early and they stay null.
        /// </summary>
        private string _playerProductInstall;
        private string _designer;
        private string _viewer;
        private string _embeddedDesignerResources;
        private string _embeddedViewerResources;
        /// <summary>
        /// Created in OnInit; OnPreRender reads its ClientID, so it must exist before prerender.
        /// </summary>
        private FocusElement _focusElement;
        #endregion

        #region Properties
        
        #region Designer integrated properties
            #region Behavior

        /// <summary>
        /// Gets the site root path.
        /// </summary>
        [Category("Behavior"), UrlProperty, DefaultValue(""),
        Description(@"The URL of the site root. The URL could be absolute.")]
        public string SiteRootPath
        {
            // A missing value reads as an empty string, matching the DefaultValue attribute.
            get { return (string)ViewState["SiteRootPath"] ?? string.Empty; }

            set { ViewState["SiteRootPath"] = value; }
        }

        /// <summary>
        /// Gets the path to the designer service.
        /// </summary>
        [Category("Behavior"), UrlProperty("*.svc"), DefaultValue("DesignerService.svc"),
         Description(@"The URL of the designer service for designer control to communicate with. The URL should be relative to the site root.")]
        public string DesignerServicePath
        {
            // Only null falls back to the default file name; an empty string set explicitly is
            // kept and sent as is.
            get { return (string)ViewState["DesignerServicePath"] ?? "DesignerService.svc"; }

            set { ViewState["DesignerServicePath"] = value; }
        }

        /// <summary>
        /// Gets the relative path to administrator site.
        /// </summary>
        [Category("Behavior"), DefaultValue("admin"),
        Description(@"The URL of the administrator site. The URL should be relative to the site root.")]
        public string AdminPath
        {
            // Only null falls back to "admin"; DiagnosticPagePath builds on whatever this returns.
            get { return (string)ViewState["AdminPath"] ?? "admin"; }

            set { ViewState["AdminPath"] = value; }
        }

        /// <summary>
        /// Gets the relative path to diagnostic page.
        /// </summary>
        [Category("Behavior"), Description(@"The URL of the diagnostic page. The URL should be relative to the admin path.")]
        public string DiagnosticPagePath
        {
            get
            {
                // A stored value, even an empty string, wins over the derived path.
                string diagnosticPagePath = (string)ViewState["DiagnosticPagePath"];
                if (diagnosticPagePath != null) return diagnosticPagePath;

                // Derives the path from AdminPath without doubling the slash: both "admin" and
                // "admin/" give "admin/diagnostics".
                if (AdminPath.EndsWith("/")) return AdminPath + "diagnostics";
                return AdminPath + "/diagnostics";
            }

            set { ViewState["DiagnosticPagePath"] = value; }
        }

        /// <summary>
        /// Gets the relative path to designer help page.
        /// </summary>
        [Category("Behavior"), Description(@"The URL of the help. The URL should be relative to the site root."), DefaultValue("Help")]
        public string DesignerHelpPath
        {
            get
            {
                // Null and empty both fall back to the help link from the resource strings, unlike
                // the other paths, where an empty value is kept.
                return !string.IsNullOrEmpty((string)ViewState["DesignerHelpPath"]) ? (string)ViewState["DesignerHelpPath"] : QuaveRen.Server.ReportControls.Resources.SR.DesignerControl_HelpLink;
            }

            set { ViewState["DesignerHelpPath"] = value; }
        }

        /// <summary>
        /// Gets the resource path for resource handler.
        /// </summary>
        [Category("Behavior"), Description(@"The URL of the resource handler. The URL should be relative to the site root.")]
        public string ResourcePath
        {
            get
            {
                // Only null falls back to Settings.TemporaryResourceUrl; an empty string is passed
                // on as is.
                return ViewState["ResourcePath"] == null ? Settings.TemporaryResourceUrl : (string)ViewState["ResourcePath"];
            }
            set
            {
                ViewState["ResourcePath"] = value;
            }
        }

        /// <summary>
        /// Gets or sets security token of authenticated user, useful in scenario when authentication UI should be hidden.
        /// </summary>
        [Category("Behavior"), Description(@"Security token of authenticated user, useful in scenario when authentication UI should be hidden.")]
        public string SecurityToken
        {
            // A missing token reads as an empty string, so Render always has a non-null value to
            // send.
            get => (string)ViewState["SecurityToken"] ?? "";
            set { ViewState["SecurityToken"] = value; }
        }

        /// <summary>
        /// Gets or sets the time interval in seconds to check status of render request.
        /// </summary>
        [Category("Behavior"), Description(@"The time interval in seconds to check status of render request."), DefaultValue(0)]
        public int RequestStatusCheckInterval
        {
            // Zero is the default when nothing is stored; Render sends the number formatted in
            // invariant culture.
            get => (int)(ViewState["RequestStatusCheckInterval"] ?? 0);
            set { ViewState["RequestStatusCheckInterval"] = value; }
        }
            #endregion
            #region Layout       
        /// <summary>
        /// Gets or sets the width of the Designer control.
        /// </summary>
        [DefaultValue(typeof(Unit), "600px"), Category("Layout"), Description("The control width.")]
        public Unit Width 
        {
            get
            {
                // Falls back to 600 pixels when unset; Unit.Empty can still be stored, and then
                // Render leaves out the width attribute and style.
                return (Unit)(ViewState["Width"] ?? Unit.Pixel(600));
            }

            set
            {
                ViewState["Width"] = value;
            }
        }

        /// <summary>
        /// Gets or sets which design elements should be hidden.
        /// </summary>
        [DefaultValue(DesignerElements.None), Category("Appearance"), Description("Defines UI elements to hide.")]
        public DesignerElements HiddenElements { get; set; }

        /// <summary>
        /// Gets or sets the height of the Designer control.
        /// </summary>
        [DefaultValue(typeof(Unit), "400px"), Category("Layout"), Description("The control height.")]
        public Unit Height 
        {
            get
            {
                // Falls back to 400 pixels when unset; an empty Unit is handled as for Width.
                return (Unit)(ViewState["Height"] ?? Unit.Pixel(400));
            }

            set
            {
                ViewState["Height"] = value;
            }
        }
           #endregion
            #region Templates
        /// <summary>
        /// Gets or sets the FlashNotInstalledTemplate.
        /// </summary>
        /// <value>The flashNotInstalledTemplate.</value>
        [PersistenceMode(PersistenceMode.InnerProperty), DefaultValue((string) null), Browsable(false), Description("The alternative content template."),
        TemplateContainer(typeof(SizableTemplateContainer))]
        public ITemplate FlashNotInstalledTemplate { get; set; }
            #endregion
        #endregion

        #region ReportViewer integrated properties
            #region AutoStart section
        /// <summary>
        /// Gets or sets id of the report that should be previewed or designed immediately after loading control.
        /// </summary>
        [DefaultValue((string) null), Category("Behavior"), Description(@"Id of the report that should be previewed or designed immediately after loading control."), PersistenceMode(PersistenceMode.Attribute)]
        public string ReportId { get; set; }

        /// <summary>
        /// Gets or sets the name of the report that should be previewed or designed immediately after loading control.
        /// </summary>
        [DefaultValue((string) null), Category("Behavior"), Description("The name of the report that should be previewed or designed immediately after loading control."), PersistenceMode(PersistenceMode.Attribute)]
        public string ReportName { get; set; }

        /// <summary>
        /// The action that should be undertaken immediately after loading control.
        /// </summary>
        [DefaultValue((string) null), Category("Behavior"), Description("The action that should be undertaken immediately after loading control."), PersistenceMode(PersistenceMode.Attribute)]
        public ReportAction ReportAction { get; set; }

        /// <summary>
        /// Gets or sets the SnapshotId.
        /// </summary>
        [DefaultValue((string) null), Category("Behavior"), Description("The SnapshotId that should be previewed from cache."), PersistenceMode(PersistenceMode.Attribute)]
        public string SnapshotId { get; set; }

        /// <summary>
        /// Gets or sets name/Id of the model that should be used for creation report immediately after loading control.
        /// </summary>
        [DefaultValue((string) null), Category("Behavior"), Description(@"Name/Id of the model that should be used for creation report immediately after loading control."), PersistenceMode(PersistenceMode.Attribute)]
        public string ModelName { get; set; }
            #endregion
            #region Appearance        
        /// <summary>
        /// Gets or sets WindowMode. <see cref="WindowMode"/>
        /// </summary>
        [DefaultValue(typeof(WindowMode), "Window"), Category("Appearance"), Description("Gets or sets possible values for transparency, layering, and positioning in the browser.")]
        public WindowMode WindowMode { get; set; }
        #endregion
        #endregion
        
        #endregion
        
        #region Constructors

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public Designer()
        {
        }

        #endregion
        
        #region Events

        /// <summary>
        /// Registers the client scripts and adds the focus element; at design time it returns
        /// before either, so nothing is added.
        /// </summary>
        protected override void OnInit(EventArgs args)
        {
            base.OnInit(args);

            if (DesignMode) return;

            // Each include is keyed, so several Designer controls on one page register each script
            // only once.
            RegisterClientScriptInclude("AC_OETagsJs", "QuaveRen.Server.ReportControls.Resources.AC_OETags.js");
            RegisterClientScriptInclude("KeyboardAdapterJs", "QuaveRen.Server.ReportControls.Resources.KeyboardAdapter.js");
            RegisterClientScriptInclude("CookiesJs", "QuaveRen.Server.ReportControls.Resources.Cookies.js");

            // The focus div gets tab index 1 while the movie is given tabindex -1 in Render, so
            // tabbing reaches this div; OnPreRender passes its ClientID to the KeyboardAdapter.
            Controls.Add(_focusElement = new FocusElement{TabIndex = 1});
        }

        /// <summary>
        /// OnLoad event has been raised.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            
            // Callbacks skip the rest of the setup, so the resource URL fields stay null for them.
            if (Page.IsCallback) return;

            // Switches the server form to multipart encoding, which HTML requires for posting file
            // contents; this needs Page.Form to exist.
            Page.Form.Enctype = "multipart/form-data";
            // Each URL points at a movie or resource module embedded in this assembly and served
            // through the web resource handler.
            _playerProductInstall = Page.ClientScript.GetWebResourceUrl(GetType(), "QuaveRen.Server.ReportControls.Resources.playerProductInstall.swf");
            _designer = Page.ClientScript.GetWebResourceUrl(GetType(), "QuaveRen.Server.ReportControls.Resources.Designer.swf");
            _viewer = Page.ClientScript.GetWebResourceUrl(GetType(), "QuaveRen.Server.ReportControls.Resources.GrapeCity.QuaveRen.Flash.v12.swf");
            _embeddedDesignerResources = Page.ClientScript.GetWebResourceUrl(GetType(), "QuaveRen.Server.ReportControls.Resources.Designer.Resources.swf");
            _embeddedViewerResources = Page.ClientScript.GetWebResourceUrl(GetType(), "QuaveRen.Server.ReportControls.Resources.GrapeCity.QuaveRen.Flash.v12.Resources.swf");
            
            // Marks the response as not cacheable.
            Page.Response.Cache.SetCacheability(HttpCacheability.NoCache);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // The initialization script is registered once per page under a fixed key, and only
            // for browsers that report ECMAScript support.
            if (this.Page.Request.Browser.EcmaScriptVersion.Major >= 1 && !this.Page.ClientScript.IsClientScriptBlockRegistered(typeof(Designer), "_sidewinderDesignerInitialize"))
            {
                var script = new StringBuilder();
                    
                // With a focus element client id of "ctl00_f" this emits var
                // _sidewinderDesignerKeyboardAdapter = new KeyboardAdapter('_sidewinderDesigner',
                // 'ctl00_f');
                script.AppendFormat("var {0} = new KeyboardAdapter('{1}', '{2}');",
                    KeyboardAdapter, DesignerId, _focusElement.ClientID).AppendLine();

                this.Page.ClientScript.RegisterClientScriptBlock(typeof(Designer), "_sidewinderDesignerInitialize", script.ToString(), true);
            }

            // The stylesheet goes into Page.Header when the page has a server-side head
            // element.
            string noflashStylesheetUrl = Page.ClientScript.GetWebResourceUrl(GetType(), "QuaveRen.Server.ReportControls.Resources.Designer.noflash.css");
            HtmlLink link = new HtmlLink { Href = noflashStylesheetUrl };
            link.Attributes["type"] = "text/css";
            link.Attributes["rel"] = "stylesheet";
            // Without a server-side head, the link is built but never added to the page.
            if (Page.Header != null) Page.Header.Controls.Add(link);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // When no template is given, the default alternative content is a user control
            // embedded in the assembly and loaded through its virtual path.
            ITemplate flashNotInstalledTemplate = FlashNotInstalledTemplate ?? new UserTemplate(EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.ReportControls.Resources.Designer.FlashNotInstalledTemplate.ascx"));
            
            // The template is instantiated during Render and added to Controls just before
            // base.Render, so it renders as a child after the focus element.
            var container = new SizableTemplateContainer{Width = Width, Height = Height};
            flashNotInstalledTemplate.InstantiateIn(container);
            Controls.Add(container);
            
            // The installer movie redirects back to the current absolute URL, and the container's
            // ClientID is what RunFlash receives as the fallback element id.
            var flashBuilder = new FlashBuilder
                {
                    Source = _designer, MIMEType = "application/x-shockwave-flash", 
                    ProductInstallUri = _playerProductInstall, ProductInstallRedirectUri = Page.Request.Url.AbsoluteUri, 
                    FlashNotInstalledElementID = container.ClientID
                };
            
            // FlashBuilder's attribute sets decide whether each key becomes an HTML attribute, a
            // param or is dropped.
            flashBuilder.Properties["classid"] = "clsid:D27CDB6E-AE6D-11cf-96B8-444553540000";
            flashBuilder.Properties["codebase"] = "http://fpdownload.macromedia.com/get/flashplayer/current/swflash.cab";
            flashBuilder.Properties["id"] = DesignerId;
            flashBuilder.Properties["name"] = "QuaveRen.Server.Designer";
            // Keeps the movie out of the tab order, so focus goes to the focus element instead.
            flashBuilder.Properties["tabindex"] = "-1";
            // An empty Unit leaves the attribute out; otherwise Unit.ToString gives text such as
            // "600px".
            if (!Width.IsEmpty) flashBuilder.Properties["width"] = Width.ToString();
            if (!Height.IsEmpty) flashBuilder.Properties["height"] = Height.ToString();
            flashBuilder.Properties["align"] = "middle";
            flashBuilder.Properties["quality"] = "high";
            flashBuilder.Properties["bgcolor"] = "#869ca7";
            flashBuilder.Properties["allowNetworking"] = "all";
            flashBuilder.Properties["allowScriptAccess"] = "always";
            flashBuilder.Properties["pluginspage"] = "http://www.adobe.com/go/getflashplayer";
            // The enum name is lowercased; for example, WindowMode.Window becomes "window".
            flashBuilder.Properties["wmode"] = WindowMode.ToString().ToLowerInvariant();

            // FlashProperties are serialized into the FlashVars string; null values, such as an
            // unset ReportId, are left out entirely.
            flashBuilder.FlashProperties["Designer"] = _designer;
            flashBuilder.FlashProperties["Viewer"] = _viewer;
            // The full request URL, including its query string, is passed as the application URL.
            flashBuilder.FlashProperties["ApplicationUrl"] = Page.Request.Url.ToString();
            flashBuilder.FlashProperties["KeyboardAdapter"] = KeyboardAdapter;

            flashBuilder.FlashProperties["SiteRootPath"] = SiteRootPath;
            flashBuilder.FlashProperties["DesignerServicePath"] = DesignerServicePath;
            flashBuilder.FlashProperties["PasswordRecoveryHandlerPath"] = Settings.PasswordRecoveryHandlerPath;
            flashBuilder.FlashProperties["AdminPath"] = AdminPath;
            flashBuilder.FlashProperties["DesignerHelpPath"] = DesignerHelpPath;
            flashBuilder.FlashProperties["DiagnosticPagePath"] = DiagnosticPagePath;
            flashBuilder.FlashProperties["ResourcePath"] = ResourcePath;
            // Invariant formatting keeps the number free of culture-specific digits or separators.
            flashBuilder.FlashProperties["RequestStatusCheckInterval"] = RequestStatusCheckInterval.ToString(CultureInfo.InvariantCulture);
            flashBuilder.FlashProperties["SecurityToken"] = SecurityToken.ToString(CultureInfo.InvariantCulture);

            flashBuilder.FlashProperties["ReportId"] = ReportId;
            flashBuilder.FlashProperties["ReportName"] = ReportName;
            // ReportAction is sent by its enum name, which is never null, so it is always present
            // in FlashVars.
            flashBuilder.FlashProperties["ReportAction"] = ReportAction.ToString();
            flashBuilder.FlashProperties["ModelName"] = ModelName;
            flashBuilder.FlashProperties["SnapshotId"] = SnapshotId;
            // ResolveUserCulture gives null when the request has no languages and an empty string
            // when parsing fails; null is dropped from FlashVars, while an empty string is sent as
            // "Culture=".
            var culture = ResolveUserCulture();
            flashBuilder.FlashProperties["Culture"] = culture;

            // Every specific culture name known to the server, joined with semicolons.
            flashBuilder.FlashProperties["Cultures"] = string.Join(";", GetSystemCultures());
            // HiddenElements is cast to byte and sent as one number, so a combination of flags
            // travels as its combined value.
            flashBuilder.FlashProperties["HiddenElements"] = ((byte)HiddenElements).ToString();
            // UserName is sent only when the page has a user.
            if (Page.User != null)
            {
                flashBuilder.FlashProperties["UserName"] = Page.User.Identity.Name;
            }

            // Any culture other than en-US, including null and empty, adds both resource module
            // URLs and a locale chain with underscores; "de-DE" gives "de_DE,en_US", and null
            // gives ",en_US".
            if (!string.Equals(culture, "en-US", StringComparison.OrdinalIgnoreCase))
            {
                flashBuilder.FlashProperties["resourceModuleURLs"] = string.Join(",", ResourceModuleUrls);
                flashBuilder.FlashProperties["localeChain"] = string.Join(",", (culture ?? string.Empty).Replace("-", "_"), "en_US");
            }

            flashBuilder.FlashProperties["transparencyPrintingHack"] = "true";

            // Children render first (the focus div, then the hidden container), followed by the
            // Flash markup chosen by the request's browser capabilities.
            base.Render(writer);
            writer.Write(flashBuilder.ToString(Page.Request.Browser));
        }
        #endregion

        #region Utility methods
        /// <summary>
        /// Adds a web-resource script include under the given key, only for browsers that report
        /// ECMAScript support.
        /// </summary>
        private void RegisterClientScriptInclude(string key, string resourceName)
        {
            if (DesignMode) return;

            if (Page.Request.Browser.EcmaScriptVersion.Major >= 1 && !Page.ClientScript.IsClientScriptBlockRegistered(key))
            {
                Page.ClientScript.RegisterClientScriptInclude(key, Page.ClientScript.GetWebResourceUrl(GetType(), resourceName));
            }
        }

        /// <summary>
        /// Takes the first Accept-Language entry, lowercased and trimmed, and returns the name of
        /// the culture ParseCulture maps it to.
        /// </summary>
        private static string ResolveUserCulture()
        {
            var languages = HttpContext.Current.Request.UserLanguages;
            // A missing header or an empty list gives null.
            if (languages == null || languages.Length == 0)
            {
                return null;
            }

            try
            {
                var language = languages[0].ToLowerInvariant().Trim();
                // When ParseCulture returns null, reading Name throws; the catch below turns that,
                // like any other exception, into an empty string.
                return ParseCulture(language).Name;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Maps a language tag to a culture, widening a neutral culture to a specific one where it
        /// can; returns null when no part of the tag is accepted.
        /// </summary>
        private static CultureInfo ParseCulture(string name)
        {
            CultureInfo info;
            try
            {
                info = new CultureInfo(name);
            }
            catch (ArgumentException)
            {
                info = null;
                // Scans right to left; each hyphen gives a shorter prefix, and the first prefix
                // the constructor accepts ends the loop. For "en-us-abc", "en-us" is tried first,
                // then "en".
                for (var length = name.Length - 1; length >= 0; length--)
                {
                    if ('-' == name[length])
                    {
                        try
                        {
                            info = new CultureInfo(name.Substring(0, length));
                            break;
                        }
                        catch (ArgumentException)
                        { }
                    }
                }

                if (info == null)
                    return null;
            }
            

            if (info != null)
            {
                // A neutral culture such as "de" is widened to a specific culture that has the
                // same three-letter ISO language name.
                if (info.IsNeutralCulture)
                {
                    var regionalCultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures).Where(t => t.ThreeLetterISOLanguageName == info.ThreeLetterISOLanguageName);
                    foreach (var regionalInfo in regionalCultures)
                    {
                        // Prefers the specific culture whose region code the original tag ends
                        // with, ignoring case. For "de", "de-DE" matches because "de" ends with
                        // "DE", while "de-AT" does not. The check uses the original name, not the
                        // shortened prefix.
                        var pos = regionalInfo.Name.LastIndexOf('-');
                        if (pos > 0 && name.EndsWith(regionalInfo.Name.Substring(pos + 1), StringComparison.InvariantCultureIgnoreCase))
                        {
                            return regionalInfo;
                        }
                    }

                    // With no suffix match, for example "de-xyz" after falling back to "de", it
                    // returns the first specific culture the runtime lists, or null if there is
                    // none.
                    return regionalCultures.FirstOrDefault();
                }
            }
        	return info;
        }
        #endregion

        #region Private methods

        private static string[] GetSystemCultures()
        {
            // Names of all specific cultures; Render joins them for the Cultures FlashVar.
            return CultureInfo.GetCultures(CultureTypes.SpecificCultures).Select(x => x.Name).ToArray();
        }
        #endregion

        #region Private properties
        private string[] ResourceModuleUrls
        {
            // Rebuilt on each read from the fields set in OnLoad, in the order designer resources,
            // then viewer resources.
            get { return new[] { _embeddedDesignerResources, _embeddedViewerResources }; }
        }
        #endregion

        #region Nested types

        /// <summary>
        /// Holds the alternative content template; Render hands its ClientID to FlashBuilder.
        /// </summary>
        private class SizableTemplateContainer : Control, INamingContainer
        {
            public Unit Width { get; set; }

            public Unit Height { get; set; }

            /// <summary>
            /// The outer div carries the id and starts hidden. The width and height styles are
            /// added before the second RenderBeginTag, so they apply to the inner div, and an empty
            /// Unit leaves that style out.
            /// </summary>
            protected override void Render(HtmlTextWriter writer)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
                writer.AddAttribute(HtmlTextWriterAttribute.Style, "display:none");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                if (!Width.IsEmpty)
                {
                    writer.AddStyleAttribute(HtmlTextWriterStyle.Width, Width.ToString());
                }
                if (!Height.IsEmpty)
                {
                    writer.AddStyleAttribute(HtmlTextWriterStyle.Height, Height.ToString());
                }
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                // Renders the instantiated template controls inside the sized inner div.
                base.Render(writer);
                writer.RenderEndTag();
                writer.RenderEndTag();
            }
        }

        #endregion
    }

    /// <summary>
    /// Design-time support for Designer: offers to create the designer service proxy file and draws
    /// a bordered placeholder on the design surface.
    /// </summary>
    sealed class DesignerControlDesigner : ControlDesignerBase
    {
        private const string DesignerServicePathDefault = "DesignerService.svc";
        private const string MessageBoxCaption = "Designer control designer";
        private const string MessageBoxProposal = "The Designer control needs to access proxy services for the QuaveRen 12 Server site. These proxies can be automatically added to your website as the .svc files. Would you like to add these files now?\r\nFor more information, please see the help for the AuthenticationServicePath and DesignerServicePath properties of the Designer control.";

        /// <summary>
        /// Prompts only when DesignerServicePath still has its default value and no proxy file of
        /// that name exists; a custom path or a No answer leaves the site unchanged.
        /// </summary>
        public override void Initialize(IComponent component)
        {
            base.Initialize(component);
            var designer = ((Designer)component);
            if (designer.DesignerServicePath != DesignerServicePathDefault)
			{
                return;
			}
            bool isProxyFileCreated = IsProxyFileCreated(DesignerServicePathDefault);
            if (isProxyFileCreated)
            {
                return;
            }

            // The prompt is a modal Windows Forms message box, so Initialize waits for the user's
            // answer.
            if (System.Windows.Forms.DialogResult.Yes != System.Windows.Forms.MessageBox.Show(MessageBoxProposal, MessageBoxCaption, System.Windows.Forms.MessageBoxButtons.YesNo))
            {
                return;
            }

			if (designer.DesignerServicePath == DesignerServicePathDefault)
			{
				// Creates the .svc file for the default name, bound to DesignerServiceProxy and
				// hosted through FlatWsdlServiceHostFactory.
				CreateServiceProxyFile(DesignerServicePathDefault, typeof(Servicing.DesignerServiceProxy), typeof(Servicing.FlatWsdlServiceHostFactory));
			}
        }

        /// <summary>
        /// Returns the markup of a bordered panel sized like the control, used as the design-time
        /// preview instead of the Flash markup.
        /// </summary>
        public override string GetDesignTimeHtml()
        {
            var builder = new StringBuilder();
            using (var stringWriter = new StringWriter(builder, CultureInfo.InvariantCulture))
            {
                using (var htmlWriter = new HtmlTextWriter(stringWriter))
                {
                    var designerControl = (Designer)ViewControl;
                    var panel = new Panel
                    {
                        Width = designerControl.Width,
                        Height = designerControl.Height,
                        BorderStyle = BorderStyle.Solid,
                        BorderWidth = Unit.Pixel(1)
                    };
                    // An empty height gets a 100-pixel fallback so the placeholder stays visible;
                    // an empty width is kept.
                    if (panel.Height.IsEmpty)
                    {
                        panel.Height = Unit.Pixel(100);
                    }
                    panel.RenderControl(htmlWriter);
                }
            }
            return builder.ToString();
        }
    }


#pragma warning disable 1591
    /// <summary>
    /// Collects HTML attributes in Properties and movie parameters in FlashProperties, then renders
    /// them as object or embed markup, wrapped in a RunFlash script call for script-capable
    /// browsers.
    /// </summary>
    class FlashBuilder
    {
        private readonly Dictionary<string, string> _properties;
        private readonly Dictionary<string, string> _flashProperties;

        public FlashBuilder()
        {
            _properties = new Dictionary<string, string>();
            _flashProperties = new Dictionary<string, string>();
        }

        public Dictionary<string, string> Properties
        {
            get { return _properties; }
        }

        public Dictionary<string, string> FlashProperties
        {
            get { return _flashProperties; }
        }

        public string FlashNotInstalledElementID { get; set; }

        public string Source { get; set; }

        public string MIMEType { get; set; }

        public string ProductInstallUri { get; set; }

        public string ProductInstallRedirectUri { get; set; }

        #region Overrided functions

        /// <summary>
        /// Uses the current request's browser when there is an HttpContext; otherwise it uses a
        /// freshly created capabilities object.
        /// </summary>
        public override string ToString()
        {
            if (HttpContext.Current != null)
            {
                return ToString(HttpContext.Current.Request.Browser);
            }
            return ToString(new HttpBrowserCapabilities());
        }

        /// <summary>
        /// Browsers that report an ECMAScript major version of 1 or more get the script form; all
        /// others get plain markup.
        /// </summary>
        public string ToString(HttpCapabilitiesBase browser)
        {
            if (browser.EcmaScriptVersion.Major >= 1)
            {
                return ToStringScript(browser);
            }
            return ToStringNoScript(browser);
        }

        #endregion

        #region Building functions
        private string ToStringScript(HttpCapabilitiesBase browser)
        {
            var sb = new StringBuilder();
            sb.AppendLine(@"<script language=""JavaScript"" type=""text/javascript"">");
            sb.AppendLine();
            // Passes the plain movie markup, the installer markup and the fallback element id to
            // RunFlash as single-quoted script string arguments.
            sb.AppendFormat(@"    RunFlash('{0}', '{1}', '{2}');", ToStringNoScript(browser), BuildProductInstall(browser), FlashNotInstalledElementID);
            sb.AppendLine(@"</script>");
            return sb.ToString();
        }

        /// <summary>
        /// Internet Explorer on a platform whose name contains "WIN" gets an object element; every
        /// other browser gets embed.
        /// </summary>
        private string ToStringNoScript(HttpCapabilitiesBase browser)
        {
            return browser.IsBrowser("IE") && browser.Platform.ToUpper().Contains("WIN")
                ? BuildObject()
                : BuildEmbed();
        }

        /// <summary>
        /// Writes type and the object-level keys as attributes of object, then the movie source,
        /// the other keys and FlashVars as param elements inside it.
        /// </summary>
        private string BuildObject()
        {
            var sb = new StringBuilder();

            var objectProps = new List<KeyValuePair<string, string>>();
            var embedProps = new List<KeyValuePair<string, string>>();

            objectProps.Add(new KeyValuePair<string, string>("type", MIMEType));
            embedProps.Add(new KeyValuePair<string, string>("movie", Source));
            foreach (var de in _properties)
            {
                // Keys in ObjectAttributes become object attributes, keys in neither set become
                // params, and keys only in EmbedAttributes, such as pluginspage, are dropped. With
                // Render's keys, classid, codebase, id, name, tabindex, width, height and align
                // become attributes; quality, bgcolor, allowNetworking, allowScriptAccess and
                // wmode become params.
                if (ObjectAttributes.Contains(de.Key)) objectProps.Add(de);
                else
                    if (!EmbedAttributes.Contains(de.Key)) embedProps.Add(de);
                // else do not save it to any hash because we don't need embed only attributes for object element
            }

            // FlashVars is appended after the loop, so it is always the last param.
            embedProps.Add(new KeyValuePair<string, string>("FlashVars", BuildFlashVars()));

            sb.Append("<object ");
            foreach (var p in objectProps) sb.AppendFormat(@"{0}=""{1}"" ", p.Key, p.Value);
            sb.Append(">");

            foreach (var p in embedProps) sb.AppendFormat(@"<param name=""{0}"" value=""{1}"" />", p.Key, p.Value);

            sb.Append("</object>");

            return sb.ToString();
        }

        /// <summary>
        /// Writes an embed element with every property inlined as an attribute, wrapped in a sized
        /// div when width or height is known.
        /// </summary>
        private string BuildEmbed()
        {
            var sb = new StringBuilder();

            string width = Width;
            string height = Height;
            string styles = "";
            if (!string.IsNullOrEmpty(width)) styles += "width: " + width + ";";
            if (!string.IsNullOrEmpty(height)) styles += "height: " + height + ";";
            // With width "600px" and height "400px", the wrapper style becomes "width:
            // 600px;height: 400px;".
            if (styles.Length > 0) sb.AppendFormat(@"<div style=""{0}"">", styles);
            
            sb.Append("<embed ");
            sb.AppendFormat(@"{0}=""{1}"" ", "src", Source);
            sb.AppendFormat(@"{0}=""{1}"" ", "type", MIMEType);
            
            foreach (var de in _properties)
            {
                // Keeps keys that are in EmbedAttributes or not in ObjectAttributes, so
                // object-only keys like classid and codebase are dropped while pluginspage and the
                // Flash params stay.
                if (EmbedAttributes.Contains(de.Key) || !ObjectAttributes.Contains(de.Key))
                    sb.AppendFormat(@"{0}=""{1}"" ", de.Key, de.Value);
            }
            sb.AppendFormat(@"{0}=""{1}""", "FlashVars", BuildFlashVars());
            sb.Append("/>");

            // The closing div is written under the same condition as the opening one, keeping the
            // markup balanced.
            if (styles.Length > 0) sb.Append(@"</div>");
            
            return sb.ToString();
        }

        private string GetProperty(string name)
        {
            // A missing key reads as null, which BuildEmbed treats as no size.
            return _properties.TryGetValue(name, out var value) ? value : null;
        }

        private string Width
        {
            get { return GetProperty("width"); }
        }

        private string Height
        {
            get { return GetProperty("height"); }
        }

        /// <summary>
        /// Skips entries with a null value, escapes each value with Uri.EscapeDataString and writes
        /// keys as they are; a SiteRootPath of "a b" becomes "SiteRootPath=a%20b".
        /// </summary>
        private string BuildFlashVars()
        {
            return string.Join("&",
                               _flashProperties.Where(pair => pair.Value != null)
                                               .Select(x => $"{x.Key}={Uri.EscapeDataString(x.Value)}")
                                               .ToArray());
        }

        /// <summary>
        /// Builds a second builder for the installer movie. It copies every HTML property,
        /// including id and size, but its FlashVars hold only the redirect URL, player type and
        /// title. It always renders without script, because its output becomes an argument inside
        /// the outer script call.
        /// </summary>
        private string BuildProductInstall(HttpCapabilitiesBase browser)
        {
            var fb = new FlashBuilder {Source = ProductInstallUri, MIMEType = "application/x-shockwave-flash"};

            foreach (var kvp in _properties)
            {
                fb.Properties[kvp.Key] = kvp.Value;
            }

            fb.FlashProperties["MMredirectURL"] = ProductInstallRedirectUri;
            // Internet Explorer on any platform gets "ActiveX"; every other browser gets "PlugIn".
            fb.FlashProperties["MMplayerType"] = browser.IsBrowser("IE") ? "ActiveX" : "PlugIn";
            fb.FlashProperties["MMdoctitle"] = "QuaveRen Report Portal - Flash Player Installation";

            return fb.ToStringNoScript(browser);
        }

        #endregion

        #region Attributes sets
        /// <summary>
        /// Attribute names written on the object element; the default comparer makes lookups
        /// case-sensitive.
        /// </summary>
        private static readonly HashSet<string> ObjectAttributes =
            new HashSet<string>(new[]
            {
                "id",
                "width",
                "height",
                "align",
                "vspace",
                "hspace",
                "class",
                "title",
                "accesskey",
                "name",
                "tabindex",
                "classid",
                "codebase",
                "onafterupdate",
                "onbeforeupdate",
                "onblur",
                "oncellchange",
                "onclick",
                "ondblClick",
                "ondrag",
                "ondragend",
                "ondragenter",
                "ondragleave",
                "ondragover",
                "ondrop",
                "onfinish",
                "onfocus",
                "onhelp",
                "onmousedown",
                "onmouseup",
                "onmouseover",
                "onmousemove",
                "onmouseout",
                "onkeypress",
                "onkeydown",
                "onkeyup",
                "onload",
                "onlosecapture",
                "onpropertychange",
                "onreadystatechange",
                "onrowsdelete",
                "onrowenter",
                "onrowexit",
                "onrowsinserted",
                "onstart",
                "onscroll",
                "onbeforeeditfocus",
                "onactivate",
                "onbeforedeactivate",
                "ondeactivate"
            });

        /// <summary>
        /// Attribute names the embed element accepts; a key listed here but not in ObjectAttributes
        /// is left out of the object markup.
        /// </summary>
        private static readonly HashSet<string> EmbedAttributes =
            new HashSet<string>(new[]
            {
                "id",
                "width",
                "height",
                "align",
                "vspace",
                "hspace",
                "class",
                "title",
                "accesskey",
                "name",
                "tabindex",
                "pluginspage",
                "onfocus"
            });

        #endregion
    }

    /// <summary>
    /// Zero-size div that takes keyboard focus for the designer; its client id goes to the
    /// KeyboardAdapter script.
    /// </summary>
    sealed class FocusElement : System.Web.UI.WebControls.WebControl
    {
        protected override HtmlTextWriterTag TagKey
        {
            get { return HtmlTextWriterTag.Div; }
        }

        /// <summary>
        /// Forces a zero size during init, overriding any width or height set in markup, while
        /// TagKey makes it render as a div.
        /// </summary>
        protected override void OnInit(EventArgs args)
        {
            base.OnInit(args);
            Width = 0;
            Height = 0;
        }
    }

    /// <summary>
    /// Description attribute whose text is looked up by id in the SR resource manager when the
    /// attribute is constructed; ResourceManager.GetString yields null for an unknown id, which
    /// leaves the description null.
    /// </summary>
    public class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        public LocalizedDescriptionAttribute(string resourceId)
            : base(GetMessageFromResource(resourceId))
        {            
        }
        
        static string GetMessageFromResource(string resourceId)
        {
            return QuaveRen.Server.ReportControls.Resources.SR.ResourceManager.GetString(resourceId);
        }
    }
#pragma warning restore 1591
}
