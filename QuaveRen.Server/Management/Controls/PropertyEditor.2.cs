/*
 * Server control that shows an editable property table for an object picked by key and applies
 * edits sent back by its client script. On render it serializes client properties and, when Key is
 * set, registers a startup call to the client show method. The Show command asks the
 * PropertyProviderRequested handler for a provider and builds one HTML row per property, with a
 * custom editor, checkbox, select or text input. The Update command finds the property by name,
 * optionally parses the value with the request's culture, updates it, raises PropertyUpdated and
 * returns freshly rendered markup. Both commands need a handler attached to
 * PropertyProviderRequested.
 */
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Management.Controls.ModelEditorImpl;
using QuaveRen.Server.Management.Resources;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// Property editor
    /// </summary>
    [ToolboxItem(false)]
    [DefaultProperty("Key")]
    public sealed class PropertyEditor
        : CommandBasedCallbackableControl
        , IStatusProvider
    {
        /// <summary>
        /// It requests object the shoul be edited by specified key.
        /// </summary>
        public event EventHandler<RequestItemByKeyEventArgs<string, IPropertyProvider>> PropertyProviderRequested;

        /// <summary>
        /// It occurs when the property has been updated by the client.
        /// </summary>
        public event EventHandler<ParametrizedEventArgs<string>> PropertyUpdated;

        /// <summary>
        /// Gets or sets a key that identifies object to edit.
        /// </summary>
        [Localizable(true)]
        [Bindable(true)]
        [Category("Behaviour")]
        [DefaultValue("")]
        public string Key
        {
            // ViewState keeps the key across postbacks. An unset key reads as empty, so
            // RenderScript then registers no show call.
            get { return (string)ViewState["Key"] ?? string.Empty; }
            set { ViewState["Key"] = value; }
        }


        /// <summary>
        /// Gets status control that will reflect status of parent control
        /// </summary>
        [ClientProperty("Listener")]
        public IStatusListener Listener { get; set; }


        protected override string ResourceScript
        {
            get { return "QuaveRen.Server.Management.Resources.Scripts.PropertyEditor.js"; }
        }

        protected override HtmlTextWriterTag TagKey
        {
            get { return HtmlTextWriterTag.Div; }
        }


        protected override void RenderScript()
        {
            base.RenderScript();

            ClientPropertiesSerializer.Serialize(Page.ClientScript, this);

            if (!string.IsNullOrEmpty(Key))
            {
                // The key is JavaScript-string-encoded because it sits inside single quotes, and
                // the $(function(){...}) wrapper defers the show call until the document is ready.
                Page.ClientScript.RegisterClientScriptBlock(
                    GetType(),
                    "showcall",
                    string.Format("$(function(){{ {0}.show('{1}') }});", InstanceName, HttpUtility.JavaScriptStringEncode(Key)),
                    true
                );
            }
        }

        protected override void RenderContents(HtmlTextWriter output)
        {
            // The cid values repeat the CustomId constants, and the classes repeat Css.Editor and
            // Css.Content, as literals, so a change on one side must be mirrored on the other.
            output.Write
                ("\t<div cid='editor'\t\tclass='sw-property-editor'\t>" +
                 "\t\t<div cid='editorContent' class='sw-property-editor-content'></div>" +
                 "\t\t<input type='hidden' cid='itemKey' value=''/>" +
                 "\t</div>");
        }


        [Command]
        [return: CommandParameter("data")]
        internal string Show(string itemKey)
        {
            // GetPropertyProvider throws InvalidOperationException when no handler is attached or
            // the handler leaves RequestedItem null.
            var provider = GetPropertyProvider(itemKey);

            StringBuilder sb = new StringBuilder();

            sb.AppendFormat(@"<table cellspacing=""0"" cellpadding=""0""><tbody>");
            sb.AppendFormat(@"<tr><th>{0}</th><th>{1}</th></tr>", SR.PropertyEditorPropertyTitle, SR.PropertyEditorValueTitle);

            int rows = 0;
            // The rows counter alternates row styles: rows 0, 2 and 4 get Css.Row, and rows 1 and
            // 3 get Css.AlternateRow.
            foreach (var property in provider.Properties)
            {
                // The placeholders are {0} name, {1} original value, {2} rendered editor, {3}
                // description tooltip, {4} reset link, {5} custom buttons, {6} row class, and {7}
                // and {8} cell classes. A null value becomes an empty originalValue, and the name
                // is attribute-encoded even in the cell text.
                sb.AppendFormat(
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
                    InputOutputProcessor.HtmlAttributeEncode((property.Value ?? "").ToString()), RenderValue(property),
                    InputOutputProcessor.HtmlAttributeEncode(property.Description), ResetValue(property),
                    RenderButtons(property),
                    rows++ % 2 == 0 ? Css.Row : Css.AlternateRow, Css.NameCell, Css.ValueCell);
            }

            sb.AppendFormat(@"</tbody></table>");

            return sb.ToString();
        }

        [Command]
        internal void Update(string itemKey, ref string field, ref string value, out string renderedValue)
        {
            // field is copied into a local because a ref parameter cannot be captured by the
            // lambda in FirstOrDefault.
            string propertyName = field;
            var provider = GetPropertyProvider(itemKey);

            var property = provider.Properties.FirstOrDefault(x => x.Name == propertyName);

            // An unknown name is traced together with the requested field, and the client receives
            // only a generic message.
            if (property == null)
            {
                DiagContext.Global.TraceWarning(string.Format("Requested property '{0}' was not found", field));
                throw new Exception("Property could not be updated. Please try again later.");
            }

            try
            {
                // Setup culture specific parser thru property interface
                if (property.CustomParser != null)
                {
                    // Without an HTTP context the server's current culture is used. Otherwise the
                    // first language the browser sends is resolved by ResolveUserCulture.
                    property.CustomParser.UserCulture = HttpContext.Current == null
                        ? CultureInfo.CurrentCulture
                        : ResolveUserCulture(HttpContext.Current.Request.UserLanguages);
                    // Because value is ref, the parsed value's ToString replaces the caller's text
                    // as well as feeding Update.
                    value = property.CustomParser.Parse(value).ToString();
                }

                property.Update(value);

                // The event is raised only after a successful update. An exception from a handler
                // reaches the catch below just like a parse or update failure.
                if (PropertyUpdated != null)
                {
                    PropertyUpdated(this, propertyName);
                }

                renderedValue = RenderValue(property);
            }
            catch (Exception ex)
            {
                // Every failure is rewrapped with its message and inner exception plus the field
                // name and the property's value read at this point, with null sent as an empty
                // string.
                throw new FailWithDataException(
                    ex.Message,
                    ex.InnerException,
                    new Dictionary<string, object>
                    {
                        {"field", field},
                        {"value", property.Value ?? ""}
                    });
            }
        }

        private string RenderValue(IPropertyDescription property)
        {
            if (property == null)
            {
                throw new ArgumentNullException("property");
            }


            string html = string.Empty;

            // Custom editors are checked first. An AttributeFormatProvider renders the whole value
            // itself, and any other editor's markup is returned alone unless IsExtension asks for
            // it to follow the standard input.
            if (property.CustomEditor != null)
            {
                // First, try to run the attribute format function
                AttributeFormatProvider ap = property.CustomEditor as AttributeFormatProvider;
                if (ap != null)
                {
                    // This cast requires the description to be a PropertyDescription whose
                    // Instance is an Attribute; any other implementation throws
                    // InvalidCastException here.
                    Attribute property_attribute = (Attribute)((PropertyDescription)property).Instance;
                    ap.InstanceName = InstanceName;
                    ap.UserCulture = HttpContext.Current == null
                        ? CultureInfo.CurrentCulture
                        : ResolveUserCulture(HttpContext.Current.Request.UserLanguages);
                    // Value must be non-null here because ToString is called on it.
                    return string.Format("<span>{0}</span>", ap.RenderValue(property.Value.ToString(), property_attribute));
                }

                html = RenderCustom(property);

                if (!property.CustomEditor.IsExtension)
                {
                    return html;
                }
            }

            string valueHtml;

            var propertyType = property.Type;

            // The property Type picks the input: bool gives a checkbox, an enum gives a select,
            // and anything else gives a text box, textarea or plain text.
            if (propertyType == typeof(bool))
            {
                valueHtml = RenderCheckBox(property);
            }
            else if (propertyType.IsEnum)
            {
                valueHtml = RenderComboBox(property);
            }
            else
            {
                valueHtml = RenderTextBox(property);
            }

            return valueHtml + html;
        }

        private string RenderButtons(IPropertyDescription property)
        {
            if (property == null)
            {
                throw new ArgumentNullException("property");
            }

            if (property.CustomEditor == null)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();

            foreach (var button in property.CustomEditor.RequestButtons(property.Value))
            {
                // Double quotes in the handler become single quotes so it fits inside the
                // double-quoted onclick attribute. The button name is HTML-encoded.
                builder.AppendFormat("<span style='padding-left: 5pt'><a href=\"#\" onclick=\"{1}\">{0}</a></span>", InputOutputProcessor.HtmlEncode(button.Name), button.Handler.Replace('"', '\''));
            }

            return builder.ToString();
        }

        private string ResetValue(IPropertyDescription property)
        {
            if (property == null)
            {
                throw new ArgumentNullException("property");
            }

            // The name is JavaScript-encoded for the single-quoted argument, and the whole call is
            // then attribute-encoded for onclick.
            return string.Format(
                "<a href=\"#\" onclick=\"{0}\">reset</a>",
                InputOutputProcessor.HtmlAttributeEncode(InstanceName + "._resetValue('" + HttpUtility.JavaScriptStringEncode(property.Name) + "')"));
        }

        private static CultureInfo ResolveUserCulture(string[] languages)
        {
            // A null or empty language list falls back to the server's current culture.
            if (languages == null || languages.Length == 0)
            {
                return CultureInfo.CurrentCulture;
            }

            try
            {
                // Only the first entry is used, lowered and trimmed, so " en-US" becomes "en-us".
                // A neutral name such as "de" maps to a specific culture such as de-DE.
                var language = languages[0].ToLowerInvariant().Trim();
                return CultureInfo.CreateSpecificCulture(language);
            }
            catch (ArgumentException)
            {
                return CultureInfo.CurrentCulture;
            }
        }

        /// <summary>
        /// Renders custom editor using caller's implementation
        /// </summary>
        private static string RenderCustom(IPropertyDescription property)
        {
            var builder = new StringBuilder();

            // A null result from the editor yields an empty string rather than an empty span.
            var editor = property.CustomEditor.RenderValue(property.Value);
            if (editor != null)
            {
                builder.AppendFormat("<span>{0}</span>", editor);
            }

            return builder.ToString();
        }

        private string RenderCheckBox(IPropertyDescription property)
        {
            // The (bool) unboxing requires a non-null bool Value. Read-only properties still
            // render the checkbox, but disabled.
            return string.Format(
                "<input type=\"checkbox\" name=\"{0}\" onclick=\"{1}\" {2} {3}/>",
                InputOutputProcessor.HtmlAttributeEncode(property.Name),
                InputOutputProcessor.HtmlAttributeEncode(GetUpdatePropertyCall(property.Name, "this.checked")),
                (bool)property.Value ? "checked=\"true\"" : "",
                property.Readonly ? "disabled=\"disabled\"" : "");
        }

        private string RenderTextBox(IPropertyDescription property)
        {
            if (!property.Readonly)
            {
                var propertyValue = (property.Value ?? "").ToString();
                // Values longer than 55 characters get a four-row textarea and shorter ones a
                // single-line input, so a 60-character string renders as a textarea.
                if (propertyValue.Length > 55)
                {
                    return string.Format(
                        "<textarea name=\"{0}\" onchange=\"{1}\" rows=\"4\">{2}</textarea>",
                        InputOutputProcessor.HtmlAttributeEncode(property.Name),
                        InputOutputProcessor.HtmlAttributeEncode(GetUpdatePropertyCall(property.Name, "$(this).val()")),
                        InputOutputProcessor.HtmlEncode(propertyValue));
                }
                else
                {
                    return string.Format(
                        "<input type=\"text\" name=\"{0}\" onchange=\"{1}\" value=\"{2}\"/>",
                        InputOutputProcessor.HtmlAttributeEncode(property.Name),
                        InputOutputProcessor.HtmlAttributeEncode(GetUpdatePropertyCall(property.Name, "$(this).val()")),
                        InputOutputProcessor.HtmlAttributeEncode(propertyValue));
                }
            }

            // Read-only values appear as HTML-encoded plain text, and a null value renders as
            // nothing.
            if (property.Value == null)
            {
                return "";
            }

            return InputOutputProcessor.HtmlEncode(property.Value.ToString());
        }

        private string RenderComboBox(IPropertyDescription property)
        {
            if (!property.Readonly)
            {
                var builder = new StringBuilder();

                builder.AppendFormat(
                    "<select name=\"{0}\" onchange=\"{1}\">",
                    InputOutputProcessor.HtmlAttributeEncode(property.Name),
                    InputOutputProcessor.HtmlAttributeEncode(GetUpdatePropertyCall(property.Name, "$(this).val()")));

                // The options list every enum name, narrowed when the description also implements
                // IPropertyValuesFilter.
                IEnumerable<string> enumNames = Enum.GetNames(property.Type);

                var filter = property as IPropertyValuesFilter;
                if (filter != null)
                {
                    enumNames = filter.Filter(enumNames);
                }

                // The selected option is the one whose name equals Value.ToString(), so Value must
                // be non-null, and a value with no matching name selects no option.
                foreach (var enumName in enumNames)
                {
                    builder.AppendFormat(
                        "<option value=\"{0}\" {1}>{2}</option>",
                        InputOutputProcessor.HtmlAttributeEncode(enumName),
                        property.Value.ToString() == enumName ? "selected=\"selected\"" : "",
                        InputOutputProcessor.HtmlEncode(enumName));
                }

                builder.AppendFormat("</select>");
                return builder.ToString();
            }

            // A read-only enum is shown as its encoded name, and here too a null Value would
            // throw.
            return InputOutputProcessor.HtmlEncode(property.Value.ToString());
        }

        private string GetUpdatePropertyCall(string name, string value)
        {
            // The value argument is inserted as raw script, such as this.checked or $(this).val(),
            // while the name is JavaScript-encoded. Callers attribute-encode the whole call.
            return string.Format("{0}.update(\"{1}\", {2})", InstanceName, HttpUtility.JavaScriptStringEncode(name), value);
        }

        private IPropertyProvider GetPropertyProvider(string key)
        {
            var args = new RequestItemByKeyEventArgs<string, IPropertyProvider>(key);
            // The handler must fill RequestedItem before returning, because the result is read
            // right after the call.
            NotNull(PropertyProviderRequested)(this, args);

            return NotNull(args.RequestedItem);
        }


        private static T NotNull<T>(T item)
            where T : class
        {
            if (item == null)
            {
                throw new InvalidOperationException();
            }

            return item;
        }


        private static class Css
        {
            public const string Editor = "sw-property-editor";
            public const string Content = "sw-property-editor-content";

            public const string Row = "sw-row";
            public const string AlternateRow = "sw-alternate-row";

            public const string NameCell = "sw-name";
            public const string ValueCell = "sw-value";
        }

        private static class CustomId
        {
            public const string Editor = "editor";
            public const string Content = "editorContent";

            public const string ItemKey = "itemKey";
        }
    }
}
