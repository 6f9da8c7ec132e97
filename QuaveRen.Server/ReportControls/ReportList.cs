using System;
using System.ComponentModel;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Security.Permissions;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.IO;
using QuaveRen.Server.Management.Controls;
using EmbeddedResourceManager = QuaveRen.Server.Management.Resources.EmbeddedResourceManager;
using QuaveRen.Server.ReportControls.Resources;
using Newtonsoft.Json;
using System.Threading;

namespace QuaveRen.Server.ReportControls
{
	/// <summary>
	/// Server side control for displaying a list of reports.
	/// </summary>
	[ParseChildren(true)]
	[AspNetHostingPermission(SecurityAction.Demand, Level = AspNetHostingPermissionLevel.Minimal)]
	[AspNetHostingPermission(SecurityAction.InheritanceDemand, Level = AspNetHostingPermissionLevel.Minimal)]
	[PersistChildren(false)]
	[DefaultProperty("ReportServicePath")]
	[Designer(typeof(ReportListDesigner))]
	[ToolboxBitmap(typeof(ReportList), "Resources.Images.ReportsList.ico")]
	public class ReportList : ScriptControl
	{
		/// <summary>
		/// Serves both as the designer default and as the runtime fallback when ResourceHandler is
		/// null or empty.
		/// </summary>
		private const string DefaultResourceHandler = "cache";

		/// <summary>
		/// Item templates are data-bound against this object, so a binding to one of these property
		/// names writes its fixed string into the rendered markup. A binding to any other name
		/// fails during DataBind.
		/// </summary>
		private static readonly object ReportData = new
		{
			Name = "DCB709D057A646B5B3C4999A5A48B3DC",
			ReportName = "797438C8B2984700A208C7BDE987517C",
			Category = "2A6F22CD5A3A4D0584F262C4484E19D0",
			CreatedBy = "FC6AB00A94D844E3A74508FAAAAF7574",
			LastModifiedBy = "166617FCC1B346E589381D2CFDC868BC",
			CreatedOn = "1564EFB21A0F45DE85AC2EFFAE5A89B6",
			LastModifiedOn = "F8A8755986CF420EBE39CFD09441FB12",
			Path = "AE57329BB9474B8192798A544BBBCAB6",
			TotalDDRRuntimePages = "797FEA8817E4455F95046461B10DBDF9",
			TotalARRuntimePages = "99FA2651468748BEB0F9137C81D71D0D",
			HasParameters = "AA1CB9A5C5664D839DD21E6BA8AC7286"
		};

		/// <summary>
		/// Action templates are bound against this object in the same way, so only Value and Text
		/// can be bound.
		/// </summary>
		private static readonly object ActionData = new
		{
			Value = "F768BE0843AC4241BD8E9CA5D9D666E8",
			Text = "BE12AE8E632A46D98B2914CB18D70038"
		};

		private static readonly Unit DefaultWidth = Unit.Pixel(300);
		private static readonly Unit DefaultHeight = Unit.Pixel(200);

		private bool _isWidthCustom;
		private bool _isHeightCustom;

		/// <summary>
		/// Initializes a new instance of the <see cref="ReportList"/> class.
		/// </summary>
		public ReportList()
		{
		}

		/// <summary>
		/// Gets or sets the Report Server service path for the report list.
		/// </summary>
		[LocalizedDescription("ReportList_ReportServicePath")]
		[Category("Behavior")]
		[UrlProperty]
		public string ReportServicePath
		{
			// Returns an empty string when unset, which turns off both the service registration
			// and the reportServicePath descriptor property.
			get { return (string) ViewState["ReportServicePath"] ?? string.Empty; }
			set { ViewState["ReportServicePath"] = value; }
		}

		/// <summary>
		/// Gets or sets the report catalog access timeout in seconds.
		/// </summary>
		[LocalizedDescription("ReportList_Timeout")]
		[Category("Behavior")]
		[DefaultValue(0)]
		public int Timeout
		{
			get { return (int) (ViewState["Timeout"] ?? 0); }
			set { ViewState["Timeout"] = value; }
		}

