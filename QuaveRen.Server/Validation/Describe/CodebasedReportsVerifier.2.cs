/*
 * Loads a report assembly and checks whether it can serve as a code-based report source,
 * collecting every finding in a ValidationResult instead of throwing. AssemblyVerifierImpl derives
 * from MarshalByRefObject so its methods run inside whichever AppDomain created it, and the
 * [Serializable] AssemblyInfo and CodeReportInfo values it returns are copied back to the caller.
 * ValidateImpl runs a fixed pipeline: load, assembly-level checks, reference loading, report
 * discovery, then a type-identity check on one report. Each stage runs only while no fatal error
 * has been recorded, so the first fatal stage stops the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using GrapeCity.QuaveRen;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Validation.Resources;


namespace QuaveRen.Server.Validation.Describe
{
	/// <summary>
	/// Calls reach this object through a remoting proxy, so the validation and every assembly it
	/// loads stay in the hosting domain.
	/// </summary>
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
		/// Stages share one ValidationResult. Each later stage is gated on HasFatalErrors, because
		/// it would dereference a null or unusable assembly after an earlier failure.
		/// </summary>
		private static AssemblyInfo ValidateImpl(Func<Assembly> load)
		{
			var result = new ValidationResult();
			// Stays null when the load delegate throws, so the AssemblyInfo built at the end must
			// cope with a null assembly.
			Assembly assembly = null;
			IList<CodeReportInfo> reports = new CodeReportInfo[0];
			try
			{
				assembly = load();
			}
			catch (Exception e)
			{
				result.AddError(SR.AssemblyValidator_FailedToLoad, SystemMessageIds.AssemblyFailedToLoad, e.GetType().Name, e.Message);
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
					// GatherValidReports is lazy, so ToList forces every ValidateReportClass call
					// here, inside the try. Exceptions from reflection or instantiation are then
					// reported as load failures instead of escaping.
					reports = GatherValidReports(assembly).ToList();
				}

				if (!result.HasFatalErrors)
				{
					result.MergeWith(ValidateQuaveRenReference(assembly, reports));
				}
			}
			catch (Exception e)
			{
				result.AddError(SR.AssemblyValidator_FailedToLoad, SystemMessageIds.AssemblyFailedToLoad, e.GetType().Name, e.Message);
				result.HasFatalErrors = true;
			}

			if (!result.HasFatalErrors && !reports.Any())
			{
				result.AddError(SR.AssemblyValidator_NoReportsFound, SystemMessageIds.NoReportsFoundIntoAssembly);
				result.HasFatalErrors = true;
			}

			return new AssemblyInfo(assembly.IfNotNull(a => a.FullName), reports, result);
		}

		/// <summary>
		/// A report class is either a direct subclass of SectionReport or a direct subclass of one
		/// of those, and any class that another exported class extends is dropped. For exported
		/// types A : SectionReport, B : A and C : SectionReport, reportClasses is {A, C},
		/// inheritants is {B} and masters is {A}, so B and C are returned. Base types are compared
		/// by full name rather than by Type, so a SectionReport from another load of the same
		/// assembly still matches.
		/// </summary>
		private static IEnumerable<CodeReportInfo> GatherValidReports(Assembly assembly)
		{
			var exportedTypes = assembly.GetExportedTypes();

			var reportClasses = new HashSet<string>(exportedTypes
				.Where(type => type.BaseType != null && type.BaseType.FullName == typeof (SectionReport).FullName)
				.Select(type => type.FullName), StringComparer.Ordinal);


			var directInheritorsInfo = exportedTypes
				.Where(type => type.BaseType != null && reportClasses.Contains(type.BaseType.FullName))
				.Select(type => new {FullName = type.FullName, BaseClassName = type.BaseType.FullName}).ToArray();

			var inheritants = new HashSet<string>(directInheritorsInfo.Select(p => p.FullName), StringComparer.Ordinal);
			var masters = new HashSet<string>(directInheritorsInfo.Select(p => p.BaseClassName).Distinct(), StringComparer.Ordinal);

			return exportedTypes
				.Select(type => new {type, className = type.FullName})
				.Where(e => (reportClasses.Contains(e.className) || inheritants.Contains(e.className)) && !masters.Contains(e.className))
				.Select(e => ValidateReportClass(e.type));
		}

		/// <summary>
		/// Creates an instance through the public parameterless constructor to prove the class can
		/// be built, and records whether it is parametrized. Only errors make the result fatal. A
		/// constructor that throws (TargetInvocationException) is recorded as a warning, so such a
		/// report is still listed as usable.
		/// </summary>
		private static CodeReportInfo ValidateReportClass(Type type)
		{
			var result = new ValidationResult();
			bool isParametrized = false;
			try
			{
				var report = Activator.CreateInstance(type) as SectionReport;

				if (report == null)
				{
					result.AddError(SR.AssemblyValidator_CannotCastReport, SystemMessageIds.AssemblyCannotCastReport);
				}
				else
				{
					isParametrized = ReportUtility.IsSectionReportParametrized(report);
				}
			}
			catch (TargetInvocationException tie)
			{
				Exception innerException = tie.InnerException;
				result.AddWarning(SR.AssemblyValidator_ReportCreateFailed, 
					SystemMessageIds.AssemblyReportCreateFailed,
					innerException.GetType().FullName, innerException.Message);
			}
			catch (MissingMethodException)
			{
				result.AddError(SR.AssemblyValidator_ReportMissingCtor, SystemMessageIds.AssemblyReportMissingCtor);
			}
			catch (Exception e)
			{
				result.AddError(SR.AssemblyValidator_CannotInstantiate, SystemMessageIds.AssemblyCannotInstantiate, e.GetType().Name, e.Message);
			}

			result.HasFatalErrors = result.Errors.Any();
			return new CodeReportInfo(type.FullName, isParametrized, result);
		}

		/// <summary>
		/// Loads every referenced assembly inside the current domain. The first reference that
		/// fails ends the loop and marks the result fatal, so a report whose dependencies cannot be
		/// resolved is rejected before any instance is created.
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
			catch (Exception e)
			{
				result.AddError(SR.AssemblyValidator_BadReference, SystemMessageIds.AssemblyBadReference, e.GetType().FullName, e.Message);
				result.HasFatalErrors = true;
			}

			return result;
		}

		/// <summary>
		/// GatherValidReports matched SectionReport by name only. This check tests real type
		/// identity: the `is` test fails when a report's SectionReport base resolves to a different
		/// loaded type than the one this code references.
		/// </summary>
		private static ValidationResult ValidateQuaveRenReference(Assembly assembly, IEnumerable<CodeReportInfo> reports)
		{
			var result = new ValidationResult();

			// Ordering on the boolean puts reports without fatal errors first, so a report that
			// built cleanly is tried before broken ones.
			foreach (var report in reports.OrderBy(info => info.ValidationResult.HasFatalErrors)) // Possible that in container report will be none
			{
				var reportClassType = assembly.GetType(report.ClassName);

				if (reportClassType == null)
				{
					DiagContext.Global.TraceWarning("Failed to obtain type by name '{0}'", report.ClassName);
					continue;
				}

				object reportInstance;
				try
				{
					reportInstance = Activator.CreateInstance(reportClassType);
				}
				catch (Exception e)
				{
					DiagContext.Global.TraceWarning("Failed to instantiate '{0}'\nException details: {1}", report.ClassName, e);

					continue;
				}

				if (!(reportInstance is SectionReport))
				{
					result.AddError(SR.AssemblyValidator_BadQuaveRenReference, SystemMessageIds.AssemblyBadQuaveRenReference);
					result.HasFatalErrors = true;
				}

				// The first report whose type is found and whose instance is created decides the
				// outcome. Later reports are not examined.
				return result;
			}

			// Reached only when no report could be located or instantiated, including when the
			// list is empty.
			result.AddError(SR.AssemblyValidator_NoReportsCreated, SystemMessageIds.AssemblyNoReportsCreated);
			result.HasFatalErrors = true;

			return result;
		}

		/// <summary>
		/// Three independent checks that can each add an error: the image runtime version must
		/// start with "v4.0", the assembly must carry a non-empty public key token, and it must be
		/// built for MSIL rather than one processor. Any error makes the result fatal.
		/// </summary>
		private static ValidationResult ValidateAssembly(Assembly assembly)
		{
			var result = new ValidationResult();

			if (!assembly.ImageRuntimeVersion.StartsWith("v4.0"))
			{
				result.AddError(SR.AssemblyValidator_IncorrectImageRuntime, SystemMessageIds.AssemblyIncorrectImageRuntime);
			}

			var name = assembly.GetName();

			var keyToken = name.GetPublicKeyToken();

			if (keyToken == null || keyToken.Length == 0)
			{
				result.AddError(SR.AssemblyValidator_NoPublicKeyToken, SystemMessageIds.AssemblyNoPublicKeyToken);
			}

			if (name.ProcessorArchitecture != ProcessorArchitecture.MSIL)
			{
				result.AddError(SR.AssemblyValidator_BadTargetPlatform, SystemMessageIds.AssemblyBadTargetPlatform);
			}

			result.HasFatalErrors = result.Errors.Any();

			return result;
		}
	}

	[Serializable]
	public sealed class CodeReportInfo : ItemInfo
	{
		/// <summary>
		/// Both arguments are required. An empty class name is rejected as well as null, because
		/// Name is derived from it.
		/// </summary>
		public CodeReportInfo(string className, bool isParametrized, ValidationResult validationResult)
		{
			if (validationResult == null)
			{
				throw new ArgumentNullException("validationResult");
			}

			if (string.IsNullOrEmpty(className))
			{
				throw new ArgumentNullException("className");
			}

			ValidationResult = validationResult;
			ClassName = className;
			
			Name = GetHumanReportName(className);
			IsParametrized = isParametrized;
		}

		/// <summary>
		/// Keeps the text after the last dot. For example, "Reports.Sales.Invoice" becomes
		/// "Invoice". A name without a dot is returned whole.
		/// </summary>
		private static string GetHumanReportName(string fullClassName)
		{
			return fullClassName.Split('.').Last();
		}

		public string Name { get; private set; }

		public string ClassName { get; private set; }

		public bool IsParametrized { get; private set; }

		public ValidationResult ValidationResult { get; private set; }
	}
}
