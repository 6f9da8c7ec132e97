/*
 * Lists the models from the document store in a repeater and hosts the reports dialog, permissions
 * dialog, delete confirmation, new model control and message panel used around them.
 * InitializeTemplate adds those child controls on every request. Outside callbacks it also binds
 * the repeater, linking each ModelView to this list for selection and asynchronous postbacks.
 * Selection is kept as SelectedModelId in view state plus a reference to the selected view.
 * Postbacks carry "command$id": the matching row's update panel is refreshed, the model is cloned
 * or deleted, and the cached list is dropped so child controls are built again.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Storage;
using TeslaDb.Common;
using QuaveRen.Server.Extensibility;

namespace QuaveRen.Server.Management.Controls
{
	[ToolboxItem(false)]
	public sealed class ModelList : TemplatedControl, IPostBackEventHandler
	{
		#region Fields

		private ResourceListDialog _resourceListDialog;
		private ChangePermissionsDialog _permissionsDialog;
		private ConfirmationDialog _deleteConfirmationDialog;
		private NewModel _newModel;
		private MessagePanel _messagePanel;
		private UpdatePanel _messageUpdatePanel;
		/// <summary>
		/// Both arrays are read lazily and cached for the life of this instance. They are null
		/// until first read and again after InvalidateDataSource.
		/// </summary>
		private IDocumentEnvelope<Model>[] _dataSource;
		private IDocumentEnvelope<Report>[] _reports;
		private ModelView _selectedModel;

		#endregion

		#region Properties

		public string ReportUrl
		{
			get { return (string) ViewState["ReportUrl"] ?? string.Empty; }
			set { ViewState["ReportUrl"] = value; }
		}

		public string ModelIconUrl
		{
			get { return (string) ViewState["ModelIconUrl"] ?? string.Empty; }
			set { ViewState["ModelIconUrl"] = value; }
		}

		public string NewModelIconUrl
		{
			get { return (string) ViewState["NewModelIconUrl"] ?? string.Empty; }
			set { ViewState["NewModelIconUrl"] = value; }
		}

		public string CommandSeparatorUrl
		{
			get { return (string) ViewState["CommandSeparatorUrl"] ?? string.Empty; }
			set { ViewState["CommandSeparatorUrl"] = value; }
		}

		public string NewModelWizardUrl
		{
			get { return (string) ViewState["NewModelWizardUrl"] ?? string.Empty; }
			set { ViewState["NewModelWizardUrl"] = value; }
		}

		public string ModelEditorUrl
		{
			get { return (string) ViewState["ModelEditorUrl"] ?? string.Empty; }
			set { ViewState["ModelEditorUrl"] = value; }
		}

		internal string SelectedModelId
		{
			get { return (string) ViewState["SelectedModelId"] ?? string.Empty; }
			set { ViewState["SelectedModelId"] = value; }
		}

		internal ResourceListDialog Reports
		{
			get { return _resourceListDialog; }
		}

		internal ChangePermissionsDialog Permissions
		{
			get { return _permissionsDialog; }
		}

		internal ConfirmationDialog DeleteConfirmationDialog
		{
			get { return _deleteConfirmationDialog; }
		}

		internal MessagePanel MessagePanel
		{
			get { return _messagePanel; }
		}

		internal UpdatePanel MessageUpdatePanel
		{
			get { return _messageUpdatePanel; }
		}
		
		#endregion
		#region Protected Methods
		/// <summary>
		/// Clears both caches and ChildControlsCreated so that the next EnsureChildControls creates
		/// the children again from fresh store data.
		/// </summary>
		internal void InvalidateDataSource()
		{
			_dataSource = null;
			_reports = null;
			ChildControlsCreated = false;
		}

		protected override ITemplate GetDefaultTemplate()
		{
			return new UserTemplate(EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.ModelList.ascx"));
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			LicenceChecker.CheckDesignerAddonLicense();
		}

		protected override void InitializeTemplate()
		{
			_resourceListDialog = new ResourceListDialog(ResourceListDialogType.Reports);
			_permissionsDialog = new ChangePermissionsDialog(PermissionSubject.Model);
			_deleteConfirmationDialog = new ConfirmationDialog();
			_newModel = new NewModel(this);
			// In Conditional mode the message panel is refreshed only when it is updated
			// explicitly or by a trigger.
			_messageUpdatePanel = new UpdatePanel { UpdateMode = UpdatePanelUpdateMode.Conditional };
			_messagePanel = new MessagePanel();
			Controls.Add(_resourceListDialog);
			Controls.Add(_permissionsDialog);
			Controls.Add(_deleteConfirmationDialog);
			Controls.Add(_newModel);
			Controls.Add(_messageUpdatePanel);
			_messageUpdatePanel.ContentTemplateContainer.Controls.Add(_messagePanel);

			// The dialogs are added before this check, so they are also present during callbacks.
			if (Page == null || Page.IsCallback)
				return; // not initializing data-binder controls
			var list = Container.FindControl<Repeater>("_list");
			if (list == null)
			    return; 
			list.DataSource = GetDataSource();
			// The handlers are attached before DataBind so that they fire for every item this bind
			// creates.
			list.ItemCreated += OnModelCreated;
			list.ItemDataBound += OnModelDataBound;
			list.DataBind();
		}
		#endregion

		#region Implementation of IPostBackEventHandler
		public void RaisePostBackEvent(string eventArgument)
		{
			// "Delete$42" splits into command "Delete" and id "42". Input with no "$", or more
			// than one, is ignored, so an id containing "$" never matches.
			string[] args = eventArgument.Split('$');
			if (args.Length != 2)
				return;
			string command = args[0];
			string id = args[1];
			var data = GetDataSource();
			// The index is used for both data and list.Items. This assumes the repeater was bound
			// to the same array in the same order.
			int index = Array.FindIndex(data, it => it.Value.Id == id);	

			// NOTE: It's a horrible, cruel, weird thing to do, but this is the only way to update a RepeaterItem in ASP.NET 3.5 
			if (index >= 0)
			{
				var list = Container.FindControl<Repeater>("_list");
				if (list != null)
				{
					RepeaterItem item = list.Items[index];
					var holder = item.FindControl("_holder") as UpdatePanel;
					if (holder != null)
						holder.Update();
				}
			}

			if (index >= 0)
			{
				var model = data[index];
				// An unknown command does nothing, but the cache below is still reset.
				switch (command)
				{
					case "Clone":
						OnClone(model);
						break;
					case "Delete":
						model.Delete();
						break;
				}
			}
			// Only the model cache is dropped; the reports cache is kept.
			_dataSource = null;
			ChildControlsCreated = false;
		}

		#endregion

		#region Private Methods
		private void OnModelCreated(object sender, RepeaterItemEventArgs e)
		{
			ScriptManager manager = ScriptManager.GetCurrent(Page);
			var view = e.Item.FindControl("_view") as ModelView;
			// Without a ScriptManager the view is left unlinked: it does not post back
			// asynchronously and its selection is not handled.
			if (manager == null || view == null)
				return;
			manager.RegisterAsyncPostBackControl(view);
			view.List = this;
			view.Selected += OnModelSelected;
		}

		private void OnModelDataBound(object sender, RepeaterItemEventArgs e)
		{
			var view = e.Item.FindControl("_view") as ModelView;
			// Only the row whose model Id equals SelectedModelId is marked as selected.
			if (view == null || SelectedModelId != ((IDocumentEnvelope<Model>)e.Item.DataItem).Value.Id)
				return;
			_selectedModel = view;
			view.IsSelected = true;
		}

		private void OnModelSelected(object sender, EventArgs e)
		{
			// Deselects the previously selected view so that only one row is selected at a time.
			if (_selectedModel != null)
				_selectedModel.IsSelected = false;
			_selectedModel = (ModelView)sender;
			SelectedModelId = _selectedModel.Model.Value.Id;
			_selectedModel.IsSelected = true;		
		}

		private void OnClone(IDocumentEnvelope<Model> model)
		{
			using (IDocumentSession session = ServiceFactory.Get<IDocumentSession>())
			{
				QuaveRen.DataModel.SemanticModeling.Definition.SemanticModel source;
				// The stored content is unzipped if it is gzip-compressed, parsed, and then cloned
				// in memory.
				using (var content = session.GetContent(model))
				using (var stream = content.UnGzipIfGzipped())
					source = new QuaveRen.DataModel.SemanticModeling.SemanticModelDefinition(stream).Model.Clone();
				using (var stream = new System.IO.MemoryStream())
				{
					new QuaveRen.DataModel.SemanticModeling.SemanticModelDefinition(source).Save(stream);
					// Rewinds the stream, because Save leaves its position at the end and the
					// upload would otherwise read nothing.
					stream.Seek(0, System.IO.SeekOrigin.Begin);
					var comment = string.Format(SR.ModelList_CloneCommentTemplate, model.Value.Name, Context.User.Identity.Name);
					var storage = ServiceFactory.Get<RestStorageClient>();
					// The new name starts from the source name plus " Copy" and is then made
					// unique.
					var modelName = SemanticModelStorageDataSource.GenerateUniqueModelName(model.Value.Name + " Copy");
					// OverwriteBehavior.Fail makes the upload fail rather than replace an existing
					// model.
					storage.UploadModel(null, stream, modelName, comment, OverwriteBehavior.Fail);
				}
			}
		}
		
		#endregion

		#region Implementation

		private IDocumentEnvelope<Model>[] GetDataSource()
		{
			// The assignment inside ?? stores the result, so the store is queried only once until
			// the cache is cleared.
			return _dataSource ?? (_dataSource = DocumentStore.Models());
		}

		internal IDocumentEnvelope<Report>[] GetReports()
		{
			return _reports ?? (_reports = DocumentStore.Reports());
		}
		#endregion
	}
}