		/// <summary>
		/// Gets or sets the build-in theme.
		/// </summary>
		[LocalizedDescription("ReportList_BuiltInTheme")]
		[Category("Behavior")]
		[DefaultValue(Theme.Blue)]
		public Theme BuiltInTheme
		{
			// Unset returns Blue, so a stylesheet and a CSS class are applied unless Theme.None is
			// chosen.
			get { return (Theme) (ViewState["BuiltInTheme"] ?? Theme.Blue); }
			set { ViewState["BuiltInTheme"] = value; }
		}

		/// <summary>
		/// Gets or sets the template for the list container.
		/// </summary>
		[LocalizedDescription("ReportList_ListTemplate")]
		[DefaultValue((string) null)]
		[TemplateContainer(typeof (TemplateContainer))]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[Browsable(false)]
		public virtual ITemplate ListTemplate { get; set; }

		/// <summary>
		/// Gets or sets the template for the report list header.
		/// </summary>
		[LocalizedDescription("ReportList_HeaderTemplate")]
		[DefaultValue((string) null)]
		[TemplateContainer(typeof (ItemTemplateContainer))]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[Browsable(false)]
		public virtual ITemplate HeaderTemplate { get; set; }

		/// <summary>
		/// Gets or sets the template for the first item of the report list.
		/// </summary>
		[LocalizedDescription("ReportList_FirstItemTemplate")]
		[DefaultValue((string) null)]
		[TemplateContainer(typeof (DataItemTemplateContainer))]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[Browsable(false)]
		public virtual ITemplate FirstItemTemplate { get; set; }

		/// <summary>
		/// Gets or sets the template for the report list items.
		/// </summary>
		[LocalizedDescription("ReportList_ItemTemplate")]
		[DefaultValue((string) null)]
		[TemplateContainer(typeof (DataItemTemplateContainer))]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[Browsable(false)]
		public virtual ITemplate ItemTemplate { get; set; }

		/// <summary>
		/// Gets or sets the template for the item separator of the report list.
		/// </summary>
		[LocalizedDescription("ReportList_SeparatorTemplate")]
		[DefaultValue((string) null)]
		[TemplateContainer(typeof (ItemTemplateContainer))]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[Browsable(false)]
		public virtual ITemplate SeparatorTemplate { get; set; }

		/// <summary>
		/// Gets or sets the template for the alternate items of the report list.
		/// </summary>
		[LocalizedDescription("ReportList_AlternateItemTemplate")]
		[DefaultValue((string) null)]
		[TemplateContainer(typeof (DataItemTemplateContainer))]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[Browsable(false)]
		public virtual ITemplate AlternateItemTemplate { get; set; }

		/// <summary>
		/// Gets or sets the template for the last item of the report list.
		/// </summary>
		[LocalizedDescription("ReportList_LastItemTemplate")]
		[DefaultValue((string) null)]
		[TemplateContainer(typeof (DataItemTemplateContainer))]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[Browsable(false)]
		public virtual ITemplate LastItemTemplate { get; set; }

		/// <summary>
		/// Gets or sets the template for the report list footer.
		/// </summary>
		[LocalizedDescription("ReportList_FooterTemplate")]
		[DefaultValue((string) null)]
		[TemplateContainer(typeof (ItemTemplateContainer))]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[Browsable(false)]
		public virtual ITemplate FooterTemplate { get; set; }

		/// <summary>
		/// Gets or sets the template displays when the report list don't contain data.
		/// </summary>
		[LocalizedDescription("ReportList_NoReportsTemplate")]
		[DefaultValue((string) null)]
		[TemplateContainer(typeof (TemplateContainer))]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[Browsable(false)]
		public virtual ITemplate NoReportsTemplate { get; set; }

		/// <summary>
		/// Gets or sets the template displays when the QuaveRen.Server.UI.ReportView control is loading.
		/// </summary>
		[LocalizedDescription("ReportList_ActionTemplate")]
		[DefaultValue((string) null)]
		[TemplateContainer(typeof (DataItemTemplateContainer))]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[Browsable(false)]
		public virtual ITemplate ActionTemplate { get; set; }

		/// <summary>
		/// Gets or sets the template displays when the report list is loading.
		/// </summary>
		[LocalizedDescription("ReportList_ProgressTemplate")]
		[DefaultValue((string) null)]
		[TemplateContainer(typeof (TemplateContainer))]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[Browsable(false)]
		public virtual ITemplate ProgressTemplate { get; set; }

