/*
 * A callback control whose form lives in a Dialog it creates, beside a SelectTableDialog for
 * picking a database object. OnInit builds both and routes status messages to the dialog's status
 * bar, showing only errors and notifications; RenderScript hands both to the client script's
 * initialize call. The client calls the Command methods: Load fills the form from an entity,
 * Preview and Verify run the chosen table or query, and Save checks the inputs, adds a table,
 * procedure or query to the data source view and an entity to the model, or edits an existing
 * entity, then raises EditComplete. Tables travel between client and server as "type>binding"
 * strings, which Parse splits.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web.UI;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.Resources;
using TableType = QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.TableType;
using ProcedureParameterDescription = QuaveRen.DataModel.RelationalProvider.Definition.ProcedureParameterDescription;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
	/// <summary>
	/// Adds an entity to the model from a table, view or stored procedure of the database (chosen
	/// in the table dialog) or from an SQL query, with previews of the columns and of the data,
	/// and changes the name, description (and query) of an existing entity.
	/// </summary>
	[ToolboxItem(false)]
	public sealed class EntityEditor : CommandBasedCallbackableControl, IStatusProvider
	{
		/// <summary>
		/// Read through on every access, so commands see the model the provider holds at that
		/// moment.
		/// </summary>
		private readonly ISemanticModelProvider _semanticModelProvider;
		private Dialog _dialog;
		private SelectTableDialog _selectTableDialog;

		internal EntityEditor(ISemanticModelProvider semanticModelProvider)
		{
			if (semanticModelProvider == null)
				throw new ArgumentNullException("semanticModelProvider");
			_semanticModelProvider = semanticModelProvider;
		}

		public event EventHandler<ParametrizedEventArgs<SemanticModel>> EditComplete;

		/// <summary>
		/// Image URLs for the buttons and verification marks; each is resolved against the control,
		/// and an unset one leaves the button without a background image or the mark without an
		/// image.
		/// </summary>
		public string VerifyImageUrl { get; set; }
		public string VerificationSuccessfulImageUrl { get; set; }
		public string VerificationFailedImageUrl { get; set; }
		public string ObtainColumnsImageUrl { get; set; }
		public string ObtainDataImageUrl { get; set; }
		public string SelectTableImageUrl { get; set; }

		[ClientProperty("StatusListener")]
		public IStatusListener Listener { get; set; }

		protected override string ResourceScript
		{
			get { return "QuaveRen.Server.Management.Resources.Scripts.EntityEditor.js"; }
		}

		private SemanticModel Model
		{
			get { return _semanticModelProvider.SemanticModel; }
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			// The content is the HTML string from RenderContent; the OK button calls this
			// instance's client onOkButtonClick.
			_dialog = new Dialog
			{
				ShowStatusBar = true,
				ShowCloseButton = true,
				CloseButtonTitle = SR.DialogButton_Cancel,
				Width = 650,
				Height = 550,
				Title = "Entity",
				Buttons = { new DialogButton { Name = SR.DialogButton_Ok, Handler = InstanceName + ".onOkButtonClick()" } },
				Content = new Template(x => x.Controls.Add(new LiteralControl(RenderContent())))
			};
			Controls.Add(_dialog);
			// Only errors and notifications show in the status bar.
			_dialog.StatusBar.VisibleStates = new[] { StatusListenerState.Error, StatusListenerState.Notification };
			Listener = _dialog.StatusBar;
			_selectTableDialog = new SelectTableDialog(_semanticModelProvider);
			Controls.Add(_selectTableDialog);
		}

		private string Button(string cid, string imageUrl, string text)
		{
			// The image URL is resolved and attribute-encoded; the text is written as given.
			return string.Format("<button type='button' cid='{0}' style=\"background-image: url('{1}')\">{2}</button>",
				cid, InputOutputProcessor.HtmlAttributeEncode(imageUrl == null ? "" : ResolveUrl(imageUrl)), text);
		}

		private string RenderContent()
		{
			// Both radio buttons share the name "source", so only one of table or query is chosen;
			// table starts checked, and its box is read-only.
			return "<table class='sw-entity-editor'>" +
				"<tr><td>Name</td><td><input type='text' cid='name'/></td></tr>" +
				"<tr><td>Description</td><td><input type='text' cid='description'/></td></tr>" +
				"<tr><td><label><input type='radio' name='source' cid='fromTable' checked='checked'/> Table</label></td>" +
				"<td><input type='text' cid='table' readonly='readonly'/> " + Button("selectTable", SelectTableImageUrl, "Select...") + "</td></tr>" +
				"<tr><td><label><input type='radio' name='source' cid='fromQuery'/> Query</label></td>" +
				"<td><textarea cid='query' rows='4' cols='50'></textarea><br/>" + Button("verify", VerifyImageUrl, "Verify") +
				" <span cid='verified' style='display:none'>" + (string.IsNullOrEmpty(VerificationSuccessfulImageUrl) ? "" : "<img alt='' src='" + InputOutputProcessor.HtmlAttributeEncode(ResolveUrl(VerificationSuccessfulImageUrl)) + "'/>") + " The query is valid.</span>" +
				"<span cid='notVerified' style='display:none'>" + (string.IsNullOrEmpty(VerificationFailedImageUrl) ? "" : "<img alt='' src='" + InputOutputProcessor.HtmlAttributeEncode(ResolveUrl(VerificationFailedImageUrl)) + "'/>") + " The query is not valid.</span></td></tr>" +
				"<tr><td colspan='2'>" + Button("columns", ObtainColumnsImageUrl, "Columns") + " " + Button("data", ObtainDataImageUrl, "Data") +
				"<div cid='preview' class='sw-preview-area'></div></td></tr></table>";
		}

		protected override void RenderScript()
		{
			base.RenderScript();
			var initialize = this.ToExpression().Invoke("initialize", _dialog.ToExpression(), _selectTableDialog.ToExpression());
			Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", ScriptWriter.Write(initialize), true);
		}

		/// <summary>
		/// The entity's name and description, the table it is bound to (as "type>binding") and,
		/// for a query table, its query.
		/// </summary>
		[Command]
		internal void Load(string entityId, out string name, out string description, out string table, out string tableName, out string query)
		{
			var entity = Model.FindItem<Entity>(new Guid(entityId));
			// The binding name finds the entity's table in the data source view; with no matching
			// table the table strings come back empty.
			var dbTable = ((RelationalDataSourceView)Model.DataSourceView).Tables.Find(entity.Binding.Name);
			name = entity.Name;
			description = entity.Description ?? "";
			// Type Table with binding "Orders" gives "Table>Orders", the form Parse reads back.
			table = dbTable == null ? "" : dbTable.Type + ">" + entity.Binding.Name;
			tableName = dbTable == null ? "" : dbTable.FriendlyName;
			// Only a query table has a query; any other gives an empty one.
			query = dbTable is LogicalTable ? ((LogicalTable)dbTable).QueryText : "";
		}

		/// <summary>
		/// The columns (schemaOnly) or the first rows of the table ("type>binding") or query.
		/// </summary>
		[Command]
		[return: CommandParameter("data")]
		internal string Preview([Optional] string table, [Optional] string query, [Optional] bool schemaOnly)
		{
			var behavior = schemaOnly ? GetDataBehavior.Schema : GetDataBehavior.Sample;
			TableType type;
			string binding;
			Parse(table, out type, out binding);
			// A stored procedure with no query runs with no parameters; everything else, a query
			// with or without a table, goes through GetQueryData with the binding and the query.
			var reader = string.IsNullOrEmpty(query) && type == TableType.StoredProcedure
				? ProcedureDataSource.GetData(Model, binding, new ProcedureParameterDescription[0], behavior)
				: TablesDataSource.GetQueryData(Model, binding, query, behavior);
			// The reader is disposed once the HTML is built.
			using (reader)
				return schemaOnly ? DataPreview.Columns(reader) : DataPreview.Rows(reader);
		}

		[Command]
		internal void Verify(string query)
		{
			// Reading the schema is enough; the empty block disposes the reader, and an exception
			// from the query reaches the caller.
			using (TablesDataSource.GetQueryData(Model, null, query, GetDataBehavior.Schema))
			{
			}
		}

		/// <summary>
		/// Adds an entity (entityId empty) for the table or query, or changes the entity.
		/// </summary>
		[Command]
		internal void Save([Optional] string entityId, string name, [Optional] string description, [Optional] string table, [Optional] string query)
		{
			description = description ?? "";
			// "Orders [old]" fails for its brackets, and a description containing "<" fails the
			// free-text rule.
			if (string.IsNullOrEmpty(name) || !Regex.IsMatch(name, InputOutputProcessor.LogicalTableAndColumnNameValidationExpression))
				throw new ArgumentException("The entity name is required and should not contain special characters.", "name");
			if (!Regex.IsMatch(description, InputOutputProcessor.StringValidationExpression))
				throw new ArgumentException("The entity description should not contain special characters.", "description");

			SemanticModel model;
			if (string.IsNullOrEmpty(entityId))
			{
				// Entity names must be unique across the whole model.
				if (Model.Entities.Any(x => x.Name == name))
					throw new Exception("The entity name must be unique.");
				string binding;
				// A query takes precedence when both a query and a table are given.
				if (!string.IsNullOrEmpty(query))
				{
					binding = TablesDataSource.InsertQuery(Model, name, description, null, query);
				}
				else
				{
					TableType type;
					Parse(table, out type, out binding);
					// With neither a query nor a table, Parse leaves binding null and the save
					// stops here.
					if (string.IsNullOrEmpty(binding))
						throw new ArgumentException("Select a table or write a query.", "table");
					// A procedure or table is added to the data source view, whose insert returns
					// the binding to use; a Query type keeps the binding from the string as it is.
					if (type == TableType.StoredProcedure)
						binding = ProcedureDataSource.InsertProcedure(Model, name, description, binding, new ProcedureParameterDescription[0]);
					else if (type != TableType.Query)
						binding = TablesDataSource.InsertTable(Model, name, description, binding, type);
				}
				// The entity is bound to the binding found or created above; the insert returns
				// the model to announce.
				model = SemanticModelDataSource.InsertEntity(Model, binding, name, description);
			}
			else
			{
				var entity = Model.FindItem<Entity>(new Guid(entityId));
				if (Model.Entities.Any(x => x.Name == name && x != entity))
					throw new Exception("The entity name must be unique.");
				// Only a query table takes a changed query, and only when one is given; other
				// entities keep their table binding.
				var logical = ((RelationalDataSourceView)Model.DataSourceView).Tables.Find(entity.Binding.Name) as LogicalTable;
				if (logical != null && !string.IsNullOrEmpty(query))
					logical.QueryText = query;
				entity.Name = name;
				entity.Description = description;
				model = Model;
			}

			if (EditComplete != null)
				EditComplete(this, new ParametrizedEventArgs<SemanticModel>(model));
		}

		/// <summary>
		/// No table gives type Table and a null binding; otherwise the string splits at its first
		/// "&gt;", so "StoredProcedure&gt;dbo.GetOrders" gives StoredProcedure and "dbo.GetOrders".
		/// Enum.Parse matches the type name case-sensitively and throws on an unknown one.
		/// </summary>
		private static void Parse(string table, out TableType type, out string binding)
		{
			type = TableType.Table;
			binding = null;
			if (string.IsNullOrEmpty(table))
				return;
			var separator = table.IndexOf('>');
			type = (TableType)Enum.Parse(typeof(TableType), table.Substring(0, separator));
			binding = table.Substring(separator + 1);
		}
	}
}
