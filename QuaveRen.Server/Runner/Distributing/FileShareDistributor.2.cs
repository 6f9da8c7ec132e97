/*
 * Writes the first resource's cached content to a file on a network share and audits the write.
 * Execute opens a NetworkShareConnection with credentials built from the task's User and Password.
 * It picks the file name from a token template, the report name or the resource name. When the
 * target exists, it writes a numbered copy or overwrites the file. Share and credential failures
 * are rethrown as InformationException carrying the original exception; other failures are traced
 * and rethrown.
 */
namespace QuaveRen.Server.Runner.Distributing
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Security.Authentication;

    using QuaveRen.Server.Auditing;
    using QuaveRen.Server.Caching;
    using QuaveRen.Server.Diagnostics;
    using QuaveRen.Server.Implementation;
    using QuaveRen.Server.Runner.Executing;
    using QuaveRen.Server.Runner.Resources;
    using QuaveRen.Server.Scheduling;

    using Path = System.IO.Path;

    /// <summary>
    /// Distributes resource to recipients via Windows File Share
    /// </summary>
    internal class FileShareDistributor : IDistributor
    {
        private readonly TaskFileShareDistributiveMethod _method;
        private readonly ICache _cache;
        private readonly IAuditingService _auditingService;

        public FileShareDistributor(TaskFileShareDistributiveMethod method, ICache cache, IAuditingService auditingService)
        {
            if (method == null)
            {
                throw new ArgumentNullException("method");
            }

            if (cache == null)
            {
                throw new ArgumentException("cache");
            }

            if (auditingService == null)
            {
                throw new ArgumentException("auditingService");
            }

            _method = method;
            _cache = cache;
            _auditingService = auditingService;
        }

        /// <summary>
        /// Only the first resource is written; an empty path or no resource returns silently, and a
        /// cache miss is traced without an audit entry.
        /// </summary>
        public void Execute(IEnumerable<ResourceInfo> resources)
        {
            if (string.IsNullOrEmpty(_method.Path))
            {
                return;
            }

            ResourceInfo resource = resources.FirstOrDefault();
            if (resource == null)
            {
                return;
            }

            ICacheValue data = _cache.Get(resource.CacheId);
            if (data == null || data.Value == null)
            {
                DiagContext.Runner.TraceWarning("Unable to distribute requested resource via Windows File Share. Resource " + resource.Name + " was not found in cache.");
                return;
            }

            string[] userData = !String.IsNullOrEmpty(_method.User) ? _method.User.Split('\\') : null;
            string username = userData != null ? (userData.Length == 2 ? userData[1] : userData[0]) : string.Empty;
            string domain = userData != null && userData.Length == 2 ? userData[0] : string.Empty;

            try
            {
                using (NetworkShareConnection connection = new NetworkShareConnection(_method.Path, new NetworkCredential
                {
                    UserName = username,
                    Domain = domain,
                    Password = !String.IsNullOrEmpty(_method.Password) ? _method.Password : string.Empty
                }))
                {
                    // Opened before the existence check and the write, which both touch the share;
                    // the using block closes it after the audit.
                    connection.Open();

                    // The metadata may have no report name entry; the name is then null.
                    var reportName = resource.Metadata.ContainsKey(ResourceInfoMetadataKey.ReportName)
                        ? (string)resource.Metadata[ResourceInfoMetadataKey.ReportName]
                        : null;

                    string name = resource.Name;

                    // A FileName template wins over the report name; with neither, the resource
                    // name is kept as it is and no extension rule applies.
                    if (!string.IsNullOrWhiteSpace(_method.FileName))
                    {
                        var tokenProcessor = new TokenProcessor(resource.Metadata);
                        string fileName = tokenProcessor.Process(_method.FileName);
                        name = CheckExtensionBehavior(fileName, resource.Name);
                    }
                    else if (!string.IsNullOrWhiteSpace(reportName))
                    {
                        name = CheckExtensionBehavior(reportName, resource.Name);
                    }

                    // Restricted characters become underscores after the extension is chosen, so
                    // an appended extension is cleaned too.
                    name = Utils.FileNameReplaceRestrictedSymbols(name, "_");

                    string fullPath = System.IO.Path.Combine(_method.Path, name);

                    FileInfo fileInfo = new FileInfo(fullPath);
                    // With any other ExistingBehavior, FileInfo.Create below overwrites the
                    // existing file.
                    if (fileInfo.Exists && _method.ExistingBehavior == ExistingFileBehavior.Postfix)
                    {
                        IncrementFileName(ref fileInfo);
                    }

                    using (FileStream outputStream = fileInfo.Create())
                    {
                        // Copies from the cached stream's current position to its end.
                        data.Value.CopyTo(outputStream);
                    }
                    // The audit receives the target directory, not the final file name.
                    AuditHelper.AuditFileShareDistribution(resource, fileInfo.DirectoryName, _auditingService);
                }
            }
            catch (NetworkInformationException e)
            {
                throw new InformationException(SR.FileShareDistribution_PathIsNotAccessible, e);
            }
            catch (AuthenticationException e)
            {
                throw new InformationException(SR.FileShareDistribution_WrongCredentials, e);
            }
            catch
            {
                // Any other exception is traced and rethrown with its original stack.
                DiagContext.Runner.TraceWarning("An unknown exception occured during distribution resource via file share.");
                throw;
            }
        }

        /// <summary>
        /// Appends the resource's extension only under AppendResourceExtension: Sales with r.pdf
        /// gives Sales.pdf, while a name already ending in .pdf becomes Sales.pdf.pdf.
        /// </summary>
        private string CheckExtensionBehavior(string fileName, string resourceName)
        {
            if (_method.ExtensionBehavior != FileExtensionBehavior.AppendResourceExtension)
            {
                return fileName;
            }

            if (!System.IO.Path.HasExtension(resourceName))
            {
                return fileName;
            }

            return fileName += System.IO.Path.GetExtension(resourceName);
        }

        /// <summary>
        /// Tries stem (1), stem (2) and so on until no such file exists, e.g. an existing Sales.pdf
        /// leads to Sales (1).pdf.
        /// </summary>
        private static void IncrementFileName(ref FileInfo fileInfo)
        {
            int i = 1;
            string directoryName = fileInfo.DirectoryName;
            // The stem and directory are taken once, so numbers replace rather than stack: Sales
            // (2).pdf, not Sales (1) (1).pdf.
            string strippedFileName = System.IO.Path.GetFileNameWithoutExtension(fileInfo.FullName);
            do
            {
                string fileName = strippedFileName + String.Format(" ({0})", i++) + fileInfo.Extension;
                fileInfo = new FileInfo(System.IO.Path.Combine(directoryName, fileName));
            }
            while (fileInfo.Exists);
        }
    }
}
