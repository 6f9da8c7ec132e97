/*
 * Builds and logs audit records for report access. Distribution methods write a user record with
 * report name, parameter text and details, then a request record sharing its generated Id.
 * AuditPrinting writes the request record first and then a rendering record.
 * CreateReportTaskAuditContext turns a rendered or printed task into a user operation context with
 * parameter text, semantic attributes and model information. Each of the three parameter
 * serializers uses its own text format.
 */
namespace QuaveRen.Server.Runner
{
    using QuaveRen.Server.Auditing;
    using QuaveRen.Server.Documents;
    using QuaveRen.Server.Implementation;
    using QuaveRen.Server.Runner.Executing;
    using QuaveRen.Server.Security.Runner;
    using QuaveRen.Server.Servicing;

    using GrapeCity.QuaveRen;
    using GrapeCity.QuaveRen.Expressions.ExpressionObjectModel;

    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Security.Claims;
    using QuaveRen.Server.Runner.Executing.Parameters;
    using QuaveRen.Server.Utilities.Json;
    using Additionals;
    using DataModel.SemanticModeling.Definition;
    using QuaveRen.DataModel.RelationalProvider;
    using QuaveRen.Server.Runner.Executing.DDR;
    using Diagnostics;

    internal class AuditHelper
    {
        /// <summary>
        /// Input bag for CreateReportTaskAuditContext; Task must be a RenderReportTask when
        /// ActionType is Render and a PrintReportTask when it is Print, and PrinterName is read
        /// only for Print.
        /// </summary>
        internal sealed class CreateAuditContextParameters
        {
            public AuditActionType ActionType { get; set; }
            public PageReport ReportDef { get; set; }
            public ParameterCollection ReportParameters { get; set; }
            public ReportTask Task { get; set; }
            public string PrinterName { get; set; }
            public CommandProcessingObserver CommandObserver { get; set; }
            public string AuthToken { get; set; }
            public string AgentHost { get; set; }

            public CreateAuditContextParameters()
            {
            }
        }

        public static void AuditFileShareDistribution(ResourceInfo resourceInfo, string directoryName, IAuditingService auditingService)
        {
            AuditDistribution(resourceInfo, directoryName, auditingService);
        }

        public static void AuditEmailDistribution(ResourceInfo resourceInfo, TaskEMailDistributiveMethod method, string messageText, IAuditingService auditingService)
        {
            var distributionDetailsString = CreateEmailDistributionDetails(method, messageText);
            AuditDistribution(resourceInfo, distributionDetailsString, auditingService);
        }

        public static void AuditPrinting(CreateAuditContextParameters parameters, QuaveRen.Server.Servicing.IServiceProvider serviceProvider)
        {
            // Both records logged below carry this one Id.
            var id = Guid.NewGuid().ToString();
            // Audit the request access
            var requestAuditRecord = (new AuditRecord
            {
                Id = id,
                OperationContext = new RequestOperationContext
                {
                    ActionType = AuditActionType.ReportAccess,
                    RequestSource = AuditRequestSource.Server
                }
            });

            serviceProvider.Get<IAuditingService>().Log(requestAuditRecord);

            var renderingAuditRecord = new AuditRecord
            {
                Id = id,
                OperationContext = CreateReportTaskAuditContext(parameters)
            };
            serviceProvider.Get<IAuditingService>().Log(renderingAuditRecord);
        }

        public static AuditOperationContext CreateReportTaskAuditContext(CreateAuditContextParameters parameters)
        {
            string modelResourceId;
            int? modelVersion = null;
            string modelResourceName = null;

            // The model version stays null unless resolved; in that case it is later written as
            // "1".
            parameters.ReportDef.ResolveSemanticModelId(out modelResourceId, out modelVersion);

            if (!string.IsNullOrEmpty(modelResourceId))
            {
                // The model name is looked up only when an Id was resolved; otherwise it stays
                // null.
                modelResourceName = Storage.ResolveModelName(parameters.AuthToken, modelResourceId);
            }

            var parametersSb = new StringBuilder();

            foreach (var runtimeParameter in parameters.ReportParameters)
            {
                // The task's matching parameter decides whether the value list is replaced by
                // "(select all)", which happens when its domain is User.
                var currentParam = parameters.Task.Parameters.FirstOrDefault(x => x.Match(runtimeParameter));
                // Each parameter adds "Prompt=values;" with values written as "(Label,Value)"
                // joined by ';'. Example: Region with (North,1) and (South,2) gives
                // "Region=(North,1);(South,2);". A User-domain match gives "Region=(select all);"
                // and no values gives "Region=;".
                parametersSb.Append($"{runtimeParameter.Prompt}={(runtimeParameter.Values.Count > 0 ? (currentParam!=null && currentParam.Domain == ReportParameterDomain.User ? "(select all)" : runtimeParameter.Values.OfType<ParameterValue>().Select(pv => $"({pv.Label},{pv.Value})").Aggregate((curr, next) => $"{curr};{next}")) : string.Empty)};");
            }

            ReportOperationInfo operationInfo;

            // Only Render and Print get specialised info; every other action type gets a plain
            // ReportOperationInfo.
            switch (parameters.ActionType)
            {
                case AuditActionType.Render:
                {
                    operationInfo = new RenderingOperationInfo
                    {
                        RenderingFormat = ((RenderReportTask)parameters.Task).Extension
                    };
                }
                    break;
                case AuditActionType.Print:
                {
                    var task = ((PrintReportTask)parameters.Task);
                    // The format is the fixed text "Printing", and Details describe the printer
                    // name and options.
                    operationInfo = new PrintingOperationInfo
                    {
                        RenderingFormat = "Printing",
                        Details = PrintingHelper.ToAuditDetailsString(parameters.PrinterName, task.PrinterOptions)

                    };
                }
                    break;
                default:
                {
                    operationInfo = new ReportOperationInfo();
                }
                    break;
            }

            operationInfo.Parameters = parametersSb.ToString();
            // Semantic attributes come from the entity and attribute names collected by the
            // command observer.
            operationInfo.SemanticAttributes = parameters.CommandObserver.AttributesInfo.Select(x => new AuditAttributeInfo
            {
                EntityName = x.EntityName,
                Name = x.AttributeName
            }).ToList();

            var detailsContext = new UserOperationContext()
            {
                ActionType = parameters.ActionType,
                ResourceInfo =
                    new ReportResourceInfo()
                    {
                        ResourceId = parameters.Task.ReportId,
                        ResourceName = parameters.ReportDef.Report.Name,
                        RelatedModel = new ModelResourceInfo()
                        {
                            ResourceId = modelResourceId,
                            ResourceName = modelResourceName,
                            ModelVersion = modelVersion.HasValue ? modelVersion.Value.ToString(CultureInfo.InvariantCulture) : "1"
                        }
                    },
                OperationInfo = operationInfo
            };
            return detailsContext;
        }

