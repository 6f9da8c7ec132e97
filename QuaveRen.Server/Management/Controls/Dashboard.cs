/*
 * Builds the management dashboard. The control loads an embedded .ascx template, binds a repeater
 * to one tile per content kind, and points the agent-setup link at a configured URL. For each kind
 * in a fixed list, it searches the embedded site map for a node whose resource key matches the
 * kind's name and drops kinds with no node or an empty URL. Each remaining URL is paired with a
 * localized title, a CSS class and a document count read from storage. Every count opens its own
 * document session and falls back to zero on any exception.
 */
namespace QuaveRen.Server.Management.Controls
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Linq;
	using System.Web.UI;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.WebControls;

	using QuaveRen.Server.Documents;
	using QuaveRen.Server.Management.Resources;
	using TeslaDb.Common;
	using TeslaDb.Linq;
	using QuaveRen.Server.Extensibility;

	/// <summary>
	/// This is the top level control that draws a dashboard page.
	/// This control uses the Dashboard.ascx to generate the HTML for the
	/// top level user interface.
	/// </summary>
	[ToolboxItem(false)]
	public sealed class Dashboard : TemplatedControl
	{
		/// <summary>
		/// This order sets the tile order. A kind gets a tile only if its ToString name equals some
		/// site-map node's ResourceKey.
		/// </summary>
		private static readonly IEnumerable<ElementType> Elements = new[]
		{
			ElementType.Models,
			ElementType.Reports,
			ElementType.Styles,
			ElementType.Themes,
			ElementType.SharedPolicyTemplates,
			ElementType.Categories,
		};

		#region Properties

		/// <summary>
		/// Kept in ViewState so it survives postbacks. Reads return an empty string when the value
		/// is unset or null.
		/// </summary>
		public string AgentInstallerUrl
		{
			get { return ViewState["AgentInstallerUrl"] as string ?? string.Empty; }
			set { ViewState["AgentInstallerUrl"] = value; }
		}

		#endregion

		#region UI Logics

		protected override ITemplate GetDefaultTemplate()
		{
			return new UserTemplate(EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.Dashboard.ascx"));
		}

		protected override void InitializeTemplate()
		{
			// Nothing is bound when there is no page or during a client callback, so callbacks
			// never run the storage counts.
			if (Page == null || Page.IsCallback)
				return;

			With<Repeater>("_items", x =>
			{
				// The query is deferred: DataBind enumerates it, and that is when the site map is
				// searched and each count is queried.
				x.DataSource = ResolveDashboardElements();
				x.DataBind();
			});

			With<HtmlAnchor>("_agentSetupLink", x =>
			{
				// ResolveUrl turns an application-relative path such as ~/x into one the browser
				// can use.
				x.HRef = ResolveUrl(AgentInstallerUrl);
			});
		}

		private IEnumerable<DashboardElement> ResolveDashboardElements()
		{
			var siteMap = EmbeddedSiteMap.Create(Page);
			// For example, if only the Models and Reports nodes exist with URLs, two tiles result,
			// in that order. A node whose URL is empty is dropped just like a missing one.
			return from type in Elements
				   let node = LookupNode(siteMap, type)
				   let url = (node != null) ? node.Url : null
				   where !string.IsNullOrEmpty(url)
				   select CreateElement(type, url);
		}

		/// <summary>
		/// Depth-first, pre-order search: a node is checked before its children, and the first
		/// match ends the walk. It returns null for an empty sequence or when nothing matches.
		/// </summary>
		private static EmbeddedSiteMapNode LookupNode(IEnumerable<EmbeddedSiteMapNode> nodes, ElementType key)
		{
			EmbeddedSiteMapNode result = null;
			foreach (var node in nodes)
			{
				result = (node.ResourceKey == key.ToString()) ? node : LookupNode(node.Children, key);
				if (result != null)
					break;
			}
			return result;
		}

		private static DashboardElement CreateElement(ElementType elementType, string url)
		{
			switch (elementType)
			{
				case ElementType.Models:
					return new DashboardElement(
						id: "_modelsAnchor",
						title: SR.Dashboard_ModelsHeader,
						style: "sw-models",
						data: string.Format(SR.Dashboard_ModelsDataFormat, StorageCounter.GetModelCount()),
						url: url
					);
				case ElementType.Reports:
					return new DashboardElement(
						id: "_reportsAnchor",
						title: SR.Dashboard_ReportsHeader,
						style: "sw-reports",
						data: string.Format(SR.Dashboard_ReportsDataFormat, StorageCounter.GetReportCount()),
						url: url
					);
				case ElementType.Styles:
					return new DashboardElement(
						id: "_stylesAnchor",
						title: SR.Dashboard_StylesHeader,
						style: "sw-styles",
						data: string.Format(SR.Dashboard_StylesDataFormat, StorageCounter.GetStyleCount()),
						url: url
					);
				case ElementType.Themes:
					return new DashboardElement(
						id: "_themesAnchor",
						title: SR.Dashboard_ThemesHeader,
						style: "sw-themes",
						data: string.Format(SR.Dashboard_ThemesDataFormat, StorageCounter.GetThemeCount()),
						url: url
					);
				case ElementType.SharedPolicyTemplates:
					return new DashboardElement(
						id: "_sharedPolicyTemplatesAnchor",
						title: SR.Dashboard_SharedPolicyTemplatesHeader,
						style: "sw-scheduleTemplates",
						data: string.Format(SR.Dashboard_SharedPolicyTemplatesDataFormat, StorageCounter.GetSharedPolicyTemplateCount()),
						url: url
					);
				case ElementType.Categories:
					return new DashboardElement(
						id: "_categoriesTemplatesAnchor",
						title: SR.Dashboard_CategoriesTemplatesHeader,
						style: "sw-categories",
						data: string.Format(SR.Dashboard_CategoriesTemplatesDataFormat, StorageCounter.GetCategoryTemplateCount()),
						url: url
					);
			}

			// Reached only for a value outside the cases above, such as an integer cast to the
			// enum.
			throw new ArgumentOutOfRangeException("elementType");
		}

		private enum ElementType
		{
			Models,
			Reports,
			Styles,
			Themes,
			SharedPolicyTemplates,
			Categories,
		}

		/// <summary>
		/// Holds one tile's values. The setters are private, so a row cannot change after
		/// construction.
		/// </summary>
		private class DashboardElement
		{
			public DashboardElement(string id, string title, string style, string data, string url)
			{
				Id = id;
				Title = title;
				Style = style;
				Data = data;
				Url = url;
			}

			public string Id { get; private set; }
			public string Title { get; private set; }
			public string Style { get; private set; }
			public string Data { get; private set; }
			public string Url { get; private set; }
		}

		#endregion

		private static class StorageCounter
		{
			/// <summary>
			/// Opens and disposes a session on each call. Any exception yields 0, so the tile then
			/// shows a count of zero instead of failing the page.
			/// </summary>
			private static int GetCount<T>() where T : Document
			{
				try {
					using (IDocumentSession documentSession = ServiceFactory.Get<IDocumentSession>()) {
						return documentSession.GetCollection<T>().Count;
					}
				} catch (System.Exception) {
					return 0;
				}
			}

			public static int GetModelCount()
			{
				return GetCount<Model>();
			}

			public static int GetReportCount()
			{
				return GetCount<Report>();
			}

			public static int GetStyleCount()
			{
				return GetCount<ReportStyle>();
			}

			public static int GetThemeCount()
			{
				return GetCount<Theme>();
			}

			public static int GetSharedPolicyTemplateCount()
			{
				return GetCount<SharedPolicyTemplate>();
			}

			public static int GetCategoryTemplateCount()
			{
				try {
					using (IDocumentSession documentSession = ServiceFactory.Get<IDocumentSession>()) {
						// Counts only Tag documents flagged IsSystem. The filtered tags are loaded
						// into an array and its length is taken, whereas GetCount reads Count from
						// the collection directly.
						return documentSession.GetCollection<Tag>().Where(t => t.IsSystem).ToArray().Length;
					}
				} catch (System.Exception) {
					return 0;
				}
			}
		}
	}
}
