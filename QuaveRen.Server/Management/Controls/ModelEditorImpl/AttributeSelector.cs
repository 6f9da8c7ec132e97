/*
 * Hosts an entity tree and turns a client "create" command into new attributes on a chosen entity.
 * The semantic model provider and the attribute and role filters are passed straight through to
 * the child tree, so the tree's callbacks read the same model. RenderScript hands the tree's
 * client expression to this control's client "initialize" call. Create validates the name, checks
 * it is unique on the entity, and inserts one attribute per binding. Each insert builds on the
 * model returned by the one before, and ModelUpdated then carries the final model.
 */
using System;
using System.ComponentModel;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.Resources;
using System.Text.RegularExpressions;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
	[ToolboxItem(false)]
	public sealed class AttributeSelector : CommandBasedCallbackableControl, IStatusProvider
	{
		#region Fields

		/// <summary>
		/// Created with the control and added to Controls in OnInit, so the tree takes part in the
		/// page lifecycle and its own callbacks.
		/// </summary>
		private readonly EntityTree _entityTree = new EntityTree();
		private ISemanticModelProvider _semanticModelProvider;

		#endregion

		#region Properties

		internal ISemanticModelProvider SemanticModelProvider
		{
			get { return _semanticModelProvider; }
			set
			{
				// The tree gets the provider as well, so the items it serves come from the same
				// model that Create edits.
				_entityTree.SemanticModelProvider = value;
				_semanticModelProvider = value;
			}
		}

		public Predicate<Attribute> AttributeFilter
		{
			get { return _entityTree.AttributeFilter; }
			set { _entityTree.AttributeFilter = value; }
		}

		public Predicate<Role> RoleFilter
		{
			get { return _entityTree.RoleFilter; }
			set { _entityTree.RoleFilter = value; }
		}

		[ClientProperty("StatusListener")]
		public IStatusListener Listener { get; set; }

		/// <summary>
		/// There is no null check here, so SemanticModelProvider must be assigned before Create
		/// runs.
		/// </summary>
		private SemanticModel EditingModel
		{
			get { return SemanticModelProvider.SemanticModel; }
		}

		#endregion

		protected override string ResourceScript
		{
			get { return "QuaveRen.Server.Management.Resources.Scripts.AttributeSelector.js"; }
		}

		public event EventHandler<ParametrizedEventArgs<SemanticModel>> ModelUpdated;

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			Controls.Add(_entityTree);
		}

		protected override void RenderScript()
		{
			base.RenderScript();
			// The tree's script expression is passed as the argument, so the client-side selector
			// can reach its tree.
			MethodInvoke method = this.ToExpression().Invoke("initialize", new ScriptExpression[] { _entityTree.ToExpression() });

			Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", ScriptWriter.Write(method), true);
		}

		[Command]
		internal void Create(string entityId, string bindings, string name, string description)
		{
			if (entityId == null)
			{
				throw new ArgumentNullException("entityId");
			}
			if (bindings == null)
			{
				throw new ArgumentNullException("bindings");
			}
			// Only the name is validated here; the description is passed on unchecked.
			if (string.IsNullOrEmpty(name) || !Regex.IsMatch(name, InputOutputProcessor.LogicalTableAndColumnNameValidationExpression))
			{
				throw new ArgumentException(SR.Exception_AttributeNameIsRequiredAndShouldNotContainSpecialCharacters, "name");
			}
			var entity = EditingModel.FindItem<Entity>(new Guid(entityId));

			if ((entity.Attributes.Find(name)) != null)
			{
				throw new Exception(SR.Exception_AttributeNameIsNotUnique);
			}

			// Each InsertAttribute result becomes the input to the next one, so all bindings build
			// up in one model. For example, "a,b;X:;Y" inserts with path ["a","b"] and id "X",
			// then with an empty path and id "Y". Entries without ';' do not match and are
			// skipped.
			var newModel = EditingModel;
			foreach (var binding in bindings.Split(':'))
			{
				var r = new Regex(@"^(?<path>.*);(?<attributeId>.*)$", RegexOptions.Compiled);
				var m = r.Match(binding);
				if (m.Success)
				{
					var path = m.Groups["path"].Value;
					var attributeId = m.Groups["attributeId"].Value;
					var bindingPath = path.Split(',');
					// Splitting an empty path on ',' gives one empty segment, which is turned into
					// an empty array.
					if (bindingPath.Length == 1 && string.IsNullOrEmpty(bindingPath[0]))
					{
						bindingPath = new string[0];
					}
					newModel = SemanticModelDataSource.InsertAttribute(newModel, entityId, bindingPath, attributeId, name, description);
				}
			}

			// This fires even when no binding matched; the event then carries the unchanged
			// EditingModel.
			if (ModelUpdated != null)
			{
				ModelUpdated(this, new ParametrizedEventArgs<SemanticModel>(newModel));
			}
		}
	}
}