        public static string SerializeParamsToString(IEnumerable<IReportParameter> parameters)
        {
            // Unlike the rendering format, values are quoted as ('Label',Value) and parameters are
            // joined with ';' without a trailing one. Example: A with ('x',1) and a select-all B
            // gives "A=('x',1);B=(select all)"; an empty sequence gives an empty string.
            var paramsStr =
                string.Join(";", parameters.Select(x =>
                        string.Format("{0}={1}", x.Prompt, (x.IsSelectAll ?
                            "(select all)" : (string.Join(";", x.Values.Select(v => string.Format("('{0}',{1})", v.Label, v.Value)))))))
                    );
            return paramsStr;
        }

        private static void AuditDistribution(ResourceInfo resourceInfo, string details, IAuditingService auditingService)
        {
            // Parameter text is null when the resource metadata has no parameters entry.
            var paramsStr = CreateDistributionParametersString(resourceInfo);
            var auditRecordId = Guid.NewGuid().ToString();
            var mainRecord = CreateDistributionAuditRecord(auditRecordId, resourceInfo, paramsStr);
            // Details carry the directory name for file shares or the email summary for email
            // distribution.
            mainRecord.OperationContext.Details = details;
            // The user record is logged first, then a request record with the same Id linking to
            // the resource Uri.
            auditingService.Log(mainRecord);

            // accompanied request record
            auditingService.Log(new AuditRecord
            {
                Id = auditRecordId,
                OperationContext = new RequestOperationContext
                {
                    ActionType = AuditActionType.ReportAccess,
                    RequestSource = AuditRequestSource.Server,
                    Link = resourceInfo.Uri
                }
            });
        }

        private static AuditRecord CreateDistributionAuditRecord(string auditRecordId, ResourceInfo resourceInfo, string parametersString)
        {
            // ResourceName is null when the ReportName key is missing or its value is not a
            // string; an empty parameter string is stored as null.
            var distributionRecord = new AuditRecord
            {
                Id = auditRecordId,
                OperationContext = new UserOperationContext
                {
                    ActionType = AuditActionType.ReportAccess,
                    ResourceInfo = new ReportResourceInfo
                    {
                        ResourceName = resourceInfo.Metadata.ContainsKey(ResourceInfoMetadataKey.ReportName) ?
                            resourceInfo.Metadata[ResourceInfoMetadataKey.ReportName] as string : null
                    },
                    OperationInfo = new ReportOperationInfo()
                    {
                        Parameters = string.IsNullOrEmpty(parametersString) ? null : parametersString
                    }
                }
            };
            return distributionRecord;
        }

        private static string CreateEmailDistributionDetails(TaskEMailDistributiveMethod method, string messageText)
        {
            // Each field ends with a space and a newline, and the next starts with a comma, giving
            // text like "To: X \n, Subject: Y \n, Message: Z \n" and so on through AsLink and
            // AsAttachment.
            var detailsSb = new StringBuilder();
            detailsSb.Append("To: ");
            detailsSb.Append(method.To);
            detailsSb.Append(" \n");
            detailsSb.Append(", Subject: ");
            detailsSb.Append(method.Subject);
            detailsSb.Append(" \n");
            detailsSb.Append(", Message: ");
            detailsSb.Append(messageText);
            detailsSb.Append(" \n");
            detailsSb.Append(", AsLink: ");
            detailsSb.Append(method.AsLink);
            detailsSb.Append(" \n");
            detailsSb.Append(", AsAttachment: ");
            detailsSb.Append(method.AsAttachment);
            detailsSb.Append(" \n");
            return detailsSb.ToString();
        }

        private static string CreateDistributionParametersString(ResourceInfo resourceInfo)
        {
            string parametersString = null;
            if (resourceInfo.Metadata.ContainsKey(ResourceInfoMetadataKey.Parameters))
            {
                var parameters = resourceInfo.Metadata[ResourceInfoMetadataKey.Parameters] as IEnumerable<ReportParameter>;
                // The null seed means an empty parameter list still returns null. Otherwise each
                // parameter adds "Name=v1,v2;" with values joined by commas, "(select all)" for
                // the User domain, or nothing when it has no values. Example: A with values x and
                // y, then B with none, gives "A=x,y;B=;".
                parametersString = parameters.Aggregate(parametersString,
                    (current, reportParameter) => current + string.Format("{0}={1};", reportParameter.Name, reportParameter.Values.Any() ? (reportParameter.Domain == ReportParameterDomain.User ? "(select all)" : reportParameter.Values.Aggregate((p1, p2) => p1 + "," + p2)) : string.Empty));
            }
            return parametersString;
        }
    }
}
