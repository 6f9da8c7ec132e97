/*
 * Builds a data snapshot for a report run. It reads the task's data definition and parameters from
 * JSON and converts each parameter value against the report's declared parameters. It then fetches
 * the data through the data engine using the configured data providers, and caches the serialized
 * result under a fresh id. Resource lookups go through a storage locator that wraps an empty
 * fallback locator. Data source connections are reached through a service container tied to the
 * caller's auth token. The result carries a URL built from the task's template, plus metadata
 * naming the report and the snapshot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Globalization;
using System.IO;
using System.Linq;
using QuaveRen.Server.Implementation;
using GrapeCity.QuaveRen.Extensibility;
using GrapeCity.QuaveRen.Persistence;
using GrapeCity.QuaveRen.PageReportModel;
using GrapeCity.QuaveRen.ReportsCore.Data;
using GrapeCity.QuaveRen.ReportsCore.Data.DataProviders;
using Newtonsoft.Json;
using EngineDataParameter = GrapeCity.Enterprise.Data.DataEngine.DataProcessing.DataParameter;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal sealed partial class DataSnapshotBuilder : GenericExecutor<DataSnapshotTask>
    {
        private IReportProvider _provider;

        protected override ExecutorResult ExecuteImpl()
        {
            var snapshotSerializer = SnapshotSerializer.CreateSerializer(false);
            var dataDefinition = Deserialize<GrapeCity.Enterprise.Data.DataEngine.Def.Report>(Task.DataDefinition, snapshotSerializer);
            var parameters = Deserialize<DataParameter[]>(Task.DataParameters, snapshotSerializer).Select(p => new EngineDataParameter(p.Name, p.Value)).ToArray();
            var dataExecutionContextProvider = DataExecutionContextProvider.Create(Task.ReportId, ReportProvider, AuthToken);
            // The "Report" root context supplies the declared report parameters used to convert
            // the incoming values below.
            var rootContext = dataExecutionContextProvider.GetContext("Report");

            // Incoming parameters are matched to declared ones by exact, case-sensitive name. When
            // no declared parameter has that name, ParseValue receives null.
            parameters = parameters.Select(p => ParseValue(p, rootContext.ReportParameters.FirstOrDefault(dp => dp.Name == p.Name))).ToArray();

            var resourceLocator = new StorageResourceLocator(new NullResourceLocator(), this.AuthToken);
            var container = new ServiceContainer();

            container.AddService(typeof (IDataSourceConnectionContext), new ReportExtension.DataSourceConnectionContext(AuthToken));
            // The container is attached to the locator, so the connection context registered above
            // is what its service provider hands out.
            resourceLocator.ServiceProvider = container;
            var configurationProvider = new ConfigurationProvider();
            var reportingConfiguration = new GrapeCity.QuaveRen.Configuration.ReportingConfiguration(configurationProvider);


            var reportDataSnapshot = EngineDataProcessor.FetchData(
                            dataDefinition,
                            dataExecutionContextProvider,
                            reportingConfiguration.DataProviders.ToArray(),
                            resourceLocator,
                            parameters,
                            null);

            var snapshot = new DataSnapshot
            {
                Parameters = parameters.Select(p => new DataParameter { Name = p.Name, Value = p.Value }).ToArray(),
                Data = reportDataSnapshot,
            };

            var snapshotId = Guid.NewGuid().ToString();
            // Serialization runs inside the callback, so the snapshot is written in Erd format
            // straight into the stream the cache supplies.
            Utils.CacheDataSnapshot(Cache, Policy, stream => { SnapshotSerializer.Save(stream, snapshot, SnapshotSerializer.Format.Erd, false); }, snapshotId);


            return new ExecutorResult
            {
                Uri = string.Format(Task.UrlTemplate, "", snapshotId, "{1}"),
                Metadata = new Dictionary<string, object> { { "ReportName", dataDefinition.Name }, { "SnapshotId", snapshotId } }
            };

        }

        /// <summary>
        /// The invariant culture is tried first and the current culture second, so culture-neutral
        /// text parses the same on any server while locally formatted text still works. Anything
        /// neither accepts throws FormatException.
        /// </summary>
        private DateTime ParseDate(string value)
        {
            DateTime dateTime;
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime))
                return dateTime;
            if (DateTime.TryParse(value, out dateTime))
                return dateTime;
            throw new FormatException("Invalid DateTime format: " + value);
        }

        public IReportProvider ReportProvider
        {
            // Uses the assigned provider first, then a registered IReportProvider service, and
            // otherwise creates a new ReportLoader for the auth token on each read.
            get { return _provider ?? Get<IReportProvider>() ?? new ReportLoader(AuthToken); }
        }

        private static T Deserialize<T>(string input, Newtonsoft.Json.JsonSerializer serializer)
        {
            // Both readers are disposed after the single Deserialize call; a null input makes
            // StringReader throw ArgumentNullException.
            using (var sr = new StringReader(input))
            {
                using (var jtr = new JsonTextReader(sr))
                {
                    return serializer.Deserialize<T>(jtr);
                }
            }
        }

        private object ConvertToDate(object value)
        {
            // A null value throws NullReferenceException here, before any parsing.
            return ParseDate(value.ToString());
        }

        /// <summary>
        /// Answers every resource request with an empty Resource instead of performing a lookup; it
        /// serves as the inner locator that StorageResourceLocator wraps.
        /// </summary>
        private class NullResourceLocator : ResourceLocator
        {
            public override Resource GetResource(GrapeCity.QuaveRen.Extensibility.ResourceInfo resourceInfo)
            {
                return new Resource(null, null);
            }
        }
    }
}
