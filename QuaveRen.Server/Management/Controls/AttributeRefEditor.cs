using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;
using QuaveRen.DataModel.SemanticModeling.Definition;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;

namespace QuaveRen.Server.Management.Controls
{
	/// <summary>
	/// Represents attribute tree which can be used for selecting 
	/// a path between entities and an attribute.
	/// </summary>
	[ToolboxItem(false)]
	public sealed class AttributeRefEditor : CallbackableControl, ISemanticModelProviderClient
	{
		/// <summary>
		/// Tree view whose Render raises OnPreRender itself when it is rendered outside the page
		/// lifecycle, as SetEntity does during a callback, so the pre-render work the base tree
		/// needs runs before writing markup. On the page it has run already: a second run would
		/// register the tree's hidden fields twice, whose joined values the next postback cannot
		/// read.
		/// </summary>
		private class Tree : TreeView
		{
			protected override void Render(HtmlTextWriter writer)
			{
				if (Page == null || Page.IsCallback)
					OnPreRender(EventArgs.Empty);
				base.Render(writer);
			}
		}

		/// <summary>
		/// Tree node that renders extra attributes read by the client script: value path, entity
		/// id, the aggregates-only and hidden flags, and a click handler naming the client
		/// instance.
		/// </summary>
		private class Node : TreeNode
		{
			private readonly string _instanceName;

			public Node(string instanceName)
			{
				// The instance name is written into the onclick script, so an empty one would
				// produce an unusable handler.
				if (string.IsNullOrEmpty(instanceName))
					throw new ArgumentException("Argument is invalid.", "instanceName");

				_instanceName = instanceName;
			}

			public string EntityID { get; set; }

			public bool IsAggregatesOnly { get; set; }

			public bool Hidden { get; set; }

			protected override void RenderPreText(HtmlTextWriter writer)
			{
				base.RenderPreText(writer);

				// Produces a call such as "editor1.selectEntity(this)" for an instance named
				// editor1.
				string onSelect = String.Format("{0}.{1}(this)", _instanceName, Command.SelectEntity);

				writer.AddAttribute("valuePath", ValuePath);
				writer.AddAttribute("entityId", EntityID);
				// The attribute is only written when true; the client must treat its absence as
				// false.
				if (IsAggregatesOnly)
				{
					writer.AddAttribute("aggregatesOnly", "true");
				}
				if (Hidden)
					writer.AddAttribute("hidden-entity", "true");
				writer.AddAttribute(HtmlTextWriterAttribute.Onclick, String.Format("{0}", onSelect));
			}
		}

		private EntityHierarchicalDataSourceView _datasource;
		private Tree _entityTree;
		private AttributeList _attrList;
		private ISemanticModelProvider _semanticModelProvider;

		protected override string ResourceScript
		{
			get { return "QuaveRen.Server.Management.Resources.Scripts.AttributeRefEditor.js"; }
		}

		/// <summary>
		/// Gets the value to render for the CollapseImageUrl property.
		/// </summary>
		public string CollapseImageUrl
		{
			get { return _entityTree.CollapseImageUrl; }
			set { _entityTree.CollapseImageUrl = value; }
		}

		/// <summary>
		/// Gets the value to render for the ExpandImageUrl property.
		/// </summary>
		public string ExpandImageUrl
		{
			get { return _entityTree.ExpandImageUrl; }
			set { _entityTree.ExpandImageUrl = value; }
		}

		/// <summary>
		/// Creates image for the entity which has no child. 
		/// </summary>
		public string NoExpandImageUrl
		{
			get { return _entityTree.NoExpandImageUrl; }
			set { _entityTree.NoExpandImageUrl = value; }
		}

		/// <summary>
		/// Creates image for the entity with One cardinality.
		/// </summary>
		public string OneEntitiesImageUrl
		{
			get { return (string)ViewState[ViewStateKeys.OneEentitiesImage] ?? String.Empty; }
			set { ViewState[ViewStateKeys.OneEentitiesImage] = value; }
		}

		/// <summary>
		/// Creates image for the entity with Many cardinality.
		/// </summary>
		public string ManyEntitiesImageUrl
		{
			get { return (string)ViewState[ViewStateKeys.ManyEntitiesImage] ?? String.Empty; }
			set { ViewState[ViewStateKeys.ManyEntitiesImage] = value; }
		}


		/// <summary>
		/// Gets the id of the entity from the session,
		/// to set the base entity in tree.
		/// </summary>
		private string BaseEntityId
		{
			// Stored in session under a per-control key, so the base entity survives callbacks,
			// which do not rebuild the tree from view state.
			get { return (string)Page.Session[EntityIdSessionKey]; }
			set
			{
				Page.Session[EntityIdSessionKey] = value;	
			}
		}

