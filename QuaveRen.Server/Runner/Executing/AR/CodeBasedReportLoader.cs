/*
 * Turns a report stored as compiled code into a live SectionReport. The assembly bytes come from a
 * storage resource and are written to an on-disk assembly cache. They end up in a folder named
 * from the resource id, version and public key token, and are loaded from that path. The class
 * named by the report is then created and checked to be public and to derive from SectionReport. A
 * static AssemblyResolve hook serves dependency lookups from assemblies already loaded or from
 * DLLs beside the executing assembly. ClearAssemblyCache empties the whole cache directory.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Permissions;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Runner.Resources;
using GrapeCity.QuaveRen;
using TeslaDb.Common;

namespace QuaveRen.Server.Runner.Executing.AR
{
    internal sealed class CodeBasedReportLoader
    {
        private readonly IDocumentSession _storage;
        private readonly Documents.Report _report;

        /// <summary>
        /// The static constructor runs once per AppDomain before the class is first used, so the
        /// resolve handler is attached once and stays for the life of the domain.
        /// </summary>
        static CodeBasedReportLoader()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => ResolveAssembly(args.Name);
        }

        /// <summary>
        /// Asserts unrestricted file access under code access security for the file checks and the
        /// file load in this handler.
        /// </summary>
        [FileIOPermission(SecurityAction.Assert, Unrestricted = true)]
        private static Assembly ResolveAssembly(string assemblyName)
        {
            var assemblyFullName = new AssemblyName(assemblyName);
            DiagContext.Runner.TraceVerbose($"Resolving type {assemblyName}");
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(
                a => a.FullName.Split(',')[0].Equals(assemblyFullName.Name, StringComparison.OrdinalIgnoreCase));

            if (assembly != null)
            {
                DiagContext.Runner.TraceVerbose("Resolving: found in current domain: " + assembly.FullName);
                return assembly;
            }

            // The fallback looks for "<simple name>.dll" in the directory of the executing
            // assembly.
            var location = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), $"{assemblyFullName.Name}.dll");
            // Only a missing satellite ".resources" assembly returns null; for any other missing
            // name LoadFile is tried anyway and its exception reaches the code that triggered
            // resolution.
            if (!File.Exists(location) && assemblyFullName.Name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
            {
                DiagContext.Runner.TraceError($"Resolving: Cannot resolve assembly from file '{location}': {assemblyFullName.Name}");
                return null;
            }

            try
            {
                assembly = Assembly.LoadFile(location);
            }
            catch (Exception)
            {
                throw;
            }
            DiagContext.Runner.TraceVerbose($"Resolving: assembly loaded from file '{location}': {assembly?.FullName ?? string.Empty}");
            return assembly;
        }

        /// <summary>
        /// Both the session and the report document are required; either one null throws at
        /// construction.
        /// </summary>
        public CodeBasedReportLoader(IDocumentSession storage, Documents.Report report)
        {
            if (storage == null)
                throw new ArgumentNullException(nameof(storage));

            if (report == null)
                throw new ArgumentNullException(nameof(report));

            _storage = storage;
            _report = report;
        }

        public SectionReport Download()
        {
            return CreateReport();
        }

        /// <summary>
        /// Read from Settings on every access, so the cache always follows the current setting.
        /// </summary>
        public static DirectoryInfo AssemblyCache => Settings.AssemblyDirectory;

        /// <summary>
        /// Removes files first, then subdirectories recursively. The first exception, such as a
        /// file still in use, stops the clearing and is only logged as a warning, so the cache can
        /// be left partly cleared.
        /// </summary>
        public static void ClearAssemblyCache()
        {
            try
            {
                if (!AssemblyCache.Exists)
                    return;

                foreach (var file in AssemblyCache.EnumerateFiles())
                {
                    file.Delete();
                }

                foreach (var directory in AssemblyCache.EnumerateDirectories())
                {
                    directory.Delete(true);
                }
            }
            catch (Exception e)
            {
                DiagContext.Runner.TraceWarning($"Cannot delete assembly cache. {e.Message}");
            }
        }

        private SectionReport CreateReport()
        {
            // The class name is trimmed, and a name that is empty after trimming is rejected
            // before any assembly is downloaded.
            var className = _report.ClassName.IfNotNull(x => x.Trim());
            if (string.IsNullOrEmpty(className))
                throw new InvalidOperationException("Rendering failed. Report class name is empty.");

            // With throwOnError set to true, GetType throws when the namespace-qualified name is
            // not found in the loaded assembly, instead of returning null.
            var type = LoadReportAssembly().GetType(className, true);
            // Non-public types are refused before Activator runs; CreateInstance also needs a
            // public parameterless constructor or it throws.
            if (!type.IsPublic)
            {
                throw new InvalidOperationException($"Rendering failed. Unable to create instance of internal type '{className}'.");
            }

            var obj = Activator.CreateInstance(type);
            if (obj == null)
            {
                throw new InvalidOperationException($"Rendering failed. Unable to create instance of type '{className}'.");
            }

            // This fails when the report derives from a SectionReport loaded from another copy of
            // the QuaveRen assembly. The traces log both type identities to show that.
            if (!(obj is SectionReport report))
            {
                DiagContext.Runner.TraceInformation($"Report instance's type is {GetTypeInfo(obj.GetType())}");
                DiagContext.Runner.TraceInformation($"Referenced type is {GetTypeInfo(typeof(SectionReport))}");
                throw new InvalidOperationException($"Rendering failed. Specified type '{className}' is not derived from SectionReport.");
            }

            report.ShowParameterUI = false;
            return report;
        }

        /// <summary>
        /// Returns the first non-empty form among the assembly-qualified name, full name, plain
        /// name and ToString, falling back to "unknown". The assembly-qualified form shows which
        /// assembly copy a type came from.
        /// </summary>
        private static string GetTypeInfo(Type type)
        {
            var result = "null";
            if (type != null)
            {
                result = new[] { type.AssemblyQualifiedName, type.FullName, type.Name, type.ToString(), "unknown" }.First(s => !string.IsNullOrEmpty(s));
            }
            return result;
        }

        /// <summary>
        /// The path loaded is the versioned cache location returned by DownloadAssembly.
        /// </summary>
        private Assembly LoadReportAssembly()
        {
            return Assembly.LoadFile(DownloadAssembly());
        }

        /// <summary>
        /// Each call reads the whole resource content into memory and writes it through
        /// SaveAssembly, even when the versioned file already exists.
        /// </summary>
        private string DownloadAssembly()
        {
            if (string.IsNullOrEmpty(_report.AssemblyResourceId))
                throw new InvalidOperationException("Rendering failed. The assembly resource is not specified for report.");

            var resource = _storage.Get<Documents.Resource>(_report.AssemblyResourceId);
            if (resource == null)
                throw new InvalidOperationException("Rendering failed. The specified assembly resource does not exists.");

            using (var stream = _storage.GetCollection<Documents.Resource>().OpenContentRead(resource))
            {
                return SaveAssembly(stream.ToByteArray(), _report.AssemblyResourceId);
            }
        }

        private static string SaveAssembly(byte[] rawAssembly, string assemblyResourceId)
        {
            var cacheDirectory = AssemblyCache;
            if (!cacheDirectory.Exists)
            {
                Directory.CreateDirectory(cacheDirectory.FullName);
            }

            var path = Path.Combine(cacheDirectory.FullName, assemblyResourceId + ".dll");
            // The bytes are first written under the resource id so that GetAssemblyName can read
            // the assembly identity that the final folder name needs.
            File.WriteAllBytes(path, rawAssembly);

            var name = AssemblyName.GetAssemblyName(path);

            var publicKeyToken = string.Join("", (name.GetPublicKeyToken() ?? new byte[0]).Select(x => x.ToString("x", CultureInfo.InvariantCulture)).ToArray());

            var location = Path.Combine(cacheDirectory.FullName, $@"{name.Name}\{VersionedFolderName()}\{name.Name}.dll");

            // When the versioned file already exists it is kept and the fresh copy deleted, so the
            // same resource id and version reuse the first file written.
            if (!File.Exists(location))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(location));
                File.Move(path, location);
            }
            else
            {
                File.Delete(path);
            }

            // The local function is declared after its call, which is legal because name and
            // publicKeyToken are assigned before that call.
            string VersionedFolderName() =>
                $"{assemblyResourceId}_{name.Version}{(string.IsNullOrEmpty(publicKeyToken) ? publicKeyToken : ("__" + publicKeyToken))}";

            return location;
        }
    }
}