		/// <summary>
		/// Gets or sets the template displays when the report list fails.
		/// </summary>
		[LocalizedDescription("ReportList_ErrorTemplate")]
		[DefaultValue((string) null)]
		[TemplateContainer(typeof (TemplateContainer))]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[Browsable(false)]
		public virtual ITemplate ErrorTemplate { get; set; }

		/// <summary>
		/// Gets or sets the template displays when the report list is loaded.
		/// </summary>
		[LocalizedDescription("ReportList_CompleteTemplate")]
		[DefaultValue((string) null)]
		[TemplateContainer(typeof (TemplateContainer))]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[Browsable(false)]
		public virtual ITemplate CompleteTemplate { get; set; }

		/// <summary>
		/// Gets or sets the name of the category for retrieving only reports from this category.
		/// </summary>
		[LocalizedDescription("ReportList_Filter")]
		[Category("Behavior")]
		[DefaultValue((string) null)]
		public string Filter
		{
			get { return (string) (ViewState["Filter"] ?? string.Empty); }
			set { ViewState["Filter"] = value; }
		}

		/// <summary>
		/// Gets or sets a string specifying how the returned data should be sorted by.
		/// </summary>
		[LocalizedDescription("ReportList_Sorting")]
		[Category("Behavior")]
		[DefaultValue((string) null)]
		public string Sorting
		{
			get { return (string) (ViewState["Sorting"] ?? string.Empty); }
			set { ViewState["Sorting"] = value; }
		}

		/// <summary>
		/// Gets or sets a value specifying which DDR rendering extensions should be available.
		/// </summary>
		[LocalizedDescription("ReportList_DDRRenderExtensions")]
		[Category("Behavior")]
		[DefaultValue("PDF;Word;Excel")]
		public string DDRRenderExtensions
		{
			get { return (string) (ViewState["DDRRenderExtensions"] ?? "PDF;Word;Excel"); }
			set { ViewState["DDRRenderExtensions"] = value; }
		}

		/// <summary>
		/// Gets or sets a value specifying which AR rendering extensions should be available.
		/// </summary>
		[LocalizedDescription("ReportList_ARRenderExtensions")]
		[Category("Behavior")]
		[DefaultValue("PDF;RTF;Excel")]
		public string ARRenderExtensions
		{
			// This default differs from the DDR default: RTF is used instead of Word.
			get { return (string) (ViewState["ARRenderExtensions"] ?? "PDF;RTF;Excel"); }
			set { ViewState["ARRenderExtensions"] = value; }
		}

		/// <summary>
		/// Gets or sets the server-side resource end point path.
		/// </summary>
		[LocalizedDescription("ReportList_ServerEndpointRootPath")]
		[Category("Behavior")]
		[DefaultValue("")]
		public string ServerEndpointRootPath
		{
			get { return (string) (ViewState["ServerEndpointRootPath"] ?? ""); }
			set { ViewState["ServerEndpointRootPath"] = value; }
		}

		/// <summary>
		/// Gets or sets the URL of the server-side resource end point response processor.
		/// </summary>
		[LocalizedDescription("ReportList_ResourceHandler")]
		[Category("Behavior")]
		[DefaultValue(DefaultResourceHandler)]
		public string ResourceHandler
		{
			// Unset returns "cache". An explicit empty string is replaced by the same fallback
			// when the descriptor is built.
			get { return (string) (ViewState["ResourceHandler"] ?? DefaultResourceHandler); }
			set { ViewState["ResourceHandler"] = value; }
		}

		/// <summary>
		/// Gets or sets the format string for date and time values.
		/// </summary>
		[LocalizedDescription("ReportList_DateTimeFormat")]
		[Category("Appearance")]
		[DefaultValue("")]
		public string DateTimeFormat
		{
			get { return (string) (ViewState["DateTimeFormat"] ?? string.Empty); }
			set { ViewState["DateTimeFormat"] = value; }
		}

