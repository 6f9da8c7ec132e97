/*
 * Bindable grid-cell template that shows one label per cell and fills it from a named property of
 * the row's data item during data binding. ExtractValues reads the value back for two-way binding.
 * InstantiateIn and ExtractValues find the same control through an ID built from the base ID. The
 * raw value is kept in an attribute keyed by the expression name, and the encoded, formatted text
 * is kept as the display. CreateControl, SetText and ExtractText are virtual hooks, but the
 * defaults cast to Label, so a subclass that changes the control type must override all three
 * together.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace QuaveRen.Server.Management.Controls
{
    internal class GridCellTemplate: ITemplate, IBindableTemplate
    {
        private const string LabelId = "Label";
        private readonly string _baseId;
        private readonly string _expression;
        /// <summary>
        /// Stays null with the two-argument constructor, which makes every value take the
        /// unformatted branch.
        /// </summary>
        private readonly string _dataFormatString;

        #region Constructors

        public GridCellTemplate(string baseId, string expression)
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

        public GridCellTemplate(string baseId, string expression, string dataFormatString) : this(baseId,expression)
        {
            if (string.IsNullOrEmpty(dataFormatString))
            {
                throw new ArgumentNullException("dataFormatString");
            }
            _dataFormatString = dataFormatString;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Called with each non-null data item to set the label's visibility. When left null, the
        /// visibility stays as it is.
        /// </summary>
        public Func<object, bool> ResolveVisible { get; set; }
        #endregion
 
        #region Methods

        public void InstantiateIn(Control container)
        {
            WebControl label = CreateControl();
            
            // For example, baseId "Price" gives "PriceLabel". ExtractValues relies on this same
            // ID, so it must be unique within the naming container.
            label.ID = _baseId + LabelId;
            label.DataBinding += (sender, args) =>
            {
                object item = label.GetDataItem<object>();
                // With no data item, nothing is set and PostProcessDataItem is skipped.
                if (item == null)
                {
                    return;
                }
                if (ResolveVisible != null)
                {
                    label.Visible = ResolveVisible.Invoke(item);
                }
                // Found by reflection on the runtime type, so the expression must be a plain
                // property name, not a dotted path. When no such property exists, the text and
                // attribute stay unset, but PostProcessDataItem still runs.
                PropertyInfo property = item.GetType().GetProperty(_expression);
                if (property != null)
                {
                    object value = property.GetValue(item, null);
                    // The attribute keeps an invariant-culture value while the text is formatted
                    // for the current culture. For example, 1234.5 with "N2" stores "1234.5" and
                    // shows "1.234,50" under de-DE.
                    if ((value is IFormattable) && !string.IsNullOrEmpty(_dataFormatString))
                    {
                        label.Attributes.Add(_expression, Convert.ToString(value, CultureInfo.InvariantCulture));
                        SetText(label, InputOutputProcessor.HtmlEncode(((IFormattable)value).ToString(_dataFormatString, CultureInfo.CurrentCulture)));
                    }
                    else
                    {
                        // A null value converts to an empty string, so the attribute is still
                        // present and ExtractValues returns "" rather than the label text.
                        label.Attributes.Add(_expression, Convert.ToString(value, CultureInfo.CurrentCulture));
                        SetText(label, InputOutputProcessor.HtmlEncode(Convert.ToString(value, CultureInfo.CurrentCulture)));    
                    }
                    
                }
                PostProcessDataItem(label, item);
            };
            container.Controls.Add(label);
        }

        protected virtual WebControl CreateControl()
        {
            return new Label();
        }

        protected virtual void SetText(WebControl control, string text)
        {
            ((Label) control).Text = text;
        }

        protected virtual string ExtractText(WebControl control)
        {
            return ((Label)control).Text;
        }

        /// <summary>
        /// Hook that runs after binding, with the label and the data item; it does nothing by
        /// default.
        /// </summary>
        protected virtual void PostProcessDataItem(WebControl control, object dataItem)
        {}

        public IOrderedDictionary ExtractValues(Control container)
        {
            var label = (WebControl)container.FindControl(_baseId + LabelId);
            var dictionary = new OrderedDictionary();
            // The raw attribute holds the unencoded value, so the display text is used only when
            // no value was bound.
            dictionary.Add(_expression, label.Attributes[_expression] ?? ExtractText(label));
            return dictionary;
        }

        #endregion
     }
}
