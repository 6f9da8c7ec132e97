/*
 * Bindable grid template for a centered check box cell. The checked state comes from a data
 * expression during binding, and enablement comes from the fixed Enabled value or from
 * ResolveEnabled evaluated per row. ExtractValues returns the checked state keyed by the
 * expression.
 */
using System;
using System.Collections.Specialized;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace QuaveRen.Server.Management.Controls
{
    internal class EditGridCheckboxTemplate : IBindableTemplate
    {
        private const string CheckboxId = "Checkbox";
        private readonly string _baseId;
        private readonly string _expression;

        public EditGridCheckboxTemplate(string baseId, string expression)
        {
            if (String.IsNullOrEmpty(baseId))
            {
                throw new ArgumentNullException("baseId");
            }
            if (String.IsNullOrEmpty(expression))
            {
                throw new ArgumentNullException("expression");
            }
            _baseId = baseId;
            _expression = expression;

            Enabled = true;
        }

        /// <summary>
        /// Applies to every row and defaults to true.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// When set, the result for each row's data item replaces Enabled during that row's
        /// binding.
        /// </summary>
        public Func<object, bool> ResolveEnabled { get; set; }

        public void InstantiateIn(Control container)
        {
            var checkBox = new CheckBox { ID = _baseId + CheckboxId, Enabled = Enabled };
            // Convert.ToBoolean turns a null value into false and throws FormatException for
            // strings other than true or false.
            checkBox.DataBinding += (sender, args) => { checkBox.Checked = Convert.ToBoolean(DataBinder.Eval(((IDataItemContainer)checkBox.NamingContainer).DataItem, _expression)); };
            if (ResolveEnabled != null)
            {
                checkBox.DataBinding += (sender, args) => { checkBox.Enabled = ResolveEnabled(checkBox.GetDataItem<object>()); };
            }

            // The panel only centers the box. A Panel is not a naming container, so FindControl in
            // ExtractValues still reaches the check box.
            var panelHolder = new Panel();
            panelHolder.Style.Add(HtmlTextWriterStyle.TextAlign, "center");
            panelHolder.Controls.Add(checkBox);

            container.Controls.Add(panelHolder);
        }

        public IOrderedDictionary ExtractValues(Control container)
        {
            var checkBox = (CheckBox)container.FindControl(_baseId + CheckboxId);
            return new OrderedDictionary { { _expression, checkBox.Checked } };
        }
    }
}
