/*
 * A callback control for an attribute computed by an SQL expression, whose HTML is rendered on the
 * server and whose behaviour lives in an embedded client script that calls the Command methods.
 * CreateDialog wraps the editor in a Dialog; OnInit then adds the OK button, which calls the
 * client onOkButtonClick, and routes status messages to the dialog's status bar. Load fills the
 * form for an existing attribute, Preview runs the expression against the entity's table, and Save
 * validates the inputs, adds or changes the attribute and raises ModelUpdated with the resulting
 * model.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web.UI;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.Resources;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
	/// <summary>
	/// An attribute whose values an SQL expression over its entity's table computes: its name,
	/// description and expression, which can be validated and previewed (schema or data) against
	/// the database. As a page of the attribute wizard it adds a new attribute; as a dialog of its
	/// own (CreateDialog) it also edits an existing one.
	/// </summary>
	[ToolboxItem(false)]
	public sealed class AttributeExpressionEditor : CommandBasedCallbackableControl, IStatusProvider
	{
		/// <summary>
		/// The column name the previewed expression is given in the preview's result.
		/// </summary>
		private const string PreviewColumnName = "Expression";

		/// <summary>
		/// Model reads through this provider on every access, so each command sees the model the
		/// provider holds at that moment.
		/// </summary>
		internal ISemanticModelProvider SemanticModelProvider { get; set; }

		/// <summary>The dialog of an editor made by CreateDialog; null for the wizard's page.</summary>
		public Dialog Dialog { get; private set; }

		public event EventHandler<ParametrizedEventArgs<SemanticModel>> ModelUpdated;

		[ClientProperty("StatusListener")]
		public IStatusListener Listener { get; set; }

		protected override string ResourceScript
		{
			get { return "QuaveRen.Server.Management.Resources.Scripts.AttributeExpressionEditor.js"; }
		}

		protected override HtmlTextWriterTag TagKey
		{
			get { return HtmlTextWriterTag.Div; }
		}

		private SemanticModel Model
		{
			get { return SemanticModelProvider.SemanticModel; }
		}

		internal static AttributeExpressionEditor CreateDialog(ISemanticModelProvider semanticModelProvider)
		{
			var editor = new AttributeExpressionEditor { SemanticModelProvider = semanticModelProvider };
			// The dialog's content template adds this same editor instance, so the editor renders
			// inside its own dialog.
			editor.Dialog = new Dialog
			{
				ShowStatusBar = true,
				ShowCloseButton = true,
				CloseButtonTitle = SR.DialogButton_Cancel,
				Width = 550,
				Height = 450,
				Title = SR.AttributeEditor_DialogTitle,
				Content = new Template(x => x.Controls.Add(editor))
			};
			return editor;
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			// Only an editor made by CreateDialog gets the OK button and the status bar; a wizard
			// page keeps whatever Listener its host sets.
			if (Dialog != null)
			{
				Dialog.Buttons.Add(new DialogButton { Name = SR.DialogButton_Ok, Handler = InstanceName + ".onOkButtonClick()" });
				Listener = Dialog.StatusBar;
			}
		}

		protected override void RenderContents(HtmlTextWriter writer)
		{
			// Every resource text is HTML-encoded before it goes into the markup; the inputs are
			// rendered empty.
			writer.Write(
				"<table class='sw-attribute-expression-editor'>" +
				"<tr><td>{0}</td><td><input type='text' cid='name'/></td></tr>" +
				"<tr><td>{1}</td><td><input type='text' cid='description'/></td></tr>" +
				"<tr><td colspan='2'>{2}<br/><textarea cid='expression' rows='4' cols='60'></textarea></td></tr>" +
				"<tr><td colspan='2'><button type='button' cid='validate'>{3}</button> <button type='button' cid='previewSchema'>{4}</button> <button type='button' cid='previewData'>{5}</button></td></tr>" +
				"<tr><td colspan='2'>{6}<div cid='preview' class='sw-preview-area'></div></td></tr></table>",
				InputOutputProcessor.HtmlEncode(SR.AttributeEditor_Name), InputOutputProcessor.HtmlEncode(SR.AttributeEditor_Description),
				InputOutputProcessor.HtmlEncode(SR.AttributeEditor_ExpressionDefinition), InputOutputProcessor.HtmlEncode(SR.AttributeEditor_ValidateAction),
				InputOutputProcessor.HtmlEncode(SR.AttributeEditor_PreviewSchemaAction), InputOutputProcessor.HtmlEncode(SR.AttributeEditor_PreviewDataAction),
				InputOutputProcessor.HtmlEncode(SR.AttributeEditor_Preview));
		}

		protected override void RenderScript()
		{
			base.RenderScript();
			// The client initialize call gets the dialog's script expression, or the literal null
			// for a wizard page; the key includes InstanceName, so each editor on a page registers
			// its own block once.
			var initialize = this.ToExpression().Invoke("initialize", Dialog == null ? new Const { Value = "null" } : Dialog.ToExpression());
			Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", ScriptWriter.Write(initialize), true);
		}

		/// <summary>
		/// The name, description and expression of an attribute: the SQL expression of its column,
		/// or the column's name when it is a database column (its expression then stays).
		/// </summary>
		[Command]
		internal void Load(string attributeId, out string name, out string description, out string expression, out bool isExpression)
		{
			// The id arrives as a GUID string; new Guid throws on a malformed one.
			var attribute = Model.FindItem<Attribute>(new Guid(attributeId));
			var column = attribute.GetAttributeColumn();
			name = attribute.Name;
			description = attribute.Description ?? "";
			isExpression = column is LogicalColumn;
			// An attribute bound to database column "Price" gives expression "Price" and
			// isExpression false; with no column the expression is empty.
			expression = isExpression ? ((LogicalColumn)column).Expression : column == null ? "" : column.DbColumnName;
		}

		[Command]
		[return: CommandParameter("data")]
		internal string Preview(string entityId, string expression, [Optional] bool schemaOnly)
		{
			// An empty expression is refused before any query runs.
			if (string.IsNullOrEmpty(expression))
				throw new ArgumentException("The SQL expression is incorrect.", "expression");
			// The expression is run as a column named Expression of the entity's table, reading
			// only the schema or a sample; the reader is disposed once the HTML is built.
			using (var reader = ColumnsDataSource.GetColumnData(Model, entityId, false, PreviewColumnName, expression, schemaOnly ? GetDataBehavior.Schema : GetDataBehavior.Sample))
				return schemaOnly ? DataPreview.Columns(reader) : DataPreview.Rows(reader);
		}

		/// <summary>
		/// Adds the attribute (attributeId empty) or changes the attribute's name, description and,
		/// for an expression column, its expression.
		/// </summary>
		[Command]
		internal void Save(string entityId, [Optional] string attributeId, string name, [Optional] string description, [Optional] string expression)
		{
			description = description ?? "";
			// "Unit [price]" fails for its brackets, and a description containing "<" fails the
			// free-text rule.
			if (string.IsNullOrEmpty(name) || !Regex.IsMatch(name, InputOutputProcessor.LogicalTableAndColumnNameValidationExpression))
				throw new ArgumentException(SR.Exception_AttributeNameIsRequiredAndShouldNotContainSpecialCharacters, "name");
			if (!Regex.IsMatch(description, InputOutputProcessor.StringValidationExpression))
				throw new ArgumentException(SR.Exception_AttributeDescriptionShouldNotContainSpecialCharacters, "description");

			var entity = Model.FindItem<Entity>(new Guid(entityId));
			// Names are looked up in this entity's attributes, so uniqueness holds per entity.
			var existing = entity.Attributes.Find(name);
			SemanticModel model;
			if (string.IsNullOrEmpty(attributeId))
			{
				if (existing != null)
					throw new Exception(SR.Exception_AttributeNameIsNotUnique);
				// A new attribute first needs a new column holding the expression; the attribute
				// is then bound to that column in the model the insert returns.
				var column = ColumnsDataSource.InsertColumn(Model, entityId, name, expression, false, description);
				model = SemanticModelDataSource.InsertAttribute(Model, entityId, column, name, description);
			}
			else
			{
				var attribute = Model.FindItem<Attribute>(new Guid(attributeId));
				if (existing != null && existing != attribute)
					throw new Exception(SR.Exception_AttributeNameIsNotUnique);
				// Only an expression column takes a new expression, and only when one is given; a
				// database column keeps its binding.
				var column = attribute.GetAttributeColumn() as LogicalColumn;
				if (column != null && !string.IsNullOrEmpty(expression))
					column.Expression = expression;
				attribute.Name = name;
				attribute.Description = description;
				// An edit changes the current model's objects in place, so the event carries the
				// same model.
				model = Model;
			}

			// Raised only after every check passed.
			if (ModelUpdated != null)
				ModelUpdated(this, new ParametrizedEventArgs<SemanticModel>(model));
		}
	}
}
