using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.SectionReportModel;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Validation.Resources;

namespace QuaveRen.Server.Validation.Validators
{
    /// <summary>
    /// Validates ActiveReport resources.
    /// </summary>
    internal sealed class ActiveReportResourceValidator : IResourceValidator
    {
        /// <summary>
        /// The policy is fixed for the lifetime of the validator.
        /// </summary>
        private readonly ValidationPolicy _policy;

        /// <summary>
        /// Initializes a new instance of the <see cref="ActiveReportResourceValidator"/> class with <see cref="ValidationPolicy.ScriptOnly"/> policy.
        /// </summary>
        public ActiveReportResourceValidator()
            : this(ValidationPolicy.ScriptOnly)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ActiveReportResourceValidator"/> class.
        /// </summary>
        /// <param name="policy">The validation policy.</param>
        public ActiveReportResourceValidator(ValidationPolicy policy)
        {
            _policy = policy;
        }

        /// <summary>
        /// Validates resource by stream.
        /// </summary>
        /// <param name="stream">Stream to the binary report resources.</param>
        /// <returns>Instance of the <see cref="ValidationResult"/> class.</returns>
        public ValidationResult Validate(Stream stream)
        {
            // The context is captured before the section report is created and restored in
            // finally, so layout loading cannot leave a different SynchronizationContext on the
            // caller's thread.
            var previousCtx = SynchronizationContext.Current;
            var result = new ValidationResult();
            using (var sr = XmlReader.Create(stream))
            {
                using (var section = new SectionReport())
                {
                    try
                    {
                        var parsingErrors = new System.Collections.ArrayList();
                        // Layout parsing errors are collected as strings rather than thrown, and
                        // each one later makes the result fatal.
                        section.LoadLayout(sr, out parsingErrors);
                        result.Errors.AddRange(parsingErrors.Cast<string>());

                        // A script that is only whitespace counts as no script.
                        if (!String.IsNullOrEmpty(section.Script.Trim()) && !_policy.AllowScript)
                        {
                            result.AddError(SR.ActiveReportResourceValidator_ScriptsAreNotAllowed, "ScriptsAreNotAllowed");
                        }

                        if (!_policy.AllowOleObjects)
                        {
                            // Only controls held directly in each section's Controls collection
                            // are checked.
                            if (section.Sections.Cast<GrapeCity.QuaveRen.SectionReportModel.Section>().Any(reportSection => reportSection.Controls.OfType<OleObject>().Any()))
                            {
                                result.AddError(SR.ActiveReportResourceValidator_OleObjectsAreNotSupported, "OleObjectsAreNotSupported");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from loading or checking becomes a single error with code
                        // "SectionReportValidationFailed", holding the exception type name and
                        // message. The full text goes to the trace.
                        Trace.TraceError("Validation Error: {0}", ex.ToString());
                        result.AddError("Exception {0} ({1})", "SectionReportValidationFailed", ex.GetType().Name, ex.Message);
                    }
                    finally
                    {
                        SynchronizationContext.SetSynchronizationContext(previousCtx);
                    }

                    // This is set after the finally block, so every error makes the result fatal,
                    // including policy violations, parsing errors and caught exceptions.
                    result.HasFatalErrors = result.Errors.Count > 0;
                    return result;
                }
            }
        }

        /// <summary>
        /// Defines validation policy.
        /// </summary>
        public sealed class ValidationPolicy
        {
            /// <summary>
            /// Returns an instance of the <see cref="ActiveReportResourceValidator.ValidationPolicy"/> class that allows neither scripts nor OLE objects.
            /// </summary>
            public static readonly ValidationPolicy Minimal = new ValidationPolicy(allowScripts: false, allowOleObjects: false);

            /// <summary>
            /// Returns an instance of the <see cref="ActiveReportResourceValidator.ValidationPolicy"/> class that allows scripts but does not allow OLE objects.
            /// </summary>
            public static readonly ValidationPolicy ScriptOnly = new ValidationPolicy(allowScripts: true, allowOleObjects: false);

            /// <summary>
            /// The constructor is private, so Minimal and ScriptOnly are the only policies that
            /// exist.
            /// </summary>
            private ValidationPolicy(bool allowScripts, bool allowOleObjects)
            {
                AllowScript = allowScripts;
                AllowOleObjects = allowOleObjects;
            }

            /// <summary>
            /// True if the report definition may contain script; otherwise False.
            /// </summary>
            public Boolean AllowScript { get; private set; }

            /// <summary>
            /// True if the report definition may contain OLE objects; otherwise False.
            /// </summary>
            public Boolean AllowOleObjects { get; private set; }
        }

    }
}
