/*
 * Looks up an attribute of the current semantic model from its GUID text and picks the display
 * format string for it. It returns an empty string when the model or the attribute cannot be
 * found.
 */
using System;

using QuaveRen.DataModel.RelationalProvider.Generation.SemanticModelTools;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Diagnostics;

namespace QuaveRen.Server.Runner.Executing.DDR
{
	public sealed class DataModelContext
	{
		private readonly IModelProvider _modelProvider;

		internal DataModelContext(IModelProvider modelProvider)
		{
			if (modelProvider == null)
				throw new ArgumentNullException("modelProvider");

			_modelProvider = modelProvider;
		}

		public string GetFormat(string attributeId)
		{
			if (string.IsNullOrEmpty(attributeId))
				throw new ArgumentNullException("attributeId");

			var semanticModel = _modelProvider.GetModel();
			if (semanticModel == null)
			{
				DiagContext.Runner.TraceWarning($"Unable to resolve format for attribute '{attributeId}' since data model is not resolved.");
				return "";
			}

			// Text that is not a GUID makes the Guid constructor throw FormatException.
			var attrId = new Guid(attributeId);
			var attr = semanticModel.FindItem<QuaveRen.DataModel.SemanticModeling.Definition.Attribute>(attrId);
			if (attr == null)
			{
				DiagContext.Runner.TraceWarning($"Unable to find attribute '{attributeId}' in model '{semanticModel.Id.ToString()}'.");
				return "";
			}

			// A date/time variation takes precedence over the attribute's own format. An exact
			// date/time uses Format if it is set, else "#". Any other variation uses the
			// variation's own format. With no variation the result falls back to Format.
			var dateFormat = attr.GetDateTimeVariationType();
			if (dateFormat != null)
			{
				if (dateFormat == DateTimeVariationType.ExactDateTime)
				{
					if (!string.IsNullOrEmpty(attr.Format))
						return attr.Format;

					return "#";
				}

				return dateFormat.Value.GetFormat() ?? "";
			}

			return attr.Format ?? "";
		}
	}
}
