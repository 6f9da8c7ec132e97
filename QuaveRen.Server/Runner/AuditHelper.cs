/*
 * Builds audit records for report runs and report distributions and logs them through an
 * IAuditingService. Distribution records for file share and email are built from a ResourceInfo
 * and its metadata, while printing and task contexts are built from a CreateAuditContextParameters
 * bundle holding the report definition, runtime parameters and task. Each logging method writes
 * two records under one new Guid id: a request record marked as a REST RenderReport request, and a
 * user operation record with the resource and parameter details. Parameters are flattened into
 * strings in three different formats, depending on which path builds them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Executing;
using QuaveRen.Server.Runner.Executing.DDR;
using QuaveRen.Server.Runner.Executing.Parameters;
using QuaveRen.Server.Servicing;
using GrapeCity.QuaveRen;

using Parameter = GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.Parameter;
using ParameterCollection = GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.ParameterCollection;
using ParameterValue = GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.ParameterValue;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Runner
{
    /// <summary>
    /// Holds only static members, so no state is kept between calls.
    /// </summary>
    internal class AuditHelper
    {
        /// <summary>
        /// Task must be a RenderReportTask when ActionType is ExportReport and a PrintReportTask
        /// when it is PrintReport, because CreateReportTaskAuditContext casts it to that type.
        /// </summary>
        internal sealed class CreateAuditContextParameters
        {
            public AuditActionType ActionType { get; set; }
            public PageReport ReportDef { get; set; }
            public ParameterCollection ReportParameters { get; set; }
            public Implementation.ReportTask Task { get; set; }
            public string PrinterName { get; set; }
            public CommandProcessingObserver CommandObserver { get; set; }
            public string AuthToken { get; set; }
            public string AgentHost { get; set; }
        }

        /// <summary>
        /// For a file share, the directory name itself becomes the details text of the results
        /// record.
        /// </summary>
        public static void AuditFileShareDistribution(ResourceInfo resourceInfo, string directoryName, IAuditingService auditingService)
        {
            AuditDistribution(resourceInfo, directoryName, auditingService);
        }

        /// <summary>
        /// For email, the details text is built from the method's recipients, subject and flags
        /// plus the message text before the shared distribution path runs.
        /// </summary>
        public static void AuditEmailDistribution(ResourceInfo resourceInfo, TaskEMailDistributiveMethod method, string messageText, IAuditingService auditingService)
        {
            string details = CreateEmailDistributionDetails(method, messageText);
            AuditDistribution(resourceInfo, details, auditingService);
        }

        /// <summary>
        /// Both records get the same new id, linking the REST request record to the user operation
        /// record built from the parameters.
        /// </summary>
        public static void AuditPrinting(CreateAuditContextParameters parameters, IServiceProvider serviceProvider)
        {
            var operationId = Guid.NewGuid().ToString();

            // This record is always RenderReport from REST, whatever parameters.ActionType is; the
            // real action type goes only into the second record.
            var printAuditRecord = new AuditRecord
            {
                Id = operationId,
                OperationContext = new RequestOperationContext()
                {
                    ActionType = AuditActionType.RenderReport,
                    RequestSource = AuditRequestSource.REST
                }
            };

            // The auditing service is fetched from the provider again for each of the two Log
            // calls.
            serviceProvider.Get<IAuditingService>().Log(printAuditRecord);

            var resultsAuditRecord = new AuditRecord
            {
                Id = operationId,
                OperationContext = CreateReportTaskAuditContext(parameters)
            };

            serviceProvider.Get<IAuditingService>().Log(resultsAuditRecord);
        }

        /// <summary>
        /// The model name is looked up only when the definition names a semantic model; an
        /// unresolved version is recorded as "1".
        /// </summary>
        public static AuditOperationContext CreateReportTaskAuditContext(CreateAuditContextParameters parameters)
        {
            string modelId;
            int? modelVersion;
            string modelName = null;
            // modelId and modelVersion come back as out values; a null version is later written as
            // "1".
            parameters.ReportDef.ResolveSemanticModelId(out modelId, out modelVersion);
            // When no model is named, modelName stays null and RelatedModel is still created with
            // a null id and name.
            if (!string.IsNullOrEmpty(modelId))
                modelName = Storage.ResolveModelName(parameters.AuthToken, modelId);
            
            var sbParameters = new StringBuilder();
            // Each parameter adds "Prompt=values;". For example, values (East,1) and (West,2) give
            // "Region=(East,1);(West,2);", no values give "Region=;", and an All domain gives
            // "Region=(select all);".
            foreach (var runtimeParameter in parameters.ReportParameters)
            {
                // A runtime parameter with no matching task parameter is never treated as
                // select-all.
                var param = parameters.Task.Parameters.FirstOrDefault(x => x.Match(runtimeParameter));
                // The Count check guards the seedless Aggregate, which needs at least one element;
                // values are joined with ";", the same separator used between parameters.
                var reportParameterValue = string.Format("{0}={1};", 
                    runtimeParameter.Prompt,
                    runtimeParameter.Values.Count > 0
                        ? param != null && param.Domain == ReportParameterDomain.All
                            ? "(select all)"
                            : runtimeParameter
                                .Values
                                .OfType<ParameterValue>()
                                .Select(pv => string.Format("({0},{1})", pv.Label, pv.Value))
                                .Aggregate((curr, next) => curr + ";" + next)
                        : string.Empty);

                sbParameters.Append(reportParameterValue);
            }

            ReportOperationInfo auditOperationInfo;
            // A Task of the wrong type for the action makes the cast below throw
            // InvalidCastException.
            switch (parameters.ActionType)
            {
                // Export records the render task's Extension as the rendering format.
                case AuditActionType.ExportReport:
                    auditOperationInfo = new RenderingOperationInfo 
                    { 
                        RenderingFormat = ((RenderReportTask) parameters.Task).Extension
                    };
                    break;
                case AuditActionType.PrintReport:
                    var printReportTask = (PrintReportTask) parameters.Task;
                  
                    // Printing always uses the fixed format "Printing" and puts the printer name
                    // and options into Details.
                    auditOperationInfo = new PrintingOperationInfo 
                    {
                        RenderingFormat = "Printing",
                        Details = PrintingHelper.ToAuditDetailsString(parameters.PrinterName, printReportTask.PrinterOptions)
                    };
                    break;
                // Any other action type gets the base info, which has no format or details.
                default:
                    auditOperationInfo = new ReportOperationInfo();
                    break;
            }
            // The string has a trailing semicolon after each parameter and is empty, not null,
            // when there are no parameters.
            auditOperationInfo.Parameters = sbParameters.ToString();
            // CommandObserver must be set, because its attributes are always read.
            auditOperationInfo.SemanticAttributes = parameters.CommandObserver.AttributesInfo.Select(x => new AuditAttributeInfo
            {
                EntityName = x.EntityName,
                Name = x.AttributeName
            }).ToList();

            // The resource id comes from the task and the name from the report definition, so both
            // must be set.
            return new UserOperationContext
            {
                ActionType = parameters.ActionType,
                OperationInfo = auditOperationInfo,
                ResourceInfo = new ReportResourceInfo
                {
                    ResourceId = parameters.Task.ReportId,
                    ResourceName = parameters.ReportDef.Report.Name,
                    RelatedModel = new ModelResourceInfo
                    {
                        ResourceId = modelId,
                        ResourceName = modelName,
                        ModelVersion = modelVersion.HasValue ? modelVersion.Value.ToString(CultureInfo.InvariantCulture) : "1"
                    }
                }
            };
        }

        /// <summary>
        /// Unlike the task context format, this format quotes labels, has no trailing semicolon,
        /// and uses the same ";" between values as between parameters. For example:
        /// "Region=('East',1);('West',2)".
        /// </summary>
        public static string SerializeParamsToString(IEnumerable<IReportParameter> parameters)
        {
            // An empty parameter sequence gives an empty string; select-all is read from
            // IsSelectAll, not from a domain check as in the other two formats.
            return string.Join(";", parameters.Select(x => 
                string.Format("{0}={1}",
                    x.Prompt,
                    x.IsSelectAll
                    ? "(select all)"
                    : string.Join(";",x.Values.Select(v => string.Format("('{0}',{1})", v.Label, v.Value)))
                    )));
        }

        /// <summary>
        /// The results record is logged before the request record; both share one id, and only the
        /// request record carries the resource Uri.
        /// </summary>
        private static void AuditDistribution(ResourceInfo resourceInfo, string details, IAuditingService auditingService)
        {
            // Null when the metadata has no parameters entry, which CreateDistributionAuditRecord
            // keeps as null.
            var parametersString = CreateDistributionParametersString(resourceInfo);
            var operationId = Guid.NewGuid().ToString();

            // The results record is built first, and its context is given the details text
            // afterwards.
            AuditRecord resultsAuditRecord = CreateDistributionAuditRecord(operationId, resourceInfo, parametersString);
            // Details is the directory name for a file share and the formatted message fields for
            // email.
            resultsAuditRecord.OperationContext.Details = details;
            auditingService.Log(resultsAuditRecord);

            // Only this request record carries the Uri as its Link; its action type is always
            // RenderReport from REST.
            var runnerAuditRecord = new AuditRecord
            {
                Id = operationId,
                OperationContext = new RequestOperationContext()
                {
                    ActionType = AuditActionType.RenderReport,
                    RequestSource = AuditRequestSource.REST,
                    Link = resourceInfo.Uri
                }
            };

            auditingService.Log(runnerAuditRecord);
        }

        /// <summary>
        /// The report name is kept only when the metadata holds it as a string, and an empty
        /// parameter string is stored as null.
        /// </summary>
        private static AuditRecord CreateDistributionAuditRecord(string auditRecordId, ResourceInfo resourceInfo,
            string parametersString)
        {
            // Only the resource name is filled in; no resource id or model information is
            // available from the distribution metadata.
            return new AuditRecord
            {
                Id = auditRecordId,
                OperationContext = new UserOperationContext
                {
                    ActionType = AuditActionType.RenderReport,
                    ResourceInfo = new ReportResourceInfo
                    {
                        ResourceName =
                            resourceInfo.Metadata.ContainsKey(ResourceInfoMetadataKey.ReportName)
                                ? resourceInfo.Metadata[ResourceInfoMetadataKey.ReportName] as string
                                : null
                    },
                    OperationInfo = new ReportOperationInfo
                    {
                        Parameters = string.IsNullOrEmpty(parametersString) ? null : parametersString
                    }
                }
            };
        }

        /// <summary>
        /// Fields are separated by " \n, ", and the flags are written with bool.ToString, e.g.
        /// "AsLink: True".
        /// </summary>
        private static string CreateEmailDistributionDetails(TaskEMailDistributiveMethod method, string messageText)
        {
            // The separators use a literal "\n", so the text has the same line breaks on every
            // platform.
            StringBuilder sb = new StringBuilder();
            sb.Append("To: ");
            sb.Append(method.To);
            sb.Append(" \n, Subject: ");
            sb.Append(method.Subject);
            sb.Append(" \n, Message: ");
            sb.Append(messageText);
            sb.Append(" \n, AsLink: ");
            sb.Append(method.AsLink);
            sb.Append(" \n, AsAttachment: ");
            sb.Append(method.AsAttachment);
            sb.Append(" \n");

            return sb.ToString();
        }

        /// <summary>
        /// Returns null when the metadata has no parameters; otherwise each parameter adds
        /// "Name=v1,v2;". For example, Year [2019, 2020] and an empty Month give
        /// "Year=2019,2020;Month=;".
        /// </summary>
        private static string CreateDistributionParametersString(ResourceInfo resourceInfo)
        {
            string parametersString = null;

            // Without this key the method returns null rather than an empty string.
            if (resourceInfo.Metadata.ContainsKey(ResourceInfoMetadataKey.Parameters))
            {
                // The entry must be an IEnumerable<ReportParameter>; any other type becomes null
                // and Aggregate throws ArgumentNullException.
                parametersString = (resourceInfo.Metadata[ResourceInfoMetadataKey.Parameters] as IEnumerable<Documents.ReportParameter>)
                    .Aggregate(parametersString, (current, reportParameter) => current + (string.Format("{0}={1};", reportParameter.Name,
                        reportParameter.Values.Any()
                            ? reportParameter.Domain == ReportParameterDomain.All
                                ? "(select all)"
                                : reportParameter.Values.Aggregate((p1, p2) => p1 + ',' + p2)
                            : string.Empty)));
            }

            // Either null or a string ending in ";", e.g. "Month=;" for a single parameter with no
            // values.
            return parametersString;
        }
    }
}
