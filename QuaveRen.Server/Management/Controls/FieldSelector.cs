/*
 * Server control that lays out two panes, an attribute list and a collection editor of an entity's
 * roles, and exposes commands the client script calls to pick a field. The selection is kept in
 * session state under a per-control key that is generated once and carried across postbacks in
 * ViewState. OnInit creates the child controls and then lays them out. RenderScript hands the
 * client object the children's instance names and that key. Model lookups go through the semantic
 * model provider.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Management.Controls.ModelEditorImpl;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls
{
	[ToolboxItem(false)]
	public sealed class FieldSelector : CommandBasedCallbackableControl, ISemanticModelProviderClient
	{
		private static class Css
		{
			public const string Main = "sw-field-selector";
			public const string Header = "sw-panel-header";
			public const string Panel = "sw-panel-content";
			public const string AttrTree = "sw-attr-tree";
			public const string RoleTree = "sw-role-tree";
		}

		private static class ViewStateKeys
		{
			public const string RoleListCss = "RoleListKey";
			public const string SessionKey = "SessionKey";
		}

		#region Private fields
		private AttributeList _attrList;
		private CollectionEditor _roleList;
		private ISemanticModelProvider _semanticModelProvider;
		#endregion

		#region Constructors
		public FieldSelector()
		{
			CssClass = Css.Main;
		}
		#endregion

		#region Overridden members

		protected override string ResourceScript
		{
			get { return "QuaveRen.Server.Management.Resources.Scripts.FieldSelector.js"; }
		}

		public string RoleListCss
		{
			get { return Convert.ToString(ViewState[ViewStateKeys.RoleListCss]); }
			set { ViewState[ViewStateKeys.RoleListCss] = value; }
		}

		/// <summary>
		/// The first read creates a GUID key and stores it in ViewState, so later requests from the
		/// same page reuse it and each control instance gets its own session slot.
		/// </summary>
		private string SessionKey
		{
			get
			{
				var value = Convert.ToString(ViewState[ViewStateKeys.SessionKey]);
				if (String.IsNullOrEmpty(value))
				{
					var g = Guid.NewGuid();
					ViewState[ViewStateKeys.SessionKey] = (value = g.ToString());
				}
				return value;
			}
		}

		protected override HtmlTextWriterTag TagKey
		{
			get { return HtmlTextWriterTag.Div; }
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			// LayoutControls places the controls that CreateControls builds, so it has to run
			// second.
			CreateControls();
			LayoutControls();
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Reading SessionKey here creates and stores the key on the first request when
			// ViewState has none.
			if(String.IsNullOrEmpty(SessionKey)) throw new ArgumentException("Session key was lost.");
		}
		#endregion

		#region Methods
		/// <summary>
		/// The provider is copied into the attribute list at this point, so it has to be assigned
		/// to this control before OnInit runs. The role editor builds a RolesProvider on demand for
		/// the entity whose GUID arrives as the request key.
		/// </summary>
		private void CreateControls()
		{
			// top pane: attributes of given relation
			_attrList = new AttributeList();
			((ISemanticModelProviderClient)_attrList).SemanticModelProvider = ((ISemanticModelProviderClient)this).SemanticModelProvider;

			// bottom pane: table's relations
			_roleList = new CollectionEditor { CssClass = RoleListCss, HideHeader = true };
			_roleList.CollectionProviderRequested += (o, evt) =>
				evt.RequestedItem = new RolesProvider(EditingModel.FindItem<Entity>(new Guid(evt.Key)), true);
		}

		private void LayoutControls()
		{
			var attrListHeader = new Panel() { CssClass = Css.Header };
			attrListHeader.Controls.Add(new Label() { Text = SR.FieldSelector_AttributeList_Panel });
			var attrListPanel = new Panel { CssClass = Css.Panel };
			attrListPanel.Attributes.Add("cid", "attrList");
			attrListPanel.Controls.Add(_attrList);

			var tableListHeader = new Panel { CssClass = Css.Header };
			tableListHeader.Controls.Add(new Label { Text = SR.FieldSelector_RelationList_Panel});
			var rolePanel = new Panel { CssClass = Css.Panel };
			rolePanel.Attributes.Add("cid", "rolePanel");
			rolePanel.Controls.Add(_roleList);

			var attrTree = new Panel { CssClass = Css.AttrTree };
			attrTree.Controls.Add(attrListHeader);
			attrTree.Controls.Add(attrListPanel);

			var relTree = new Panel { CssClass = Css.RoleTree };
			relTree.Controls.Add(tableListHeader);
			relTree.Controls.Add(rolePanel);

			this.Controls.Add(attrTree);
			this.Controls.Add(relTree);
		}

		protected override void RenderScript()
		{
			base.RenderScript();
			// Registers one initialize call on the client object with the attribute list's and
			// role editor's instance names and the session key, which is marked as a string value;
			// the registration key keeps this to one block per instance.
			var instance = new Const { Value = InstanceName };
			var initInvoke = new MethodInvoke(instance, "initialize")
			{
				Parameters =
					{
						new Const { Value = _attrList.InstanceName },
						new Const { Value = _roleList.InstanceName },
						new Const{ Type=typeof(string), Value = SessionKey}
					}
			};
			Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", ScriptWriter.Write(initInvoke), true);
		}
		#endregion
		#region Commands
		/// <summary>
		/// Parses the role GUID, finds the role in the editing model and returns the id of its
		/// related entity, which Invoke sends back to the client under entityId.
		/// </summary>
		[Command]
		[return: CommandParameter("entityId")]
		internal string ResolveEntity(string roleId)
		{
			return EditingModel.FindItem<Role>(new Guid(roleId)).RelatedEntity.Id.ToString();
		}

		/// <summary>
		/// Stores the field, wrapped in a FieldFolderItem, under this control's session key and
		/// replaces any earlier selection; a malformed id throws FormatException from the Guid
		/// constructor.
		/// </summary>
		[Command]
		internal void SelectField(string fieldId)
		{
			var item = EditingModel.FindItem<Field>(new Guid(fieldId));
			var fldItem = new FieldFolderItem() { Field = item };
			Page.Session[SessionKey] = fldItem;
		}

		/// <summary>
		/// Clears the selection that SelectField stored for this control.
		/// </summary>
		[Command]
		internal void ResetField()
		{
			Page.Session.Remove(SessionKey);
		}
		#endregion

		#region ISemanticModelProviderClient implementation
		ISemanticModelProvider ISemanticModelProviderClient.SemanticModelProvider
		{
			get { return _semanticModelProvider; }
			set { _semanticModelProvider = value; }
		}
		#endregion

		/// <summary>
		/// Throws when no provider is set, so every command and role lookup fails with a stated
		/// reason and not a null reference.
		/// </summary>
		private SemanticModel EditingModel
		{
			get
			{
				var provider = ((ISemanticModelProviderClient)this).SemanticModelProvider;
				if (provider == null) throw new InvalidOperationException("Semantic model provider is required.");
				return provider.SemanticModel;
			}
		}
	}
}
