/*
 * Validates an XML section report layout by loading it into a SectionReport and recording problems
 * in a ValidationResult. Layout warnings are added as errors. So are a non-blank script or any OLE
 * object control when the policy forbids them, and any exception raised while loading or checking.
 * Any recorded error makes the result fatal.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Threading;
using System.Diagnostics;

using QuaveRen.Server.Errors;
using QuaveRen.Server.Validation.Resources;
using GrapeCity.QuaveRen;


namespace QuaveRen.Server.Validation.Validators
{
    internal sealed class ActiveReportResourceValidator : IResourceValidator
    {
        private readonly ValidationPolicy _policy;

        /// <summary>
        /// Without an explicit policy, scripts are allowed and OLE objects are rejected.
        /// </summary>
        public ActiveReportResourceValidator()
            : this(ValidationPolicy.ScriptOnly)
        {
        }

        public ActiveReportResourceValidator(ValidationPolicy policy)
        {
            _policy = policy;
        }

        public ValidationResult Validate(Stream stream)
        {
            // Captured before loading so the finally block can restore the caller's
            // synchronization context, keeping any change made during loading or checking from
            // staying on this thread.
            SynchronizationContext savedSynchronizationContext = SynchronizationContext.Current;
            ValidationResult result = new ValidationResult { };

            using (XmlReader xmlReader = XmlReader.Create(stream))
            {
                using (SectionReport sectionReport = new SectionReport { })
                {
                    try
                    {
                        System.Collections.ArrayList warnings;
                        sectionReport.LoadLayout(xmlReader, out warnings);
                        // Loader warnings count as errors, so a warning alone makes the result
                        // fatal below.
                        result.Errors.AddRange(warnings.Cast<string>());

                        // A script made only of whitespace counts as no script.
                        if (!string.IsNullOrEmpty(sectionReport.Script.Trim()) && !_policy.AllowScript)
                        {
                            result.AddError(SR.ActiveReportResourceValidator_ScriptsAreNotAllowed, "ScriptsAreNotAllowed");
                        }

                        if (!_policy.AllowOleObjects)
                        {
                            // Scans the controls of every section and stops at the first OLE
                            // object found.
                            bool hasOleObject = sectionReport.Sections.Cast<GrapeCity.QuaveRen.SectionReportModel.Section>().Any(section =>
                                section.Controls.OfType<GrapeCity.QuaveRen.SectionReportModel.OleObject>().Any());

                            if (hasOleObject)
                            {
                                result.AddError(SR.ActiveReportResourceValidator_OleObjectsAreNotSupported, "OleObjectsAreNotSupported");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError("Validation Error: {0}", ex.ToString());
                        // The exception is reported with its type name and message under the
                        // SectionReportValidationFailed code rather than rethrown.
                        result.AddError("Exception {0} ({1})", "SectionReportValidationFailed", ex.GetType().Name, ex.Message);
                    }
                    finally
                    {
                        SynchronizationContext.SetSynchronizationContext(savedSynchronizationContext);
                    }
                }
            }

            result.HasFatalErrors = result.Errors.Count > 0;

            return result;
        }

        /// <summary>
        /// Fixed set of allowances: Minimal permits neither scripts nor OLE objects, and ScriptOnly
        /// permits scripts only. The private constructor stops other combinations from being
        /// created outside this class.
        /// </summary>
        public sealed class ValidationPolicy
        {
            public static readonly ValidationPolicy Minimal = new ValidationPolicy(false, false);
            public static readonly ValidationPolicy ScriptOnly = new ValidationPolicy(true, false);

            private ValidationPolicy(bool allowScripts, bool allowOleObjects)
            {
                this.AllowScript = allowScripts;
                this.AllowOleObjects = allowOleObjects;
            }

            public bool AllowScript { get; private set; }

            public bool AllowOleObjects { get; private set; }
        }
    }
}
