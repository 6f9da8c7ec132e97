using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Management.Resources;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
	///<summary>
	///Provides html for the dropdown editor, which allows to select attribute format.
	///</summary>
	public class AttributeFormatProvider : ICustomEditor
	{
		private Dictionary<string, string> _displayStringMapping;
		private Dictionary<string, string> _formatMapping;

		///<summary>
		///Creates a new instance of the AttributeFormatProvider using the specified property name and client culture.
		///</summary>
		///<param name="propertyName">The name of the grid field to which the current editor is applied.</param>
		///<param name="culture">Client culture.</param>
		public AttributeFormatProvider(string propertyName, CultureInfo culture)
		{
			PropertyName = propertyName;
			InstanceName = string.Empty;
			UserCulture = culture;
		}

		///<summary>
		///Sets or gets the grid field name to which the current editor is applied.
		///</summary>
		private string PropertyName { get; set; }

		///<summary>
		///Sets or gets JS client-side variable name for the current editor's instance.
		///</summary>
		internal string InstanceName { get; set; }

		///<summary>
		///Returns the dictionary to map display format string to format string. 
		///Display string is being shown to a user.
		///Format string is being saved in the attribute's Format property.
		///</summary>
		private Dictionary<string, string> DisplayStringToFormat
		{
			get
			{
				if (_displayStringMapping == null)
					InitMapping();
				return _displayStringMapping;
			}
		}

		///<summary>
		///Returns the dictionary to map format string to display format string. 
		///Display string is being shown to a user.
		///Format string is being saved in the attribute's Format property.
		///</summary>
		private Dictionary<string, string> FormatToDisplayString
		{
			get
			{
				if (_formatMapping == null)
					InitMapping();
				return _formatMapping;
			}
		}

		///<summary>
		///Initializes the mapping dictionary, which maps display format string to format string.
		///Display string is being shown to a user.
		///Format string is being saved in the attribute's Format property.
		///Initializes _formatMapping dictionary by mapping values to keys.
		///</summary>
		private void InitMapping()
		{
			// The sample date must match the one in GetFormats, so each formatted display string
			// here equals the dropdown item it stands for and can be mapped back to its format.
			var sampleDateTime = new DateTime(2010, 1, 15, 10, 0, 0);
			
			// Display strings are the keys, so two that come out equal would make the initializer
			// throw an ArgumentException. The date and scientific entries depend on UserCulture;
			// they are built once and cached, so set UserCulture before the first lookup.
			_displayStringMapping = new Dictionary<string, string>
				{
					{SR.AttributeFormat_General, Formats.General},
					{SR.AttributeFormat_Number, Formats.Number},
					{SR.AttributeFormat_Currency_USD, Formats.CurrencyUsd},
					{SR.AttributeFormat_Currency_EUR, Formats.CurrencyEur},
					{SR.AttributeFormat_Currency_GBP, Formats.CurrencyGbp},
					{SR.AttributeFormat_Currency_JPY, Formats.CurrencyJpy},
					{
						string.Format(UserCulture, SR.AttributeFormat_ShortDate, sampleDateTime),
						Formats.ShortDate
					},
					{
						string.Format(UserCulture, SR.AttributeFormat_LongDate, sampleDateTime),
						Formats.LongDate
					},
					{
						string.Format(UserCulture, SR.AttributeFormat_ShortTime, sampleDateTime),
						Formats.ShortTime
					},
					{
						string.Format(UserCulture, SR.AttributeFormat_LongTime, sampleDateTime),
						Formats.LongTime
					},
					{SR.AttributeFormat_Percentage, Formats.Percentage},
					{
						string.Format(UserCulture, SR.AttributeFormat_Scientific, 1234567890f),
						Formats.Scientific
					}
				};
			
			// Reverse lookup from stored format to display string. This relies on every format
			// constant being distinct, or ToDictionary throws.
			_formatMapping = _displayStringMapping.ToDictionary(pair => pair.Value, pair => pair.Key);
		}

		///<summary>
		///Gets or sets the culture of the client to use this culture
		///when sample values are being displayed for different formats.
		///</summary>
		public CultureInfo UserCulture { get; set; }

		bool ICustomEditor.IsExtension
		{
			get { return false; }
		}

		///<summary>
		///Renders html for dropdown editor based on the specified attribute.
		///</summary>
		///<param name="value">Attribute's format.</param>
		///<param name="attribute">Attribute definition.</param>
		///<returns>Html of dropdown editor.</returns>
		public string RenderValue(string value, Attribute attribute)
		{
			// An attribute with a fixed format still shows its format, but the editor is rendered
			// without the editing script.
			return RenderValue(value, attribute.DataType, !attribute.HasFixedFormat());
		}

		///<summary>
		///Renders html for dropdown editor based on the specified attribute's properties.
		///</summary>
		///<param name="value">Attribute's format.</param>
		///<param name="dataType">Attribute's data type.</param>
		///<param name="isEnabled">Indicates whether attribute's value is editable (attribute doesn't have an enum, need to allow user to edit the format).</param>
		///<returns>Html of dropdown editor.</returns>
		private string RenderValue(string value, DataType dataType, bool isEnabled)
		{
			// A stored format such as "d" is shown by its display string. A custom or unknown
			// format has no mapping and is shown as it is. The value must not be null, because the
			// dictionary lookup throws on a null key.
			var friendlyFormat = GetFriendlyFormatString(value);
			if (friendlyFormat != string.Empty)
				value = friendlyFormat;

			var builder = new StringBuilder();

			var formats = new List<string>(GetFormats(dataType));
			// Blob has no formats, so a disabled input is rendered instead of a select.
			if (formats.Count == 0)
			{
				return string.Format(
					"<input type=\"{0}\" disabled=\"true\" style=\"width:100%; padding-right:3px\"/>",
					PropertyName);
			}

			builder.Append("<div>");
			builder.AppendFormat("  <select name=\"{0}\" id=\"{0}\"{1} class=\"editable-select\">", PropertyName, isEnabled ? string.Empty : " disabled=\"disabled\"");
			var isSelected = false;
			var options = new StringBuilder();
			for (ushort i = 0; i < formats.Count; i++)
			{
				options.AppendFormat("   <option {0}>{1}</option>", value == formats[i] ? "selected=\"selected\"" : string.Empty, InputOutputProcessor.HtmlAttributeEncode(formats[i]));
				if (value == formats[i])
					isSelected = true;
			}
			// A value that is not in the list, such as a custom "0.000", is added as an extra
			// selected option ahead of the standard ones. This keeps the current format visible
			// and selected. An empty value adds nothing, so no option is preselected.
			if (!isSelected && value != string.Empty)
			{
				builder.AppendFormat("   <option selected=\"selected\">{0}</option>", InputOutputProcessor.HtmlAttributeEncode(value));
			}
			builder.AppendFormat(options.ToString());
			builder.Append("  </select>");
			builder.Append("</div>");

			// Typed or picked text goes through onSelect, and changes to the select go through
			// change. Both report the new text through the instance's update call.
			if (isEnabled)
			{
				builder.AppendFormat(@"<script type=""text/javascript"">$(function(){{" +
					"  $('.editable-select').editableSelect({{ bg_iframe: false, onSelect: function(list_item){{"+
					"    {0};"+
					"   }},"+
					"   case_sensitive: false,"+
					"   items_then_scroll: 10" +
					"  }});" +
					"  $(\"#{1}\").change(function(){{" +
					"    {2};" +
					"  }});" +
					"}});" +
					"</script>", GetUpdatePropertyCall("this.text.val()"), PropertyName, GetUpdatePropertyCall("$(this).val()"));
			}

			return builder.ToString();
		}

		string ICustomEditor.RenderValue(object value)
		{
			// The value must not be null. Any type offers both date and number formats.
			return RenderValue(value.ToString(), DataType.Any, true);
		}

		///<summary>
		///Client-side javascript function call used to send data about format changes to the studio.
		///</summary>
		///<param name="owner">JS expression, represents the current property control owner.</param>
		///<returns>String, which represents expression to update model's format through property control's callback.</returns>
		///<example>Returns InstanceName.update("Format", this.text.val()) string.</example>
		private string GetUpdatePropertyCall(string owner)
		{
			// Quotes in PropertyName are escaped so the name stays inside the JS string literal.
			// With InstanceName "ed" and owner "$(this).val()" this gives ed.update("Format",
			// $(this).val()). InstanceName starts empty and has to be set before rendering for the
			// call to reach the editor instance.
			return string.Format("{0}.update(\"{1}\", {2})", InstanceName, PropertyName.Replace("\"", "\\\""), owner);
		}

		///<summary>
		///Returns a friendly format string (i.e. format string which is suitable for displaying to a user) corresponding to the specified format.
		///If it's not possible to find a corresponding display format(i.e. it's a not supported format or specified format is a custom one)
		///then <see cref="string.Empty">empty string</see> will be returned.
		///</summary>
		///<param name="format">The format to convert.</param>
		///<returns>The friendly format or <see cref="string.Empty">empty string</see> if there is no any corresponding friendly format.</returns>
		private string GetFriendlyFormatString(string format)
		{
			string displayString;
			return FormatToDisplayString.TryGetValue(format, out displayString) ? displayString : string.Empty;
		}

		///<summary>
		///Returns a format string corresponding to the specified user friendly format.
		///If there is no corresponding format string, then user friendly format string will be returned.
		///</summary>
		///<param name="userFriendlyFormat">The user friendly format to convert.</param>
		///<returns>The format string.</returns>
		public string GetFormatString(string userFriendlyFormat)
		{
			string formatString;
			// A display string with no mapping, such as a format the user typed, is saved as the
			// format itself.
			return DisplayStringToFormat.TryGetValue(userFriendlyFormat, out formatString) ? formatString : userFriendlyFormat;
		}

		///<summary>
		///Defines attribute's format based on data type, attribute's format and client culture.
		///</summary>
		///<param name="type">An <see cref="DataType">AttributeType</see> of attribute.</param>
		///<returns>Dropdown list's content if succeeded, empty item.</returns>
		private IEnumerable<string> GetFormats(DataType type)
		{
			switch (type)
			{
				case DataType.Number:
				case DataType.Currency:
				case DataType.FixedNumber:
					return new[] {
						SR.AttributeFormat_General,
						SR.AttributeFormat_Number,
						SR.AttributeFormat_Currency_USD,
						SR.AttributeFormat_Currency_EUR,
						SR.AttributeFormat_Currency_GBP,
						SR.AttributeFormat_Currency_JPY,
						SR.AttributeFormat_Percentage,
						string.Format(UserCulture, SR.AttributeFormat_Scientific, 1234567890f)
					};

				case DataType.DateTime:
					// This sample date must match the one in InitMapping, or the date items will
					// not map back to their formats.
					var sampleDateTime = new DateTime(2010, 1, 15, 10, 0, 0);
					return new[] {
									SR.AttributeFormat_General,
									string.Format(UserCulture, SR.AttributeFormat_ShortDate, sampleDateTime),
									string.Format(UserCulture, SR.AttributeFormat_LongDate, sampleDateTime),
									string.Format(UserCulture, SR.AttributeFormat_ShortTime, sampleDateTime),
									string.Format(UserCulture, SR.AttributeFormat_LongTime, sampleDateTime),
								};

				case DataType.Blob:
					return Enumerable.Empty<string>();

				case DataType.Any:
					// Date formats come first, then number formats.
					return GetFormats(DataType.DateTime).Concat(GetFormats(DataType.Number));

				default:
					// Any other data type offers only General.
					return new[]{ SR.AttributeFormat_General };
			}
		}

		///<summary>
		///This method shouldn't be used for editor, server should return value (OK, etc).
		///</summary>
		public IEnumerable<DialogButton> RequestButtons(object value)
		{
			return Enumerable.Empty<DialogButton>();
		}

		///<summary>
		///Contains formats for editor values
		///</summary>
		internal static class Formats
		{
			///<summary>
			///General format
			///</summary>
			public const string General = "g";

			///<summary>
			///Number format
			///</summary>
			public const string Number = "N";

			///<summary>
			///American currency format
			///</summary>
			public const string CurrencyUsd = "'$'0.00";

			///<summary>
			///European currency format
			///</summary>
			public const string CurrencyEur = "0.00 '€'";

			///<summary>
			///British currency format
			///</summary>
			public const string CurrencyGbp = "'£'0.00";

			///<summary>
			///Japan currency format
			///</summary>
			public const string CurrencyJpy = "'¥'0.00";

			///<summary>
			///Short date format
			///</summary>
			public const string ShortDate = "d";

			///<summary>
			///Long date format
			///</summary>
			public const string LongDate = "D";

			///<summary>
			///Short time format
			///</summary>
			public const string ShortTime = "t";

			///<summary>
			///Long time format
			///</summary>
			public const string LongTime = "T";

			///<summary>
			///Percentage format
			///</summary>
			public const string Percentage = "P";

			///<summary>
			///Scientific format
			///</summary>
			public const string Scientific = "E";
		}
	}
}
