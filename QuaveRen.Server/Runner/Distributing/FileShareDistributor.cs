/*
 * Writes one cached report result to a Windows file share. Execute looks up the first resource's
 * stream in the cache and turns the method's User value into network credentials. While the share
 * connection is open, it chooses the file name, cleans it, avoids a collision when asked to,
 * copies the stream and audits the delivery. CheckExtensionBehavior and IncrementFileName only
 * shape that name. Share and credential failures become InformationException with the path in the
 * message, and any other failure is traced and rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Runner.Executing;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Runner.Resources;

namespace QuaveRen.Server.Runner.Distributing
{
    /// <summary>
    /// Copies only the first resource to the share. Any further resources are ignored.
    /// </summary>
    internal class FileShareDistributor : IDistributor
    {
        private readonly TaskFileShareDistributiveMethod _method;

        private readonly ICache _cache;
		private readonly Auditing.IAuditingService _auditingService;

        /// <summary>
        /// A null method raises ArgumentNullException, while a null cache or auditing service
        /// raises ArgumentException.
        /// </summary>
        public FileShareDistributor(TaskFileShareDistributiveMethod method, ICache cache, Auditing.IAuditingService auditingService)
        {
            if (method == null)
            {
                throw new ArgumentNullException(nameof(method));
            }
            if (cache == null)
            {
                throw new ArgumentException(nameof(cache));
            }
            if (auditingService == null)
            {
                throw new ArgumentException(nameof(auditingService));
            }
            _method = method;
            _cache = cache;
			_auditingService = auditingService;
        }

        public void Execute(IEnumerable<ResourceInfo> resources)
        {
            // With no target path nothing is written and nothing is traced.
            if (string.IsNullOrEmpty(_method.Path))
            {
                return;
            }

            // Only the first element is read, and an empty sequence ends the call quietly.
            var resource = resources.FirstOrDefault();

            if (resource == null)
            {
                return;
            }

            var cacheValue = _cache.Get(resource.CacheId);
            // A missing cache entry is traced as a warning, not raised as a failure.
            if (cacheValue == null || cacheValue.Value == null)
            {
                DiagContext.Runner.TraceWarning($"Unable to distribute requested resource via Windows File Share. Resource {resource.Name} was not found in cache.");
                return;
            }

            // The user is split on backslashes: "CORP\jdoe" gives domain CORP and user jdoe,
            // "jdoe" gives an empty domain, and "a\b\c" gives user "a" with an empty domain.
            string[] credentials = !string.IsNullOrEmpty(_method.User)
                ? _method.User.Split(new[] { '\\' })
                : null;
            var userName = credentials != null ? credentials.Length == 2 ? credentials[1] : credentials[0] : string.Empty;
            var domain = credentials != null && credentials.Length == 2 ? credentials[0] : string.Empty;

            var networkCredentials = new NetworkCredential
            {
                UserName = userName,
                Domain = domain,
                Password = !string.IsNullOrEmpty(_method.Password) ? _method.Password : string.Empty
            };

            try
            {
                // The connection is disposed when the block is left, including when an exception
                // escapes from it.
                using (var connection = new NetworkShareConnection(_method.Path, networkCredentials))
                {
                    connection.Open();
                    // The metadata may have no report name entry; the name is then null.
                    var reportName = resource.Metadata.ContainsKey(ResourceInfoMetadataKey.ReportName)
                        ? (string)resource.Metadata[ResourceInfoMetadataKey.ReportName]
                        : null;
                    var resourceName = resource.Name;
                    // Name priority: processed template first, then report name, then the
                    // resource's own name.
                    if (!string.IsNullOrWhiteSpace(_method.FileName))
                    {
                        var tokenProcessor = new TokenProcessor(resource.Metadata);
                        var processedFileName = tokenProcessor.Process(_method.FileName);
                        resourceName = CheckExtensionBehavior(processedFileName, resource.Name);
                    }
                    else if (!string.IsNullOrWhiteSpace(reportName))
                    {
                        resourceName = CheckExtensionBehavior(reportName, resource.Name);
                    }

                    // Restricted characters are replaced after the name is chosen, so template
                    // output and report names are covered too.
                    resourceName = Utils.FileNameReplaceRestrictedSymbols(resourceName, "_");
                    var targetPath = new FileInfo(Path.Combine(_method.Path, resourceName));

                    // With any other ExistingBehavior, Create below overwrites the existing file.
                    if (targetPath.Exists && _method.ExistingBehavior == ExistingFileBehavior.AddNumberToFileName)
                    {
                        IncrementFileName(ref targetPath);
                    }

                    // Create truncates any file already at this path.
                    using (var fileStream = targetPath.Create())
                    {
                        // The copy starts at the stream's current position.
                        cacheValue.Value.CopyTo(fileStream);
                    }
					
					// The audit is written only after the file has been fully copied.
					AuditHelper.AuditFileShareDistribution(resource, targetPath.DirectoryName, _auditingService);
                }
            }
            catch (System.Net.NetworkInformation.NetworkInformationException networkEx)
            {
                // The share path is formatted into the message, and the original exception is kept
                // as the inner exception.
                throw new InformationException(string.Format(SR.FileShareDistribution_PathIsNotAccessible, _method.Path), networkEx);
            }
            catch (System.Security.Authentication.AuthenticationException authEx)
            {
                throw new InformationException(string.Format(SR.FileShareDistribution_WrongCredentials, _method.Path), authEx);
            }
            catch
            {
                // Other exceptions are rethrown unchanged after the trace. The
                // InformationExceptions thrown by the catch blocks above do not pass through this
                // one.
                DiagContext.Runner.TraceWarning("An unknown exception occured during distribution resource via file share.");
                throw;
            }
        }

        /// <summary>
        /// The original extension is appended only under AddOriginal, e.g. "Sales" with "r.pdf"
        /// gives "Sales.pdf". Otherwise the name is used as given.
        /// </summary>
        private string CheckExtensionBehavior(string fileName, string resourceName)
        {
            if (_method.ExtensionBehavior != FileExtensionBehavior.AddOriginal)
            {
                return fileName;
            }

            if (!Path.HasExtension(resourceName))
            {
                return fileName;
            }
            // Only the last extension is taken, so "Sales" with "r.tar.gz" gives "Sales.gz".
            return fileName + Path.GetExtension(resourceName);
        }

        // Picks the first free name of the form "filename (1).txt", "filename (2).txt", etc.
        private static void IncrementFileName(ref FileInfo fileInfo)
        {
            // If "report.pdf" and "report (1).pdf" both exist, the loop stops at "report (2).pdf".
            // The base name is taken once from the original file, so numbers never pile up as
            // "report (1) (2)".
            var index = 1;
            var directoryPath = fileInfo.DirectoryName;
            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileInfo.FullName);

            do
            {
                fileInfo = new FileInfo(Path.Combine(directoryPath, fileNameWithoutExtension + string.Format(" ({0})", index++) + fileInfo.Extension));
            }
            while (fileInfo.Exists);
        }
    }
}