		/// <summary>
		/// Gets or sets the dataBound callback client handler for QuaveRen.Server.UI.ReportList.
		/// </summary>
		[LocalizedDescription("ReportList_ClientDataBound")]
		[Category("Client")]
		[DefaultValue("")]
		public string ClientDataBound
		{
			// The text is passed to AddEvent as the handler for the client dataBound event. Empty
			// means no handler is attached.
			get { return (string) (ViewState["ClientDataBound"] ?? string.Empty); }
			set { ViewState["ClientDataBound"] = value; }
		}

		/// <summary>
		/// Gets or sets the error callback client handler for QuaveRen.Server.UI.ReportList.
		/// </summary>
		[LocalizedDescription("ReportList_ClientError")]
		[Category("Client")]
		[DefaultValue("")]
		public string ClientError
		{
			get { return (string) (ViewState["ClientError"] ?? string.Empty); }
			set { ViewState["ClientError"] = value; }
		}

		/// <summary>
		/// Gets or sets the render callback client handler for QuaveRen.Server.UI.ReportList.
		/// </summary>
		[LocalizedDescription("ReportList_ClientRender")]
		[Category("Client")]
		[DefaultValue("")]
		public string ClientRender
		{
			get { return (string) (ViewState["ClientRender"] ?? string.Empty); }
			set { ViewState["ClientRender"] = value; }
		}

		/// <summary>
		/// Gets or sets the renderComplete callback client handler for QuaveRen.Server.UI.ReportList.
		/// </summary>
		[LocalizedDescription("ReportList_ClientRenderComplete")]
		[Category("Client")]
		[DefaultValue("")]
		public string ClientRenderComplete
		{
			get { return (string) (ViewState["ClientRenderComplete"] ?? string.Empty); }
			set { ViewState["ClientRenderComplete"] = value; }
		}

		/// <summary>
		/// Gets the width (default is 300px).
		/// </summary>
		[DefaultValue(typeof (Unit), "300px")]
		public override Unit Width
		{
			// Until the setter has run, the default is returned no matter what base holds.
			get { return _isWidthCustom ? base.Width : DefaultWidth; }
			set
			{
				// The flag is a plain field, not view state, so it is true only if the setter ran
				// during the current request.
				_isWidthCustom = true;
				base.Width = value;
			}
		}

		/// <summary>
		/// Gets the height (default is 200px).
		/// </summary>
		[DefaultValue(typeof (Unit), "200px")]
		public override Unit Height
		{
			get { return _isHeightCustom ? base.Height : DefaultHeight; }
			set
			{
				_isHeightCustom = true;
				base.Height = value;
			}
		}

		/// <summary>
		/// Gets the HTML tag key.
		/// </summary>
		protected override HtmlTextWriterTag TagKey
		{
			get { return HtmlTextWriterTag.Div; }
		}

		#region Methods

