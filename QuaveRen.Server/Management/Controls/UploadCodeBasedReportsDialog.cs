/*
 * Lets a user choose which report classes from an uploaded assembly to store. UploadReport puts
 * the assembly bytes, name and described reports into session state, plus visibility into
 * IsVisible, so the data survives until the user confirms or cancels on a later request. OnInit
 * builds the Dialog with a CollectionEditor that lists the reports through
 * CodeBasedReportsProvider; RenderScript registers the client initialization and, when IsVisible
 * is set, a script that opens the dialog once the page is ready. The client then calls the
 * UploadSelectedReports or Cancel commands, which clear the session state through Reset, except
 * after a failed upload.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Validation;
using QuaveRen.Server.Validation.Describe;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Documents;

namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    public sealed class UploadCodeBasedReportsDialog : CommandBasedCallbackableControl, IStatusProvider
    {
        private Dialog _dialog;
        private CollectionEditor _reportsCollection;

        /// <summary>
        /// Not kept in session, so it lasts only for the current request and must be set in the
        /// request that renders the dialog.
        /// </summary>
        internal bool IsVisible { get; set; }
        internal string ReportsUploadedPostbackReference { get; set; }

        /// <summary>
        /// Fixed session keys allow one pending upload per session; a second upload overwrites the
        /// first.
        /// </summary>
        internal byte[] UploadedAssemblyBytes
        {
            get { return (byte[])Page.Session["UploadReport_UploadedAssemblyBytes"]; }
            set { Page.Session["UploadReport_UploadedAssemblyBytes"] = value; }
        }

        internal string UploadedAssemblyName
        {
            get { return (string)Page.Session["UploadReport_UploadedAssemblyName"]; }
            set { Page.Session["UploadReport_UploadedAssemblyName"] = value; }
        }

        internal CodeReportInfo[] Reports
        {
            get { return (CodeReportInfo[])Page.Session["Reports"]; }
            set { Page.Session["Reports"] = value; }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            _reportsCollection = new CollectionEditor();
            _reportsCollection.CssClass = "sw-upload-codebased-reports-dialog-collection";
            // The provider is built on request from the current session Reports; an empty array is
            // used when nothing is pending, so the editor shows an empty list.
            _reportsCollection.CollectionProviderRequested += (sender, args) => args.RequestedItem = new CodeBasedReportsProvider(Reports ?? new CodeReportInfo[0]);

            _dialog = new Dialog
                {
                    ShowStatusBar = true,
                    ShowCloseButton = true,
                    CloseButtonTitle = SR.DialogButton_Cancel,
                    Width = Unit.Pixel(400),
                    Height = Unit.Pixel(300),
                    Title = SR.UploadCodeBasedReportDialog_Title,
                    Buttons =
                        {
                            new DialogButton
                                {
                                    // OK runs the client method _onOkButtonClick on this control's
                                    // client instance; the dialog's own close button is titled
                                    // Cancel.
                                    Name = SR.DialogButton_Ok,
                                    CustomId = "_okButton",
                                    Handler = InstanceName + "._onOkButtonClick()"
                                }
                        },
                    Content = new Template(x =>
                        x.Controls.Add(
                        new Panel
                            {
                                CssClass = "sw-upload-codebased-reports-dialog",
                                Controls =
                                    {
                                    new Label{Text = SR.UploadCodeBasedReportDialog_Label},
                                    _reportsCollection
                                    }
                            }
                        ))
                };

            Controls.Add(_dialog);
            // The dialog's status bar becomes the listener exposed to the client as
            // StatusListener, so upload errors appear inside the dialog.
            Listener = _dialog.StatusBar;
        }

        protected override void RenderScript()
        {
            base.RenderScript();

            // initialize receives client references to the dialog and the collection editor; the
            // key InstanceName + "_initialize" registers the block once per instance on the page.
            var initializationScript = this.ToExpression().Invoke("initialize", _dialog.ToExpression(), _reportsCollection.ToExpression());
            Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", ScriptWriter.Write(initializationScript), true);

            if (IsVisible)
            {
                // Builds a call to $ with a function that calls show on this instance, passing
                // ReportsUploadedPostbackReference, so the dialog opens once the page is ready.
                var visibilityScript = new FunctionInvoke("$")
                    {
                        Parameters =
                            {
                                new Func{Body = {this.ToExpression().Invoke("show", new Const(typeof(void), ReportsUploadedPostbackReference).Function())}}
                            }
                    };
                Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_show", ScriptWriter.Write(visibilityScript), true);
            }
        }

        protected override string ResourceScript
        {
            get { return "QuaveRen.Server.Management.Resources.Scripts.UploadCodeBasedReportsDialog.js"; }
        }

        [Command]
        public void Cancel()
        {
            Reset();
        }

        [Command]
        [return: CommandParameter("success")]
        public bool UploadSelectedReports(string[] reportsClassNames, out string errorMessage)
        {
            // errorMessage stays null except on the fatal-error paths; an empty or null selection
            // returns false with no message.
            errorMessage = null;
            if (reportsClassNames == null || reportsClassNames.Length == 0)
            {
                return false;
            }

            string assemblyId;
            // The assembly is stored first because its id links every report; if it fails, no
            // report is inserted.
            ValidationResult result = StorageDataSource.InsertAssembly(UploadedAssemblyName, UploadedAssemblyBytes, out assemblyId);
            if (result.HasFatalErrors)
            {
                errorMessage = string.Join(", ", result.Errors.ToArray());
                return false;
            }

            var uploadAssemblyResult = new ValidationResult();
            foreach (var reportsClassName in reportsClassNames)
            {
                // First throws when a submitted class name is not among the session Reports; the
                // match is case-sensitive.
                var reportInfo = Reports.First(r => string.Equals(r.ClassName, reportsClassName, StringComparison.InvariantCulture));
                var report = new Documents.Report
                    {
                        Type = ReportType.Code,
                        Name = reportInfo.Name,
                        AssemblyResourceId = assemblyId,
                        ClassName = reportsClassName,
                        IsParametrized = reportInfo.IsParametrized
                    };
                var insertReportResult = StorageDataSource.InsertCodebasedReport(report);
                // Results are merged so one failing report does not stop the rest; all errors are
                // reported together and earlier inserts remain stored.
                uploadAssemblyResult.MergeWith(insertReportResult);
            }

            // On failure Reset is skipped, so the session still holds the assembly and report
            // list.
            if (uploadAssemblyResult.HasFatalErrors)
            {
                errorMessage = string.Join(", ", uploadAssemblyResult.Errors.ToArray());
                return false;
            }

            Reset();
            return true;
        }

        [ClientProperty("StatusListener")]
        public IStatusListener Listener { get; set; }

        private void Reset()
        {
            UploadedAssemblyBytes = null;
            UploadedAssemblyName = null;
            Reports = null;
            // Clearing IsVisible keeps RenderScript from reopening the dialog.
            IsVisible = false;
        }

        private class CodeBasedReportsProvider : ICollectionProvider, ICollectionDescriptor
        {
            private const string FieldClassname = "ClassName";
            private const string FieldReportName = "ReportName";
            private const string FieldValidationStatus = "ValidationStatus";

            private readonly CodeReportInfo[] _reports;

            public CodeBasedReportsProvider(CodeReportInfo[] reports)
            {
                // Sorts ascending by errors plus warnings, so clean reports come first; counts 0,
                // 2, 1 give the order 0, 1, 2, and because OrderBy is stable, ties keep their
                // uploaded order.
                _reports = reports.OrderBy(report => report.ValidationResult.Errors.Count + report.ValidationResult.Warnings.Count).ToArray();
            }

            public System.Collections.Generic.IList<object> Items
            {
                // A reference-type array converts to IList<object> through array covariance; the
                // list is fixed-size, matching IsReadOnly.
                get { return _reports; }
            }

            public string Name
            {
                get { return "CodeBasedReports"; }
            }

            public bool Reordable
            {
                get { return false; }
            }

            public bool IsReadOnly
            {
                get { return true; }
            }

            public bool SupportSelection
            {
                get { return false; }
            }

            public ICollectionDescriptor Descriptor
            {
                get { return this; }
            }

            /// <summary>
            /// No updater is supplied, consistent with the read-only collection.
            /// </summary>
            public ICollectionUpdater Updater
            {
                get { return null; }
            }

            public System.Collections.Generic.IList<ColumnDescription> DescribeCollection(ICollectionProvider provider)
            {
                return new System.Collections.Generic.List<ColumnDescription>
                    {
                        new ColumnDescription
                            {
                                // This column renders a checkbox per row, via
                                // CheckboxValueFieldTemplate, whose value is the class name, the
                                // same key UploadSelectedReports looks up in Reports.
                                Name = FieldClassname,
                                Label = string.Empty,
                                IsEditable = true,
                                Type = typeof (string),
                                Template = new CheckboxValueFieldTemplate(),
                                ShowSelectAll = true
                            },
                        new ColumnDescription
                            {
                                Name = FieldReportName,
                                Label = SR.UploadCodeBasedReportDialog_ReportNameColumn,
                                Type = typeof (string)
                            },
                        new ColumnDescription
                            {
                                Name = FieldValidationStatus,
                                Label = SR.UploadCodeBasedReportDialog_StatusColumn,
                                Type = typeof (string)
                            },
                    };
            }

            public CollectionItemDescription DescribeItem(object item)
            {
                var reportInfo = (CodeReportInfo)item;
                var validationResult = reportInfo.ValidationResult;
                var statusText = FormatValidationStatus(validationResult);
                return new CollectionItemDescription(new[]
                    {
                        new FieldDescription {Name = FieldClassname, Value = reportInfo.ClassName, IsReadOnly = validationResult.HasFatalErrors},
                        new FieldDescription {Name = FieldReportName, Value = reportInfo.Name},
                        new FieldDescription {Name = FieldValidationStatus, Value = statusText},
                    });
            }

            private static string FormatValidationStatus(ValidationResult validationResult)
            {
                // One error "A" and one warning "B" give the error prefix plus "A", then ", ",
                // then the warning prefix plus "B"; errors always come before warnings.
                return validationResult.Errors.Count == 0 && validationResult.Warnings.Count == 0
                           ? SR.UploadCodeBasedReportsDialog_OkStatus
                           : string.Join(", ",
                                         validationResult.Errors
                                                         .Select(err => SR.UploadCodeBasedReportsDialog_ErrorStatusPrefix + err)
                                                         .Concat(validationResult.Warnings
                                                                                 .Select(warn => SR.UploadCodeBasedReportsDialog_WarningStatusPrefix + warn))
                                                         .ToArray());
            }
        }

        private class CheckboxValueFieldTemplate : IFieldTemplate
        {
            public void InstantiateIn(Control container, FieldDescription field)
            {
                var checkbox = new CheckBox {Enabled = !field.IsReadOnly};
                // The class name is HTML-encoded by InputOutputProcessor before it goes into the
                // input's value attribute.
                checkbox.InputAttributes.Add("value", InputOutputProcessor.HtmlEncode(field.Value.ToString()));
                container.Controls.Add(checkbox);
            }
        }
    }
}