		/// <summary>
		/// Gets the base entity of the tree.
		/// </summary>
		private Entity BaseEntity
		{
			get
			{
				// The value must be a Guid string; new Guid throws FormatException for any other
				// text.
				if (string.IsNullOrEmpty(BaseEntityId))
				{
					throw new ArgumentException("Base Entity not specified.");
				}

				return EditingModel.FindItem<Entity>(new Guid(BaseEntityId));
			}
		}

		/// <summary>
		/// Gets the key which is used to save current entity ID in the Session.
		/// </summary>
		private string EntityIdSessionKey
		{
			get
			{
				// The session key is created once and kept in view state, so each control instance
				// on a page, and each postback of it, reaches the same session slot.
				string idkey = Convert.ToString(ViewState[ViewStateKeys.EntityIdSessionKey]);
				if (String.IsNullOrEmpty(idkey))
				{
					ViewState[ViewStateKeys.EntityIdSessionKey] = idkey = Guid.NewGuid().ToString();
				}
				return idkey;
			}
		}

		/// <summary>
		/// Gets the key which is used to save current attribute entity in the Session.
		/// </summary>
		private string AttributeIdSessionKey
		{
			get
			{
				string idkey = Convert.ToString(ViewState[ViewStateKeys.AttributeIdSessionKey]);
				if (String.IsNullOrEmpty(idkey))
				{
					ViewState[ViewStateKeys.AttributeIdSessionKey] = idkey = Guid.NewGuid().ToString();
				}
				return idkey;
			}
		}

		/// <summary>
		/// Gets the datasource for the tree.
		/// </summary>
		private EntityHierarchicalDataSourceView DataSource
		{
			get
			{
				// Built lazily from BaseEntity on first use and kept for the rest of the request,
				// so a base entity set later in the same request is not picked up once this has
				// been read.
				if (_datasource == null)
				{
					var factory = new EntityHierarchyDataFactory(BaseEntity);
					_datasource = new EntityHierarchicalDataSourceView(factory, _entityTree.PathSeparator);
				}
				return _datasource;
			}
		}

		/// <summary>
		/// Initializes a new instance of the 
		/// <see cref="AttributeRefEditor"/> class.
		/// </summary>
		public AttributeRefEditor()
		{
			CssClass = Css.Main;
			// Child controls are created in the constructor so the image URL properties, which
			// forward to the tree, can be set before OnInit.
			CreateControls();
		}

		/// <summary>
		/// Gets a value that corresponds to a <see cref="HtmlTextWriterTag"/> value 
		/// that describes the markup element to render for the server control.
		/// </summary>
		protected override HtmlTextWriterTag TagKey
		{
			get { return HtmlTextWriterTag.Div; }
		}

		/// <summary>
		/// Performs the processing that is required during 
		/// the initialization phase of the control lifecycle.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);

			LayoutControls();
		}

