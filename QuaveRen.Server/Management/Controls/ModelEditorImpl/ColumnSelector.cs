/*
 * Shows the columns of an entity's bound table as a checkbox list, and creates a new column
 * together with an attribute bound to it. RenderContents writes the empty editor markup.
 * RenderScript registers the client init call with the multi-selection flag, and a deferred "show"
 * call when an entity id is kept in ViewState. Client callbacks go through DoCallbackAction.
 * "show" returns the HTML table under the "data" key. "commit" validates the input, inserts the
 * column and then the attribute, and raises ModelUpdated with the resulting model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.UI;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Management.Controls.CallbackContract;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
	[System.ComponentModel.ToolboxItem(false)]
	public sealed class ColumnSelector : CallbackableControl, IStatusProvider
	{
		#region Nested type: Command

		/// <summary>
		/// These command and argument names are the keys DoCallbackAction reads from requests, so
		/// they must match what the client sends.
		/// </summary>
		private static class Command
		{
			#region Nested type: ArgName

			public static class ArgName
			{
				#region Constants

				public const string Name = "name";
				public const string Description = "description";
				public const string Expression = "expression";
				public const string EntityId = "entityId";
				public const string Selection = "selection";
				public const string HtmlData = "data";

				#endregion
			}

			#endregion

			#region Constants

			public const string Show = "show";
			public const string Commit = "commit";

			#endregion
		}

		#endregion

		#region Constants

		private static class Css
		{
			#region Constants

			public const string Editor = "sw-collection-editor";
			public const string EditorArea = "sw-collection-editor-area";

			#endregion
		}

		/// <summary>
		/// Values written to the cid attributes of the markup produced by RenderContents.
		/// </summary>
		private static class CustomId
		{
			#region Constants

			public const string Editor = "collectionsEditor";
			public const string Content = "content";

			#endregion
		}

		private static class ViewStateKey
		{
			#region Constants

			public const string EntityId = "EntityId";

			#endregion
		}

		#endregion

		#region Properties

		internal ISemanticModelProvider SemanticModelProvider { get; set; }
		/// <summary>
		/// Yields null when no provider is set. ResolveColumns allows for that, but CreateColumn
		/// dereferences it, so commit needs a provider.
		/// </summary>
		private SemanticModel EditingModel { get { return SemanticModelProvider == null ? null : SemanticModelProvider.SemanticModel; } }

		/// <summary>
		/// Kept in ViewState so it survives postbacks; a non-empty value makes RenderScript queue a
		/// show call.
		/// </summary>
		public string EntityId
		{
			get { return (string)ViewState[ViewStateKey.EntityId]; }
			set { ViewState[ViewStateKey.EntityId] = value; }
		}

		[ClientProperty("Listener")]
		public IStatusListener Listener { get; set; }

		public bool AllowMultiSelection { get; set; }

		protected override string ResourceScript
		{
			get { return "QuaveRen.Server.Management.Resources.Scripts.ColumnSelector.js"; }
		}

		protected override HtmlTextWriterTag TagKey
		{
			get { return HtmlTextWriterTag.Div; }
		}

		#endregion

		public event EventHandler<ParametrizedEventArgs<SemanticModel>> ModelUpdated;

		protected override void RenderScript()
		{
			base.RenderScript();

			// For example, instance "cs1" with multi-selection on registers "cs1.init(true);".
			var initializationScript = String.Format("{0}.init({1});", InstanceName, AllowMultiSelection ? "true" : "false");
			Page.ClientScript.RegisterClientScriptBlock(GetType(), "init:" + InstanceName, initializationScript, true);
			if (!string.IsNullOrEmpty(EntityId))
			{
				// Doubled braces are literal braces in the format string, giving "$(function(){
				// cs1.show('id') });", which runs the show call once the document is ready.
				Page.ClientScript.RegisterClientScriptBlock(GetType(), @"showcall:" + InstanceName,
					String.Format(@"$(function(){{ {0}.show('{1}') }});", InstanceName, EntityId), true);
			}
		}

		protected override void RenderContents(HtmlTextWriter output)
		{
			output.Write(String.Format(
				@"<div cid='{0}' class='{1}' style='background-color: #F1F3F6'>
  <p style='padding-left: 8px'>{4}</p>
  <div cid='{2}' class='{3}' style='background-color: #DDE2E7'></div>
</div>", CustomId.Editor, Css.Editor, CustomId.Content, Css.EditorArea,
				SR.AttributeWizard_ColumnSelectionStepLabel));
		}

		#region Callback methods

		internal override SuccessCallbackData DoCallbackAction(CallbackRequest request)
		{
			// The entity id is read for every command; any command other than show or commit
			// throws NotSupportedException.
			var entityId = GetRequestArgument(request, Command.ArgName.EntityId);
			var command = request.CommandName;

			switch (command)
			{
				case Command.Show:
					{
						// The selection is optional; when it is missing, no checkbox starts out
						// checked.
						var selection = GetRequestArgumentIfAny(request, Command.ArgName.Selection);

						return RenderCollection(entityId, selection);
					}
				case Command.Commit:
					{
						var name = GetRequestArgument(request, Command.ArgName.Name);
						var description = GetRequestArgument(request, Command.ArgName.Description);
						var expression = GetRequestArgument(request, Command.ArgName.Expression);

						return CreateColumn(entityId, name, description, expression);
					}
				default:
					throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Checks run in a fixed order: the name must be non-empty and valid, a non-empty
		/// description must match the string expression, and the name must be new on the entity.
		/// Only then is anything inserted.
		/// </summary>
		private SuccessCallbackData CreateColumn(string entityId, string name, string description, string expression)
		{
			if (string.IsNullOrEmpty(name) || !Regex.IsMatch(name, InputOutputProcessor.LogicalTableAndColumnNameValidationExpression))
			{
				throw new ArgumentException(SR.Exception_AttributeNameIsRequiredAndShouldNotContainSpecialCharacters, "name");
			}

			if (!string.IsNullOrEmpty(description) && !Regex.IsMatch(description, InputOutputProcessor.StringValidationExpression))
			{
				throw new ArgumentException(SR.Exception_AttributeDescriptionShouldNotContainSpecialCharacters, "description");
			}

			var entity = EditingModel.FindItem<Entity>(new Guid(entityId));

			if ((entity.Attributes.Find(name)) != null)
			{
				throw new Exception(SR.Exception_AttributeNameIsNotUnique);
			}

			// The id returned for the new column becomes the binding of the attribute that
			// InsertAttribute adds; the model InsertAttribute returns is the one sent with
			// ModelUpdated.
			var id = ColumnsDataSource.InsertColumn(EditingModel, entityId, name, expression, true, description);
			var newModel = SemanticModelDataSource.InsertAttribute(EditingModel, entityId, id, name, description);
			if (ModelUpdated != null)
			{
				ModelUpdated(this, new ParametrizedEventArgs<SemanticModel>(newModel));
			}
			return new SuccessCallbackData();
		}

		private SuccessCallbackData RenderCollection(string entityId, string selectedItems)
		{
			// When the entity can't be resolved, the result has no "data" value at all.
			var result = new SuccessCallbackData();
			var columns = ResolveColumns(entityId);
			if (columns != null)
			{
				result.Values.Add("data", RenderColumns(columns.ToList(), ParseSelection(selectedItems)));
			}

			return result;
		}

		/// <summary>
		/// Returns null, not an empty list, for a missing id, a missing model or an unknown entity.
		/// A malformed id makes the Guid constructor throw.
		/// </summary>
		private IEnumerable<ColumnContract> ResolveColumns(string entityId)
		{
			if (string.IsNullOrEmpty(entityId) || EditingModel == null)
			{
				return null;
			}

			var entity = EditingModel.FindItem<Entity>(new Guid(entityId));
			if (entity == null)
			{
				return null;
			}

			return ColumnsDataSource.SelectColumns(EditingModel.DataSourceView, entity.Binding.Name);
		}

		/// <summary>
		/// Builds one row per column, with an HTML-encoded colname attribute and a checkbox. Rows
		/// at even positions (0, 2, 4…) get the class "even ". Checkbox ids are "col0", "col1" and
		/// so on, by position, so each label's for attribute points at its own box. Selection is
		/// matched against the raw DbName, not the encoded name.
		/// </summary>
		private static string RenderColumns(ICollection<ColumnContract> columns, Dictionary<string, bool> selection)
		{
			if (columns == null || columns.Count == 0)
			{
				return string.Empty;
			}
			var sb = new StringBuilder();
			sb.AppendLine("<table class='ui-sortable' cellpadding='0' cellspacing='0' style='border-collapse: collapse'>");
			sb.AppendLine("<tbody>");
			var i = 0;
			foreach (var column in columns)
			{
				var colname = InputOutputProcessor.HtmlAttributeEncode(column.DbName);
				var isSelected = selection != null && selection.ContainsKey(column.DbName);
				var cssClass = "";
				if (i % 2 == 0)
				{
					cssClass = "even " + cssClass;
				}
				sb.AppendLine(string.Format("<tr class='{0}' colname='{1}'>", cssClass, colname));
				var id = "col" + i;
				sb.AppendLine("<td>");
				RenderColumn(sb, column, colname, id, isSelected);
				sb.AppendLine("</td>");
				sb.AppendLine("</tr>");
				i++;
			}
			sb.AppendLine("</tbody>");
			sb.AppendLine("</table>");
			return sb.ToString();
		}

		private static void RenderColumn(StringBuilder sb, ColumnContract column, string colname, string id, bool selected)
		{
			sb.AppendLine(String.Format(
				"<label for='{0}'><input type='checkbox' id='{0}' style='vertical-align: middle' colname='{1}' {2}/>" +
				"<span style='vertical-align: middle'>{3}</span></label>",
				id, colname, selected ? "checked='checked'" : "", InputOutputProcessor.HtmlEncode(column.DbName)));
		}

		/// <summary>
		/// For example, "a;b;;a" gives the keys a and b. Empty entries are dropped and repeated
		/// entries are ignored. Only the presence of a key matters; the value is always true. Null
		/// stands for "nothing selected".
		/// </summary>
		private static Dictionary<string, bool> ParseSelection(string selectedColumns)
		{
			if (string.IsNullOrEmpty(selectedColumns))
			{
				return null;
			}
			var cols = selectedColumns.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
			if (cols.Length == 0)
			{
				return null;
			}
			var res = new Dictionary<string, bool>();
			foreach (var col in cols)
			{
				if (!res.ContainsKey(col))
				{
					res.Add(col, true);
				}
			}
			return res;
		}

		#endregion
	}
}
