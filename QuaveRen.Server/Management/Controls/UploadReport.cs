/*
 * Handles report file uploads for a ReportList. InitializeTemplate wires the template's controls
 * on non-callback requests, and OnUpload runs once the validators pass, routing by extension: .dll
 * and .exe assemblies are described and handed to UploadCodeBasedReportsDialog so the user can
 * pick classes, while other files are stored directly as one report. Outcomes are shown in the
 * list's MessagePanel.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Management.Controls.ModelEditorImpl;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Validation;
using QuaveRen.Server.Validation.Describe;
using QuaveRen.Server.Errors;

namespace QuaveRen.Server.Management.Controls
{
    public class UploadReport : TemplatedControl
    {
        private readonly ReportList _reportList;

        public UploadReport(ReportList reportList)
        {
            if (reportList == null)
            {
                throw new ArgumentNullException("reportList");
            }
            _reportList = reportList;
        }

        protected override ITemplate GetDefaultTemplate()
        {
            return new UserTemplate(EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.UploadReport.ascx"));
        }

        protected override void InitializeTemplate()
        {
            // On callbacks, or without a Page, nothing is wired, so the upload handlers and
            // validators exist only on full requests.
            if (Page == null || Page.IsCallback)
            {
                return;
            }

            this.With<Image>("_icon", x => x.ImageUrl = _reportList.UploadIconUrl);
            this.With<RegularExpressionValidator>("_nameValidator", x => x.ValidationExpression = InputOutputProcessor.ReportFileValidationExpression);
            this.With<CustomValidator>("_fileValidator", x => x.ServerValidate += OnValidateFile);
            this.With<LinkButton>("_upload", x => x.Click += OnUpload);
            // The accept attribute only filters the browser's file picker; the server-side check
            // is OnValidateFile.
            this.With<FileUpload>("_fileUpload", x => x.Attributes.Add("accept", ".rdlx,.rpx,.rdl,.dll,.exe"));
            // The panel is hidden at each initialization and shown again only when validation or
            // an upload produces messages.
            _reportList.MessagePanel.Visible = false;
        }

        private void OnUpload(object sender, EventArgs e)
        {
            var file = Container.FindControl<FileUpload>("_fileUpload");
            var nameValidator = Container.FindControl<RegularExpressionValidator>("_nameValidator");
            var fileValidator = Container.FindControl<CustomValidator>("_fileValidator");

            // Nothing happens without a file or after a failed validator, so the validators' own
            // messages stay on screen.
            if (!file.HasFile || !nameValidator.IsValid || !fileValidator.IsValid)
            {
                return;
            }

            // GetFileName drops any directory part of the client-supplied name.
            var fileName = Path.GetFileName(file.FileName);
            var fileNameExt = Path.GetExtension(fileName);
            // Comparison ignores case, so "Reports.DLL" counts as an assembly.
            var isAssemblyFile = StringComparer.InvariantCultureIgnoreCase.Equals(fileNameExt, ".dll") || StringComparer.InvariantCultureIgnoreCase.Equals(fileNameExt, ".exe");

            var result = isAssemblyFile
                ? UploadCodeBasedReports(fileName, file.FileBytes)
                : UploadOrdinalReport(fileName, file.FileBytes);

            if (result.HasFatalErrors)
            {
                this.With<CustomValidator>("_fileValidator", y =>
                    {
                        y.IsValid = false;
                        y.ErrorMessage = SR.UploadReport_UploadError;
                        y.DataBind();
                    });
            }
            // Messages are shown on success as well, so warnings still reach the user.
            var messages = result.Truncate().ToMessages();
            _reportList.MessagePanel.Messages = messages.ToArray();
            _reportList.MessagePanel.Visible = true;
            // Only a direct upload refreshes the list; an assembly upload stores nothing yet,
            // since the dialog inserts the reports later.
            if (!result.HasFatalErrors && !isAssemblyFile)
            {
                _reportList.InvalidateDataSource();
            }
        }

        private ValidationResult UploadOrdinalReport(string name, byte[] bytes)
        {
            // "Sales.rdlx" becomes the report name "Sales"; the comment and description both
            // include the current user's name.
            name = Path.GetFileNameWithoutExtension(name);
            string id;
            var comment = string.Format(SR.UploadReport_Comment, Context.User.Identity.Name);
            var description = string.Format(SR.UploadReport_Description, Context.User.Identity.Name);
            return StorageDataSource.InsertReport(name, bytes, out id, true, comment, description);
        }

        private ValidationResult UploadCodeBasedReports(string name, byte[] bytes)
        {
            // The dialog is prepared only when describing the assembly gave no fatal errors;
            // otherwise the errors flow back to OnUpload.
            var assemblyInfo = DescribeImpl.DescribeAssembly(bytes);
            if (!assemblyInfo.ValidationResult.HasFatalErrors)
            {
                this.With<UploadCodeBasedReportsDialog>("_uploadCodeBasedReportsDialog", dialog =>
                    {
                        dialog.UploadedAssemblyBytes = bytes;
                        dialog.UploadedAssemblyName = name;
                        dialog.IsVisible = true;
                        // A postback to this control with an empty argument, passed to the
                        // dialog's client show call.
                        dialog.ReportsUploadedPostbackReference = Page.ClientScript.GetPostBackEventReference(this, "");
                        dialog.Reports = assemblyInfo.Reports.ToArray();
                    });
            }
            return assemblyInfo.ValidationResult;
        }

        private void OnValidateFile(object source, ServerValidateEventArgs args)
        {
            this.With<FileUpload>("_fileUpload", x =>
                {
                    // With no file, args.IsValid keeps its incoming value, and OnUpload then stops
                    // on HasFile.
                    if (!x.HasFile)
                    {
                        return;
                    }
                    var result = new ValidationResult();
                    var reg = new Regex(InputOutputProcessor.ReportFileValidationExpression);

                    // The same expression as _nameValidator is checked here on the server against
                    // the uploaded FileName.
                    if (!reg.IsMatch(x.FileName))
                    {
                        result.Errors.Add(SR.UploadReport_FileNameError);
                        result.HasFatalErrors = true;
                    }
                    args.IsValid = !result.HasFatalErrors;
                    var messages = result.Truncate().ToMessages().ToArray();
                    if (messages.Length > 0)
                    {
                        _reportList.MessagePanel.Messages = messages;
                        _reportList.MessagePanel.Visible = true;
                    }
                });
        }
    }
}
