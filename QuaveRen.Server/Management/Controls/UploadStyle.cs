using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.WebControls;

using QuaveRen.Server.Extensibility;
using QuaveRen.Server.Management.Controls.ModelEditorImpl;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Validation;
using QuaveRen.Server.Errors;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// Provides the control to upload report style to the Storage.
    /// </summary>
    public class UploadStyle : TemplatedControl
    {
        /// <summary>
        /// The style list that hosts this control.
        /// </summary>
        private readonly StyleList _styleList;

        /// <summary>
        /// Inits a new instance of the <see cref="UploadStyle"/> class.
        /// </summary>
        public UploadStyle(StyleList styleList)
        {
            if (styleList == null)
                throw new ArgumentNullException("styleList");

            _styleList = styleList;
        }
        
        /// <summary>
        /// Gets a built-in <see cref="ITemplate"/> used to host a set of control contained by the current control at design-time.
        /// </summary>
        /// <returns>A built-in <see cref="ITemplate"/> used to host a set of control contained by the current control at design-time.</returns>
        protected override ITemplate GetDefaultTemplate()
        {
            return new UserTemplate(EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.UploadStyle.ascx"));
        }

        /// <summary>
        /// Sets values to fields of the control in accordance to the current template.
        /// </summary>
        protected override void InitializeTemplate()
        {
            // Callbacks skip the binding, so validators, the icon and the upload handler are wired
            // only on full and partial postbacks.
            if (Page == null || Page.IsCallback)
            {
                return;
            }

            this.With<Image>("_icon", x => x.ImageUrl = _styleList.UploadIconUrl);
            this.With<RegularExpressionValidator>("_nameValidator", x => x.ValidationExpression = InputOutputProcessor.StyleFileValidationExpression);
            this.With<CustomValidator>("_fileValidator", x => x.ServerValidate += OnValidateFile);
            this.With<LinkButton>("_upload", x => x.Click += OnUpload);
            // The panel stays hidden until an upload sets messages and shows it again.
            _styleList.MessagePanel.Visible = false;
        }

        /// <summary>
        /// Handles the OnClick event of the LinkButton control.
        /// </summary>
        private void OnUpload(object sender, EventArgs e)
        {
            var upload = Container.FindControl<FileUpload>("_fileUpload");
            var nameValidator = Container.FindControl<RegularExpressionValidator>("_nameValidator");
            var fileValidator = Container.FindControl<CustomValidator>("_fileValidator");

            // Client validation can be skipped, so both validator states are checked again on the
            // server before storage is touched.
            if (!upload.HasFile || !nameValidator.IsValid || !fileValidator.IsValid)
            {
                return;
            }

            // Path.GetFileName first drops any client path the browser sent, then the extension is
            // removed, so "C:\x\Blue.rdlx-styles" becomes "Blue".
            var name = Path.GetFileNameWithoutExtension(Path.GetFileName(upload.FileName));

            var overrideFile = false;
            var checkbox = Container.FindControl<CheckBox>("_allowOverride");
            // Without the checkbox in the template, an existing style is never overwritten.
            if (checkbox != null)
            {
                overrideFile = checkbox.Checked;
            }

            var validation = StorageDataSource.InsertStyle(name, upload.FileBytes, overrideFile);
            if (validation.HasFatalErrors)
            {
                // A fatal storage error marks the file validator invalid so the upload error
                // message shows beside the field.
                this.With<CustomValidator>(
                    "_fileValidator", 
                    y =>
                        {
                            y.IsValid = false;
                            y.ErrorMessage = SR.UploadStyle_UploadError;
                            y.DataBind();
                        });
            }

            // Messages are shown for both success and failure, so warnings from a good insert
            // still reach the user.
            var messages = validation.Truncate().ToMessages();
            _styleList.MessagePanel.Messages = messages.ToArray();
            _styleList.MessagePanel.Visible = true;

            // The list reloads only after a successful insert.
            if (!validation.HasFatalErrors)
            {
                _styleList.InvalidateDataSource();
            }
        }

        private void OnValidateFile(object source, ServerValidateEventArgs args)
        {
            this.With<FileUpload>("_fileUpload", x =>
            {
                // An empty upload is left valid here; OnUpload rejects it through HasFile.
                if (!x.HasFile)
                {
                    return;
                }

                var styleRegex = new Regex(InputOutputProcessor.StyleFileValidationExpression);
                var validation = new ValidationResult();

                // The same expression as the name validator, run on the server against the posted
                // file name.
                if (!styleRegex.IsMatch(x.FileName))
                {
                    validation.Errors.Add(SR.UploadStyle_FileNameError);
                    validation.HasFatalErrors = true;
                }

                args.IsValid = !validation.HasFatalErrors;

                var messages = validation.Truncate().ToMessages();
                _styleList.MessagePanel.Messages = messages.ToArray();
            });
        }
    }
}