		/// <summary>
		/// Creates child controls in the report.
		/// </summary>
		protected override void CreateChildControls()
		{
			// Clears earlier children so a repeated call does not add a second set of containers
			// with the same IDs.
			Controls.Clear();

			// Once any item template is supplied, header and footer no longer fall back to the
			// embedded defaults, so default and custom markup are never mixed.
			bool hasCustomDataTemplates = FirstItemTemplate != null
				|| ItemTemplate != null
				|| SeparatorTemplate != null
				|| AlternateItemTemplate != null
				|| LastItemTemplate != null;

			AddTemplate<TemplateContainer>(ListTemplate, "_list", "QuaveRen.Server.ReportControls.Resources.ReportList.List.ascx");
			AddTemplate<ItemTemplateContainer>(HeaderTemplate, "_header", hasCustomDataTemplates ? null : "QuaveRen.Server.ReportControls.Resources.ReportList.Header.ascx");

			// This is the negation of hasCustomDataTemplates. Here ItemTemplate and
			// LastItemTemplate are always null, so the embedded defaults are used and no first,
			// separator or alternate container exists.
			if (FirstItemTemplate == null && ItemTemplate == null && SeparatorTemplate == null && AlternateItemTemplate == null && LastItemTemplate == null)
			{
				AddDataTemplate(ItemTemplate, "_item", ReportData, "QuaveRen.Server.ReportControls.Resources.ReportList.Item.ascx");
				AddDataTemplate(LastItemTemplate, "_lastItem", ReportData, "QuaveRen.Server.ReportControls.Resources.ReportList.LastItem.ascx");
			}
			else
			{
				// No defaults are passed in this branch, so every null template is skipped and
				// only the supplied ones get a container.
				AddDataTemplate(FirstItemTemplate, "_firstItem", ReportData);
				AddDataTemplate(ItemTemplate, "_item", ReportData);
				AddTemplate<ItemTemplateContainer>(SeparatorTemplate, "_separator");
				AddDataTemplate(AlternateItemTemplate, "_alternateItem", ReportData);
				AddDataTemplate(LastItemTemplate, "_lastItem", ReportData);
			}

			AddTemplate<ItemTemplateContainer>(FooterTemplate, "_footer", hasCustomDataTemplates ? null : "QuaveRen.Server.ReportControls.Resources.ReportList.Footer.ascx");

			AddTemplate<TemplateContainer>(NoReportsTemplate, "_noReports", "QuaveRen.Server.ReportControls.Resources.ReportList.NoReports.ascx");

			AddDataTemplate(ActionTemplate, "_action", ActionData, "QuaveRen.Server.ReportControls.Resources.ReportList.Action.ascx");
			AddTemplate<TemplateContainer>(ProgressTemplate, "_progress", "QuaveRen.Server.ReportControls.Resources.ReportList.Progress.ascx");
			AddTemplate<TemplateContainer>(ErrorTemplate, "_error", "QuaveRen.Server.ReportControls.Resources.ReportList.Error.ascx");
			AddTemplate<TemplateContainer>(CompleteTemplate, "_complete", "QuaveRen.Server.ReportControls.Resources.ReportList.Complete.ascx");
		}

		/// <summary>
		/// Raises the Init event of the Control class.
		/// </summary>
		/// <param name="e">An EventArgs that contains the event data.</param>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			// Both handlers are attached in OnInit, so they run only for a control that is in the
			// page tree by Init.
			Page.LoadComplete += OnLoadComplete;
			Page.PreRenderComplete += OnPreRenderComplete;
		}

		/// <summary>
		/// Adds HTML attribute and style properties to the tag of QuaveRen.Server.UI.ReportList that will be rendered on the client.
		/// </summary>
		/// <param name="writer">An HtmlTextWriter that represents the output stream to render HTML content on the client.</param>
		protected override void AddAttributesToRender(HtmlTextWriter writer)
		{
			// A theme class is applied only when the page gave no CssClass. With Theme.None the
			// element gets no class at all.
			if (string.IsNullOrEmpty(CssClass))
			{
				switch (BuiltInTheme)
				{
					case Theme.Blue:
					case Theme.Green:
						CssClass = "reportList";
						break;
				}
			}

			// The getters report the defaults but never store them in base, so they are written
			// here so that the rendered style carries 300px by 200px.
			if (!_isWidthCustom)
				base.Width = DefaultWidth;

			if (!_isHeightCustom)
				base.Height = DefaultHeight;

			base.AddAttributesToRender(writer);
		}

