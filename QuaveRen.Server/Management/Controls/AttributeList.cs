/*
 * Renders an empty container for an entity's attribute list and answers client callbacks that
 * fill, select from and delete from that list. RenderScript serializes the client properties and,
 * when EntityId is already known, registers a startup call to the client-side show.
 * DoCallbackAction first stores the request's entity id, then either builds the list markup in
 * ProcessShowCmd or handles a select or delete command and raises the matching server event.
 * Entity id, selection and permission flags persist between requests in ViewState. The entity is
 * resolved through the explicitly implemented SemanticModelProvider, so a host must assign it
 * before any callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.UI;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Management.Controls.CallbackContract;
using QuaveRen.Server.Management.Resources;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;

namespace QuaveRen.Server.Management.Controls
{
	/// <summary>
	/// Custom created web control.
	/// </summary>
	[System.ComponentModel.ToolboxItem(false)]
	public sealed class AttributeList : CallbackableControl, IStatusProvider, ISemanticModelProviderClient
	{
		/// <summary>
		/// Fires on attribute selection in the server-side.
		/// </summary>
		public event EventHandler<ParametrizedEventArgs<string>> AttributeSelected;

		/// <summary>
		/// Fires on attribute deletion in the server-side.
		/// </summary>
		public event EventHandler<ParametrizedEventArgs<string>> AttributeDeleted;

		/// <summary>
		/// Callback command names and argument keys exchanged with the client script; the new
		/// modifier hides an inherited member named Command.
		/// </summary>
		private new static class Command
		{
			public const string Select = "select";
			public const string Show = "show";
			public const string Delete = "delete";

			public static class ArgName
			{
				public const string HtmlData = "data";
				public const string EntityId = "entityId";
				public const string AttributeId = "attributeId";
				public const string AggregatesOnly = "aggregatesOnly";
				public const string InsertPermit = "insertPermit";
				public const string DeletePermit = "deletePermit";
			}
		}

		/// <summary>
		/// CSS class names written into the rendered markup; the DataTypes classes go on each row's
		/// datatype span.
		/// </summary>
		private static class Css
		{
			public const string List = "sw-attribute-list";
			public const string Content = "sw-attribute-list-content";
			public const string Collapsed = "sw-collapsed";
			public const string Expanded = "sw-expanded";
			public const string NonCollapsable = "sw-non-collapsable";
			public const string Selectable = "sw-selectable";
			public const string NonSelectable = "sw-non-selectable";
			public const string RemoveButton = "sw-remove-button";

			public static class DataTypes
			{
				public const string Aggregate = "sw-aggregate";
				public const string Boolean = "sw-boolean";
				public const string DateTime = "sw-datetime";
				public const string Numeric = "sw-numeric";
				public const string String = "sw-string";
				public const string Binary = "sw-binary";
				public const string Other = "sw-other";
			}
		}

		/// <summary>
		/// Values matching the cid attributes written by RenderContents.
		/// </summary>
		private static class CustomId
		{
			public const string List = "list";
			public const string Content = "content";
			public const string EntityId = "entityId";
		}

		/// <summary>
		/// Marker attribute names put on the spans of each list row to tell the client which part
		/// is which.
		/// </summary>
		private static class CustomAttribute
		{
			public const string DataType = "datatype";
			public const string RemoveButton = "removebtn";
			public const string CollapseGlyph = "collapseglyph";
		}

		/// <summary>
		/// Keys are prefixed with the control name so they don't collide with other ViewState
		/// entries on the page.
		/// </summary>
		private static class ViewStateKey
		{
			public const string EntityId = "AttributeList_EntityId";
			public const string AttributeId = "AttributeList_SelectedItemId";
			public const string AggregatesOnly = "AttributeList_AggregatesOnly";
			public const string IsDeletePermitted = "AttributeList_IsDeletePermitted";
		}

		protected override string ResourceScript
		{
			get { return "QuaveRen.Server.Management.Resources.Scripts.AttributeList.js"; }
		}

		/// <summary>
		/// Gets the identifier of the selected attribute.
		/// </summary>
		public string AttributeId
		{
			// Null until a select command has stored an id.
			get { return (string)ViewState[ViewStateKey.AttributeId]; }
			private set { ViewState[ViewStateKey.AttributeId] = value; }
		}

		/// <summary>
		/// Gets or sets the entity identifier.
		/// </summary>
		public string EntityId
		{
			get { return (string)ViewState[ViewStateKey.EntityId]; }
			set { ViewState[ViewStateKey.EntityId] = value; }
		}

		/// <summary>
		/// Gets or sets whether to show only aggregate attributes.
		/// </summary>
		public bool AggregatesOnly
		{
			get
			{
				object value = ViewState[ViewStateKey.AggregatesOnly];
				// An unset entry reads as false.
				return value != null && (bool)value;
			}

			set { ViewState[ViewStateKey.AggregatesOnly] = value; }
		}

		public bool IsDeletePermitted
		{
			// Convert.ToBoolean(null) returns false, so deletion is off until a show request or
			// the host enables it.
			get { return Convert.ToBoolean(ViewState[ViewStateKey.IsDeletePermitted]); }
			set { ViewState[ViewStateKey.IsDeletePermitted] = value; }
		}

		/// <summary>
		/// Gets or sets the predicate to be used to filter attributes
		/// </summary>
		public Predicate<Attribute> AttributeFilter { get; set; }

		protected override HtmlTextWriterTag TagKey
		{
			get { return HtmlTextWriterTag.Div; }
		}

		protected override void RenderScript()
		{
			base.RenderScript();
			ClientPropertiesSerializer.Serialize(Page.ClientScript, this);

			// Load the model if entity id is already set
			if (!string.IsNullOrEmpty(EntityId))
			{
				// The key includes InstanceName so each instance on a page registers its own
				// block; for instance "al1" and id "abc" this emits "$(function(){ al1.show('abc')
				// });", run once the DOM is ready.
				Page.ClientScript.RegisterClientScriptBlock(GetType(), "showcall:" + InstanceName,
					string.Format("$(function(){{ {0}.show('{1}') }});", InstanceName, EntityId), true);
			}
		}

		protected override void RenderContents(HtmlTextWriter output)
		{
			// Fixed shell: a list container, an empty content div and a hidden entity id input,
			// tagged with the CustomId cids.
			output.Write(
				"\t<div cid='list'\t\tclass='sw-attribute-list'\t>\t\t<div cid='content' class='sw-attribute-list-content'></div>\t\t<input type='hidden' cid='entityId' value=''/>\t</div>");
		}

		[ClientProperty("Listener")]
		public IStatusListener Listener { get; set; }

		internal override SuccessCallbackData DoCallbackAction(CallbackRequest request)
		{
			// Read for every command before dispatch, because the Entity lookup in both branches
			// depends on it.
			EntityId = GetRequestArgument(request, "entityId");

			switch (request.CommandName)
			{
				case "show":
					// Optional arguments update a flag only when enough arguments are sent; with a
					// single argument both flags keep their ViewState values, and any value other
					// than "true" sets false.
					IsDeletePermitted = request.CommandArgs.Count > 1 ? GetRequestArgument(request, "deletePermit") == "true" : IsDeletePermitted;
					AggregatesOnly = request.CommandArgs.Count > 2 ? GetRequestArgument(request, "aggregatesOnly") == "true" : AggregatesOnly;
					return ProcessShowCmd();
				case "select":
				case "delete":
					// Select and delete share the response shape and differ only in the handler
					// called.
					string attributeId = GetRequestArgument(request, "attributeId");
					if (request.CommandName == "select")
					{
						OnAttributeSelected(attributeId);
					}
					else
					{
						// The attribute is deleted from the model before listeners are notified.
						OnAttributeDeleted(attributeId);
					}

					var args = new SuccessCallbackData();
					args.Values.Add("entityId", EntityId);
					args.Values.Add("attributeId", attributeId);
					return args;

				default: // Command was not found.
					// Any other command name fails the callback.
					throw new NotSupportedException();
			}
		}

		private SuccessCallbackData ProcessShowCmd()
		{
			// Builds a marker span, e.g. span("removebtn", "sw-remove-button", "") gives <span
			// removebtn="true" class="sw-remove-button"></span>.
			Func<string, string, string, string> span = (x, y, z) => string.Format("<span {0}=\"true\" class=\"{1}\">{2}</span>", x, y, z);

			StringBuilder htmlList = new StringBuilder();
			htmlList.Append("<ul>");
			bool hasVariations;
			string errorDescription;
			bool hasError;
			string rowStyle;
			List<KeyValuePair<string, string>> attributes;
			string htmlText;
			string htmlAttrs;

			// Reading Entity throws when EntityId is empty, so a show without an entity id fails
			// here.
			foreach (var attr in SemanticModelDataSource.SelectAttributes(Entity, AggregatesOnly))
			{
				// With no filter set every selected attribute is listed.
				if (AttributeFilter != null && !AttributeFilter(attr))
				{
					continue;
				}

				hasVariations = attr.Variations.Count > 0;
				var errorMessage = FindError(attr, out errorDescription);
				hasError = !String.IsNullOrEmpty(errorMessage);
				// In aggregates-only mode a non-aggregate row is marked non-selectable, and error
				// or hidden classes are appended after it.
				rowStyle = AggregatesOnly && !attr.IsAggregate ? Css.NonSelectable : Css.Selectable;
				if (hasError)
				{
					rowStyle += " error";
				}
				if (attr.Hidden)
				{
					rowStyle += " hidden";
				}

				attributes = new List<KeyValuePair<string, string>>();
				// A tooltip is added only when FindError supplied a description.
				if (!String.IsNullOrEmpty(errorDescription))
				{
					attributes.Add(new KeyValuePair<string, string>("title", errorDescription));
				}
				if (MayHaveVariations(attr))
				{
					attributes.Add(new KeyValuePair<string, string>("with-variations", "true"));
				}
				if (attr.GetAttributeColumn() is LogicalColumn)
				{
					attributes.Add(new KeyValuePair<string, string>("is-custom", "true"));
				}

				htmlText = hasError ? InputOutputProcessor.HtmlEncode(errorMessage) : InputOutputProcessor.HtmlEncode(attr.Name);
				// Keys are fixed literals; only values are attribute-encoded before being joined
				// as key=value pairs separated by spaces.
				htmlAttrs = string.Join(" ", attributes.Select(x => x.Key + "=" + InputOutputProcessor.HtmlAttributeEncode(x.Value)).ToArray());

				// Row layout is: optional remove button, collapse glyph, datatype icon, then the
				// name or error text.
				htmlList.AppendFormat(
					"<li {0} attributeId=\"{1}\" class=\"{2}\">{3}{4}{5}{6}</li>",
					htmlAttrs,
					InputOutputProcessor.HtmlAttributeEncode(attr.Id.ToString()),
                    rowStyle,
					IsDeletePermitted ? span("removebtn", Css.RemoveButton, "") : "",
					span("collapseglyph", hasVariations ? Css.Collapsed : Css.NonCollapsable, ""),
					span("datatype", GetTypedAttributeStyle(attr), ""),
					htmlText);

				// Variations go into a nested list that starts hidden; the parent's glyph uses the
				// collapsed class to match.
				if (hasVariations)
				{
					htmlList.Append("<ul style=\"display: none\">");

					foreach (var variation in attr.Variations)
					{
						// Variation rows carry no extra attributes, are always selectable and
						// never collapsible.
						htmlList.AppendFormat(
							"<li {0} attributeId=\"{1}\" class=\"{2}\">{3}{4}{5}{6}</li>",
							"",
							InputOutputProcessor.HtmlAttributeEncode(variation.Id.ToString()),
							Css.Selectable,
							IsDeletePermitted ? span("removebtn", Css.RemoveButton, "") : "",
							span("collapseglyph", Css.NonCollapsable, ""),
							span("datatype", GetTypedAttributeStyle(variation), ""),
							InputOutputProcessor.HtmlEncode(variation.Name));
					}
					htmlList.Append("</ul>");
				}
			}
			htmlList.Append("</ul>");

            var args = new SuccessCallbackData();
			args.Values.Add("entityId", EntityId);
			args.Values.Add("data", htmlList.ToString());
			// Resolves the entity again, so it must still be found after any earlier work in this
			// request.
			args.Values.Add("insertPermit", IsInsertPermitted());

			return args;
		}

		/// <summary>
		/// Offers variations only for visible, non-aggregate attributes that are not themselves
		/// variations and hold date/time or numeric data; e.g. a visible Float returns true, a
		/// hidden Integer false.
		/// </summary>
		private static bool MayHaveVariations(Attribute attribute)
		{
			if (attribute.Hidden)
				return false;
			if (attribute.IsAggregate)
				return false;
			if (attribute.VariationOf != null)
				return false;

			switch (attribute.DataType)
			{
				case DataType.DateTime:
				case DataType.Integer:
				case DataType.Number:
				case DataType.Float:
					return true;
			}

			return false;
		}

		/// <summary>
		/// Detects one case: the attribute's expression node is an attribute reference whose target
		/// is no longer valid; then it returns the resource message and sets a description,
		/// otherwise both are null.
		/// </summary>
		private static string FindError(Attribute attribute, out string description)
		{
			description = null;

			var referenceNode = attribute.Expression != null ? attribute.Expression.Node as AttributeReferenceNode : null;
			if (referenceNode != null)
			{
				if (!IsValidAttributeReference(referenceNode))
				{
					description = "The referenced attribute is missing in the related entity";
					return SR.FieldNullReference;
				}
			}

			return null;
		}

		/// <summary>
		/// Valid only when the referenced attribute exists, belongs to an entity, and that entity
		/// still lists it.
		/// </summary>
		private static bool IsValidAttributeReference(AttributeReferenceNode aref)
		{
			var attribute = aref.Attribute;
			if (attribute == null)
				return false;
			var entity = attribute.Entity;
			if (entity == null)
				return false;
			return entity.Attributes.Contains(attribute);
		}

		/// <summary>
		/// Recomputed on each access; new Guid throws a FormatException for a malformed EntityId.
		/// </summary>
		private Entity Entity
		{
			get
			{
				if (string.IsNullOrEmpty(EntityId))
				{
					throw new ArgumentException("Entity not specified.");
				}
				return EditingModel.FindItem<Entity>(new Guid(EntityId));
			}
		}

		private void OnAttributeSelected(string attributeId)
		{
			// Stored before the event is raised so handlers can already read AttributeId.
			AttributeId = attributeId;

			if (AttributeSelected != null)
			{
				AttributeSelected(this, new ParametrizedEventArgs<string>(attributeId));
			}
		}

		private void OnAttributeDeleted(string attributeId)
		{
			// attributeId must parse as a Guid or this throws before any event is raised.
			SemanticModelDataSource.DeleteAttribute(Entity, new Guid(attributeId));

			if (AttributeDeleted != null)
			{
				AttributeDeleted(this, new ParametrizedEventArgs<string>(attributeId));
			}
		}

		/// <summary>
		/// Integer, Number and Float share the numeric class, and aggregates gain a second class;
		/// e.g. an aggregate Integer gives "sw-numeric sw-aggregate", while an unmapped
		/// non-aggregate type falls back to "sw-other".
		/// </summary>
		private static string GetTypedAttributeStyle(Attribute attribute)
		{
			string cssClass = "";
			switch (attribute.DataType)
			{
				case DataType.Boolean:
					cssClass = Css.DataTypes.Boolean;
					break;

				case DataType.DateTime:
					cssClass = Css.DataTypes.DateTime;
					break;

				case DataType.Integer:
				case DataType.Number:
				case DataType.Float:
					cssClass = Css.DataTypes.Numeric;
					break;

				case DataType.String:
					cssClass = Css.DataTypes.String;
					break;

				case DataType.Binary:
					cssClass = Css.DataTypes.Binary;
					break;
			}

			if (attribute.IsAggregate)
			{
				cssClass += " " + Css.DataTypes.Aggregate;
			}

			return string.IsNullOrEmpty(cssClass) ? Css.DataTypes.Other : cssClass;
		}

		/// <summary>
		/// Insertion is allowed unless the entity's bound table is a LogicalTable or
		/// FunctionalTable; the data source view is cast to the relational view type.
		/// </summary>
		private bool IsInsertPermitted()
		{
			// Entity already throws for an empty id, so this branch only covers a lookup that
			// returns null.
			if (Entity == null)
			{
				return false;
			}

			var dataSourceView = (RelationalDataSourceView)Entity.SemanticModel.DataSourceView;
			var table = dataSourceView.Tables.Find(Entity.Binding.Name);

			return (!(table is LogicalTable)) && (!(table is FunctionalTable));
		}

		#region ISemanticModelProvider implementation

		/// <summary>
		/// Explicit implementation, so the provider is reached only through the interface, as
		/// EditingModel does.
		/// </summary>
		ISemanticModelProvider ISemanticModelProviderClient.SemanticModelProvider { get; set; }

		/// <summary>
		/// Fails fast when no provider is assigned rather than letting a null reach FindItem.
		/// </summary>
		private SemanticModel EditingModel
		{
			get
			{
				var modelProvider = ((ISemanticModelProviderClient)this).SemanticModelProvider;
				if (modelProvider == null)
				{
					throw new InvalidOperationException("Semantic model provider is required.");
				}

				return modelProvider.SemanticModel;
			}
		}

		#endregion
	}
}
