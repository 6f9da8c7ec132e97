/*
 * Bindable grid template that shows a disabled, centered checkbox bound to one field of the row's
 * data item, and returns its checked state for two-way binding.
 */
using System;
using System.Collections.Specialized;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace QuaveRen.Server.Management.Controls
{
    internal class GridCheckboxTemplate : ITemplate, IBindableTemplate
    {
        private const string CheckboxId = "Checkbox";
        private readonly string _baseId;
        private readonly string _expression;

        public GridCheckboxTemplate(string baseId, string expression)
        {
            if (string.IsNullOrEmpty(baseId))
            {
                throw new ArgumentNullException("baseId");
            }
            if (string.IsNullOrEmpty(expression))
            {
                throw new ArgumentNullException("expression");
            }
            _baseId = baseId;
            _expression = expression;
        }

        public void InstantiateIn(Control container)
        {
            // Disabled, so the box only displays the bound value. The ID, built from baseId plus
            // "Checkbox", is what ExtractValues looks up.
            var checkbox = new CheckBox { ID = _baseId + CheckboxId, Enabled = false };
            checkbox.DataBinding += (sender, args) =>
            {
                // The data item comes from the checkbox's naming container, so this must sit
                // inside an IDataItemContainer such as a grid row. The Panel is not a naming
                // container. DataBinder.Eval accepts dotted paths. Convert.ToBoolean turns null
                // into false, and throws FormatException on strings other than "True" or "False".
                checkbox.Checked = Convert.ToBoolean(DataBinder.Eval(((IDataItemContainer)checkbox.NamingContainer).DataItem, _expression));
            };
            var panel = new Panel();
            panel.Style.Add(HtmlTextWriterStyle.TextAlign, "center");
            panel.Controls.Add(checkbox);
            container.Controls.Add(panel);
        }

        public IOrderedDictionary ExtractValues(Control container)
        {
            var checkbox = (CheckBox)(container.FindControl(_baseId + CheckboxId));
            var dictionary = new OrderedDictionary();
            // Returns one entry keyed by the expression, holding the checkbox's current Checked
            // value.
            dictionary.Add(_expression, checkbox.Checked);
            return dictionary;
        }
    }
}
