/*
 * Checks that a code-based section report names a class present in an assembly and returns that
 * report's validation result. The assembly bytes come from the service provider at construction.
 * The stream passed to Validate holds only the class name, as UTF-8 text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Validation.Describe;
using QuaveRen.Server.Servicing;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Validation.Validators
{
    internal class CodeBasedSectionReportValidator : IResourceValidator
    {
        private readonly byte[] _rawAssembly;

        public CodeBasedSectionReportValidator(IServiceProvider site)
        {
            if (site == null)
            {
                throw new ArgumentNullException("site");
            }

            var assemblyStream = site.Get<MemoryStream>();
            // A provider with no MemoryStream yields an empty array, and the verifier then
            // examines that empty array as the assembly.
            _rawAssembly = assemblyStream != null ? assemblyStream.ToArray() : new byte[0];
        }

        public ValidationResult Validate(Stream resourceStream)
        {
            var rawReport = resourceStream.ToByteArray();

            // report class name is represented as UTF8 string
            var reportClassName = Encoding.UTF8.GetString(rawReport);

            using (var codeBasedReportsVerifier = new CodebasedReportsVerifier())
            {
                var res = codeBasedReportsVerifier.ValidateAssembly(_rawAssembly);
                // The match is exact and case-sensitive, and the whole decoded text must equal the
                // class name, so any trailing whitespace in the stream prevents a match.
                var reportInfo = res.Reports.FirstOrDefault(r => String.Equals(r.ClassName, reportClassName, StringComparison.InvariantCulture));
                // A missing class becomes a fatal error that carries the searched name. For
                // example, "Reports.Sales" would be reported as not found in the assembly.
                if (reportInfo == null)
                {
                    var result = new ValidationResult
                    {
                        HasFatalErrors = true
                    };
                    result.AddError("Report with specified class name {0} was not found in assembly.", "InvalidReportClassName", reportClassName);
                    return result;
                }

                return reportInfo.ValidationResult;
            }
        }
    }
}
