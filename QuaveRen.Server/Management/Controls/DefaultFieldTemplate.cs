/*
 * Picks a rendering routine once per field type in the constructor: enum, Boolean, DateTime, or a
 * general routine for everything else. Both InstantiateIn overloads then apply that routine to a
 * container. With a state setter, editable types get input controls whose client event runs the
 * setter's script with the element's current value. Without one, values are rendered read-only.
 * DateTime values are always shown as read-only text.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using TypeCode = System.TypeCode;

namespace QuaveRen.Server.Management.Controls
{
    internal class DefaultFieldTemplate : IEditableFieldTemplate
    {
        private readonly Action<Control, FieldDescription, ValueExpression> _templateMethod;
        /// <summary>
        /// Shared by all instances and used only to turn state setters into event-handler script.
        /// </summary>
        private static readonly ScriptWriter _scriptWriter = new ScriptWriter();

        public DefaultFieldTemplate(Type type)
        {
            // Enums are handled before the switch below, because an enum's type code
            // is its underlying integer type, which falls to the default case.
            if (type.IsEnum)
            {
                _templateMethod = InstantiateEnum;
                return;
            }

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    _templateMethod = InstantiateBoolean;
                    break;
                case TypeCode.DateTime:
                    _templateMethod = InstantiateDateTime;
                    break;
                default:
                    _templateMethod = InstantiateObject;
                    break;
            }
        }

        public void InstantiateIn(Control container, FieldDescription field)
        {
            // The read-only overload passes a null setter, and each routine reads a null setter as
            // display-only.
            _templateMethod.Invoke(container, field, null);
        }

        public void InstantiateIn(Control container, FieldDescription field, ValueExpression stateSetter)
        {
            _templateMethod.Invoke(container, field, stateSetter);
        }

        /// <summary>
        /// field.Value must not be null here, because ToString is called on it in both branches.
        /// </summary>
        private static void InstantiateObject(Control container, FieldDescription field, ValueExpression stateSetter)
        {
            if (stateSetter != null)
            {
                var textBox = new TextBox { Enabled = !field.IsReadOnly, Text = field.Value.ToString() };
                // This replaces the setter's Value on the instance passed in, so the script
                // written next reads the text box's current text.
                stateSetter.Value = new Const { Value = "this.text" };
                textBox.Attributes.Add("onfocusout", _scriptWriter.Write(stateSetter));
                container.Controls.Add(textBox);
            }
            else
            {
                container.Controls.Add(new Label { Text = InputOutputProcessor.HtmlEncode(field.Value.ToString()) });
            }
        }

        private static void InstantiateDateTime(Control container, FieldDescription field, ValueExpression stateSetter)
        {
            // A null value becomes default(DateTime). The "s" format gives the sortable
            // yyyy-MM-ddTHH:mm:ss pattern.
            var date = (DateTime?) field.Value ?? default(DateTime);
            container.Controls.Add(new Label { Text = InputOutputProcessor.HtmlEncode(date.ToString("s")), CssClass="date-time-field" });
        }

        private static void InstantiateBoolean(Control container, FieldDescription field, ValueExpression stateSetter)
        {
            // The box is enabled only when a setter exists and the field is writable. The cast
            // requires the value to be a bool.
            var checkBox = new CheckBox { Enabled = stateSetter != null && !field.IsReadOnly, Checked = (bool)field.Value };

            if (stateSetter != null)
            {
                stateSetter.Value = new Const { Value = "this.checked" };
                // InputAttributes puts the handler on the input element itself, not on the span
                // that CheckBox wraps around it.
                checkBox.InputAttributes.Add("onclick", _scriptWriter.Write(stateSetter));
            }            

            container.Controls.Add(checkBox);
        }

        private static void InstantiateEnum(Control container, FieldDescription field, ValueExpression stateSetter)
        {
            if (stateSetter != null)
            {
                // The list's source is the names of the value's own enum type.
                var editor = new DropDownList { Enabled = !field.IsReadOnly, DataSource = Enum.GetNames(field.Value.GetType()), Text = InputOutputProcessor.HtmlEncode(field.Value.ToString()) };
                // The setter receives the selected option element.
                stateSetter.Value = new Const { Value = "this.options[this.selectedIndex]" };
                editor.Attributes.Add("onselect", _scriptWriter.Write(stateSetter));
                container.Controls.Add(editor);
            }
            else
            {
                container.Controls.Add(new Label { Text = InputOutputProcessor.HtmlEncode(field.Value.ToString()) });
            }
        }
    }
}
