using System;
using System.Diagnostics;
using System.IO;
using GrapeCity.QuaveRen;
using QuaveRen.Server.Errors;
using TeslaDb.Common;

namespace QuaveRen.Server.Validation.Validators
{
    /// <summary>
    /// Validates a page (RDL) report: it must load as a page report, its master report included.
    /// </summary>
    internal sealed class StrykerReportResourceValidator : IResourceValidator
    {
        /// <summary>
        /// Where master reports are looked up; may be null.
        /// </summary>
        private readonly IDocumentSession _session;

        public StrykerReportResourceValidator(IDocumentSession session)
        {
            _session = session;
        }

        public ValidationResult Validate(Stream stream)
        {
            try
            {
                using (var reader = new StreamReader(stream))
                using (var report = new PageReport())
                {
                    report.ResourceLocator = new MasterReportLocator(report.ResourceLocator, _session);
                    report.Load(reader);
                }
            }
            catch (Exception exception)
            {
                Trace.TraceError(Diagnostics.TraceErrorFormat, exception);
                return ValidationResult.FatalError(exception.Message);
            }

            return ValidationResult.Success;
        }
    }
}
