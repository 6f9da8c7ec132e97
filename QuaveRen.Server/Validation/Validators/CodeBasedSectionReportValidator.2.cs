/*
 * Validates one report class inside a report assembly that the service provider supplies at
 * construction. The resource stream carries the class name as UTF-8 text. Each call verifies the
 * whole stored assembly, then returns the result for the matching report, or a fatal error when no
 * report has that name.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Validation.Describe;


namespace QuaveRen.Server.Validation.Validators
{
    internal class CodeBasedSectionReportValidator : IResourceValidator
    {
        private readonly byte[] _rawAssembly;

        public CodeBasedSectionReportValidator(QuaveRen.Server.Servicing.IServiceProvider site)
        {
            if (site == null)
                throw new System.ArgumentNullException("site");

            var asmStorage = site.Get<MemoryStream>();
            // With no MemoryStream registered, validation runs against an empty byte array.
            _rawAssembly = asmStorage != null ? asmStorage.ToArray() : new byte[0];
        }

        public ValidationResult Validate(Stream resourceStream)
        {
            var reportNameBytes = resourceStream.ToByteArray();
            var reportClassName = Encoding.UTF8.GetString(reportNameBytes);

            using (var cRV = new CodebasedReportsVerifier())
            {
                var assemblyInfo = cRV.ValidateAssembly(_rawAssembly);
                var reportInfo = assemblyInfo.Reports.FirstOrDefault(
                    r => string.Equals(r.ClassName, reportClassName, StringComparison.InvariantCulture));

                if (reportInfo == null)
                {
                    var notFoundResult = new ValidationResult
                    {
                        HasFatalErrors = true,
                    };
                    // The missing name is placed into the message under the InvalidReportClassName
                    // code.
                    notFoundResult.AddError(
                        "Report with specified class name {0} was not found in assembly.",
                        "InvalidReportClassName",
                        reportClassName);
                    return notFoundResult;
                }

                return reportInfo.ValidationResult;
            }
        }
    }
}