		/// <summary>
		/// This method is called by the OnPreRender method of the Control class. It retrieves a collection of ScriptDescriptor objects that represent the client components associated with the control. The ScriptControlManager object then calls the GetScripts method of each ScriptDescriptor object in the collection to generate client component script representing these client components.
		/// </summary>
		/// <returns>
		/// An IEnumerable of ScriptControlDescriptor objects that represent the ScriptControl component.
		/// </returns>
		protected override IEnumerable<ScriptDescriptor> GetScriptDescriptors()
		{
			var descriptor = new ScriptControlDescriptor("QuaveRen.Server.Designer.Controls.ReportList", ClientID);

			// Empty or zero settings are left off the descriptor entirely rather than sent as
			// empty values. ResolveClientUrl turns a "~/" path into one relative to the current
			// page.
			if (!string.IsNullOrEmpty(ReportServicePath))
				descriptor.AddProperty("reportServicePath", ResolveClientUrl(ReportServicePath));
			// Zero means no timeout is sent to the client.
			if (Timeout != 0)
				descriptor.AddProperty("timeout", Timeout);
			if (!string.IsNullOrEmpty(Filter))
				descriptor.AddProperty("filter", Filter);
			if (!string.IsNullOrEmpty(Sorting))
				descriptor.AddProperty("sorting", Sorting);
			// Splitting drops empty entries, so "PDF;;Word;" sends ["PDF","Word"]. An empty string
			// sends nothing, while null falls back to the default list through the getter.
			if (!string.IsNullOrEmpty(DDRRenderExtensions))
				descriptor.AddProperty("ddrRenderExtensions", DDRRenderExtensions.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
			if (!string.IsNullOrEmpty(ARRenderExtensions))
				descriptor.AddProperty("arRenderExtensions", ARRenderExtensions.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
			if (!string.IsNullOrEmpty(DateTimeFormat))
				descriptor.AddProperty("dateTimeFormat", DateTimeFormat);

			// A null or empty handler falls back to "cache", so resourceHandler is always sent.
			string resourceEndpoint = !string.IsNullOrEmpty(ResourceHandler) ? ResourceHandler : DefaultResourceHandler;
			// Only a relative handler is joined with the root path, and an absolute URL is sent
			// unchanged. For example, root "/ars/" and handler "cache" give "/ars/cache".
			if (!string.IsNullOrEmpty(ServerEndpointRootPath) && !new Uri(resourceEndpoint, UriKind.RelativeOrAbsolute).IsAbsoluteUri)
				resourceEndpoint = Combine(ServerEndpointRootPath, resourceEndpoint);
			descriptor.AddProperty("resourceHandler", resourceEndpoint);

			if (!string.IsNullOrEmpty(ClientDataBound))
				descriptor.AddEvent("dataBound", ClientDataBound);

			if (!string.IsNullOrEmpty(ClientError))
				descriptor.AddEvent("error", ClientError);

			if (!string.IsNullOrEmpty(ClientRender))
				descriptor.AddEvent("render", ClientRender);

			if (!string.IsNullOrEmpty(ClientRenderComplete))
				descriptor.AddEvent("renderComplete", ClientRenderComplete);

			yield return descriptor;
		}

		/// <summary>
		/// This method is called by the OnPreRender method of the Control class. It retrieves a collection of ScriptReference objects that define client script libraries the control needs.
		/// </summary>
		/// <returns>
		/// An IEnumerable of ScriptReference objects that define the client script libraries that QuaveRen.Server.UI.ReportList requires.
		/// </returns>
		protected override IEnumerable<ScriptReference> GetScriptReferences()
		{
			// ScriptManager emits the references in the order returned, so jQuery is loaded before
			// the list script.
			yield return new ScriptReference("QuaveRen.Server.ReportControls.Resources.jquery-1.4.1.min.js", "QuaveRen.Server");
			yield return new ScriptReference("QuaveRen.Server.ReportControls.Resources.ReportList.js", "QuaveRen.Server");
		}

		/// <summary>
		/// Adds template with specified ID to the Controls collection.
		/// </summary>
		/// <typeparam name="TTemplateContainer">Type of template container.</typeparam>
		/// <param name="template">User template.</param>
		/// <param name="id">ID of template.</param>
		private void AddTemplate<TTemplateContainer>(ITemplate template, string id)
			where TTemplateContainer : Control, new()
		{
			AddTemplate<TTemplateContainer>(template, id, null);
		}

		/// <summary>
		/// Adds template with specified ID to the Controls collection.
		/// </summary>
		/// <typeparam name="TTemplateContainer">Type of template container.</typeparam>
		/// <param name="template">User template.</param>
		/// <param name="id">ID of template.</param>
		/// <param name="defaultTemplate">Resource name of default template.</param>
		private void AddTemplate<TTemplateContainer>(ITemplate template, string id, string defaultTemplate)
			where TTemplateContainer : Control, new()
		{
			if (template == null)
			{
				// With neither a supplied nor a default template, no container is added, and no
				// element with this ID is rendered.
				if (string.IsNullOrEmpty(defaultTemplate))
					return;

				// Default templates are embedded .ascx resources, loaded through the virtual path
				// that EmbeddedResourceManager returns for the resource name.
				template = new UserTemplate(EmbeddedResourceManager.GetVirtualPath(defaultTemplate));
			}

			TTemplateContainer templateContainer = new TTemplateContainer();
			templateContainer.ID = id;

			template.InstantiateIn(templateContainer);
			Controls.Add(templateContainer);
		}

		/// <summary>
		/// Adds template with specified ID and data item to the Controls collection.
		/// </summary>
		/// <param name="template">User template.</param>
		/// <param name="id">ID of template.</param>
		/// <param name="dataItem">Data item object.</param>
		private void AddDataTemplate(ITemplate template, string id, object dataItem)
		{
			AddDataTemplate(template, id, dataItem, null);
		}

		/// <summary>
		/// Adds template with specified ID and data item to the Controls collection.
		/// </summary>
		/// <param name="template">User template.</param>
		/// <param name="id">ID of template.</param>
		/// <param name="dataItem">Data item object.</param>
		/// <param name="defaultTemplate">Resource name of default template.</param>
		private void AddDataTemplate(ITemplate template, string id, object dataItem, string defaultTemplate)
		{
			if (template == null)
			{
				if (string.IsNullOrEmpty(defaultTemplate))
					return;

				template = new UserTemplate(EmbeddedResourceManager.GetVirtualPath(defaultTemplate));
			}

			// Each data container carries its own data item, so action containers bind against
			// ActionData and item containers bind against ReportData.
			var templateContainer = new DataItemTemplateContainer(dataItem) {ID = id};
			template.InstantiateIn(templateContainer);
			Controls.Add(templateContainer);
		}

		/// <summary>
		/// Creates ScriptManager, if it's not exists, and registers ReportServicePath.
		/// </summary>
		/// <param name="sender">Event source.</param>
		/// <param name="e">Event args.</param>
		private void OnLoadComplete(object sender, EventArgs e)
		{
			ScriptManager scriptManager = ScriptManager.GetCurrent(Page);
			if (scriptManager == null)
			{
				scriptManager = new ScriptManager();
				// Runs at LoadComplete, before the pre-render phase in which a ScriptControl looks
				// up its ScriptManager, so a manager created here is found. This requires a
				// server-side form, since Page.Form is used directly. Index 0 places the manager
				// ahead of the form's other controls.
				Page.Form.Controls.AddAt(0, scriptManager);
			}

			// A reference whose path matches ReportServicePath, ignoring case, is not added again.
			// This covers a service the page already registered itself. An empty path registers
			// nothing.
			if (!string.IsNullOrEmpty(ReportServicePath)
				&& !scriptManager.Services.Any(x => Uri.Compare(new Uri(ReportServicePath, UriKind.RelativeOrAbsolute), new Uri(x.Path, UriKind.RelativeOrAbsolute), UriComponents.Path, UriFormat.Unescaped, StringComparison.InvariantCultureIgnoreCase) == 0))
			{
				scriptManager.Services.Add(new ServiceReference(ReportServicePath));
			}
		}

		/// <summary>
		/// Registers CSS file of current theme.
		/// </summary>
		/// <param name="sender">Event source.</param>
		/// <param name="e">Event args.</param>
		private void OnPreRenderComplete(object sender, EventArgs e)
		{
			// Gives the control an ID before its script descriptor uses ClientID.
			EnsureID();

			string cssPath;

			switch (BuiltInTheme)
			{
				case Theme.Blue:
					cssPath = Page.ClientScript.GetWebResourceUrl(GetType(), "QuaveRen.Server.ReportControls.Resources.ReportList.Blue.style.css");
					break;
				case Theme.Green:
					cssPath = Page.ClientScript.GetWebResourceUrl(GetType(), "QuaveRen.Server.ReportControls.Resources.ReportList.Green.style.css");
					break;
				// Theme.None, and any other value, adds no stylesheet.
				default:
					return;
			}

			if (string.IsNullOrEmpty(cssPath))
				return;

			// Explicit type and rel attributes make the browser treat the link as a stylesheet.
			var cssLink = new HtmlLink {Href = cssPath};
			cssLink.Attributes["type"] = "text/css";
			cssLink.Attributes["rel"] = "stylesheet";

			// Added at PreRenderComplete, which is still before the header is rendered, so the
			// link is written out. This requires a head element with runat="server".
			Page.Header.Controls.Add(cssLink);
		}

		/// <summary>
		/// Combines a base URI with a relative URI.
		/// </summary>
		/// <param name="baseUri">An base URI.</param>
		/// <param name="relativeUri">An relative URI.</param>
		private static string Combine(string baseUri, string relativeUri)
		{
			// Removes at most one trailing slash and adds at most one leading slash. For example,
			// "/ars/" + "cache" and "/ars" + "/cache" both give "/ars/cache", but "/ars//" +
			// "cache" gives "/ars//cache".
			if (baseUri.EndsWith("/"))
				baseUri = baseUri.Substring(0, baseUri.Length - 1);

			if (!relativeUri.StartsWith("/"))
				relativeUri = "/" + relativeUri;

			return baseUri + relativeUri;
		}

		#endregion

		/// <summary>
		/// Represents a control type for report list container.
		/// </summary>
		private class TemplateContainer : Control, INamingContainer
		{
			#region Methods
			/// <summary>
			/// Renders the contents of this control to the specified HTML writer.
			/// </summary>
			/// <param name="writer">An <see cref="HtmlTextWriter"/> object that receives the server control content.</param>
			protected override void Render(HtmlTextWriter writer)
			{
				// Writes the bare ID, such as "_list", not ClientID. The content is rendered as
				// hidden markup.
				writer.AddAttribute(HtmlTextWriterAttribute.Id, ID);
				writer.AddAttribute(HtmlTextWriterAttribute.Style, "display:none");
				writer.RenderBeginTag(HtmlTextWriterTag.Div);
				base.Render(writer);
				writer.RenderEndTag();
			}
			#endregion
		}


		/// <summary>
		/// Represents a control type for report list item container.
		/// </summary>
		[ToolboxItem(false)]
		public class ItemTemplateContainer : Control, INamingContainer
		{
			#region Methods
			/// <summary>
			/// Renders the contents of this control to the specified HTML writer.
			/// </summary>
			/// <param name="writer">An <see cref="HtmlTextWriter"/> object that receives the server control content.</param>
			protected override void Render(HtmlTextWriter writer)
			{
				// Children are rendered into a string first and then emitted as the value of a
				// hidden input. The template markup therefore reaches the browser as encoded
				// attribute text rather than as live elements, unlike TemplateContainer, which
				// emits a hidden div.
				StringBuilder sb = new StringBuilder();
				using (var stringWriter = new StringWriter(sb))
				{
					using (var htmlWriter = new HtmlTextWriter(stringWriter))
					{
						foreach (Control control in Controls)
						{
							control.RenderControl(htmlWriter);
						}
					}
				}

				writer.AddAttribute(HtmlTextWriterAttribute.Id, ID);
				writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
				writer.AddAttribute(HtmlTextWriterAttribute.Value, sb.ToString());
				writer.RenderBeginTag(HtmlTextWriterTag.Input);
				writer.RenderEndTag();
			}
			#endregion
		}


		/// <summary>
		/// Represents a control type for report list data item container.
		/// </summary>
		[ToolboxItem(false)]
		public class DataItemTemplateContainer : ItemTemplateContainer
		{
			#region Props
			/// <summary>
			/// Gets data item object.
			/// </summary>
			/// <value>The data item.</value>
			public object DataItem { get { return _dataItem; } }
			private readonly object _dataItem;
			#endregion

			/// <summary>
			/// Initializes a new instance of the <see cref="ReportList.DataItemTemplateContainer"/> class.
			/// </summary>
			/// <param name="dataItem">Data item.</param>
			public DataItemTemplateContainer(object dataItem)
			{
				_dataItem = dataItem;
			}

			#region Methods
			/// <summary>
			/// Builds the control tree.
			/// </summary>
			protected override void CreateChildControls()
			{
				// Binding expressions in the instantiated template are evaluated here against
				// DataItem, without any DataBind call from the page.
				DataBind();
			}
			#endregion
		}

		/// <summary>
		/// Themes for the <see cref="ReportList"/>.
		/// </summary>
		public enum Theme
		{
			/// <summary>
			/// None theme.
			/// </summary>
			None,

			/// <summary>
			/// Blue theme.
			/// </summary>
			Blue,

			/// <summary>
			/// Green theme.
			/// </summary>
			Green
		};
	}
}
