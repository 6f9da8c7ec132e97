/*
 * Renders a property grid for one item and edits it through client commands. The server writes an
 * empty div shell, and the client script fetches the rows. Show and Update each get the item's
 * IPropertyProvider by raising PropertyProviderRequested, so a handler must be attached before
 * either command runs. Show builds an HTML table with one row per property. Update parses and
 * stores one value, raises PropertyUpdated and returns freshly rendered editor markup for that
 * row. RenderValue and its helpers choose the editor by the property's custom editor or type, and
 * each editor's change handler calls the client update with the property name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.UI;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using QuaveRen.Server.Management.Controls.ModelEditorImpl;
using QuaveRen.Server.Management.Resources;
using HttpContext = System.Web.HttpContext;
using StringBuilder = System.Text.StringBuilder;
using AttributeFormatProvider = QuaveRen.Server.Management.Controls.ModelEditorImpl.AttributeFormatProvider;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// Provides the UI to view and edit the properties of an item.
    /// </summary>
    [DefaultProperty("Key")]
    [ToolboxItem(false)]
    public sealed class PropertyEditor : CommandBasedCallbackableControl, IStatusProvider
    {
        #region Css

        /// <summary>
        /// CSS class names that RenderContents and Show write into the editor markup.
        /// </summary>
        private static class Css
        {
            public const string Editor = "sw-property-editor";
            public const string Content = "sw-property-editor-content";
            public const string Row = "sw-row";
            public const string AlternateRow = "sw-alternate-row";
            public const string NameCell = "sw-name";
            public const string ValueCell = "sw-value";
        }

        #endregion

        #region CustomId

        /// <summary>
        /// Values of the cid attributes that RenderContents puts on the outer div, the content div
        /// and the hidden key input.
        /// </summary>
        private static class CustomId
        {
            public const string Editor = "editor";
            public const string Content = "editorContent";
            public const string ItemKey = "itemKey";
        }

        #endregion

        /// <summary>
        /// Occurs when instance of <see cref="IPropertyProvider"/> is requested for a specified key.
        /// </summary>
        public event EventHandler<RequestItemByKeyEventArgs<string, IPropertyProvider>> PropertyProviderRequested;

        /// <summary>
        /// Occurs when a property value is changed in UI.
        /// </summary>
        public event EventHandler<ParametrizedEventArgs<string>> PropertyUpdated;

        /// <summary>
        /// Gets or sets the key of item to display properties of.
        /// </summary>
        [Bindable(true)]
        [Category("Behaviour")]
        [DefaultValue("")]
        [Localizable(true)]
        public string Key
        {
            // Stored in ViewState so the key survives postbacks; a missing entry reads as an empty
            // string, which RenderScript treats as "nothing to show".
            get { return (string)ViewState["Key"] ?? string.Empty; }
            set { ViewState["Key"] = value; }
        }

        /// <summary>
        /// Gets or sets the <see cref="IStatusListener"/> that receives status messages.
        /// </summary>
        [ClientProperty("Listener")]
        public IStatusListener Listener { get; set; }

        /// <summary>
        /// Gets the client script resource.
        /// </summary>
        protected override string ResourceScript
        {
            get { return "QuaveRen.Server.Management.Resources.Scripts.PropertyEditor.js"; }
        }

        /// <summary>
        /// Gets the HTML tag of this control.
        /// </summary>
        protected override HtmlTextWriterTag TagKey
        {
            get { return HtmlTextWriterTag.Div; }
        }

        /// <summary>
        /// Registers client scripts.        
        /// </summary>
        protected override void RenderScript()
        {
            base.RenderScript();
            // Writes client-side values for the properties marked with ClientProperty, such as
            // Listener.
            ClientPropertiesSerializer.Serialize(Page.ClientScript, this);

            // Without a key the editor stays empty until the client asks for an item itself.
            if (!String.IsNullOrEmpty(Key))
            {
                // The block is registered under this type and the fixed key "showcall", so a page
                // gets only one such block however many editors have a Key. JavaScriptStringEncode
                // keeps the key valid inside the single-quoted literal; for example, a'b is
                // written as a\'b.
                Page.ClientScript.RegisterClientScriptBlock(
                    GetType(),
                    "showcall",
                    String.Format("$(function(){{ {0}.show('{1}') }});", InstanceName, System.Web.HttpUtility.JavaScriptStringEncode(Key)),
                    true);
            }
        }

        /// <summary>
        /// Gets the content of control.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter output)
        {
            // Only the empty shell is rendered on the server. The table from Show is inserted into
            // the editorContent div on the client.
            output.Write(
                  "\t<div cid='editor'" +
                  "\t\tclass='sw-property-editor'" +
                  "\t>" +
                  "\t\t<div cid='editorContent' class='sw-property-editor-content'></div>" +
                  "\t\t<input type='hidden' cid='itemKey' value=''/>" +
                  "\t</div>");
        }
        
        /// <summary>
        /// Generates result of 'show' method.
        /// </summary>
        /// <param name="itemKey">Key of item.</param>
        /// <returns>Rendered properties' editor.</returns>
        [Command]
        [return: CommandParameter("data")]
        internal string Show(string itemKey)
        {
            // Throws InvalidOperationException if no handler is attached or the handler supplies
            // no provider.
            var provider = GetPropertyProvider(itemKey);
            var builder = new StringBuilder();
            builder.AppendFormat(@"<table cellspacing=""0"" cellpadding=""0""><tbody>");
            // The header texts come from resources and are written without encoding.
            builder.AppendFormat(@"<tr><th>{0}</th><th>{1}</th></tr>", SR.PropertyEditorPropertyTitle, SR.PropertyEditorValueTitle);
            int i = 0;
            // Placeholders: {0} name, {1} raw value kept in originalValue, {2} editor markup, {3}
            // description as tooltip, {4} reset link shown only on demand, {5} custom editor
            // buttons, and {6} to {8} the CSS classes.
            foreach (var property in provider.Properties)
            {
                // i alternates the row class: rows 0, 1 and 2 get sw-row, sw-alternate-row and
                // sw-row.
                builder.AppendFormat(
                    "<tr property=\"{0}\" originalValue=\"{1}\" title=\"{3}\" class=\"{6}\">" +
                    "\t<td class=\"{7}\">{0}</td>" +
                    "\t<td class=\"{8}\">" +
                    "\t\t<div>" +
                    "\t\t\t<span cid='value'>{2}</span>" +
                    "\t\t\t<span cid='error' style='display:none; word-break: break-all;'></span>" +
                    "\t\t\t<span style='float: right'>" +
                    "\t\t\t\t<span cid='reset' style='display:none'>{4}</span>{5}" +
                    "\t\t\t</span>" +
                    "\t\t</div>" +
                    "\t</td></tr>",
                    InputOutputProcessor.HtmlAttributeEncode(property.Name),
                    InputOutputProcessor.HtmlAttributeEncode((property.Value ?? "").ToString()),
                    RenderValue(property),
                    InputOutputProcessor.HtmlAttributeEncode(property.Description),
                    ResetValue(property),
                    RenderButtons(property),
                    (i++ % 2 == 0 ? "sw-row" : "sw-alternate-row"),
                    "sw-name",
                    "sw-value");
            }
            builder.AppendFormat(@"</tbody></table>");
            return builder.ToString();
        }

        /// <summary>
        /// Updates property.
        /// </summary>
        /// <param name="itemKey">Key of item.</param>
        /// <param name="field">Name of field.</param>
        /// <param name="value">New value of field.</param>
        /// <param name="renderedValue">Rendered value of field.</param>
        [Command]
        internal void Update(string itemKey, ref string field, ref string value, out string renderedValue)
        {
            // The ref parameter is copied into a local so that the lambda below can use it, since
            // lambdas cannot capture ref parameters.
            var propertyName = field;
            // Matches by exact, case-sensitive name, and the first match wins.
            var property = GetPropertyProvider(itemKey).Properties.FirstOrDefault(x => x.Name == propertyName);
            if (property == null)
            {
                // This failure comes before the try block, so it reaches the caller as a plain
                // Exception without the field/value data.
                Diagnostics.DiagContext.Global.TraceWarning(String.Format("Requested property '{0}' was not found", field));
                throw new Exception("Property could not be updated. Please try again later.");
            }
            try
            {
                // Uses the parser when one exists, so value is sent back through the ref parameter
                // in its normalized ToString form.
                if (property.CustomParser != null)
                {
                    // Parsing uses the browser's first preferred language; outside a request it
                    // uses the thread's culture.
                    property.CustomParser.UserCulture = HttpContext.Current == null
                        ? CultureInfo.CurrentCulture
                        : ResolveUserCulture(HttpContext.Current.Request.UserLanguages);
                    value = property.CustomParser.Parse(value).ToString();

                }
                // The handler runs only after a successful Update, and the new markup is rendered
                // after the handler, so changes the handler makes show up in renderedValue.
                property.Update(value);
                if (PropertyUpdated != null)
                    PropertyUpdated(this, propertyName);
                renderedValue = RenderValue(property);
            }
            catch (Exception ex)
            {
                // Any failure in parsing, updating, the handler or rendering is rethrown with the
                // field name and the value the property holds at that moment (empty string for
                // null), so the client can restore the row.
                throw new FailWithDataException(
                    ex.Message,
                    ex.InnerException,
                    new Dictionary<string, object>() { { "field", field }, { "value", property.Value ?? "" } });
            }
        }

        /// <summary>
        /// Renders value edit.
        /// </summary>
        /// <param name="property">Property value was obtained.</param>
        private string RenderValue(IPropertyDescription property)
        {
            // Returns the inner markup of the value cell. A custom editor either replaces the
            // standard input or, when IsExtension is set, is appended after it.
            if (property == null)
                throw new ArgumentNullException("property");
            string custom = string.Empty;

            if (property.CustomEditor != null)
            {
                // The format provider path returns early. It needs the property to be a
                // PropertyDescription wrapping a semantic model Attribute and a non-null Value;
                // otherwise the casts or ToString throw.
                var provider = property.CustomEditor as AttributeFormatProvider;
                if (provider != null)
                {
                    var attribute = (DataModel.SemanticModeling.Definition.Attribute)((PropertyDescription)property).Instance;
                    // The provider gets this control's client instance name, presumably so its
                    // markup can call back into this editor.
                    provider.InstanceName = InstanceName;

                    provider.UserCulture = HttpContext.Current == null
                        ? CultureInfo.CurrentCulture
                        : ResolveUserCulture(HttpContext.Current.Request.UserLanguages);
                    return String.Format("<span>{0}</span>", provider.RenderValue(property.Value.ToString(), attribute));
                }
                // Custom markup is rendered before the type check so it can be returned alone or
                // appended as an extension.
                custom = RenderCustom(property);
                if (!property.CustomEditor.IsExtension)
                    return custom;
            }
            
            var type = property.Type;
            string valueInput;
            // bool becomes a checkbox and an enum becomes a select. Every other type falls back to
            // a text box.
            if (type == typeof(bool))
                valueInput = RenderCheckBox(property);
            else if (type.IsEnum)
                valueInput = RenderComboBox(property);
            else // string or int
                valueInput = RenderTextBox(property);
            return valueInput + custom;
        }

        /// <summary>
        /// Renders value edit buttons.
        /// </summary>
        /// <param name="property">Property value was obtained.</param>
        private string RenderButtons(IPropertyDescription property)
        {
            if (property == null)
                throw new ArgumentNullException("property");
            if (property.CustomEditor == null)
                return string.Empty;
            var result = new StringBuilder();
            // The custom editor supplies the buttons from the current value.
            foreach (var button in property.CustomEditor.RequestButtons(property.Value))
            {
                // The handler sits inside a double-quoted onclick attribute, so its double quotes
                // become single quotes; the button name is HTML-encoded.
                result.AppendFormat(
                    "<span style='padding-left: 5pt'><a href=\"#\" onclick=\"{1}\">{0}</a></span>",
                    InputOutputProcessor.HtmlEncode(button.Name),
                    button.Handler.Replace('"', '\''));
            }
            return result.ToString();
        }

        /// <summary>
        /// Renders 'reset' text for the specified property.
        /// </summary>
        /// <param name="property">Property.</param>
        private string ResetValue(IPropertyDescription property)
        {
            if (property == null)
                throw new ArgumentNullException("property");

            // Two layers of escaping: the name is JavaScript-encoded for the single-quoted
            // literal, and then the whole call is attribute-encoded for onclick.
            return String.Format("<a href=\"#\" onclick=\"{0}\">reset</a>",
                InputOutputProcessor.HtmlAttributeEncode(InstanceName + "._resetValue('" + System.Web.HttpUtility.JavaScriptStringEncode(property.Name) + "')"));
        }

        private static CultureInfo ResolveUserCulture(string[] languages)
        {
            // With no Accept-Language list, the culture falls back to the thread's current
            // culture.
            if (languages == null || languages.Length == 0)
                return CultureInfo.CurrentCulture;
            try
            {
                // Only the first entry is used. "de-DE" becomes "de-de" and resolves to de-DE,
                // while "fr" resolves to the specific culture fr-FR.
                return CultureInfo.CreateSpecificCulture(languages[0].ToLowerInvariant().Trim());
            }
            catch (ArgumentException)
            {
                // An entry that is not a culture name, such as "en-us;q=0.8", throws
                // ArgumentException and falls back to the current culture.
                return CultureInfo.CurrentCulture;
            }
        }

        /// <summary>
        /// Renders custom property value editor.
        /// </summary>
        /// <param name="property">Property value was obtained</param>
        private static string RenderCustom(IPropertyDescription property)
        {
            var builder = new StringBuilder();
            // The editor's markup is inserted without encoding. A null result gives an empty
            // string rather than an empty span.
            var rendered = property.CustomEditor.RenderValue(property.Value);
            if (rendered != null)
                builder.AppendFormat("<span>{0}</span>", rendered);
            return builder.ToString();
        }

        /// <summary>
        /// Renders boolean property value editor.
        /// </summary>
        /// <param name="property">Property value was obtained.</param>
        private string RenderCheckBox(IPropertyDescription property)
        {
            // this.checked sends the new state as a boolean. A read-only property is rendered
            // disabled, and a Value that cannot be cast to bool throws.
            return String.Format(
                        "<input type=\"checkbox\" name=\"{0}\" onclick=\"{1}\" {2} {3}/>",
                        InputOutputProcessor.HtmlAttributeEncode(property.Name),
                        InputOutputProcessor.HtmlAttributeEncode(GetUpdatePropertyCall(property.Name, "this.checked")),
                        ((bool)property.Value ? @"checked=""true""" : ""),
                        (property.Readonly ? @"disabled=""disabled""" : ""));
        }

        /// <summary>
        /// Renders text property value editor.
        /// </summary>
        /// <param name="property">Property value was obtained.</param>
        private string RenderTextBox(IPropertyDescription property)
        {
            if (!property.Readonly)
            {
                // Values longer than this get a four-row textarea. A 56-character value gets a
                // textarea, and a 55-character one gets a single-line input.
                const int MaxTextBoxLen = 55;
                var value = (property.Value ?? "").ToString();
                if (value.Length > MaxTextBoxLen)
                {
                    return String.Format("<textarea name=\"{0}\" onchange=\"{1}\" rows=\"4\">{2}</textarea>",
                        InputOutputProcessor.HtmlAttributeEncode(property.Name),
                        InputOutputProcessor.HtmlAttributeEncode(GetUpdatePropertyCall(property.Name, "$(this).val()")),
                        InputOutputProcessor.HtmlEncode(value));
                }
                else
                {
                    return String.Format("<input type=\"text\" name=\"{0}\" onchange=\"{1}\" value=\"{2}\"/>",
                        InputOutputProcessor.HtmlAttributeEncode(property.Name),
                        InputOutputProcessor.HtmlAttributeEncode(GetUpdatePropertyCall(property.Name, "$(this).val()")),
                        InputOutputProcessor.HtmlAttributeEncode(value));
                }
            }
            else
            {
                // A read-only value is shown as encoded text, and null shows nothing.
                return property.Value == null ? "" : InputOutputProcessor.HtmlEncode(property.Value.ToString());
            }
        }

        /// <summary>
        /// Renders list property value editor.
        /// </summary>
        /// <param name="property">Property value was obtained.</param>
        private string RenderComboBox(IPropertyDescription property)
        {
            if (!property.Readonly)
            {
                var builder = new StringBuilder();
                builder.AppendFormat(
                    "<select name=\"{0}\" onchange=\"{1}\">",
                    InputOutputProcessor.HtmlAttributeEncode(property.Name),
                    InputOutputProcessor.HtmlAttributeEncode(GetUpdatePropertyCall(property.Name, "$(this).val()")));
                // The options are the enum's member names, narrowed when the property also
                // implements IPropertyValuesFilter.
                IEnumerable<string> values = Enum.GetNames(property.Type);
                var filter = property as IPropertyValuesFilter;
                if (filter != null)
                {
                    values = filter.Filter(values);
                }                
                foreach (var val in values)
                {
                    // The selected option is the one whose name equals Value.ToString(). A
                    // combined flags value such as "A, B" matches no option, and a null Value
                    // throws.
                    builder.AppendFormat("<option value=\"{0}\" {1}>{2}</option>",
                        InputOutputProcessor.HtmlAttributeEncode(val),
                        (property.Value.ToString() == val ? @"selected=""selected""" : ""),
                        InputOutputProcessor.HtmlEncode(val));
                }
                builder.AppendFormat(@"</select>");
                return builder.ToString();
            }
            else
            {
                return InputOutputProcessor.HtmlEncode(property.Value.ToString());
            }
        }

        private string GetUpdatePropertyCall(string name, string value)
        {
            // The value argument is inserted verbatim as a script expression, such as
            // this.checked. Callers attribute-encode the result before placing it in an event
            // attribute.
            return String.Format("{0}.update(\"{1}\", {2})", InstanceName, System.Web.HttpUtility.JavaScriptStringEncode(name), value);
        }

        /// <summary>
        /// Raises the event on every call, with no caching, so each Show or Update sees the
        /// provider's current state.
        /// </summary>
        private IPropertyProvider GetPropertyProvider(string key)
        {
            var args = new RequestItemByKeyEventArgs<string, IPropertyProvider>(key);
            // Throws InvalidOperationException when no handler is attached.
            NotNull(PropertyProviderRequested)(this, args);
            // Throws InvalidOperationException when the handlers leave RequestedItem null.
            return NotNull(args.RequestedItem);
        }

        private static T NotNull<T>(T item) where T : class
        {
            if (item == null)
                throw new InvalidOperationException();
            return item;
        }
    }
}
