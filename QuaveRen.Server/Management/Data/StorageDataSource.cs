/*
 * Reads and writes management documents (reports, themes, styles, assembly resources and shared
 * policy templates) in document storage. Listings open a short-lived IDocumentSession from
 * ServiceFactory, load every matching document and then sort, skip and truncate the array in
 * memory, while content uploads go through a RestStorageClient. Most insert methods turn failures
 * into a ValidationResult instead of throwing. Shared policy template updates are passed on to the
 * scheduler through SchedulerServiceFacade, and a template is deleted only when no schedule policy
 * still uses it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Management.Remoting;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Serialization;
using QuaveRen.Server.Storage;
using QuaveRen.Server.Validation;
using TeslaDb.Common;
using TeslaDb.Linq;
using QuaveRen.Server.Extensibility;
using QuaveRen.Server.Errors;

namespace QuaveRen.Server.Management.Data
{
    internal static class StorageDataSource
    {
        #region Private Fields

        private const string ThemeNamespace = @"http://www.datadynamics.com/sidewinder/theme";

        /// <summary>
        /// Builds a new facade over ServiceFactory.Instance on every read, so nothing is cached
        /// between calls.
        /// </summary>
        private static SchedulerServiceFacade Scheduler
        {
            get { return new SchedulerServiceFacade(ServiceFactory.Instance); }
        }

        #endregion Private Fields

        #region Public Methods

        /// <summary>
        /// Scans the whole report collection and pages the result in memory. With 10 reports,
        /// startRowIndex 4 and maximumRows 3, it returns the 5th to 7th items in orderBy order. The
        /// default maximumRows of -1 means no limit.
        /// </summary>
        public static IDocumentEnvelope<Report>[] SelectReports(int maximumRows = -1, int startRowIndex = 0, string orderBy = null, bool resetReportModelVersion = false)
        {
            IDocumentEnvelope<Report>[] result;
            using (var session = ServiceFactory.Get<IDocumentSession>())
            {
                result = session.GetCollection<Report>().Scan().ToArray();
            }

            // Sorting has to happen before Skip and Take, so that paging walks the ordered
            // sequence rather than scan order.
            if (!string.IsNullOrEmpty(orderBy))
            {
                result = result.SortBy(orderBy).ToArray();
            }

            if (startRowIndex != 0)
            {
                result = result.Skip(startRowIndex).ToArray();
            }

            // Any negative maximumRows is widened to int.MaxValue, so Take returns everything left
            // after the skip.
            if (maximumRows < 0)
            {
                maximumRows = int.MaxValue;
            }

            return result.Take(maximumRows).ToArray();
        }

        public static IDocumentEnvelope<Report> SelectReport(string id)
        {
            using (var storage = ServiceFactory.Get<IDocumentSession>())
            {
                return storage.Get<Report>(id);
            }
        }

        /// <summary>
        /// Uploads the raw report bytes with OverwriteBehavior.Rename and returns the stored
        /// document's id through reportId. On any failure reportId is null and the result carries
        /// one fatal error.
        /// </summary>
        public static ValidationResult InsertReport(string name, byte[] data, out string reportId, bool applyCachePolicy, string comment = null, string description = null)
        {
            var validationResult = new ValidationResult();
            try
            {
                using (var restClient = ServiceFactory.Get<RestStorageClient>())
                {
                    var report = restClient.Upload<Report>(new MemoryStream(data),
                                                           new UploadOptions()
                                                           {
                                                               Name = name,
                                                               OverwriteBehavior = OverwriteBehavior.Rename,
                                                               Comment = comment,
                                                               Description = description
                                                           });
                    reportId = (string)report.Id;
                    return ValidationResult.Success;
                }
            }
            catch (XmlException)
            {
                // An XmlException from the upload is reported as an invalid report format with a
                // fixed resource message. This catch must stay ahead of the general one, because
                // C# uses the first matching clause.
                validationResult.Errors.Add(SR.UploadValidation_InvalidReportFormat);
                validationResult.HasFatalErrors = true;
                reportId = null;
            }
            catch (Exception e)
            {
                validationResult.Errors.Add(e.GetLocalizedMessage(SR.ResourceManager));
                validationResult.HasFatalErrors = true;
                reportId = null;
            }

            return validationResult;
        }

        /// <summary>
        /// Stores an already-built report under a name no other report uses, then creates a
        /// scheduler cache policy for the new id. On success it returns an empty ValidationResult.
        /// Any exception becomes a single fatal error holding its message.
        /// </summary>
        public static ValidationResult InsertCodebasedReport(Report report)
        {
            using (var storage = ServiceFactory.Get<IDocumentSession>())
            {
                try
                {
                    // Overwrites the caller's report.Name before the insert, so the stored
                    // document gets the deduplicated name.
                    report.Name = GetReportUniqueName(storage, report.Name);
                    var id = (string)storage.Insert(report);
                    Scheduler.CreateCachePolicy(id);
                }
                catch (Exception e)
                {
                    var validationResult = new ValidationResult();
                    validationResult.Errors.Add(e.Message);
                    validationResult.HasFatalErrors = true;
                    return validationResult;
                }
            }

            return new ValidationResult();
        }

        /// <summary>
        /// Stores the bytes as a Resource with a binary .NET object MIME type. The out id is set to
        /// null first so it has a value on every path, including a failed upload.
        /// </summary>
        public static ValidationResult InsertAssembly(string name, byte[] data, out string assemblyResourceId)
        {
            assemblyResourceId = null;
            var result = new ValidationResult();

            try
            {
                var restClient = ServiceFactory.Get<RestStorageClient>();
                var resource = restClient.Upload<Resource>(new MemoryStream(data),
                                                           new UploadOptions()
                                                           {
                                                               Name = name,
                                                               MimeType = @"application/x-microsoft.net.object.binary"
                                                           });
                assemblyResourceId = (string)resource.Id;
            }
            catch (Exception e)
            {
                result.Errors.Add(e.Message);
                result.HasFatalErrors = true;
            }

            return result;
        }

        public static IDocumentEnvelope<Theme>[] SelectThemes(int maximumRows, int startRowIndex, string orderBy)
        {
            return Select<Theme>(maximumRows, startRowIndex, orderBy);
        }

        /// <summary>
        /// Loads all themes first; this happens outside the try, so a storage error here propagates
        /// to the caller. Names are matched with ordinal, case-sensitive equality. A new theme is
        /// marked IsDefault only when no theme exists yet, so the first theme uploaded to an empty
        /// store becomes the default. A name clash fails unless isOverrideAllowed is set.
        /// </summary>
        public static ValidationResult InsertTheme(string name, byte[] data, bool isOverrideAllowed)
        {
            var allThemes = SelectThemes(Int32.MaxValue, 0, string.Empty);

            try
            {
                var restClient = ServiceFactory.Get<RestStorageClient>();
                var themeWithSameNameExists = allThemes.FirstOrDefault(x => x.Value.Name == name);
                if (themeWithSameNameExists == null)
                {
                    restClient.Upload<Theme>(new MemoryStream(data),
                                             new UploadOptions()
                                             {
                                                 Name = name,
                                                 IsDefault = allThemes.Length == 0
                                             });
                }
                else
                {
                    if (!isOverrideAllowed)
                    {
                        return ValidationResult.FatalError(string.Format("The theme with name '{0}' already exists. Turn on the overriding if it's desirable.", name));
                    }

                    // On override, uploads new content under the existing document id, keeping the
                    // same document rather than creating a second one with the same name.
                    restClient.Upload<Theme>(themeWithSameNameExists.Id, new MemoryStream(data),
                                             new UploadOptions()
                                             {
                                                 Name = name,
                                                 Comment = null
                                             });
                }

                return ValidationResult.Success;
            }
            catch (Exception e)
            {
                return ValidationResult.FromException(e);
            }
        }

        public static IDocumentEnvelope<ReportStyle>[] SelectStyles(int maximumRows, int startRowIndex, string orderBy)
        {
            return Select<ReportStyle>(maximumRows, startRowIndex, orderBy);
        }

        /// <summary>
        /// Follows the same pattern as InsertTheme, but the lookup of existing styles sits inside
        /// the try, and no default flag is sent.
        /// </summary>
        public static ValidationResult InsertStyle(string name, byte[] data, bool isOverrideAllowed)
        {
            try
            {
                var restClient = ServiceFactory.Get<RestStorageClient>();
                var allStyles = SelectStyles(Int32.MaxValue, 0, string.Empty);
                var styleWithSameNameExists = allStyles.FirstOrDefault(x => x.Value.Name == name);
                if (styleWithSameNameExists == null)
                {
                    restClient.Upload<ReportStyle>(new MemoryStream(data),
                                             new UploadOptions()
                                             {
                                                 Name = name,
                                                 Comment = null
                                             });
                }
                else
                {
                    if (!isOverrideAllowed)
                    {
                        return ValidationResult.FatalError(string.Format("The style with name '{0}' already exists. Turn on the overriding if it's desirable.", name));
                    }

                    restClient.Upload<ReportStyle>(styleWithSameNameExists.Id, new MemoryStream(data),
                                             new UploadOptions()
                                             {
                                                 Name = name,
                                                 Comment = null
                                             });
                }

                return ValidationResult.Success;
            }
            catch (Exception e)
            {
                return ValidationResult.FromException(e);
            }
        }

		/// <summary>
		/// Reads the template's stored content stream and deserializes it while the session is
		/// still open.
		/// </summary>
		public static SharedPolicyTemplateData SelectSharedPolicyTemplateData(IDocumentEnvelope<SharedPolicyTemplate> template)
		{
			using (var storage = ServiceFactory.Get<IDocumentSession>())
			{
			    var stream = storage.GetContent(template);

			    return SharedPolicyTemplateDataSerializer.Deserialize(stream);
			}
		}

		public static IDocumentEnvelope<SharedPolicyTemplate>[] SelectSharedPolicyTemplates(int maximumRows, int startRowIndex, string orderBy)
		{
			return Select<SharedPolicyTemplate>(maximumRows, startRowIndex, orderBy);
		}

		/// <summary>
		/// The order of steps matters. Envelope changes are committed first. Then the previous data
		/// is read while the stored content is still the old version. The scheduler compares the
		/// new and previous data to update dependent schedule policies, and only after that is the
		/// new content uploaded over the same id. Reading the previous data after the upload would
		/// make it equal to the new data.
		/// </summary>
		public static IDocumentEnvelope<SharedPolicyTemplate> UpdateSharedPolicyTemplate(IDocumentEnvelope<SharedPolicyTemplate> template, SharedPolicyTemplateData data)
		{
            template.CommitChanges();

            var previousData = SelectSharedPolicyTemplateData(template);

			Scheduler.UpdateSchedulePoliciesByTemplate((string)template.Id, data, previousData);
            using (var dataStream = new MemoryStream())
            {
                SharedPolicyTemplateDataSerializer.Serialize(data, dataStream);
                // Rewinds the stream after serialization so the upload reads it from the start;
                // without this it would send zero bytes.
                dataStream.Seek(0, SeekOrigin.Begin);
                var storage = ServiceFactory.Get<RestStorageClient>();
                return storage.Upload<SharedPolicyTemplate>(template.Id, dataStream, new UploadOptions { Name = template.Value.Name });
            }
		}

		/// <summary>
		/// When any schedule policy still references the template, the method returns without
		/// deleting and without reporting anything.
		/// </summary>
		public static void DeleteSharedPolicyTemplate(string id)
		{
			if (ScheduleDataSource.SelectSchedulePoliciesCountByTemplateId(id) == 0)
			{
                Delete<SharedPolicyTemplate>(id);
			}
		}

        /// <summary>
        /// Serializes the data, adds the template metadata together with its content, and then
        /// returns a freshly read envelope for the new id. The session is disposed in the finally
        /// block whether or not the add succeeds.
        /// </summary>
        public static IDocumentEnvelope<SharedPolicyTemplate> InsertSharedPolicyTemplate(IDocumentEnvelope<SharedPolicyTemplate> template, SharedPolicyTemplateData data)
        {
            using (var dataStream = new MemoryStream())
            {
                var session = ServiceFactory.Get<IDocumentSession>();
                try
                {
                    SharedPolicyTemplateDataSerializer.Serialize(data, dataStream);
                    dataStream.Seek(0, SeekOrigin.Begin);

                    var collection = session.GetCollection<SharedPolicyTemplate>();
                    // Add supplies a target stream to the callback, which copies the already
                    // rewound serialized data into it.
                    var id = collection.Add(template.Value, stream => dataStream.CopyTo(stream));
                    return collection.Get(id);
                }
                finally
                {
                    if (session != null)
                    {
                        session.Dispose();
                    }
                }
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Works like SelectReports but uses Find and does the paging inside the session. With 5
        /// documents, startRowIndex 2 and maximumRows -1, it returns the last 3. An empty orderBy
        /// keeps the order Find returned.
        /// </summary>
        private static IDocumentEnvelope<T>[] Select<T>(int maximumRows, int startRowIndex, string orderBy)
            where T : Document
        {
            using (var storage = ServiceFactory.Get<IDocumentSession>())
            {
                var result = storage.Find<T>().ToArray();

                if (!string.IsNullOrEmpty(orderBy))
                {
                    result = result.SortBy(orderBy).ToArray();
                }

                if (startRowIndex != 0)
                {
                    result = result.Skip(startRowIndex).ToArray();
                }

                if (maximumRows < 0)
                {
                    maximumRows = int.MaxValue;
                }

                return result.Take(maximumRows).ToArray();
            }
        }

        private static void Delete<T>(string id) where T : Document
        {
            using (var storage = ServiceFactory.Get<IDocumentSession>())
            {
                storage.Delete<T>(id);
            }
        }

        /// <summary>
        /// Appends an increasing counter to the original name until no report has that name. If
        /// "Sales" and "Sales (1)" exist, the loop tries "Sales (1)" and then returns "Sales (2)".
        /// Each candidate triggers one collection query.
        /// </summary>
        private static string GetReportUniqueName(IDocumentSession storage, string name)
        {
            var reportCollection = storage.GetCollection<Report>();
            var newName = name;
            var index = 1;
            while (reportCollection.Any(x => x.Name == newName))
            {
                // The suffix is always built from the original name, so candidates never become
                // nested, as in "Sales (1) (2)".
                newName = string.Format("{0} ({1})", name, index);
                index++;
            }

            return newName;
        }
        #endregion Private Methods
    }
}
