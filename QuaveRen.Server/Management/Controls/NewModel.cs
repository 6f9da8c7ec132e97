/*
 * Uploads a semantic model file into storage from a Web Forms page. The file name is checked
 * against a regular expression, then the bytes are unzipped and patched, and the model is
 * described to read its id. The model is inserted only when no stored model shares that id or the
 * uploaded name. On a clash, a dialog is shown and the upload is kept in session state and view
 * state, so that a later CreateNewModel or ReplaceModel call can finish the insert with a
 * different overwrite behavior. Every outcome that is not a clash goes through ProcessResult,
 * which fills the owning list's message panel and refreshes the list on success.
 */
using System;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Validation;
using TeslaDb.Common;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Management.Controls.ModelEditorImpl;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Storage;
using QuaveRen.Server.Share;
using QuaveRen.Server.Validation.Describe;
using QuaveRen.Server.Errors;
using Image = System.Web.UI.WebControls.Image;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// Dislpays a view for designing a new model.
    /// </summary>
    public class NewModel : TemplatedControl
    {
        #region Private members

        /// <summary>
        /// The owning list supplies the icon and wizard URLs and the message panel, and its data
        /// source is invalidated after a successful insert.
        /// </summary>
        private readonly ModelList _modelList;
        /// <summary>
        /// Shown by OnUpload when an uploaded model clashes with a stored one.
        /// </summary>
        private ModelAlreadyExistsDialog _modelAlreadyExistsDialog;

        #endregion // Private members

        /// <summary>
        /// Creates a new instance of the <see cref="NewModel"/> class.
        /// </summary>
        public NewModel(ModelList modelList)
        {
            if (modelList == null)
            {
                throw new ArgumentNullException("modelList");
            }

            _modelList = modelList;
        }

        /// <summary>
        /// Gets the control's default template.
        /// </summary>
        protected override ITemplate GetDefaultTemplate()
        {
            return new UserTemplate(EmbeddedResourceManager.GetVirtualPath(
                "QuaveRen.Server.Management.Resources.Templates.NewModel.ascx"));
        }

        /// <summary>
        /// Initializes the template.
        /// </summary>
        protected override void InitializeTemplate()
        {
            // URLs, validators and event handlers are wired only on full requests, not on
            // callbacks or when the control is not on a page.
            if (Page == null || Page.IsCallback)
            {
                return;
            }

            With<Image>("_iconNew", (x) => x.ImageUrl = _modelList.NewModelIconUrl);
            With<Image>("_iconUpload", (x) => x.ImageUrl = _modelList.NewModelIconUrl);
            With<HyperLink>("_generate", (x) => x.NavigateUrl = _modelList.NewModelWizardUrl);
            With<Image>("_commandSeparator", (x) => x.ImageUrl = _modelList.CommandSeparatorUrl);
            // The same expression is applied to the uploaded file name on the server by
            // OnValidateFile.
            With<RegularExpressionValidator>("_nameValidator", (x) => x.ValidationExpression = InputOutputProcessor.SemanticModelFileValidationExpression);
            With<CustomValidator>("_fileValidator", (x) => x.ServerValidate += OnValidateFile);
            With<LinkButton>("_upload", (x) => x.Click += OnUpload);
            With<FileUpload>("_fileUpload", (x) => x.Attributes.Add("accept", ".zip,.datamodel,.xml"));
            // Hidden at each initialization, and made visible again only by ProcessResult.
            _modelList.MessagePanel.Visible = false;
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Created during init so that it is in the control tree before postback handlers such
            // as OnUpload set its properties.
            _modelAlreadyExistsDialog = new ModelAlreadyExistsDialog(this);
            Controls.Add(_modelAlreadyExistsDialog);
        }

        private void OnUpload(object sender, EventArgs e)
        {
            var fupUpload = Container.FindControl<FileUpload>("_fileUpload");
            var nameValidator = Container.FindControl<RegularExpressionValidator>("_nameValidator");
            var fileValidator = Container.FindControl<CustomValidator>("_fileValidator");

            // Returns without any message of its own when no file was posted or either validator
            // failed, because the validators display their own errors.
            if (!fupUpload.HasFile || !nameValidator.IsValid || !fileValidator.IsValid)
            {
                return;
            }

            // For example, a posted name "Sales.model.zip" becomes "Sales.model", and that name is
            // used for the lookup and the insert.
            var name = Path.GetFileNameWithoutExtension(Path.GetFileName(fupUpload.FileName));
            var modelBytes = fupUpload.FileBytes;
            // The call may replace modelBytes through the ref parameter, and its result collects
            // the errors that later calls add to.
            ValidationResult result = SemanticModelCompression.UnzipModel(ref modelBytes);
            if (!result.HasFatalErrors)
            {
                modelBytes = ModelBindingsPatcher.Patch(modelBytes);
            }

            if (!result.HasFatalErrors)
            {
                // Exceptions from describing, looking up or inserting are turned into a fatal
                // error that carries the exception message.
                try
                {
                    var model = DescribeImpl.DescribeDataModel(modelBytes);
                    // Looked up by the model's internal id: idExists is true when a stored model
                    // shares the uploaded model's identity.
                    var storedModelWithSameId = SemanticModelStorageDataSource.Select(model.Id);
                    var idExists = storedModelWithSameId != null;
                    // Looked up by the file name: nameExists is true when a stored model shares the
                    // uploaded name.
                    var storedModels = SemanticModelStorageDataSource.SelectByName(name)
                        .ToList();
                    var nameExists = storedModels.Any();

                    if (idExists || nameExists)
                    {
                        // When both the id and the name match, the model that matched by name is
                        // the one reported in the dialog.
                        var existingModel = nameExists ? storedModels.First() : storedModelWithSameId;

                        _modelAlreadyExistsDialog.IsVisible = true;
                        _modelAlreadyExistsDialog.ModelName = existingModel.Value.Name;

                        // Suppose the upload has id A and name "Sales", and a stored model named
                        // "Sales" has id B; ExistingModelId becomes B. With an id match only, it
                        // becomes A, which is also the stored model's id.
                        ExistingModelId = nameExists ? existingModel.Value.Id : model.Id;
                        ExistingModelName = existingModel.Value.Name;
                        UploadedModelName = name;
                        // The raw upload is kept rather than the patched bytes, so CreateNewModel
                        // and ReplaceModel repeat the unzip and patch steps.
                        UploadedModelBytes = fupUpload.FileBytes;
                        // Returns before ProcessResult, so the message panel stays hidden while
                        // the dialog is open.
                        return;
                    }

                    _modelAlreadyExistsDialog.IsVisible = false;
                    var comment = 
                        string.Format(SR.NewModel_UploadComment, Context.User.Identity.Name);
                    // OverwriteNever is used here because neither lookup found a clash.
                    result = SemanticModelStorageDataSource.InsertModel(null, name, modelBytes, comment, OverwriteBehavior.OverwriteNever);
                }
                catch (Exception ex)
                {
                    result.HasFatalErrors = true;
                    result.Errors.Add(ex.Message);
                }
            }

            if (result.HasFatalErrors)
            {
                // This general message is appended after any specific errors.
                result.Errors.Add(SR.NewModel_ModelCouldNotBeLoaded);
            }

            ProcessResult(result);
        }

        /// <summary>
        /// On fatal errors, marks the file validator invalid. In every case it shows the truncated
        /// messages, and it refreshes the list only on success.
        /// </summary>
        private void ProcessResult(ValidationResult result)
        {
            if (result.HasFatalErrors)
            {
                With<CustomValidator>("_fileValidator", y =>
                {
                    y.IsValid = false;
                    y.ErrorMessage = SR.NewModel_UploadError;
                    y.DataBind();
                });
            }

            var messages =
                ValidationExtension.ToMessages(ValidationExtension.Truncate(result));
            _modelList.MessagePanel.Messages = messages.ToArray();
            _modelList.MessagePanel.Visible = true;

            if (!result.HasFatalErrors)
            {
                _modelList.InvalidateDataSource();
            }
        }

        /// <summary>
        /// When no file was posted, args.IsValid keeps its default and the messages are left as
        /// they were. OnUpload then stops on its own HasFile check.
        /// </summary>
        private void OnValidateFile(object source, ServerValidateEventArgs args)
        {
            With<FileUpload>("_fileUpload", x =>
            {
                    if (!x.HasFile)
                    {
                        return;
                    }

                    var regex = new Regex(InputOutputProcessor.SemanticModelFileValidationExpression);
                    var result = new ValidationResult();
                    if (!regex.IsMatch(x.FileName))
                    {
                        result.Errors.Add(SR.NewModel_FileNameError);
                        result.HasFatalErrors = true;
                    }

                    args.IsValid = !result.HasFatalErrors;
                    // This replaces the panel's messages even when the list is empty, so earlier
                    // messages are cleared on a valid name.
                    _modelList.MessagePanel.Messages = ValidationExtension.ToMessages(ValidationExtension.Truncate(result))
                        .ToArray();
            });
        }

        #region Methods
        /// <summary>
        /// Completes a clashing upload under the uploaded name with OverwriteAlways, using the
        /// bytes that OnUpload stored in the session.
        /// </summary>
        internal void CreateNewModel()
        {
            byte[] modelBytes = UploadedModelBytes;
            var result = SemanticModelCompression.UnzipModel(ref modelBytes);
            if (!result.HasFatalErrors)
            {
                modelBytes =  ModelBindingsPatcher.Patch(modelBytes);
                var comment = 
                    string.Format(SR.NewModel_UploadComment, Context.User.Identity.Name);
                result = SemanticModelStorageDataSource.InsertModel(
                    null, 
                    UploadedModelName, 
                    modelBytes,
                    comment,
                    OverwriteBehavior.OverwriteAlways);
            }
            ProcessResult(result);
        }

        /// <summary>
        /// Completes a clashing upload with OverwriteSameName. It then validates the reports of the
        /// model id that OnUpload recorded.
        /// </summary>
        internal void ReplaceModel()
        {
            byte[] modelBytes = UploadedModelBytes;
            var result = SemanticModelCompression.UnzipModel(ref modelBytes);
            if (!result.HasFatalErrors)
            {
                modelBytes =  ModelBindingsPatcher.Patch(modelBytes);
                var comment = 
                    string.Format(SR.NewModel_ReplaceComment, Context.User.Identity.Name);
                result = SemanticModelStorageDataSource.InsertModel(
                    null,
                    UploadedModelName,
                    modelBytes, 
                    comment,
                    OverwriteBehavior.OverwriteSameName);
                // Runs whenever unzipping succeeded, whatever result the insert returned.
                DeploymentHelper.ValidateReports(ExistingModelId);
            }
            ProcessResult(result);
        }


        /// <summary>
        /// Only the session bytes are cleared; the names and id remain in view state.
        /// </summary>
        internal void ClearSessionVariables()
        {
            UploadedModelBytes = null;
        } 
        #endregion // Methods

        /// <summary>
        /// Kept in the session, so the uploaded file stays on the server between postbacks instead
        /// of travelling to the browser in view state.
        /// </summary>
        private byte[] UploadedModelBytes
        {
            get { return (byte[])Page.Session["NewModel_UploadedModelBytes"]; }
            set { Page.Session["NewModel_UploadedModelBytes"] = value; }
        }

        private string ExistingModelId
        {
            // Returns an empty string when no upload has clashed on this page.
            get { return (string)ViewState["NewModel_ExistingModelId"] ?? string.Empty; }
            set { ViewState["NewModel_ExistingModelId"] = value; }
        }

        private string ExistingModelName
        {
            // Set by OnUpload together with the dialog's model name.
            get { return (string)ViewState["NewModel_ExistingModelName"] ?? string.Empty; }
            set { ViewState["NewModel_ExistingModelName"] = value; }
        }

        private string UploadedModelName
        {
            // The name without extension, taken from the posted file name by OnUpload.
            get { return (string)ViewState["NewModel_UploadedModelName"] ?? string.Empty; }
            set { ViewState["NewModel_UploadedModelName"] = value; }
        }
    }
}
