/*
 * Lists stored report styles through a repeater in an embedded template, plus an upload control.
 * The sorted list is cached and rebuilt after postback actions. Client postbacks carry sort and
 * delete commands as '$'-separated arguments, and each row's StyleView is registered for
 * asynchronous postback and linked back to this list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using TeslaDb.Common;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls
{
	[System.ComponentModel.ToolboxItem(false)]
	public sealed class StyleList : ResourceList<ReportStyle>, IPostBackEventHandler
	{
		private UploadStyle _uploadStyle;
		private IDocumentEnvelope<ReportStyle>[] _styles;

		/// <summary>
		/// Dropping the cache and resetting ChildControlsCreated makes the next render re-query and
		/// rebind the repeater.
		/// </summary>
		internal void InvalidateDataSource()
		{
			_styles = null;
			ChildControlsCreated = false;
		}

		protected override ITemplate GetDefaultTemplate()
		{
			return new UserTemplate(EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.StyleList.ascx"));
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			LicenceChecker.CheckDesignerAddonLicense();
		}
		protected override void InitializeUpload()
		{
			Controls.Add(_uploadStyle = new UploadStyle(this));
		}
		protected override void InitializeTemplate()
		{
			base.InitializeTemplate();
			// Callbacks skip binding, and so does a template without a "_list" repeater.
			if (Page == null || Page.IsCallback)
			{
				return;
			}
			Repeater list = Container.FindControl<Repeater>("_list");
			if (list == null)
			{
				// Skip initialization when template is incorrect
				return;
			}
			list.DataSource = GetDataSource();
			list.ItemCreated += OnStyleCreated;
			list.DataBind();
		}

		/// <summary>
		/// Accepts "OrderBy$field$Desc" (any other third part sorts ascending) and "Delete$id".
		/// Arguments with fewer than two or more than three parts are ignored. Any accepted
		/// argument, even an unknown action or an OrderBy without a direction, still invalidates
		/// the cached list.
		/// </summary>
		public void RaisePostBackEvent(string eventArgument)
		{
			String[] parts = eventArgument.Split('$');
			String action = parts.ElementAtOrDefault(0);
			if (parts.Length < 2 || parts.Length > 3)
			{
				return;
			}
			String idOrField = parts.ElementAtOrDefault(1);
			switch (action)
			{
				case "OrderBy": if (parts.Length != 3) break;
					OrderBy = parts[1];
					OrderByDirection = parts[2] == "Desc" ? SortDirection.Descending : SortDirection.Ascending;
					break;
				case "Delete":
					DeleteById(GetDataSource(), idOrField);
					break;
			}
			InvalidateDataSource();
		}
		private void OnStyleCreated(object sender, RepeaterItemEventArgs e)
		{
			if (e.Item.ItemType == ListItemType.Header)
			{
				BindHeader(e.Item);
			}
			else
			{
				ScriptManager scriptManager = ScriptManager.GetCurrent(Page);
				StyleView view = e.Item.FindControl("_view") as StyleView;
				if (scriptManager == null || view == null)
				{
					return;
				}
				// Row postbacks such as rename then update asynchronously, and the view gets the
				// list it needs for icons, separators and deletes.
				scriptManager.RegisterAsyncPostBackControl(view);
				view.List = this;
			}
		}
		internal override IDocumentEnvelope<ReportStyle>[] GetDataSource()
		{
			// Sorted once per control lifetime until InvalidateDataSource clears it.
			return _styles ?? (_styles = Sort(DocumentStore.Styles()));
		}
	}
}
