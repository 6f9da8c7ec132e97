/*
 * Resolves the display format of a semantic-model attribute, given its id as a GUID string. A
 * missing model or a missing attribute is logged as a warning and yields an empty string rather
 * than an error.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;
using GrapeCity.QuaveRen.PageReportModel;
using QuaveRen.DataModel.RelationalProvider.Generation.SemanticModelTools;
using QuaveRen.Server.Diagnostics;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;

namespace QuaveRen.Server.Runner.Executing
{
    public sealed class DataModelContext
    {
        private readonly IModelProvider _modelProvider;

        internal DataModelContext(IModelProvider modelProvider)
        {
            if (modelProvider == null)
            {
                throw new ArgumentNullException("modelProvider");
            }

            _modelProvider = modelProvider;
        }

        public string GetFormat(string attributeId)
        {
            if (string.IsNullOrEmpty(attributeId))
            {
                throw new ArgumentNullException("attributeId");
            }

            var semanticModel = _modelProvider.GetModel();
            if (semanticModel == null)
            {
                DiagContext.Runner.TraceWarning(string.Format("Unable to resolve format for attribute '{0}' since data model is not resolved.", attributeId));
                return "";
            }

            // A string that is not a valid GUID throws FormatException here.
            var id = new Guid(attributeId);
            var attribute = semanticModel.FindItem<Attribute>(id);
            if (attribute == null)
            {
                DiagContext.Runner.TraceWarning(string.Format("Unable to find attribute '{0}' in model '{1}'.", attributeId, semanticModel.Id.ToString()));
                return "";
            }

            // A date-time variation overrides the attribute's own format, except for the Custom
            // variation.
            var dateTimeVariationType = attribute.GetDateTimeVariationType();
            if (dateTimeVariationType != null)
            {
                if (dateTimeVariationType.Value == DateTimeVariationType.Custom)
                {
                    // For Custom, the attribute's own format is used, or "#" when it has none.
                    if (!string.IsNullOrEmpty(attribute.Format))
                    {
                        return attribute.Format;
                    }
                    return "#";
                }
                // Other variations use the variation's standard format, or an empty string when it
                // has none.
                return dateTimeVariationType.Value.GetFormat() ?? "";
            }

            // Without a variation, the attribute's format is used and null becomes an empty
            // string.
            return attribute.Format ?? "";
        }
    }
}
