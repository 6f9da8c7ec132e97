/*
 * Bindable grid template for an editable text cell. InstantiateIn adds a text box filled from a
 * data expression during binding, a regex validator and, when required, a required-field
 * validator. ExtractValues reads the box's text back under the same expression, and both methods
 * find the box through the ID derived from baseId.
 */
using System;
using System.Collections.Specialized;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// Members marked protected let derived templates override InstantiateIn and reuse the ID and
    /// expression.
    /// </summary>
    internal class EditGridCellTemplate : IBindableTemplate
    {
        protected const string ErrorMessageCss = "error-message";
        private const string TextBoxIdSuffix = "TextBox";


        protected readonly string _baseId;
        protected readonly string _expression;
        private readonly string _validationRegex;
        private readonly string _validationFailMessage;
        private readonly bool _isRequiredField;

        /// <summary>
        /// For baseId "Name" the box ID is "NameTextBox", and its validators become
        /// "revNameTextBox" and "rfvNameTextBox".
        /// </summary>
        protected string TextBoxId
        {
            get { return _baseId + TextBoxIdSuffix; }
        }

        /// <summary>
        /// The shorter constructors fall back to the default string validation regex and message.
        /// Those without an isRequired argument make the field required.
        /// </summary>
        public EditGridCellTemplate(string baseId, string expression)
            : this(baseId, expression, InputOutputProcessor.StringValidationExpression, SR.StringValidationErrorMessage)
        {
        }

        public EditGridCellTemplate(string baseId, string expression, bool isRequired)
            : this(baseId, expression, InputOutputProcessor.StringValidationExpression, SR.StringValidationErrorMessage, isRequired)
        {
        }

        public EditGridCellTemplate(string baseId, string expression,
            string validationRegex, string validationFailMessage)
            : this(baseId, expression, validationRegex, validationFailMessage, true)
        {
        }

        public EditGridCellTemplate(string baseId, string expression,
            string validationRegex, string validationFailMessage, bool isRequired)
        {
            // An empty string is rejected just like null, with ArgumentNullException.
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

            _validationRegex = validationRegex;
            _validationFailMessage = validationFailMessage;

            _isRequiredField = isRequired;
        }

        public virtual void InstantiateIn(Control container)
        {
            TextBox control = new TextBox { ID = TextBoxId };
            // The text is assigned only when the box is data-bound, using the value of
            // _expression.
            control.DataBinding += (sender, args) =>
            {
                control.Text = control.Eval<string>(_expression);
            };

            container.Controls.Add(control);

            // The regex validator is always added. A RegularExpressionValidator passes empty
            // input, so an empty value is rejected only by the optional required-field validator.
            var fieldValidator = new RegularExpressionValidator
            {
                ID = "rev" + control.ID,
                ControlToValidate = control.ID,
                CssClass = ErrorMessageCss,
                Display = ValidatorDisplay.Dynamic,
                ErrorMessage = _validationFailMessage,
                ValidationExpression = _validationRegex
            };

            container.Controls.Add(fieldValidator);

            if (_isRequiredField)
            {
                var requiredValidator = new RequiredFieldValidator
                {
                    ID = "rfv" + control.ID,
                    ControlToValidate = control.ID,
                    CssClass = ErrorMessageCss,
                    Display = ValidatorDisplay.Dynamic,
                    ErrorMessage = "Field should not be empty."
                };

                container.Controls.Add(requiredValidator);
            }
        }

        /// <summary>
        /// InstantiateIn must have run on the same container, because the box is found by the ID it
        /// assigned. The text is returned as a string keyed by the expression.
        /// </summary>
        public IOrderedDictionary ExtractValues(Control container)
        {
            TextBox control = (TextBox)container.FindControl(TextBoxId);
            return new OrderedDictionary { { _expression, control.Text } };
        }
    }
}
