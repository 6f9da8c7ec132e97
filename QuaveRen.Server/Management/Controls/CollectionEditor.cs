/*
 * Renders a server control that shows a provider's collection as an HTML table and changes that
 * collection in response to client callbacks. Each callback reaches DoCallbackAction, which splits
 * off any JSON field state and stores the collection key in view state. It then dispatches on the
 * command name to reorder, remove, insert, update, select or show, and raises the matching events.
 * Every handled command ends by re-rendering the whole table through RenderCollection, which
 * returns the table HTML and, when any column is editable, the serialized per-row field state.
 * Providers are never stored: each step asks for one again by raising CollectionProviderRequested.
 * Field templates are cached per column name and reused across rows and renders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Management.Controls.CallbackContract;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Security;

namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    public sealed class CollectionEditor : CallbackableControl, IStatusProvider
    {
        /// <summary>
        /// Typed callback request that also carries the field state decoded from the "state"
        /// argument; State stays null when that argument was not sent.
        /// </summary>
        private sealed class CollectionEditorCallbackRequest : CallbackRequest
        {
            /// <summary>
            /// One inner array per rendered row, holding that row's fields in the item's
            /// enumeration order, the same shape RenderCollection serializes.
            /// </summary>
            public FieldDescription[][] State { get; set; }
        }

        /// <summary>
        /// Expression handed to editable templates; when built it yields a client call to setState
        /// with this editor's instance name, the row ordinal and the field ordinal, e.g. instance
        /// "ce1", row 2, field 0 and a Value building to v gives "ce1.setState(2, 0, v);".
        /// </summary>
        private class StateSetter : ValueExpression
        {
            private readonly string _instanceName;
            private readonly int _rowOrdinal;
            private readonly int _fieldOrdinal;

            public StateSetter(string instanceName, int rowOrdinal, int fieldOrdinal)
            {
                // An empty name is rejected as well, since the script would otherwise begin with
                // ".setState".
                if (string.IsNullOrEmpty(instanceName))
                    throw new ArgumentNullException("instanceName");

                _instanceName = instanceName;
                _rowOrdinal = rowOrdinal;
                _fieldOrdinal = fieldOrdinal;
            }

            protected internal override string Build()
            {
                // A missing Value is written as the script literal null, so setState always
                // receives all four arguments.
                return string.Format("{0}.setState({1}, {2}, {3});"
                    , _instanceName, _rowOrdinal, _fieldOrdinal, Value != null ? Value.Build() : "null");
            }
        }

        #region Private Constants

        /// <summary>
        /// These values match the cid attributes written as literals in RenderContents; changing
        /// one here does not change the markup.
        /// </summary>
        private static class CustomId
        {
            public const string Editor = "collectionsEditor";
            public const string EditorArea = "collectionArea";
            public const string CollectionKey = "collectionKey";
        }

        /// <summary>
        /// Command names that DoCallbackAction dispatches on; any other name throws
        /// NotSupportedException.
        /// </summary>
        private static class Command
        {
            public const string Select = "select";

            public const string Reorder = "reorder";

            public const string Show = "show";

            public const string Remove = "remove";

            public const string Insert = "insert";

            public const string Update = "update";

            /// <summary>
            /// Keys of CommandArgs; HtmlData and State are also the keys of the values returned in
            /// SuccessCallbackData.
            /// </summary>
            public static class ArgName
            {
                public const string CollectionKey = "collectionKey";

                public const string Index = "index";

                public const string HtmlData = "data";

                public const string Order = "order";

                public const string SelectionKey = "selectionKey";

                public const string SessionKey = "sessionKey";

                public const string State = "state";
            }
        }

        private static class Css
        {
            public const string Editor = "sw-collection-editor";
            public const string EditorArea = "sw-collection-editor-area";
        }

        private static class ViewStateKey
        {
            public const string HideHeader = "HideHeader";
            public const string CollectionKey = "CollectionKey";
        }

        #endregion

        /// <summary>
        /// Holds the selection key of the selected row; its client ID goes to the client init call,
        /// and RenderCollection compares it with each row's key to mark the selected row.
        /// </summary>
        private readonly HiddenField _selectionKey = new HiddenField();
        /// <summary>
        /// Filled lazily by PrepareCell; entries that callers add through FieldTemplates take
        /// precedence over a column's own Template.
        /// </summary>
        private readonly Dictionary<string, IFieldTemplate> _fieldTemplates =
            new Dictionary<string, IFieldTemplate>();

        #region Event Handling

        /// <summary>
        /// Raised each time a provider is needed; with no handler attached, or a handler that
        /// leaves RequestedItem null, the action ends in InvalidOperationException.
        /// </summary>
        public event EventHandler<RequestItemByKeyEventArgs<string, ICollectionProvider>> CollectionProviderRequested;

        /// <summary>
        /// Raised only after reorder, remove, insert and update, with the collection key; show and
        /// select do not raise it.
        /// </summary>
        public event EventHandler<ParametrizedEventArgs<string>> CollectionUpdated;

        /// <summary>
        /// Raised on select with the HTML-decoded selection key.
        /// </summary>
        public event EventHandler<ParametrizedEventArgs<string>> ItemSelected;

        #endregion

        #region Public and Private Properties

        /// <summary>
        /// DoCallbackAction overwrites this from each callback's collectionKey argument before
        /// dispatching, and RenderScript uses it to schedule the first show call.
        /// </summary>
        public string CollectionKey
        {
            get { return (string)ViewState[ViewStateKey.CollectionKey]; }
            set { ViewState[ViewStateKey.CollectionKey] = value; }
        }

        public bool HideHeader
        {
            // An unset value reads as false, so the header row is shown by default.
            get { return (bool)(ViewState[ViewStateKey.HideHeader] ?? false); }
            set { ViewState[ViewStateKey.HideHeader] = value; }
        }

        /// <summary>
        /// Returns the live cache rather than a copy, so additions affect later calls to
        /// PrepareCell.
        /// </summary>
        public IDictionary<string, IFieldTemplate> FieldTemplates => _fieldTemplates;

        [ClientProperty("Listener")]
        public IStatusListener Listener { get; set; }

        #endregion

        protected override string ResourceScript
        {
            get { return "QuaveRen.Server.Management.Resources.Scripts.CollectionEditor.js"; }
        }

        protected override HtmlTextWriterTag TagKey
        {
            get { return HtmlTextWriterTag.Div; }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Controls.Add(_selectionKey);
        }

        /// <summary>
        /// Initializes the client instance with the hidden field's client ID and serializes the
        /// client properties. When a collection key is already known, it also schedules a jQuery
        /// ready handler that calls show for that key.
        /// </summary>
        protected override void RenderScript()
        {
            base.RenderScript();

            var originalScript = string.Format("{0}.init('{1}');"
                , InstanceName, _selectionKey.ClientID);

            // The key includes InstanceName, so each editor on a page registers its own block;
            // ClientScriptManager ignores a second block with the same type and key.
            Page.ClientScript.RegisterClientScriptBlock(
                GetType(), "init:" + InstanceName, originalScript, true);

            ClientPropertiesSerializer.Serialize(Page.ClientScript, this);
            if (!string.IsNullOrEmpty(CollectionKey))
            {
                // JavaScriptStringEncode escapes quotes and control characters in the key so it
                // stays inside the single-quoted literal.
                var showScript = string.Format("$(function(){{ {0}.show('{1}') }});"
                    , InstanceName, HttpUtility.JavaScriptStringEncode(CollectionKey));

                Page.ClientScript.RegisterClientScriptBlock(
                    GetType(), "showcall:" + InstanceName, showScript, true);
            }
        }

        protected override void RenderContents(HtmlTextWriter output)
        {
            // The collection area is emitted empty; table HTML is produced only by
            // RenderCollection in callback responses.
            output.Write("\t<div cid='collectionsEditor'\t\tclass='sw-collection-editor'\t>\t\t<div cid='collectionArea' class='sw-collection-editor-area'></div>\t\t<input type='hidden' cid='collectionKey' value=''/>");

            _selectionKey.RenderControl(output);

            output.Write("\t</div>");
        }

        /// <summary>
        /// Copies the command name and arguments into a typed request. When a state argument is
        /// present, it parses that argument as JSON into FieldDescription[][] and removes it from
        /// CommandArgs, so only the plain arguments remain there.
        /// </summary>
        private static CollectionEditorCallbackRequest DeserializeState(CallbackRequest request)
        {
            var callbackRequest = new CollectionEditorCallbackRequest()
            {
                CommandArgs = request.CommandArgs,
                CommandName = request.CommandName
            };

            if (callbackRequest.CommandArgs.ContainsKey(Command.ArgName.State))
            {
                var ser = new DataContractJsonSerializer(typeof(FieldDescription[][]));
                // The argument text is read as UTF-8, the same encoding SerializeState uses when
                // writing.
                using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(GetRequestArgument(callbackRequest, Command.ArgName.State))))
                {
                    callbackRequest.State = (FieldDescription[][])ser.ReadObject(stream);
                }
                callbackRequest.CommandArgs.Remove(Command.ArgName.State);
            }

            return callbackRequest;
        }

        /// <summary>
        /// Inverse of DeserializeState: writes the state as JSON and returns it as a UTF-8 decoded
        /// string.
        /// </summary>
        private static string SerializeState(FieldDescription[][] state)
        {
            var ser = new DataContractJsonSerializer(typeof(FieldDescription[][]));
            using (var ms = new MemoryStream())
            {
                ser.WriteObject(ms, state);

                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        internal override SuccessCallbackData DoCallbackAction(CallbackRequest request)
        {
            var actionData = DeserializeState(request);
            CollectionKey = GetRequestArgument(actionData, Command.ArgName.CollectionKey);

            DiagContext.Controller.TraceVerbose("Collection action '{0}' on '{1}'", request.CommandName, CollectionKey);

            switch (request.CommandName)
            {
                case Command.Show:
                    // The selection key is optional for show and is taken as sent, without HTML
                    // decoding; when it is absent, no row will match it.
                    _selectionKey.Value = actionData.CommandArgs.ContainsKey(Command.ArgName.SelectionKey)
                        ? actionData.CommandArgs[Command.ArgName.SelectionKey]
                        : "";
                    break;

                case Command.Select:
                    // RenderCollection writes keys HTML-attribute-encoded into the selectionKey
                    // attribute; decoding restores the raw key so it compares equal to
                    // item.SelectionKey on the next render.
                    _selectionKey.Value = InputOutputProcessor.HtmlDecode(
                        GetRequestArgument(actionData, Command.ArgName.SelectionKey));
                    ItemSelected?.Invoke(this, new ParametrizedEventArgs<string>(_selectionKey.Value));
                    break;

                case Command.Reorder:
                    // Each modifying case calls its helper first and raises CollectionUpdated only
                    // if the helper did not throw.
                    ReorderCollection(
                        CollectionKey, GetRequestArgument(actionData, Command.ArgName.Order));

                    OnCollectionUpdated(CollectionKey);
                    break;

                case Command.Remove:
                    RemoveItemFromCollection(
                        CollectionKey, GetRequestArgument(actionData, Command.ArgName.Index));

                    OnCollectionUpdated(CollectionKey);
                    break;

                case Command.Insert:
                    AddItemToCollection(
                        CollectionKey, GetRequestArgument(actionData, Command.ArgName.SessionKey));

                    OnCollectionUpdated(CollectionKey);
                    break;
                case Command.Update:
                    UpdateCollection(CollectionKey, actionData);
                    OnCollectionUpdated(CollectionKey);
                    break;
                default:
                    // Unknown command names abort the callback before anything is rendered.
                    throw new NotSupportedException();
            }

            // The whole table is rendered again after every command, so the response always
            // reflects the change and the current selection.
            var returnValue = RenderCollection(CollectionKey);

            DiagContext.Controller.TraceVerbose("Completed collection action '{0}' on '{1}'",
                request.CommandName, CollectionKey);

            return returnValue;
        }

        /// <summary>
        /// Builds the table with WebControls and renders it to a string. The header holds an
        /// optional drag column when the provider is reorderable, one cell per described column,
        /// and a remove column when it is not read-only; every data row repeats that layout.
        /// Returns HtmlData and, when any column is editable, State.
        /// </summary>
        private SuccessCallbackData RenderCollection(string key)
        {
            var collectionProvider = NotNull(GetCollectionProvider(key));
            var collectionDescriptor = NotNull(collectionProvider.Descriptor);

            var table =
                new Table
                {
                    CellPadding = 0,
                    CellSpacing = 0
                };
            table.Attributes["name"] = collectionProvider.Name;

            // Becomes true if any column is editable, and decides whether item descriptions are
            // kept for the state.
            var editable = false;
            // Every field of an item must name a described column, otherwise the lookup in the row
            // loop throws KeyNotFoundException; a duplicate column name throws ArgumentException
            // here.
            var columnMap = new Dictionary<string, ColumnDescription>();
            var headerRow = new TableHeaderRow() { CssClass = "header" };
            headerRow.Attributes["header"] = "true";

            if (collectionProvider.Reordable)
            {
                // This empty cell lines the header up with the drag glyph cell that every row
                // gets.
                headerRow.Cells.Add(new TableCell());
            }

            if (collectionProvider.SupportSelection)
            {
                //Attribute must be defined at least for the supported case
                table.Attributes["supportSelection"] = "true";
            }

            foreach (var column in collectionDescriptor.DescribeCollection(collectionProvider))
            {
                columnMap.Add(column.Name, column);
                var headerCell = new TableCell();

                // The select-all checkbox has the fixed ID "_selectAll", and the name attribute
                // ties it to its column.
                if (column.ShowSelectAll)
                {
                    headerCell.Attributes["name"] = column.Name;
                    headerCell.Controls.Add(new CheckBox { Text = column.Label, ID = "_selectAll" });
                }
                else
                {
                    headerCell.Controls.Add(new Label() { Text = column.Label });
                }

                if (column.ShowFilter)
                {
                    headerCell.Attributes["name"] = column.Name;
                    headerCell.Attributes["filter"] = "on";
                    headerCell.Controls.Add(new TextBox());
                }
                headerRow.Cells.Add(headerCell);
                editable |= column.IsEditable;
            }

            if (!collectionProvider.IsReadOnly)
            {
                // This empty cell lines the header up with each row's remove cell.
                headerRow.Cells.Add(new TableCell());
            }

            // Only the row is left out; the columns are still described, because columnMap and
            // editable are needed below.
            if (!HideHeader)
            {
                table.Rows.Add(headerRow);
            }

            var items = collectionProvider.Items;
            var fieldDescriptions = new List<CollectionItemDescription>();

            // rowOrdinal is the index into Items and is written on each row; the reorder argument
            // lists these same values back.
            for (int rowOrdinal = 0; rowOrdinal < items.Count; rowOrdinal++)
            {
                var row = new TableRow();
                row.Attributes["rowOrdinal"] = rowOrdinal.ToString();
                
                if (collectionProvider.Reordable)
                {
                    var glyphCell = new TableCell { CssClass = "drag-glyph" };
                    glyphCell.Attributes["dragGlyph"] = "true";
                    row.Cells.Add(glyphCell);
                }

                var item = collectionDescriptor.DescribeItem(items[rowOrdinal]);

                // When editable is true every row is added, so state index i always belongs to row
                // i, matching StateSetter's rowOrdinal.
                if (editable)
                {
                    fieldDescriptions.Add(item);
                }

                if (collectionProvider.SupportSelection)
                {
                    string selectionKey = item.SelectionKey;

                    row.CssClass = "selectable";
                    row.Attributes["selectionKey"] = InputOutputProcessor.HtmlAttributeEncode(selectionKey);

                    // The raw key is compared with the hidden field's value, which holds decoded
                    // text after a select.
                    if (_selectionKey.Value == selectionKey)
                    {
                        row.CssClass = "selectable selected";
                        row.Attributes["selected"] = "true";
                    }
                }

                // Classes combine in this order, and the even prefix is added last, e.g. a
                // selected first row with item class "warn" ends as "even selectable selected
                // warn".
                if (!string.IsNullOrEmpty(item.CssClass))
                {
                    if (string.IsNullOrEmpty(row.CssClass))
                    {
                        row.CssClass = item.CssClass;
                    }
                    else
                    {
                        row.CssClass = row.CssClass + " " + item.CssClass;
                    }
                }

                // Fields are counted in enumeration order, the same order ToArray uses below, so
                // setState(row, field) addresses the matching state entry.
                int fieldOrdinal = 0;
                foreach (var field in item)
                {
                    row.Cells.Add(PrepareCell(columnMap[field.Name], field, rowOrdinal, fieldOrdinal++));
                }

                if (!collectionProvider.IsReadOnly)
                {
                    var removeCell = new TableCell { CssClass = "remove-button" };
                    removeCell.Attributes["removeGlyph"] = "true";
                    row.Cells.Add(removeCell);
                }

                // Ordinals start at zero, so the first, third and fifth rows get "even".
                if (rowOrdinal % 2 == 0)
                {
                    row.CssClass = "even " + row.CssClass;
                }

                table.Rows.Add(row);
            }

            var successData = new SuccessCallbackData();

            if (editable)
            {
                var state = new FieldDescription[fieldDescriptions.Count][];

                for (var i = 0; i < state.Length; i++)
                {
                    state[i] = fieldDescriptions[i].ToArray();
                }

                // The state is serialized only when at least one column is editable, so a
                // read-only render returns HtmlData alone.
                successData.Values.Add(Command.ArgName.State, SerializeState(state));
            }

            var txt = new StringBuilder();
            using (var stringWriter = new StringWriter(txt))
            {
                using (var writer = new HtmlTextWriter(stringWriter))
                {
                    table.RenderControl(writer);
                }
            }

            successData.Values.Add(Command.ArgName.HtmlData, txt.ToString());

            return successData;
        }

        /// <summary>
        /// Looks up a template by column name; if none is found, it uses the column's Template or
        /// else a DefaultFieldTemplate for the column's Type, and caches it so later rows and
        /// renders reuse that instance. Editable cells also get a StateSetter that points at their
        /// row and field.
        /// </summary>
        private TableCell PrepareCell(ColumnDescription column, FieldDescription field, int rowOrdinal, int fieldOrdinal)
        {
            var cell = new TableCell();
            cell.Attributes["name"] = column.Name;

            IFieldTemplate template;
            if (!_fieldTemplates.TryGetValue(column.Name, out template))
            {
                template = column.Template ?? new DefaultFieldTemplate(column.Type);
                _fieldTemplates.Add(column.Name, template);
            }

            // Both conditions are needed: an editable column whose template is not editable
            // renders read-only.
            if (column.IsEditable && template is IEditableFieldTemplate)
            {
                var setter = new StateSetter(InstanceName, rowOrdinal, fieldOrdinal);
                ((IEditableFieldTemplate) template).InstantiateIn(cell, field, setter);
            }
            else
            {
                template.InstantiateIn(cell, field);
            }

            return cell;
        }

        private void ReorderCollection(string ckey, string order)
        {
            var collectionProvider = NotNull(GetCollectionProvider(ckey));
            var collectionUpdater = NotNull(collectionProvider.Updater);

            if (!collectionProvider.Reordable)
            {
                throw new NotSupportedException("Reordering not supported by the collection provider.");
            }

            // For "rowOrdinal=0&rowOrdinal=3&rowOrdinal=&rowOrdinal=1" the blank entry is skipped
            // and newOrder becomes [0, 3, 1].
            var newOrder = new List<int>();
            // Parse the result and get list of ordinals. Empty items indicate newly added rows.
            //
            // The string we expect to look like this:
            //  "rowOrdinal=0&rowOrdinal=3&rowOrdinal=2&rowOrdinal=&rowOrdinal=&rowOrdinal=1"
            //
            // For more info check http://jqueryui.com/sortable/#connect-lists
            foreach (var pair in order.Split('&'))
            {
                var current = pair.Split('=');
                // A pair with no '=' or more than one, or with another name, aborts the whole
                // reorder before Reorder is called; an empty order string fails here too, since it
                // splits into one pair without '='.
                if (current.Length != 2 || current[0].Trim() != "rowOrdinal")
                {
                    throw new FormatException("Expected format: rowOrdinal=<number>");
                }

                var rowOrdinal = default(int);
                // TryParse fails both for an empty value and for a non-numeric one; only the empty
                // value is tolerated.
                if (!int.TryParse(current[1], out rowOrdinal))
                {
                    if (!string.IsNullOrEmpty(current[1]))
                    {
                        throw new FormatException("Expected format: rowOrdinal=<number>");
                    }
                    // newly added row
                    continue; 
                }
                newOrder.Add(rowOrdinal);
            }

            collectionUpdater.Reorder(newOrder);
        }

        /// <summary>
        /// The read-only check runs before the index is parsed; int.Parse throws for text that is
        /// not an integer.
        /// </summary>
        private void RemoveItemFromCollection(string ckey, string index)
        {
            var collectionProvider = NotNull(GetCollectionProvider(ckey));
            var collectionUpdater = NotNull(collectionProvider.Updater);

            if (collectionProvider.IsReadOnly)
            {
                throw new NotSupportedException("Modification of collection not supported by the collection provider.");
            }

            collectionUpdater.RemoveAt(int.Parse(index));
        }

        /// <summary>
        /// Adds an item that was staged in session state under sessionKey, then removes it from the
        /// session, so repeating the insert with the same key throws ArgumentOutOfRangeException.
        /// </summary>
        private void AddItemToCollection(string ckey, string sessionKey)
        {
            var collectionProvider = NotNull(GetCollectionProvider(ckey));
            var collectionUpdater = NotNull(collectionProvider.Updater);

            if (collectionProvider.IsReadOnly)
            {
                throw new NotSupportedException("Modification of collection not supported by the collection provider.");
            }

            if (Page.Session[sessionKey] == null)
            {
                throw new ArgumentOutOfRangeException("sessionKey", "Session does not contain a provided key.");
            }

            collectionUpdater.Add(Page.Session[sessionKey]);
            // Removal happens only after Add returns, so if Add throws, the item stays in the
            // session.
            Page.Session.Remove(sessionKey);
        }

        /// <summary>
        /// Requires an IEditableCollectionProvider with an IEditableCollectionDescriptor; otherwise
        /// the as-cast yields null and NotNull throws. Rebuilds the entire item list from the state
        /// rows.
        /// </summary>
        private void UpdateCollection(string ckey, CollectionEditorCallbackRequest request)
        {
            var collectionProvider = NotNull(GetCollectionProvider(ckey) as IEditableCollectionProvider);
            var collectionDescriptor = NotNull(collectionProvider.Descriptor as IEditableCollectionDescriptor);       

            var items = new List<object>();
            foreach (var item in NotNull(request.State))
            {
                var x = collectionDescriptor.ExtractItem(new CollectionItemDescription(item));
                // Items that extract to a KeyValuePair<string, Permissions> whose value is DenyAll
                // are left out of the new list, so an update drops them.
                if ((x is KeyValuePair<string, Permissions>) && ((KeyValuePair<string, Permissions>) x).Value == Permissions.DenyAll)
                    continue;
                items.Add(x);
            }

            // The whole Items list is replaced in a single assignment.
            collectionProvider.Items = items;
        }


        private void OnCollectionUpdated(string key)
        {
            if (CollectionUpdated != null)
            {
                CollectionUpdated(this, new ParametrizedEventArgs<string>(key));
            }
        }

        /// <summary>
        /// Raises the event synchronously and returns whatever the handler placed in RequestedItem,
        /// which may be null.
        /// </summary>
        private ICollectionProvider GetCollectionProvider(string key)
        {
            var args = new RequestItemByKeyEventArgs<string, ICollectionProvider>(key);

            NotNull(CollectionProviderRequested)(this, args);

            return args.RequestedItem;
        }

        /// <summary>
        /// Throws InvalidOperationException without a message for null, so the failing step shows
        /// only in the stack trace.
        /// </summary>
        private static T NotNull<T>(T item) where T : class
        {
            if (item == null) throw new InvalidOperationException();
            return item;
        }

    }
}
