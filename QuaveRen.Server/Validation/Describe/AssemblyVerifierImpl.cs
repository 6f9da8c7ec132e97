/*
 * Checks a compiled report assembly, loaded by name or from raw bytes, and returns an AssemblyInfo
 * with the assembly's full name, the report classes found in it and one merged ValidationResult.
 * ValidateImpl runs the steps in a fixed order: load, image checks, reference loading, report
 * discovery, then a trial cast to the runner's SectionReport. Each step runs only if no earlier
 * step set HasFatalErrors. Because the class derives from MarshalByRefObject, its instances can be
 * called through a proxy from another AppDomain.
 */
namespace QuaveRen.Server.Validation.Describe
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using QuaveRen.Server.Diagnostics;
    using QuaveRen.Server.Errors;
    using QuaveRen.Server.Validation.Resources;
    using GrapeCity.QuaveRen;

    [Serializable]
    internal class AssemblyVerifierImpl : MarshalByRefObject
    {
        public AssemblyInfo Validate(AssemblyName assemblyName)
        {
            return ValidateImpl(() => Assembly.Load(assemblyName));
        }

        public AssemblyInfo Validate(byte[] rawAssembly)
        {
            return ValidateImpl(() => Assembly.Load(rawAssembly));
        }

        /// <summary>
        /// Gets the assembly from the load delegate, so both Validate overloads share one pipeline.
        /// Any exception from loading or from a later step is recorded as a fatal
        /// AssemblyFailedToLoad error rather than thrown, so callers always get an AssemblyInfo
        /// back.
        /// </summary>
        private static AssemblyInfo ValidateImpl(Func<Assembly> load)
        {
            var result = new ValidationResult();
            Assembly assembly = null;
            // Starts as an empty list so that, after a fatal error, both the final empty-report
            // check and the AssemblyInfo constructor still get a non-null list.
            IList<CodeReportInfo> reports = new CodeReportInfo[0];

            try
            {
                assembly = load();
            }
            catch (Exception ex)
            {
                result.AddError(SR.AssemblyValidator_FailedToLoad, "AssemblyFailedToLoad", ex.GetType().Name, ex.Message);
                result.HasFatalErrors = true;
            }

            try
            {
                if (!result.HasFatalErrors)
                {
                    result.MergeWith(ValidateAssembly(assembly));
                }

                if (!result.HasFatalErrors)
                {
                    result.MergeWith(ValidateReferences(assembly));
                }

                if (!result.HasFatalErrors)
                {
                    // GatherValidReports is lazy; ToList forces type discovery and instantiation
                    // to run here, inside the try, so reflection failures become fatal errors.
                    reports = GatherValidReports(assembly).ToList();
                }

                if (!result.HasFatalErrors)
                {
                    result.MergeWith(ValidateQuaveRenReference(assembly, reports));
                }
            }
            catch (Exception ex)
            {
                result.AddError(SR.AssemblyValidator_FailedToLoad, "AssemblyFailedToLoad", ex.GetType().Name, ex.Message);
                result.HasFatalErrors = true;
            }

            // An assembly that passed every step but has no report classes is still rejected.
            if (!result.HasFatalErrors && !reports.Any())
            {
                result.AddError(SR.AssemblyValidator_NoReportsFound, "NoReportsFoundIntoAssembly");
                result.HasFatalErrors = true;
            }

            // The assembly is null when loading failed, so the name is taken through IfNotNull
            // instead of reading FullName directly.
            return new AssemblyInfo(assembly.IfNotNull(e => e.FullName), reports, result);
        }

        /// <summary>
        /// Finds exported report classes by comparing base type full names with SectionReport's
        /// full name, so the match does not depend on type identity. Direct subclasses of
        /// SectionReport are kept, as are classes deriving from one of them, but a class is dropped
        /// if another exported class derives from it. Example: A : SectionReport, B : A, C :
        /// SectionReport gives reportClasses {A, C}, inheritants {B}, masters {A}, so B and C are
        /// validated. A class D : B is not picked up, because B is not a direct subclass.
        /// </summary>
        private static IEnumerable<CodeReportInfo> GatherValidReports(Assembly assembly)
        {
            var reportClasses = new HashSet<string>(
                assembly.GetExportedTypes()
                    .Where(type => type.BaseType != null && type.BaseType.FullName == typeof(SectionReport).FullName)
                    .Select(type => type.FullName),
                StringComparer.Ordinal);

            var inheritances = assembly.GetExportedTypes()
                .Where(type => type.BaseType != null && reportClasses.Contains(type.BaseType.FullName))
                .Select(type => new
                               {
                                   FullName = type.FullName,
                                   BaseClassName = type.BaseType.FullName
                               })
                .ToArray();

            var inheritants = new HashSet<string>(inheritances.Select(p => p.FullName), StringComparer.Ordinal);
            var masters = new HashSet<string>(inheritances.Select(p => p.BaseClassName).Distinct(), StringComparer.Ordinal);

            return assembly.GetExportedTypes()
                                .Select(type => new
                                               {
                                                   type,
                                                   className = type.FullName
                                               })
                                .Where(e => (reportClasses.Contains(e.className) || inheritants.Contains(e.className)) && !masters.Contains(e.className))
                                .Select(e => ValidateReportClass(e.type));
        }

        /// <summary>
        /// Instantiates the class through its parameterless constructor and, when the instance is a
        /// SectionReport, asks ReportUtility whether it takes parameters. isParametrized stays
        /// false whenever instantiation or the cast fails.
        /// </summary>
        private static CodeReportInfo ValidateReportClass(Type type)
        {
            var result = new ValidationResult();
            var isParametrized = false;

            try
            {
                var instance = Activator.CreateInstance(type);

                var report = instance as SectionReport;

                if (report == null)
                {
                    result.AddError(SR.AssemblyValidator_CannotCastReport, "AssemblyCannotCastReport");
                }
                else
                {
                    isParametrized = ReportUtility.IsSectionReportParametrized(report);
                }
            }
            catch (System.Reflection.TargetInvocationException ex)
            {
                var inner = ex.InnerException;
                result.AddWarning(SR.AssemblyValidator_ReportCreateFailed, "AssemblyReportCreateFailed", inner.GetType().FullName, inner.Message);
            }
            catch (MissingMethodException)
            {
                result.AddError(SR.AssemblyValidator_ReportMissingCtor, "AssemblyReportMissingCtor");
            }

            catch (Exception ex)
            {
                result.AddError(SR.AssemblyValidator_CannotInstantiate, "AssemblyCannotInstantiate", ex.GetType().Name, ex.Message);
            }

            // Warnings do not count here: a class is fatal only if it has a missing constructor, a
            // failed cast or a failed instantiation.
            result.HasFatalErrors = result.Errors.Any();

            return new CodeReportInfo(type.FullName, isParametrized, result);
        }

        /// <summary>
        /// Loads every referenced assembly and stops at the first one that fails. That failure
        /// becomes the only error, and it is fatal.
        /// </summary>
        private static ValidationResult ValidateReferences(Assembly assembly)
        {
            var references = assembly.GetReferencedAssemblies();
            var result = new ValidationResult();

            DiagContext.Global.TraceVerbose("Runner assembly references " + typeof(SectionReport).Assembly.FullName);

            try
            {
                foreach (var reference in references)
                {
                    DiagContext.Global.TraceVerbose("Load reference {0}", reference);
                    Assembly.Load(reference);
                }
            }
            catch (Exception ex)
            {
                result.AddError(SR.AssemblyValidator_BadReference, "AssemblyBadReference", ex.GetType().FullName, ex.Message);
                result.HasFatalErrors = true;
            }

            return result;
        }

        /// <summary>
        /// Reports without fatal errors are sorted first, since false orders before true. Types
        /// that cannot be found or instantiated are skipped. The first report that is created
        /// decides the outcome: if its instance cannot be cast to the runner's SectionReport, its
        /// base type matched by name only and is a different SectionReport type. With an empty
        /// list, or when every report is skipped, the loop ends and the NoReportsCreated fatal
        /// error is returned.
        /// </summary>
        private static ValidationResult ValidateQuaveRenReference(Assembly assembly, IEnumerable<CodeReportInfo> reports)
        {
            var result = new ValidationResult();
            foreach (var info in reports.OrderBy(info => info.ValidationResult.HasFatalErrors))
            {
                var type = assembly.GetType(info.ClassName);
                if (type == null)
                {
                    DiagContext.Global.TraceWarning("Failed to obtain type by name '{0}'", info.ClassName);
                    continue;
                }

                object instance;

                try
                {
                    instance = Activator.CreateInstance(type);
                }
                catch (Exception ex)
                {
                    DiagContext.Global.TraceWarning("Failed to instantiate '{0}'\nException details: {1}", info.ClassName, ex);
                    continue;
                }

                var report = instance as SectionReport;
                if (report == null)
                {
                    result.AddError(SR.AssemblyValidator_BadQuaveRenReference, "AssemblyBadQuaveRenReference");
                    result.HasFatalErrors = true;
                }

                return result;
            }

            result.AddError(SR.AssemblyValidator_NoReportsCreated, "AssemblyNoReportsCreated");
            result.HasFatalErrors = true;

            return result;
        }

        /// <summary>
        /// Runs all three checks independently, so one assembly can collect up to three errors. The
        /// checks are: a runtime image version starting with "v4.0", a non-empty public key token
        /// (a strong name), and an MSIL processor architecture. Any error makes the result fatal.
        /// </summary>
        private static ValidationResult ValidateAssembly(Assembly assembly)
        {
            var result = new ValidationResult();
            if (!assembly.ImageRuntimeVersion.StartsWith("v4.0"))
            {
                result.AddError(SR.AssemblyValidator_IncorrectImageRuntime, "AssemblyIncorrectImageRuntime");
            }

            var name = assembly.GetName();
            var token = name.GetPublicKeyToken();
            if (token == null || token.Length == 0)
            {
                result.AddError(SR.AssemblyValidator_NoPublicKeyToken, "AssemblyNoPublicKeyToken");
            }

            if (name.ProcessorArchitecture != ProcessorArchitecture.MSIL)
            {
                result.AddError(SR.AssemblyValidator_BadTargetPlatform, "AssemblyBadTargetPlatform");
            }

            result.HasFatalErrors = result.Errors.Any();

            return result;
        }
    }
}
