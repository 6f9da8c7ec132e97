namespace QuaveRen.Server.Runner.Executing.AR
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Cryptography;

    using QuaveRen.Server.Diagnostics;
    using QuaveRen.Server.Documents;
    using QuaveRen.Server.Extensions;
    using QuaveRen.Server.Runner.Resources;

    using GrapeCity.QuaveRen;
    using TeslaDb.Client;
    using TeslaDb.Common;

    /// <summary>Provides implementation of report loading from code-based source.</summary>
    internal sealed class CodeBasedReportLoader
    {
        /// <summary>Documents storage to download code-based report.</summary>
        private readonly IDocumentSession _storage;

        /// <summary>Code-based report to load.</summary>
        private readonly Report _report;

        static CodeBasedReportLoader()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => ResolveAssembly(args.Name);
        }

        #if !NETCORE
        [System.Security.Permissions.FileIOPermission(System.Security.Permissions.SecurityAction.Assert, Unrestricted = true)]
        #endif
        private static Assembly ResolveAssembly(string assemblyName)
        {
            var name = new AssemblyName(assemblyName);
            DiagContext.Runner.TraceVerbose("Resolving type " + assemblyName);
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName.Split(',')[0].Equals(name.Name, StringComparison.OrdinalIgnoreCase));
            if (assembly != null)
            {
                DiagContext.Runner.TraceVerbose("Resolving: found in current domain: " + assembly.FullName);
                return assembly;
            }

            var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string fileName = Path.Combine(directory, name.Name + ".dll");
            if (!File.Exists(fileName) && name.Name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
            {
                DiagContext.Runner.TraceError(string.Format("Resolving: Cannot resolve assembly from file '{0}': {1}", fileName, name.Name));
                return null;
            }

            try
            {
                assembly = Assembly.LoadFile(fileName);
            }
            catch (Exception)
            {
                throw;
            }

            DiagContext.Runner.TraceVerbose(string.Format("Resolving: assembly loaded from file '{0}': {1}", fileName, assembly == null ? string.Empty : assembly.FullName));
            return assembly;
        }

        /// <summary>Creates instance of <see cref="CodeBasedReportLoader"/>.</summary>
        /// <param name="storage">Documents storage to download code-based report.</param>
        /// <param name="report">Code-based report to load.</param>
        public CodeBasedReportLoader(IDocumentSession storage, Report report)
        {
            if (storage == null)
            {
                throw new ArgumentNullException("storage");
            }

            if (report == null)
            {
                throw new ArgumentNullException("report");
            }

            this._storage = storage;
            this._report = report;
        }

        /// <summary>Downloads report.</summary>
        /// <returns>Returns <see cref="SectionReport"/> instance.</returns>
        public SectionReport Download()
        {
            return this.CreateReport();
        }

        /// <summary>Gets location of assembly cache.</summary>
        public static DirectoryInfo AssemblyCache
        {
            get { return Settings.AssemblyDirectory; }
        }

        /// <summary>Clears assembly cache.</summary>
        public static void ClearAssemblyCache()
        {
            try
            {
                if (!AssemblyCache.Exists)
                {
                    return;
                }

                foreach (var f in AssemblyCache.EnumerateFiles())
                {
                    f.Delete();
                }

                foreach (var d in AssemblyCache.EnumerateDirectories())
                {
                    d.Delete(true);
                }
            }
            catch (Exception ex)
            {
                DiagContext.Runner.TraceWarning("Cannot delete assembly cache. " + ex.Message);
            }
        }

        /// <summary>Creates <see cref="SectionReport"/> instance.</summary>
        /// <returns>Returns <see cref="SectionReport"/> instance.</returns>
        private SectionReport CreateReport()
        {
            string className = this._report.ClassName.IfNotNull(x => x.Trim());
            if (string.IsNullOrEmpty(className))
            {
                throw new InvalidOperationException("Rendering failed. Report class name is empty.");
            }

            var assembly = this.LoadReportAssembly();
            Type type = assembly.GetType(className, true);
            if (!type.IsPublic)
            {
                throw new InvalidOperationException(
                    string.Format("Rendering failed. Unable to create instance of internal type '{0}'.", className));
            }

            object instance = Activator.CreateInstance(type);
            if (instance == null)
            {
                throw new InvalidOperationException(
                    string.Format("Rendering failed. Unable to create instance of type '{0}'.", className));
            }

            SectionReport sectionReport = instance as SectionReport;
            if (sectionReport == null)
            {
                DiagContext.Runner.TraceInformation("Report instance's type is " + GetTypeInfo(instance.GetType()));
                DiagContext.Runner.TraceInformation("Referenced type is " + GetTypeInfo(typeof(SectionReport)));
                throw new InvalidOperationException(
                    string.Format("Rendering failed. Specified type '{0}' is not derived from SectionReport.", className));
            }

            // disable showing parameters UI...
            sectionReport.ShowParameterUI = false;
            return sectionReport;
        }

        private static string GetTypeInfo(Type type)
        {
            string info = "null";
            if (type != null)
            {
                string[] infos = { type.AssemblyQualifiedName, type.FullName, type.Name, type.ToString(), "unknown" };
                info = infos.First(s => !string.IsNullOrEmpty(s));
            }

            return info;
        }

        /// <summary>Downloads report assembly.</summary>
        /// <returns>Returns the assembly.</returns>
        private Assembly LoadReportAssembly()
        {
            string fullPath = this.DownloadAssembly();
            return Assembly.LoadFile(fullPath);
        }

        /// <summary>Downloads statements associated with code-based report.</summary>
        /// <returns>Returns location of assembly.</returns>
        private string DownloadAssembly()
        {
            if (string.IsNullOrEmpty(this._report.AssemblyResourceId))
            {
                throw new InvalidOperationException("Rendering failed. The assembly resource is not specified for report.");
            }

            var resource = this._storage.Get<Resource>(this._report.AssemblyResourceId);
            if (resource == null)
            {
                throw new InvalidOperationException("Rendering failed. The specified assembly resource does not exists.");
            }

            using (var stream = this._storage.GetCollection<Resource>().OpenContentRead(resource))
            {
                byte[] rawAssemblies = stream.ToByteArray();
                return SaveAssembly(rawAssemblies, this._report.AssemblyResourceId);
            }
        }

        private static string SaveAssembly(byte[] rawAssembly, string assemblyResourceId)
        {
            // save into assembly cache folder
            DirectoryInfo cacheDirectory = AssemblyCache;
            if (!cacheDirectory.Exists)
            {
                Directory.CreateDirectory(cacheDirectory.FullName);
            }

            string path = Path.Combine(cacheDirectory.FullName, assemblyResourceId + ".dll");
            File.WriteAllBytes(path, rawAssembly);
            AssemblyName name = AssemblyName.GetAssemblyName(path);
            string publicKeyToken = string.Join("", (name.GetPublicKeyToken() ?? new byte[0]).Select(x => x.ToString("x", CultureInfo.InvariantCulture)).ToArray());
            string fullPath = Path.Combine(cacheDirectory.FullName, string.Format("{0}\\{1}_{2}{3}\\{0}.dll", name.Name, assemblyResourceId, name.Version, string.IsNullOrEmpty(publicKeyToken) ? publicKeyToken : "__" + publicKeyToken));
            if (!File.Exists(fullPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                File.Move(path, fullPath);
            }
            else
            {
                File.Delete(path);
            }

            return fullPath;
        }
    }
}