		/// <summary>
		/// Performs the processing that is required during 
		/// the load phase of the control lifecycle.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			// EntityIdSessionKey creates a key when none exists, so this check only fails if the
			// view state entry holds an empty value after being read back.
			if (String.IsNullOrEmpty(EntityIdSessionKey))
			{
				throw new ArgumentException("Entity ID was lost.");
			}
		}

		/// <summary>
		/// Lays out the control's child controls.
		/// </summary>
		private void LayoutControls()
		{
			var headerPanel = new Panel { CssClass = Css.Header };
			headerPanel.Controls.Add(new Label {Text = "Entity Tree"});

			var entityPanel = new Panel { CssClass = Css.Panel };
			entityPanel.Attributes.Add("cid", "treePanel");
			entityPanel.Controls.Add(_entityTree);

			var attributeHeaderPanel = new Panel { CssClass = Css.Header };
			attributeHeaderPanel.Controls.Add(new Label { Text = "Attribute Tree" });

			var attributePanel = new Panel { CssClass = Css.Panel };
			attributePanel.Attributes.Add("cid", "attrList");
			attributePanel.Controls.Add(_attrList);

			var CollapsiblePanel = new Panel { CssClass = Css.EntityTree };
			CollapsiblePanel.Controls.Add(headerPanel);
			CollapsiblePanel.Controls.Add(entityPanel);

			var AttributeCollapsiblePanel = new Panel { CssClass = Css.AttributeTree };
			AttributeCollapsiblePanel.Controls.Add(attributeHeaderPanel);
			AttributeCollapsiblePanel.Controls.Add(attributePanel);
			Controls.Add(CollapsiblePanel);
			Controls.Add(AttributeCollapsiblePanel);
		}

		/// <summary>
		/// Initializes entity tree from entity model.
		/// </summary>
		private void InitializeTree()
		{
			//If model is empty, tree should not be initialized.
			if (EditingModel != null && BaseEntityId != null)
			{
				// Clears the placeholder node added in CreateTree as well as any earlier tree.
				_entityTree.Nodes.Clear();
				// An empty path selects the root level of the hierarchy.
				foreach (var child in DataSource.Select(String.Empty))
				{
					_entityTree.Nodes.Add(CreateNode(child));
				}
			}
		}

		/// <summary>
		/// Renders JavaScript to the HTML page.
		/// </summary>
		protected override void RenderScript()
		{
			base.RenderScript();

			var instance = new Const { Value = InstanceName };
			var call = new MethodInvoke(instance, "initialize")
				{
					Parameters = {
						new Const { Value = _attrList.InstanceName },
						new Const { Type = typeof(string), Value = AttributeIdSessionKey }}
				};

			// The client initialize call receives the attribute list instance and the session key
			// under which the chosen attribute is stored.
			Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", ScriptWriter.Write(call), true);
		}

		/// <summary>
		/// Creates working controls.
		/// </summary>
		private void CreateControls()
		{
			CreateTree();
			CreateAttributeList();
		}

		/// <summary>
		/// Creates tree control.
		/// </summary>
		private void CreateTree()
		{
			_entityTree = new Tree();
			// Placeholder node; InitializeTree clears it before real nodes are added.
			_entityTree.Nodes.Add(new TreeNode());
			_entityTree.NodeStyle.CssClass = Css.EntityTreeNode;
			_entityTree.ExpandDepth = 0;
			_entityTree.NodeIndent = 10;
			// Child nodes are loaded on expand through TreeNodePopulate, using each node's value
			// path as the hierarchy path.
			_entityTree.PopulateNodesFromClient = true;
			_entityTree.TreeNodePopulate += (sender, args) =>
			{
				TreeNode parentNode = args.Node;
				foreach (var child in DataSource.Select(parentNode.ValuePath))
				{
					parentNode.ChildNodes.Add(CreateNode(child));
				}
			};
		}

		/// <summary>
		/// Creates attribute list for the attribute tree.
		/// </summary>
		private void CreateAttributeList()
		{
			_attrList = new AttributeList();
			((ISemanticModelProviderClient)_attrList).SemanticModelProvider = ((ISemanticModelProviderClient)this).SemanticModelProvider;
			_attrList.AttributeFilter = delegate(Attribute attr)
			{
				//Exclude Image type attributes
				if (attr.DataType == DataType.Image)
					return false;
				return true;
			};
		}

		/// <summary>
		/// Creates tree node.
		/// </summary>
		/// <param name="child">The entity data to create node.</param>
		/// <returns>The created tree node.</returns>
		private TreeNode CreateNode(EntityHierarchyData child)
		{
			// Walks from the node toward the root; if any role along the path has Many or
			// ZeroOrMany cardinality, attributes under this node can only be used as aggregates.
			// The loop stops at the first such role.
			var hierarchy = child;
			bool isAggregatesOnly = false;
			while (hierarchy != null && (hierarchy.ParentRole != null && !isAggregatesOnly))
			{
				if (hierarchy.ParentRole.Cardinality == Cardinality.Many || hierarchy.ParentRole.Cardinality == Cardinality.ZeroOrMany)
				{
					isAggregatesOnly = true;
				}
				hierarchy = hierarchy.Parent;
			}
		
			var node = new Node(InstanceName)
			{
				EntityID = child.Entity.Id.ToString(),
				IsAggregatesOnly = isAggregatesOnly,
				NavigateUrl = "#",
				PopulateOnDemand = true,
				Text = InputOutputProcessor.HtmlEncode(child.Name),
				Value = child.Path,
				ImageUrl = (child.ParentRole != null && IsManyCardinality(child.ParentRole.Cardinality))
					? ManyEntitiesImageUrl : OneEntitiesImageUrl,
				Hidden = (child.Entity.Hidden || (child.ParentRole != null && child.ParentRole.Hidden) ? true : false)
			};

			return node;
		}

		private static bool IsManyCardinality(Cardinality cardinality)
		{
			return cardinality == Cardinality.Many || cardinality == Cardinality.ZeroOrMany;
		}

		/// <summary>
		/// Performs a callback with the specified command.
		/// </summary>
		/// <param name="request">The request to execute.</param>
		/// <returns></returns>
		internal override Controls.CallbackContract.SuccessCallbackData DoCallbackAction(Controls.CallbackContract.CallbackRequest request)
		{
			switch (request.CommandName)
			{
				case Command.SetEntity:
					{
						// Returns the rendered tree markup so the client can swap it in without a
						// full postback.
						string lgh = SetEntity(GetRequestArgument(request, Command.ArgName.EntityId));
						return new Controls.CallbackContract.SuccessCallbackData { Values = { { Command.ArgName.HtmlData, lgh } } };
					}
				case Command.SelectAttribute:
					{
						SelectAttribute(GetRequestArgument(request, Command.ArgName.AttributePath));
						return new Controls.CallbackContract.SuccessCallbackData();
					}
				case Command.ResetAttribute:
					{
						// Clears the stored AttributeReference so no attribute is selected.
						Page.Session.Remove(AttributeIdSessionKey);
						return new Controls.CallbackContract.SuccessCallbackData();
					}
			}
			// Reached by any command name not handled above, including SelectEntity, which has no
			// server-side case.
			throw new NotSupportedException("Function not supported: " + request.CommandName);
		}

		/// <summary>
		/// Sets the root entity to load tree.
		/// </summary>
		/// <param name="entityId">Id of the root entity</param>
		/// <returns>The markup content of the tree</returns>
		private string SetEntity(string entityId)
		{
			BaseEntityId = entityId;

			InitializeTree();

			var sb = new StringBuilder();
			using (var sw = new StringWriter(sb))
			{
				using (var writer = new HtmlTextWriter(sw))
				{
					_entityTree.RenderControl(writer);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Selects the attribute.
		/// </summary>
		/// <param name="attributePath">The attribute path in the tree.</param>
		private void SelectAttribute(string attributePath)
		{
			// The path is the entity path followed by the attribute Guid, separated by the tree
			// separator; for "A/B/<guid>" the entity is "A/B".
			int index = attributePath.LastIndexOf(_entityTree.PathSeparator);
			string entity = attributePath.Substring(0, index);
			string attribute = attributePath.Substring(index + 1);

			EntityHierarchyData entData = DataSource.Seek(entity);

			Entity ent = entData.Entity;
			var attr = new AttributeReference();
			var hierarchy = entData;
			// attr.Path is an ordered collection of the RolePathItem.
			// RolePathItem is a role that entity does play.
			// We are iterating through the hierarchy and adding every parent role to the attribute path, making it "ordered"
			while (hierarchy != null && hierarchy.ParentRole != null)
			{
				// Inserting at the front while walking up leaves the roles ordered from the base
				// entity down to the selected one.
				attr.Path.Insert(0, new RolePathItem(hierarchy.ParentRole));
				hierarchy = hierarchy.Parent;
			}
			attr.Attribute = ent.SemanticModel.FindItem<Attribute>(new Guid(attribute));
			// The reference itself, not an id, is stored under the key passed to the client in
			// RenderScript.
			Page.Session[AttributeIdSessionKey] = attr;
		}

		#region ISemanticModelProviderClient Members

		ISemanticModelProvider ISemanticModelProviderClient.SemanticModelProvider
		{
			get
			{
				return _semanticModelProvider;
			}
			set
			{
				// Forwarded so the attribute list always uses the same model as the tree.
				_semanticModelProvider = value;
				((ISemanticModelProviderClient)_attrList).SemanticModelProvider = value;
			}
		}

		SemanticModel EditingModel
		{
			get
			{
				ISemanticModelProvider provider = ((ISemanticModelProviderClient)this).SemanticModelProvider;
				if (provider == null)
					throw new InvalidOperationException("Semantic model provider is required.");

				return provider.SemanticModel;
			}
		}

		#endregion

		#region private classes

		private static class Command
		{
			public const string SetEntity = "setEntity";
			public const string SelectEntity = "selectEntity";
			public const string SelectAttribute = "selectAttribute";
			public const string ResetAttribute = "resetAttribute";

			public static class ArgName
			{
				public const string AttributePath = "attributePath";
				public const string EntityId = "entityId";
				public const string HtmlData = "data";
			}
		}

		private static class Css
		{
			public const string Main = "sw-attr-ref-editor";
			public const string Header = "sw-attr-ref-header";
			public const string Panel = "sw-panel";
			public const string EntityTree = "sw-entity-tree";
			public const string AttributeTree = "sw-attribute-tree";
			public const string EntityTreeNode = "sw-entity-tree-node";
		}

		private static class ViewStateKeys
		{
			public const string EntityIdSessionKey = "EntityIdSessionKey";
			public const string AttributeIdSessionKey = "AttributeIdSessionKey";
			public const string ManyEntitiesImage = "ManyEntitiesImageUrl";
			public const string OneEentitiesImage = "OneEntitiesImageUrl";
		}
		#endregion
	}
}
