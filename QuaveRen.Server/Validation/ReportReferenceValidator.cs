/*
 * Rewrites report bytes so that links to other reports are switched between storage ids and report
 * names, and checks semantic reports against stored model versions. Mapper objects do the
 * rewriting, and the lookup delegates built here resolve each name or id through the storage
 * service. ValidateStorageReport turns stored ids into names through MapFromReferences, while
 * ValidateReport turns names into ids through MapToReferences. Both return their input unchanged
 * unless the client flag is set. ValidateReport also overwrites the description's SubreportIds
 * and, for semantic reports, its ModelVersion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Remoting.Storage;
using QuaveRen.Server.Servicing;

namespace QuaveRen.Server.Validation
{
    internal class ReportReferenceValidator
    {
        #region Private types
        /// <summary>
        /// Gives validators access to the loaded SemanticModel only; a request for any other
        /// service type returns null.
        /// </summary>
        private class SemanticModelProvider : QuaveRen.Server.Servicing.IServiceProvider
        {
            private readonly SemanticModel _model;

            public SemanticModelProvider(SemanticModel model)
            {
                _model = model;
            }

            public T Get<T>() where T : class
            {
                if (typeof(T) == typeof(SemanticModel))
                    return _model as T;

                return null;
            }
        }
        #endregion

        #region Public types
        /// <summary>
        /// Pairs the validation outcome with the report bytes, which may have been rewritten;
        /// ValidateResult is left at its default when no validation ran.
        /// </summary>
        public struct ValidateReportResult
        {
            public ValidationResult ValidateResult;
            public byte[] Data;
        }
        #endregion

        #region Private constants
        private const string ReportBaseUri = "resource://local/report";
        #endregion

        #region Private fields
        private readonly IStorageService _storage;
        /// <summary>
        /// When false, both ValidateStorageReport overloads and ValidateReport return the input
        /// unchanged, without any storage lookups.
        /// </summary>
        private readonly bool _unsafeClient;
        #endregion

        public ReportReferenceValidator(IStorageService storage, bool unsafeClient)
        {
            if (storage == null)
                throw new ArgumentNullException("storage");

            _storage = storage;
            _unsafeClient = unsafeClient;
        }

        /// <summary>
        /// Rewrites ActiveReport subreport links, and DDR drillthrough and subreport links, from
        /// ids to names. Data sources pass through unchanged, and any other report type throws.
        /// </summary>
        public MemoryStream ValidateStorageReport(ReportDescription description, MemoryStream stream)
        {
            if (description == null)
                throw new ArgumentNullException("description");
            if (stream == null)
                return null;
            if (!_unsafeClient)
                return stream;
            switch (description.Type)
            {
                case ReportType.ActiveReport:
                    return ProcessArReport(description, stream);
                case ReportType.SemanticReport:
                case ReportType.ReportDataSet:
                    return ProcessDdrReport(description, stream);
                case ReportType.ReportDataSource:
                    return stream;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public byte[] ValidateStorageReport(ReportDescription description, byte[] data)
        {
            if (description == null)
                throw new ArgumentNullException("description");
            if (data == null)
                return null;
            if (!_unsafeClient)
                return data;

            // Wraps the bytes so the stream overload can be reused; a null result stays null
            // rather than becoming an empty array.
            var resultStream = ValidateStorageReport(description, new MemoryStream(data));
            return resultStream == null ? null : resultStream.ToArray();
        }

        /// <summary>
        /// Maps names to ids before saving. ActiveReports get subreport mapping only, semantic
        /// reports get a model check followed by drillthrough mapping, and data sets get
        /// drillthrough then subreport mapping. The data is checked before description is read, so
        /// null data returns early even when description is null.
        /// </summary>
        public ValidateReportResult ValidateReport(ReportDescription description, byte[] data)
        {
            var result = new ValidateReportResult { Data = data };
            if (data == null || !_unsafeClient)
                return result;

            switch (description.Type)
            {
                case ReportType.ActiveReport:
                    result = ValidateArSubreports(description, data);
                    break;
                case ReportType.SemanticReport:
                    result = ValidateSwReport(description, data);
                    break;
                case ReportType.ReportDataSet:
                    result = ValidateDdrReport(description, data);
                    break;
                case ReportType.ReportDataSource:
                    // Data sources get an empty ValidationResult instead of the default one, so
                    // callers receive a result that carries no errors.
                    return new ValidateReportResult { Data = data, ValidateResult = new ValidationResult() };
                default:
                    throw new ArgumentOutOfRangeException();
            }
            return result;
        }

        private MemoryStream ProcessArReport(ReportDescription description, MemoryStream stream)
        {
            // Relies on the SubreportIds that ValidateArSubreports recorded; if none were
            // recorded, the mapper is skipped entirely.
            bool hasSubReports = description.SubreportIds != null && description.SubreportIds.Length > 0;
            if (!hasSubReports)
                return stream;

            return ProcessReportLinks(stream, ArMapIdToName, new QuaveRenSubreportMapper());
        }

        private MemoryStream ProcessDdrReport(ReportDescription description, MemoryStream stream)
        {
            // Drillthrough links are always rewritten, and the subreport pass reads the output of
            // the first pass, so the changes from both passes accumulate.
            MemoryStream temp = ProcessReportLinks(stream, DdrMapIdToName, new DrillthroughMapper());

            bool hasSubReports = description.SubreportIds != null && description.SubreportIds.Length > 0;
            if (!hasSubReports)
                return temp;

            return ProcessReportLinks(temp, DdrMapIdToName, new DdrReportsSubreportMapper());
        }

        private string ArMapIdToName(string id)
        {
            var reportDesc = GetDescription(id, StorageType.Report);
            return reportDesc?.Name;
        }

        private string DdrMapIdToName(string id)
        {
            var resourceIdMatch = Regex.Match(id, ReportBaseUri + @"\?(?<id>\d+)$");
            if (resourceIdMatch.Success)
                id = resourceIdMatch.Groups["id"].Value;

            var reportDesc = GetDescription(id, StorageType.Report);
            return reportDesc?.Name;
        }

        private MemoryStream ProcessReportLinks(MemoryStream resourceStream, Func<string, string> mapIdToName, ReferenceMapper mapper)
        {
            byte[] result;
            // If the mapper produces no bytes, the input stream instance is returned unchanged;
            // otherwise a new stream wraps the rewritten bytes.
            mapper.MapFromReferences(resourceStream, mapIdToName, out result);
            if (result != null)
                resourceStream = new MemoryStream(result);
            return resourceStream;
        }

        private ValidateReportResult ValidateArSubreports(ReportDescription description, byte[] data)
        {
            var referencedIds = new HashSet<string>();
            // A name resolves only when exactly one stored report has it; zero or several matches
            // give null. Each resolved id is collected, and the HashSet drops duplicates.
            Func<string, string> mapNameToId =
                name =>
                {
                    var reports = GetReportsByName(name);
                    if (reports == null || reports.Length != 1)
                        return null;
                    referencedIds.Add(reports[0].Id);
                    return reports[0].Id;
                };
            byte[] transformedData;
            var mapper = new QuaveRenSubreportMapper();
            ValidationResult validateResult = mapper.MapToReferences(new MemoryStream(data), mapNameToId, out transformedData);
            // Replaces any earlier list with only the ids resolved in this pass; ProcessArReport
            // later reads this list to decide whether to rewrite.
            description.SubreportIds = referencedIds.ToArray();
            return new ValidateReportResult {ValidateResult = validateResult, Data = transformedData};
        }

        private ValidateReportResult ValidateDdrSubreports(ReportDescription description, byte[] data)
        {
            var referencedIds = new HashSet<string>();
            Func<string, string> mapNameToId =
                name =>
                {
                    var reports = GetReportsByName(name);
                    if (reports == null || reports.Length != 1)
                        return null;
                    referencedIds.Add(reports[0].Id);
                    return string.Format(ReportBaseUri + "?" + reports[0].Id);
                };
            byte[] transformedData;
            var mapper = new DdrReportsSubreportMapper();
            ValidationResult validateResult = mapper.MapToReferences(new MemoryStream(data), mapNameToId, out transformedData);
            description.SubreportIds = referencedIds.ToArray();
            return new ValidateReportResult { ValidateResult = validateResult, Data = transformedData };
        }

        private ValidateReportResult ValidateSwReport(ReportDescription description, byte[] data)
        {
            var result = new ValidateReportResult { Data = data };

            // A model id and a model version must both be present before any storage lookup is
            // made.
            if (string.IsNullOrEmpty(description.ModelId) || !description.ModelVersion.HasValue)
            {
                result.ValidateResult = new ValidationResult
                {
                    Errors = { "The semantic report contains invalid formatted connection string."},
                    HasFatalErrors = true
                };
                return result;
            }

            var model = (SemanticModelDescription)GetDescription(description.ModelId, StorageType.SemanticModel);
            if (model == null)
            {
                result.ValidateResult = new ValidationResult
                {
                    Errors = { "The report must be bound to an existing model. Please upload the model before the report." },
                    HasFatalErrors = true
                };
                return result;
            }

            // validate latest model but if version incorrect try to validate from previous model version
            int i = model.CurrentVersion;
            // Tries versions from newest to oldest. With CurrentVersion 3, it tries 3, then 2,
            // then 1, and the first version with no fatal errors is written to ModelVersion. If
            // all of them fail, the result for version 1 is returned. The body always runs at
            // least once.
            do
            {
                MemoryStream modelStream = DownloadModel(model.Id, i);
                result.ValidateResult = ValidateReport(description.Type, data, modelStream);
                if (!result.ValidateResult.HasFatalErrors)
                {
                    description.ModelVersion = i;
                    break;
                }
                i--;
            } while (i >= 1);
            if (result.ValidateResult.HasFatalErrors)
                return result;

            // On success, the model-check result is replaced by the drillthrough mapping result,
            // whose Data holds the rewritten bytes.
            return ValidateDrillthrough(data);
        }

        private ValidateReportResult ValidateDdrReport(ReportDescription description, byte[] data)
        {
            // Subreport mapping runs on the drillthrough-rewritten bytes, so both rewrites end up
            // in the returned Data.
            ValidateReportResult result = ValidateDrillthrough(data);
            if (result.ValidateResult.HasFatalErrors) 
                return result;

            return ValidateDdrSubreports(description, result.Data);
        }

        private ValidateReportResult ValidateDrillthrough(byte[] data)
        {
            // Uses the same exactly-one-match rule as subreports, but collects no ids and leaves
            // the description untouched.
            Func<string, string> mapNameToId =
                name =>
                {
                    var reports = GetReportsByName(name);
                    if (reports == null || reports.Length != 1)
                        return null;
                    return string.Format(ReportBaseUri + "?" + reports[0].Id);
                };
            byte[] transformedData;
            var mapper = new DrillthroughMapper();
            ValidationResult validateResult = mapper.MapToReferences(new MemoryStream(data), mapNameToId, out transformedData);
            return new ValidateReportResult { ValidateResult = validateResult, Data = transformedData };
        }

        #region Helpers
        private Description[] GetReportsByName(string name)
        {
            // Matches reports by exact Name equality, so Items may hold several reports with the
            // same name.
            return _storage.GetList(CreateQuery(name)).Items;
        }

        private Description GetDescription(string id, StorageType type)
        {
            // Returns null when storage gives no description for that id and type.
            ItemDescription description = _storage.GetDescription(new ItemIdentifier { Id = id, Type = type });
            return description?.Description;
        }

        private MemoryStream DownloadModel(string id, int version)
        {
            // Each model version is stored under a key built from the model id and the version
            // number as a string.
            return _storage.DownloadItem(StorageUtility.CreateKey(id, version.ToString()), StorageType.SemanticModelVersion);
        }

        private static Query CreateQuery(string name)
        {
            return new Query
            {
                Type = StorageType.Report,
                Details = new QueryDetails
                {
                    Filter = new Filter[]
                    {
                        new StringPropertyFilter
                        {
                            Function = StringFilterFunction.Equals,
                            PropertyName = "Name",
                            Value = name
                        }
                    }
                }
            };
        }

        private static ValidationResult ValidateReport(ReportType reportType, byte[] data, Stream model)
        {
            QuaveRen.Server.Servicing.IServiceProvider provider = null;
            // Without a model stream, the validator is created without a provider, so it has no
            // SemanticModel to check against.
            if (model != null)
            {
                var definition = new SemanticModelDefinition(model);
                provider = new SemanticModelProvider(definition.Model);
            }
            var resourceType = ToResourceType(reportType);
            IResourceValidator validator = provider == null
                ? ValidatorFactory.CreateValidator(resourceType)
                : ValidatorFactory.CreateValidator(resourceType, provider);
            // The stream is disposed once validation finishes, so the validator must not keep it.
            using (var stream = new MemoryStream(data))
            {
                return validator.Validate(stream);
            }
        }

        /// <summary>
        /// In this class it is only called with SemanticReport; ReportDataSource and other values
        /// throw.
        /// </summary>
        private static ResourceType ToResourceType(ReportType reportType)
        {
            switch (reportType)
            {
                case ReportType.ActiveReport:
                    return ResourceType.ActiveReport;
                case ReportType.ReportDataSet:
                    return ResourceType.ReportDataSet;
                case ReportType.SemanticReport:
                    return ResourceType.SemanticReport;
                default:
                    throw new ArgumentOutOfRangeException("reportType");
            }
        }
        #endregion
    }
}
