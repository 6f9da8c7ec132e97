/*
 * Server control that lists stored themes in a repeater, with upload, sorting, set-as-default and
 * delete actions, and a dialog showing the reports tied to a theme. Themes and reports are loaded
 * lazily and cached in fields. Every postback action ends with InvalidateDataSource, which clears
 * both caches and forces the child controls to be rebuilt. Changing the default theme is a PUT to
 * the REST storage client.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Storage;
using TeslaDb.Common;
using TeslaDb.Client;

namespace QuaveRen.Server.Management.Controls
{
	[ToolboxItem(false)]
	public sealed class ThemeList : ResourceList<Theme>, IPostBackEventHandler
	{
		private readonly ThemeRelatedItemsDialog _relatedItemsDialog = new ThemeRelatedItemsDialog();
		private IDocumentEnvelope<Theme>[] _themes;
		private IDocumentEnvelope<Report>[] _reports;
		internal ThemeRelatedItemsDialog RelatedItemsDialog
		{
			get { return _relatedItemsDialog; }
		}

		/// <summary>
		/// Resetting ChildControlsCreated makes the control build its children again, so the
		/// repeater is bound to freshly loaded themes after an action.
		/// </summary>
		internal void InvalidateDataSource()
		{
			_themes = null;
			_reports = null;
			ChildControlsCreated = false;
		}

		protected override ITemplate GetDefaultTemplate()
		{
			return new UserTemplate(EmbeddedResourceManager.GetVirtualPath(
				"QuaveRen.Server.Management.Resources.Templates.ThemeList.ascx"));
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			// The designer add-on license is checked on every initialization, before the list is
			// built.
			LicenceChecker.CheckDesignerAddonLicense();
		}

		protected override void InitializeUpload()
		{
			Controls.Add(new UploadTheme(this));
		}

		protected override void InitializeTemplate()
		{
			base.InitializeTemplate();
			Controls.Add(_relatedItemsDialog);
			// Binding is skipped on callbacks, and when there is no page or no _list repeater in
			// the template.
			if (Page == null || Page.IsCallback)
			{
				return;
			}
			var list = Container.FindControl<Repeater>("_list");
			if (list == null)
			{
				return;
			}
			list.DataSource = GetDataSource();
			list.ItemCreated += OnThemeCreated;
			list.DataBind();
		}

		public void RaisePostBackEvent(string eventArgument)
		{
			// Arguments are '$'-separated: "OrderBy$Name$Desc" has three parts and sets a
			// descending sort on Name, while "Delete$id" and "SetAsDefault$id" have two. Any other
			// count is ignored.
			var parameters = eventArgument.Split('$');
			if (parameters.Length < 2 || parameters.Length > 3)
			{
				return;
			}
			var command = parameters[0];
			switch (command)
			{
				case "OrderBy":
					if (parameters.Length != 3)
					{
						break;
					}
					OrderBy = parameters[1];
					// Any direction other than "Desc" sorts ascending.
					OrderByDirection = (parameters[2] == "Desc") ? SortDirection.Descending : SortDirection.Ascending;
					break;
				case "SetAsDefault":
					OnSetAsDefault(parameters[1]);
					break;
				case "Delete":
					{
						var id = parameters[1];
						var dataSource = GetDataSource();
						// The default is handed to another theme before deletion, so deleting the
						// default theme does not leave the list without one.
						SetNextDefaultTheme(dataSource, id);
						DeleteById(dataSource, id);
					}
					break;
			}
			// Runs after every recognized or unknown two- or three-part command, so the list is
			// reloaded on the next render.
			InvalidateDataSource();
		}

		private void OnThemeCreated(object sender, RepeaterItemEventArgs e)
		{
			// Header rows get the sort controls; all other items are wired as async postback
			// sources when a ScriptManager is present.
			if (e.Item.ItemType == ListItemType.Header)
			{
				BindHeader(e.Item);
				return;
			}
			var manager = ScriptManager.GetCurrent(Page);
			var view = e.Item.FindControl("_view") as ThemeView;
			if (manager == null || view == null)
			{
				return;
			}
			manager.RegisterAsyncPostBackControl(view);
			view.List = this;
		}

		private static void OnSetAsDefault(string themeId)
		{
			SetDefault(themeId);
		}

		internal override IDocumentEnvelope<Theme>[] GetDataSource()
		{
			// The sorted array is cached until InvalidateDataSource clears it.
			return _themes ?? (_themes = Sort(DocumentStore.Themes()));
		}

		internal IDocumentEnvelope<Report>[] GetReports()
		{
			return _reports ?? (_reports = DocumentStore.Reports());
		}

		private static void SetDefault(string themeId)
		{
			var client = ServiceFactory.Get<RestStorageClient>().RestClient;
			client.Put(string.Format("themes/default"), new { id = themeId });
		}

		private static void SetNextDefaultTheme(IDocumentEnvelope<Theme>[] dataSource, string id)
		{
			// Does nothing when the theme is not found, is not the default, or is the only theme.
			var itemIndex = Array.FindIndex(dataSource, it => it.Id == (DocumentId)id);
			if (itemIndex < 0 || !dataSource[itemIndex].Value.IsDefault)
			{
				return;
			}
			var count = dataSource.Length;
			if (count <= 1)
			{
				return;
			}
			// Picks the next theme in the current sort order, wrapping around. With 3 themes and
			// the default at index 2, (2 + 1) % 3 = 0, so the first theme becomes the default.
			SetDefault((string)dataSource[(itemIndex + 1) % dataSource.Length].Id);
		}
	}
}
