/*
 * Shared formatting for report tasks: it turns the report id, engine type, URL template, user and
 * tenant context, parameters and allowed agents into string pairs and back. In accession mode it
 * yields the report id plus two Accession pairs. The first is a stamp taken from the report's
 * Modified value, fetched through a document session; the second is the parameters' accession
 * code. Derived formatters call these methods and add their own fields around them.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Serialization.Tasks;
using TeslaDb.Client;
using TeslaDb.Common;

namespace QuaveRen.Server.Implementation
{
    internal abstract class ReportTaskFormatter<TReportTask> : TaskDefinitionFormatter<TReportTask>
        where TReportTask : ReportTask, new()
    {
        protected const string AccessionProperty = "Accession";
        protected const string ReportIdProperty = "ReportId";
        /// <summary>
        /// Yielded with an empty value in non-accession output; the SetProperties here does not
        /// read it back.
        /// </summary>
        protected const string PlaceholderProperty = "#Placeholder#";
        protected const string UserContextProperty = "UserContext";
        protected const string TenantCodeProperty = "TenantCode";
        protected const string ParametersProperty = "Parameters";
        protected const string ReportTypeProperty = "ReportType";

        /// <summary>
        /// Optional override for the stamp lookup. While it is null, GetTimeStamp supplies the
        /// store-backed GetTimeStampImpl instead.
        /// </summary>
        private static Func<string, string> _timeStampFunc;

        /// <summary>
        /// Enumerates report task properties.
        /// </summary>
        /// <param name="task"><see cref="ITaskDefinition"/> instance</param>
        protected override IEnumerable<KeyValuePair<string, string>> EnumerateProperties(TReportTask task,
            bool isAccession)
        {
            yield return new KeyValuePair<string, string>(ReportIdProperty, task.ReportId ?? string.Empty);
            if (isAccession)
            {
                // GetTimeStamp is a property that returns a delegate, so this line gets the
                // delegate and calls it straight away with the report id. The two stamps share the
                // Accession key, with the modification stamp first.
                yield return new KeyValuePair<string, string>(AccessionProperty, GetTimeStamp(task.ReportId));
                yield return new KeyValuePair<string, string>(AccessionProperty, task.Parameters.GetParametersAccessionCode());
                yield break;
            }
            yield return new KeyValuePair<string, string>(ReportTypeProperty, task.ReportType.ToString());
            yield return new KeyValuePair<string, string>(PlaceholderProperty, string.Empty);
            yield return new KeyValuePair<string, string>("UrlTemplate", task.UrlTemplate ?? string.Empty);
            // UserContext, TenantCode and the agent string can be yielded as null, unlike ReportId
            // and UrlTemplate, which fall back to empty text.
            yield return new KeyValuePair<string, string>(UserContextProperty, task.UserContext);
            yield return new KeyValuePair<string, string>(TenantCodeProperty, task.TenantCode);
            yield return new KeyValuePair<string, string>(ParametersProperty, task.Parameters.ConvertParametersToJson());
            yield return new KeyValuePair<string, string>(AllowedAgentsProperty, task.GetAllowedAgentsString());
        }

        protected override void SetProperties(TReportTask task, IDictionary<string, string> properties)
        {
            base.SetProperties(task, properties);
            task.ReportId = properties.GetValue<string>(ReportIdProperty);
            task.UrlTemplate = properties.GetValue<string>(UrlTemplateProperty);
            task.UserContext = properties.GetValue<string>(UserContextProperty);
            task.TenantCode = properties.GetValue<string>(TenantCodeProperty);

            // When TryGetEnumValue fails, ReportType keeps its current value.
            if (properties.TryGetEnumValue(ReportTypeProperty, out ReportEngineType type))
            {
                task.ReportType = type;
            }
            // Parsed parameters are appended to the existing collection instead of replacing it.
            // The collection starts empty in the ReportTask constructor, so a single call on a
            // fresh task leaves just the parsed set.
            if (properties.TryGetValue(ParametersProperty, out string jsonParameters))
            {
                task.Parameters.AddRange(jsonParameters.ConvertJsonToParameters());
            }
        }

        /// <summary>
        /// Returns the override delegate when one is set; otherwise a new delegate over
        /// GetTimeStampImpl is created on every access.
        /// </summary>
        protected static Func<string, string> GetTimeStamp => _timeStampFunc ?? new Func<string, string>(GetTimeStampImpl);

        private static string GetTimeStampImpl(string reportId)
        {
            try
            {
                // Opens a session against the StoreEndpoint app setting. The using block disposes
                // it once the stamp has been computed or an exception has been thrown.
                using (var session = new DocumentSession(RestErrorHandler.ErrorCodeHandle,
                    ConfigurationManager.AppSettings["StoreEndpoint"], "$local_admin"))
                {
                    // The stamp is the Ticks of the report's Modified value written as decimal
                    // text, e.g. 638000000000000000 becomes "638000000000000000", so it changes
                    // whenever Modified changes.
                    return session.GetCollection<Server.Documents.Report>().Get(reportId)
                        .IfNotNull(x => x.Modified).Ticks.ToString();
                }
            }
            catch
            {
                // Any exception while opening the session or loading the report yields a fresh
                // GUID string instead, so in that case the stamp differs on every call.
                return Guid.NewGuid().ToString();
            }
        }
    }
}
