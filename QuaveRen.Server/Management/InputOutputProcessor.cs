using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management
{
	/// <summary>
	/// Encodes what the controls write into HTML and holds the expressions that user input is
	/// checked with. The expressions run on the server (Regex) and in the browser
	/// (RegularExpressionValidator), so they use only what both understand.
	/// </summary>
	internal static class InputOutputProcessor
	{
		/// <summary>
		/// The same rule as the store's check of user e-mails.
		/// </summary>
		public const string EmailValidationExpression = @"^([\w\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([\w\-]+\.)+))([a-zA-Z]{1,4}|[0-9]{1,3})(\]?)$";

		/// <summary>
		/// Free text (descriptions, captions): anything but markup brackets.
		/// </summary>
		public const string StringValidationExpression = @"^[^<>]*$";

		/// <summary>
		/// The store's rule for document names: not empty, no leading dot and none of &lt; &gt; \ ? : * | / , ".
		/// </summary>
		public const string ResourceNameValidationExpression = @"^[^\.<>\\\?:\*\|/,""][^<>\\\?:\*\|/,""]*$";

		/// <summary>
		/// User names follow the store's name rule.
		/// </summary>
		public const string UserNameValidationExpression = ResourceNameValidationExpression;

		/// <summary>
		/// At most 255 characters, the length the security stores keep.
		/// </summary>
		public const string UserNameLengthValidationExpression = @"^[\s\S]{1,255}$";

		/// <summary>
		/// The name rule, and no '$': the store names the personal role of a user "user$" + name.
		/// </summary>
		public const string RoleNameValidationExpression = @"^[^\.<>\\\?:\*\|/,""\$][^<>\\\?:\*\|/,""\$]*$";

		public const string ReportFileValidationExpression = @"^[\s\S]+\.([rR][dD][lL][xX]?|[rR][pP][xX]|[dD][lL][lL]|[eE][xX][eE])$";

		public const string StyleFileValidationExpression = @"^[\s\S]+\.[rR][dD][lL][xX]-[sS][tT][yY][lL][eE][sS]$";

		public const string ThemeFileValidationExpression = @"^[\s\S]+\.[rR][dD][lL][xX]-[tT][hH][eE][mM][eE]$";

		public const string SemanticModelFileValidationExpression = @"^[\s\S]+\.([zZ][iI][pP]|[dD][aA][tT][aA][mM][oO][dD][eE][lL]|[xX][mM][lL])$";

		/// <summary>
		/// Names of logical tables and columns: not empty, no brackets, quotes or markup.
		/// </summary>
		public const string LogicalTableAndColumnNameValidationExpression = @"^[^\[\]<>""']+$";

		private const string HostValidationExpression = @"^[A-Za-z0-9]([A-Za-z0-9\-\.]*[A-Za-z0-9])?$";

		private const string NumberValidationExpression = @"^[0-9]+$";

		public static string HtmlEncode(string value)
		{
			return HttpUtility.HtmlEncode(value);
		}

		public static string HtmlAttributeEncode(string value)
		{
			return HttpUtility.HtmlAttributeEncode(value);
		}

		public static string HtmlDecode(string value)
		{
			return HttpUtility.HtmlDecode(value);
		}

		public static BaseValidator CreateRequiredValidator(Control control, string fieldName)
		{
			return Prepare(new RequiredFieldValidator(), control, string.Format(SR.InputOutputProcessor_RequiredFormat, fieldName));
		}

		public static BaseValidator CreateEmailValidator(Control control)
		{
			return Prepare(new RegularExpressionValidator { ValidationExpression = EmailValidationExpression }, control, SR.EmailValidationErrorMessage);
		}

		public static BaseValidator CreateHostValidator(Control control)
		{
			return Prepare(new RegularExpressionValidator { ValidationExpression = HostValidationExpression }, control, SR.InputOutputProcessor_InvalidHost);
		}

		public static BaseValidator CreateNumberValidator(Control control, string fieldName)
		{
			return Prepare(new RegularExpressionValidator { ValidationExpression = NumberValidationExpression }, control, string.Format(SR.InputOutputProcessor_NumberFormat, fieldName));
		}

		private static BaseValidator Prepare(BaseValidator validator, Control control, string message)
		{
			validator.ControlToValidate = control.ID;
			validator.ErrorMessage = message;
			validator.Text = "*";
			validator.Display = ValidatorDisplay.Dynamic;
			return validator;
		}
	}
}
