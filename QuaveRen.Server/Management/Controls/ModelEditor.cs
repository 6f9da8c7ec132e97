/*
 * Hosts an ASP.NET WebForms editor for one semantic model, keeping the model being edited, its
 * stored document envelope, the current user's draft envelope and two dirty flags in session
 * state. OnInit builds the child lists, the property editor and the dialogs. Every child event
 * that changes the model either sets the dirty flag or replaces the session model. OnLoad fetches
 * the envelopes through PrepareModel when none are cached, then adds the toolbar buttons and the
 * dispatcher that picks a property provider. RenderScript hands every child's client expression to
 * the client-side initialize call. The methods marked as commands load, save as a draft, validate,
 * deploy and rename the model in session, and OnPreRender refreshes the toolbar caption and the
 * enabled state of its buttons from those flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using QuaveRen.DataModel.RelationalProvider;
using QuaveRen.DataModel.RelationalProvider.Data;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Management.Controls.Connection;
using QuaveRen.Server.Management.Controls.ModelEditorImpl;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.DsvCompatibilityChecking;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Storage;
using QuaveRen.Server.Validation;
using TeslaDb.Common;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;
using Role = QuaveRen.DataModel.SemanticModeling.Definition.Role;
using Exception = System.Exception;
using ValidationException = QuaveRen.Server.Errors.ValidationException;

namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    public sealed class ModelEditor : CommandBasedCallbackableControl, IStatusProvider, ISemanticModelProvider
    {
        /// <summary>
        /// Values written as the cid attribute of the containers that hold the entity, attribute
        /// and role lists.
        /// </summary>
        private static class CustomId
        {
            public const string EntityList = "entityList";
            public const string AttributeList = "attributeList";
            public const string RoleList = "roleList";
        }

        /// <summary>
        /// Strings returned to the client through the validateResult output of Validate and Deploy,
        /// one for each DeploymentStatus case handled there.
        /// </summary>
        private static class ValidateStatus
        {
            public const string ValidateSuccess = "success";
            public const string ValidateWarning = "warning";
            public const string ValidateError = "error";
        }

        private static class ViewStateKey
        {
            public const string ModelId = "ModelId";
        }

        /// <summary>
        /// These session keys are fixed strings, so every ModelEditor rendered in the same session
        /// reads and writes the same model, envelopes and flags.
        /// </summary>
        private static class SessionKey
        {
            public const string Model = "EditingModel";
            public const string Description = "EditingModel_Description";
            public const string DraftDescription = "EditingModel_DraftDescription";
            public const string Dirty = "EditingModel_IsDirty";
            public const string DraftDirty = "EditingModel_IsDraftDirty";
        }

        private static class Css
        {
            public const string Content = "sw-model-editor-content";
            public const string EntityContent = "sw-model-editor-entity-content";
            public const string WorkingPanel = "sw-model-editor-working-panel";
            public const string Left = "sw-left";
            public const string Right = "sw-right";

            public static class ElementPanel
            {
                public const string Panel = "sw-element-panel";
                public const string EntityList = "sw-entity-list";
                public const string RoleList = "sw-role-list";
                public const string Title = "sw-panel-title";
                public const string AddLink = "sw-add-link";
                public const string Content = "sw-panel-content";
            }

            public static class Toolbar
            {
                /// <summary>
                /// Each value holds two CSS classes separated by a space: the shared toolbar button
                /// class and one class for that button.
                /// </summary>
                public const string Save = "sw-toolbar-button sw-save";
                public const string Validate = "sw-toolbar-button sw-validate";
                public const string Deploy = "sw-toolbar-button sw-deploy";
                public const string Properties = "sw-toolbar-button sw-properties";
            }
        }

        /// <summary>
        /// Read once from Settings when the type is first used, then passed to the client
        /// initialize call as the autosave interval.
        /// </summary>
        private static readonly string AutosaveTimeout = Settings.AutosaveTimeout;
        /// <summary>
        /// Name of the model custom property in which the CommandTimeout property stores its value.
        /// </summary>
        private const string CommandTimeoutPropertyName = "CommandTimeout";
            
        private Toolbar _toolbar;
        private ToolbarButton _deployButton;
        /// <summary>
        /// The deploy and save buttons are created in OnLoad, not OnInit. They are kept here so
        /// UpdateToolbar can enable or disable them.
        /// </summary>
        private ToolbarButton _saveButton;

        private MessagePanelStatusListener _messagePanelListenerAdapter;
        private MessagePanel _messagePanel;
        private CollectionEditor _entityList;
        private AttributeList _attributeList;
        private CollectionEditor _roleList;
        private PropertyEditor _propertyEditor;

        private Dialog _attrRefCollEditorDialog;
        private CollectionEditor _attrRefCollEditor;
        private Dialog _attrRefEditorDialog;
        private AttributeRefEditor _attrRefEditor;
        private Dialog _hiddenFieldsEditorDialog;
        private CollectionEditor _hiddenFieldsEditor;
        private Dialog _fieldSelectorDialog;
        private FieldSelector _fieldSelector;

        private EntityEditor _entityEditor;
        private RoleEditor _roleEditor;
        private AttributeWizard _attributeWizard;
        private AttributeExpressionEditor _attributeEditor;
        private ConnectionBuilderDialog _connectionBuilder;

        /// <summary>
        /// Dialog that asks whether to continue an existing draft. Its Yes button calls the client
        /// _useDraftClick, and its close button is titled No.
        /// </summary>
        private Dialog _useDraftDialog;
        private SecurityFilterEditor _securityFilterEditor;

        /// <summary>
        /// Embedded resource name of the client script for this control.
        /// </summary>
        protected override string ResourceScript
        {
            get { return "QuaveRen.Server.Management.Resources.Scripts.ModelEditor.js"; }
        }

		/// <summary>
		/// Kept in view state so it survives postbacks. Setting it raises ModelDataIsInvalid, so
		/// the next read of Model, ModelDescription or ModelDraftDescription clears the session
		/// copies left by the previous model. The id of the auditing model is refused with
		/// InvalidOperationException.
		/// </summary>
		public string ModelId
		{
			get { return (string) ViewState[ViewStateKey.ModelId]; }
			set
			{
                if (value == AuditConfiguration.SemanticModelId.ToString())
				{
                    throw new InvalidOperationException("Auditing model not editable.");
				}

                ViewState[ViewStateKey.ModelId] = value;
                ModelDataIsInvalid = true;
            }
        }

	    /// <summary>
	    /// Stored as a custom property on the session model rather than in a field. The getter
	    /// returns null when the property is missing or its value is not an int. Assigning null
	    /// when no property exists does nothing and leaves the dirty flag alone. Any other
	    /// assignment removes, adds or updates the property and marks the model dirty. For example,
	    /// setting 30 when no property exists adds CommandTimeout=30.
	    /// </summary>
	    private int? CommandTimeout
	    {
            get
            {
                var timeout = Model.CustomProperties.Find(CommandTimeoutPropertyName);
                if (timeout == null || !(timeout.Value is int))
                {
                    return null;
                }
                return (int)timeout.Value;
            }
            set
            {
                var timeout = Model.CustomProperties.Find(CommandTimeoutPropertyName);
                if (timeout == null && !value.HasValue)
                {
                    return;
                }

                if (!value.HasValue)
                {
                    Model.CustomProperties.Remove(timeout);
                }
                else if (timeout == null)
                {
                    timeout = new CustomProperty(CommandTimeoutPropertyName, value.Value);
                    Model.CustomProperties.Add(timeout);
                }
                else
                {
                    timeout.Value = value.Value;
                }

                IsModelDirty = true;
            }
	    }

		/// <summary>
		/// The control renders as a div element.
		/// </summary>
		protected override HtmlTextWriterTag TagKey
		{
			get { return HtmlTextWriterTag.Div; }
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);

			// Shared by every child whose edits change the current model in place. It ignores the
			// event arguments and only raises the dirty flag.
			EventHandler<ParametrizedEventArgs<string>> entityChangedHandler = (sender, args) => IsModelDirty = true;

			_toolbar = new Toolbar();
            _toolbar.RefreshRequested += (o, evt) => UpdateToolbar();
			Controls.Add(_toolbar);

			_messagePanel = new MessagePanel();
			_messagePanelListenerAdapter = new MessagePanelStatusListener(_messagePanel);
			Controls.Add(_messagePanelListenerAdapter);

			_entityList = new CollectionEditor()
			{
				CssClass = Css.ElementPanel.EntityList,
				HideHeader = true,
				Listener = _messagePanelListenerAdapter
			};
			// A new provider is built on each request from whatever model is in session at that
			// moment.
			_entityList.CollectionProviderRequested += (o, evt) => evt.RequestedItem = new EntitiesProvider(Model);
			_entityList.CollectionUpdated += entityChangedHandler;

			_attributeList = new AttributeList()
			{
				Listener = _messagePanelListenerAdapter
			};
			_attributeList.AttributeDeleted += entityChangedHandler;
		    ((ISemanticModelProviderClient)_attributeList).SemanticModelProvider = this;

			_roleList = new CollectionEditor()
			{
				CssClass = Css.ElementPanel.RoleList,
				HideHeader = true,
				Listener = _messagePanelListenerAdapter
			};
			// The request key must be an entity Guid string; a malformed key makes the Guid
			// constructor throw FormatException.
			_roleList.CollectionProviderRequested += (o, evt) => evt.RequestedItem = new RolesProvider(Model.FindItem<Entity>(new Guid(evt.Key)));
			_roleList.CollectionUpdated += entityChangedHandler;

			_propertyEditor = new PropertyEditor()
			{
				Listener = _messagePanelListenerAdapter
			};
			_propertyEditor.PropertyUpdated += entityChangedHandler;

			_connectionBuilder = new ConnectionBuilderDialog();

			_attrRefCollEditor = new CollectionEditor();
			_attrRefCollEditor.CollectionProviderRequested += (o, evt) =>
			{
				// The key holds two parts joined by '@', and the part after '@' must be an entity
				// Guid. For "x@<guid>", items[0] is "x" and is passed as is. A key with no '@'
				// makes items[1] throw IndexOutOfRangeException.
				var items = evt.Key.Split('@');
				evt.RequestedItem = new AttrRefCollProvider(items[0], Model.FindItem<Entity>(new Guid(items[1])));
			};
			_attrRefCollEditor.CollectionUpdated += entityChangedHandler;

			_attrRefCollEditorDialog = new Dialog()
			{
				ShowStatusBar = true,
				ShowCloseButton = true,
				Width = 400,
				Height = 300,
				Title = Resources.SR.ModelEditor_AttributeReferenceCollectionEditor_Title,
				Content = new Template(x =>
				{
					x.Controls.Add(_attrRefCollEditor);
				}),
				Buttons = 
				{
					new DialogButton
					{
						// The Handler strings are client-side JavaScript expressions, built by
						// prefixing the client instance name of this editor.
						Name = Resources.SR.ModelEditorAddAction,
						Handler = InstanceName + "._showAttrRefEditor()",
					}
				}
			};

			_attrRefEditor = new AttributeRefEditor
			{
				ExpandImageUrl = "Images/CollapseIcon.png",
				CollapseImageUrl = "Images/ExpandIcon.png",
				OneEntitiesImageUrl = "Images/OneEntityNodeImage.png",
				ManyEntitiesImageUrl = "Images/ManyEntitiesNodeImage.png"
			};
			((ISemanticModelProviderClient)_attrRefEditor).SemanticModelProvider = this;

			_attrRefEditorDialog = new Dialog()
			{
				Width = 500,
				Height = 410,
				Title = Resources.SR.ModelEditor_AttributeReferenceEditor_Title,
				Content = new Template(x =>
				{
					x.Controls.Add(_attrRefEditor);
				}),
				Buttons = 
				{
					new DialogButton
					{
						Name = SR.DialogButton_Ok,
						Handler = InstanceName + "._addAttrRef()",
					},
					new DialogButton
					{
						Name = SR.DialogButton_Close,
						Handler = InstanceName + "._closeAttrRefEditor()",
					}
				}
			};

			_hiddenFieldsEditor = new CollectionEditor();
			_hiddenFieldsEditor.CollectionProviderRequested += (o, evt) =>
			{
				var key = evt.Key;
				// For this editor the request key is the Guid of a role.
				Role role = Model.FindItem<Role>(new Guid(key));
				evt.RequestedItem = new HiddenFieldsProvider(role);
			};
			_hiddenFieldsEditor.CollectionUpdated += entityChangedHandler;

			_hiddenFieldsEditorDialog = new Dialog()
			{
				ShowStatusBar = true,
				ShowCloseButton = true,
				Width = 400,
				Height = 300,
				Title = SR.ModelEditor_HiddenFields_Title,
				Content = new Template(x =>
				{
					x.Controls.Add(_hiddenFieldsEditor);
				}),
				Buttons = {
					new DialogButton
					{
						Name = Resources.SR.ModelEditorAddAction,
						Handler = InstanceName + "._showFieldRefEditor()",
					}
				}
			};

            _fieldSelector = new FieldSelector() { RoleListCss = Css.ElementPanel.RoleList };
		    ((ISemanticModelProviderClient)_fieldSelector).SemanticModelProvider = this;

			_fieldSelectorDialog = new Dialog()
			{
				Width = 500,
				Height = 410,
				Title = SR.ModelEditor_SelectField_Title,
				Content = new Template(x =>
				{
					x.Controls.Add(_fieldSelector);
				}),
				Buttons =
				{
					new DialogButton
					{
						Name = SR.DialogButton_Ok,
						Handler = InstanceName + "._addHiddenField()",
					},
					new DialogButton
					{
						Name = SR.DialogButton_Close,
						Handler = InstanceName + "._closeFieldSelector()",
					}
				}
			};

			// Used by child editors that return a whole new SemanticModel. The new model replaces
			// the one in session, and the dirty flag is set.
			var semanticModelChangedHandler = new EventHandler<ParametrizedEventArgs<SemanticModel>>((sender, args) =>
			{
				Model = args.Parameter;
				IsModelDirty = true;
			});

			_attributeWizard = new AttributeWizard(this);
			_attributeWizard.ModelUpdated += semanticModelChangedHandler;

			// The expression editor is created through a factory. Its Dialog is added to the
			// container separately, further below.
			_attributeEditor = AttributeExpressionEditor.CreateDialog(this);
			_attributeEditor.ModelUpdated += semanticModelChangedHandler;

			_entityEditor = new EntityEditor(this)
			{
				VerifyImageUrl = "Images/VerifyImage.png",
				VerificationSuccessfulImageUrl = "Images/VerificationSuccessfulImage.png",
				VerificationFailedImageUrl = "Images/VerificationFailedImage.png",
				ObtainColumnsImageUrl = "Images/ObtainColumnsImage.png",
				ObtainDataImageUrl = "Images/ObtainDataImage.png",
				SelectTableImageUrl = "Images/SelectItem.png"
			};
			_entityEditor.EditComplete += semanticModelChangedHandler;

			_roleEditor = new RoleEditor(this)
			{
				SelectRelationImageUrl = "Images/SelectItem.png",
			};
			_roleEditor.ModelUpdated += semanticModelChangedHandler;

			_useDraftDialog = new Dialog
			{
				ShowStatusBar = false,
                ShowCloseButton = true,
                CloseButtonTitle = SR.DialogButton_No,

				Width = 400,
				Height = 160,
				Title = SR.ModelEditorContinueDraftDialogTitle,
				Content = new Template(x =>
                {
                    var panel = new Panel { CssClass = "sw-use-draft-message-editor" };
                    panel.Controls.Add(SR.ModelEditorContinueDraftDialogHint.AsLabel());
					x.Controls.Add(panel);
				}),
				Buttons =
                {
                    new DialogButton
                    {
                        Name = SR.DialogButton_Yes,
                        Handler = InstanceName + "._useDraftClick()",
                    }
				}
			};

			_securityFilterEditor = new SecurityFilterEditor(this);
			_securityFilterEditor.ModelUpdated += semanticModelChangedHandler;

		    // Layout: the entity panel on the left, then the entity content holding the attribute
		    // and role panels on the right plus the working panel. A clearing div follows, then
		    // the dialogs.
		    var container = new Container(Css.Content);

			#region Entity list

			var entityPanel = new Container(Css.ElementPanel.Panel + " " + Css.Left);
			// Entity title bars get Add and Edit. Only the entity Add link is visible at first;
			// see TitleBar.RenderAction.
			entityPanel.Controls.Add(new TitleBar(InstanceName, SR.ModelEditorEntityListTitle, ItemType.Entity, ActionType.Add, ActionType.Edit));
			entityPanel.Controls.Add(new Container(Css.ElementPanel.Content, CustomId.EntityList)
			{
				Controls = { _entityList }
			});
			container.Controls.Add(entityPanel);

			#endregion

			var entityContent = new Container(Css.EntityContent);

			#region Attribute list

			var attributePanel = new Container(Css.ElementPanel.Panel + " " + Css.Right);
			// The Regenerate action renders a client call to _regenerate('attribute',
			// 'variations'), which is the only argument pair the Regenerate command acts on.
			attributePanel.Controls.Add(new TitleBar(InstanceName, SR.ModelEditorAttributeListTitle, ItemType.Attribute, ActionType.Regenerate, ActionType.Add, ActionType.Edit));
			attributePanel.Controls.Add(new Container(Css.ElementPanel.Content, CustomId.AttributeList)
			{
				Controls = { _attributeList }
			});
			attributePanel.Controls.Add(new TitleBar(InstanceName, SR.ModelEditorRelationListTitle, ItemType.Role, ActionType.Add, ActionType.Edit));
			attributePanel.Controls.Add(new Container(Css.ElementPanel.Content, CustomId.RoleList)
			{
				Controls = { _roleList }
			});
			entityContent.Controls.Add(attributePanel);

			#endregion

			// The working panel holds the property editor and the dialogs that edit collections
			// inside entities and roles.
			entityContent.Controls.Add(new Container(Css.WorkingPanel)
			{
				Controls =
				{
					_propertyEditor,
					
					_attrRefCollEditorDialog,
					_attrRefEditorDialog,

					_hiddenFieldsEditorDialog,
					_fieldSelectorDialog,

                    _securityFilterEditor
				}
			});
			container.Controls.Add(entityContent);

			var clearDiv = new HtmlGenericControl("div");
			// clear:both makes the content after this div start below any floated panels before
			// it.
			clearDiv.Attributes.Add("style", "clear:both;margin:0;padding:0;");

			container.Controls.AddRange(new Control[]
			{
				clearDiv,

				_roleEditor,
				_entityEditor,
				_attributeWizard,
                _attributeEditor.Dialog,
				_connectionBuilder,
                
                _useDraftDialog
			});

			Controls.Add(container);
			// The message panel is added after the main container. Its listener adapter was added
			// near the top, so the child lists can report status to it.
			Controls.Add(_messagePanel);
		}

		protected override void OnLoad(EventArgs e)
		{
            // ModelDescription is null on the first request for a model, and after a ModelId
            // change once ValidateModelData has cleared the session copies. In those cases
            // PrepareModel fetches the envelopes again before base.OnLoad runs.
            if (ModelDescription == null)
            {
                PrepareModel();
            }

			base.OnLoad(e);

			// The toolbar buttons are added on every load. The deploy and save buttons are kept in
			// fields so UpdateToolbar can switch them on and off.
			var buttons = _toolbar.Buttons;
			buttons.AddRange(new[]
            {
                _deployButton = new ToolbarButton
                {
                    ID = "deploy",
                    ToolTip = SR.ModelEditorSaveAndPublishButtonTooltip,
                    CssClass = Css.Toolbar.Deploy,
                    OnClick = InstanceName + "._deployModel(arguments[0])"
                },
                _saveButton = new ToolbarButton
                {
                    ID = "save",
                    ToolTip = SR.ModelEditorSaveDraftButtonTooltip,
                    CssClass = Css.Toolbar.Save,
                    OnClick = InstanceName + "._saveDraft(arguments[0])"
                },
                new ToolbarButton
                {
                    ID = "validate",
                    ToolTip = SR.ModelEditorValidateButtonTooltip,
                    CssClass = Css.Toolbar.Validate,
                    OnClick = InstanceName + "._validateModel(arguments[0])"
                },
                new ToolbarButton
                {
                    ID = "properties",
                    ToolTip = SR.ModelEditorShowPropertiesButtonTooltip,
                    CssClass = Css.Toolbar.Properties,
                    OnClick = InstanceName + "._showProperties(arguments[0])"
                },
            });

			// Chooses a property provider from the request key. The literal "model" selects the
			// model-level properties. Any other key must be the Guid of an entity, attribute or
			// role in the session model; anything else throws NotSupportedException. The string
			// arguments are client function names that the providers render into their editors.
			_propertyEditor.PropertyProviderRequested += (o, evt) =>
			{
				var id = evt.Key;
				if (id == "model")
				{
					evt.RequestedItem = new ModelPropertyProvider(this);
					return;
				}

				var item = Model.FindItem<BindableItem>(new Guid(evt.Key));
				if (item is Entity)
				{
					evt.RequestedItem =
						new EntityPropertyProvider((Entity)item, InstanceName + "._editAttrRefCol", InstanceName + "._selectItem"
                        , InstanceName + "._editSecurityFilter", InstanceName + "._removeSecurityFilter");
				}
				else if (item is Attribute)
				{
					evt.RequestedItem = new AttributePropertyProvider((Attribute)item);
				}
				else if (item is Role)
				{
					evt.RequestedItem = new RolePropertyProvider((Role)item, InstanceName + "._selectItem", InstanceName + "._editHiddenFieldCol");
				}
				else
				{
					throw new NotSupportedException(string.Format("Unable to find item by specified guid '{0}'.", evt.Key));
				}
			};
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);

            // Runs at pre-render so the caption and the button states match the session flags at
            // that point.
            UpdateToolbar();
		}

		protected override void RenderScript()
		{
			base.RenderScript();

		    // The editedBy label and the draft check both use the name of the current storage
		    // user.
		    var userName = ServiceFactory.Get<RestStorageClient>().GetCurrentUser().Name;
		    string editedBy = string.Format("(Edited by {0})", userName);

			// create and register initialization script

			ScriptExpression init = this
				.ToExpression()
				.Invoke("initialize",
						new Const { Type = typeof(string), Value = editedBy },
                        new Const { Value = HasDraft(ModelDescription.Value.Id, userName).ToString().ToLower() },
						new Const { Value = AutosaveTimeout },
						_toolbar.ToExpression(),
						_entityList.ToExpression(),
						_attributeList.ToExpression(),
						_roleList.ToExpression(),
						_propertyEditor.ToExpression(),
						_attrRefCollEditor.ToExpression(),
						_attrRefCollEditorDialog.ToExpression(),
						_attrRefEditor.ToExpression(),
						_attrRefEditorDialog.ToExpression(),
						_attributeWizard.ToExpression(),
						_roleEditor.ToExpression(),
						_entityEditor.ToExpression(),
						_attributeEditor.ToExpression(),
						_connectionBuilder.ToExpression(),
						_hiddenFieldsEditor.ToExpression(),
						_hiddenFieldsEditorDialog.ToExpression(),
						_fieldSelector.ToExpression(),
						_fieldSelectorDialog.ToExpression(),
						_messagePanel.ToExpression(),
                        _useDraftDialog.ToExpression(),
                        _securityFilterEditor.ToExpression());

			Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", ScriptWriter.Write(init), true);
		}

        /// <summary>
        /// Opens a document session only for the lookup and disposes it afterwards. Returns true
        /// when a draft exists for this model id and user name.
        /// </summary>
        internal static bool HasDraft(string modelId, string userName)
        {
            using (var session = ServiceFactory.Get<IDocumentSession>())
            {
                return session.FindModelDraft(modelId, userName) != null;
            }
        }

		/// <summary>
		/// Exposes the message panel adapter to the client. Assigned values are ignored.
		/// </summary>
		[ClientProperty("Listener")]
		public IStatusListener Listener
		{
			get { return _messagePanelListenerAdapter; }
			set { }
		}

		#region Commands

		/// <summary>
		/// An empty sessionkey clears the entity's default security filter. Otherwise the
		/// AttributeReference stored in session under that key becomes the filter, and the cast
		/// throws if the entry holds another type. The session entry is removed afterwards, and the
		/// model is marked dirty in both cases.
		/// </summary>
		[Command]
		internal void SetSecFilter(string entityid, string sessionkey)
		{
            Model.FindItem<Entity>(new Guid(entityid)).DefaultSecurityFilter = string.IsNullOrEmpty(sessionkey) ?
                null :
                (AttributeReference)Page.Session[sessionkey];
            
			Page.Session.Remove(sessionkey);
			IsModelDirty = true;
		}

		/// <summary>
		/// When the caller declines the draft and one exists, the draft is deleted from storage and
		/// forgotten before loading. After that, the draft is loaded if it still exists, otherwise
		/// the published model is loaded.
		/// </summary>
		[Command]
		internal void Load(bool useDraft)
		{
			if (!useDraft && ModelDraftDescription != null)
			{
				SemanticModelStorageDataSource.Delete(ModelDraftDescription);
				ModelDraftDescription = null;
			}

			SemanticModel loadedModel = ModelDraftDescription != null
				? SemanticModelStorageDataSource.Load<ModelDraft>(ModelDraftDescription)
				: SemanticModelStorageDataSource.Load<Model>(ModelDescription);

			if (loadedModel == null)
			{
				// A missing document raises an error to the caller instead of leaving a null model
				// in session.
				throw new Exception("The model was not found. Possibly the model was deleted.");
			}

			Model = loadedModel;
			// IsModelDirty also writes the draft-dirty flag, so IsModelDraftDirty has to be reset
			// after it. A freshly loaded model matches its stored copy. It is marked as differing
			// from the published model only when useDraft is true, and that holds even if no draft
			// existed.
			IsModelDirty = useDraft;
			IsModelDraftDirty = false;
		}

        [Command]
        internal void Save(
            ref bool autosaveMode,
            out string validateMessages)
        {
            // An empty string means no messages. It is also the result when there is nothing to
            // save.
            validateMessages = "";

            if (!IsModelDraftDirty)
            {
                return;
            }

            try
            {
                // Unique constraints that no foreign key refers to are removed before saving; see
                // RemoveUnusedConstraints.
                RemoveUnusedConstraints(Model);

                // SaveDraft receives the existing draft envelope, which may be null, together with
                // the model envelope. Its result becomes the draft envelope used from then on.
                ModelDraftDescription = SemanticModelStorageDataSource.SaveDraft(ModelDraftDescription, ModelDescription, Model);
                IsModelDraftDirty = false;
            }
            catch (ValidationException exception)
            {
                // Validation errors are serialized as error messages. The draft-dirty flag stays
                // set, so the next save tries again.
                validateMessages = MessagePanel.SerializeMessages((from e in exception.Result.Errors select new Message { MessageType = MessageType.Error, Text = e }).ToArray());
            }
        }

		[Command]
        internal void RenameModel(string newName)
		{
        	// Names that fail the shared resource-name pattern are rejected before anything
        	// changes.
        	if (!Regex.IsMatch(newName, InputOutputProcessor.ResourceNameValidationExpression))
			{
                throw new Exception(SR.ResourceNameValidationErrorMessage);
			}

            // An unchanged name returns early, so nothing is committed and the dirty flag stays as
            // it was.
            if (ModelDescription.Value.Name == newName)
            {
                return;
            }

            ModelDescription.Value.Name = newName;
			// The new name is committed to the stored model document at once, separately from
			// saving the model body.
			ModelDescription.CommitChanges();

			IsModelDirty = true;
		}

		[Command]
        internal void Validate(
			out string validateResult,
			out string validateResultNote,
			out string validateMessages)
		{
            // Unlike Save and Deploy, this command does not remove unused constraints before
            // validating.
            var result = DeploymentHelper.Validate(ModelDescription.Value.Name, Model);
            validateResult = "";
		    
            // A status not listed here leaves validateResult as the empty string.
            switch (result.Status)
            {
                case DeploymentStatus.Error:
                    validateResult = ValidateStatus.ValidateError;
		            break;
                case DeploymentStatus.Warning:
                    validateResult = ValidateStatus.ValidateWarning;
		            break;
                case DeploymentStatus.Success:
                    validateResult = ValidateStatus.ValidateSuccess;
		            break;
		    }

            validateResultNote = result.ResumeNote;
            validateMessages = MessagePanel.SerializeMessages(result.Messages);
		}

		[Command]
		internal void Deploy(
            [Optional]string comment,
			out string validateResult,
			out string validateResultNote,
			out string validateMessages)
		{
			// Unused unique constraints are removed from the session model before deploying, as in
			// Save.
			RemoveUnusedConstraints(Model);

			var result = DeploymentHelper.Deploy(Model, ModelDescription.Value.Id, ModelDescription.Value.Name, comment);
			validateResult = "";

			// Assigning IsModelDirty false also clears the draft-dirty flag, so the save button is
			// disabled along with deploy.
			Action resetToActual = () =>
			{
				// we reset draft only on successful deploy.
				if (ModelDraftDescription != null)
				{
					SemanticModelStorageDataSource.Delete(ModelDraftDescription);
					ModelDraftDescription = null;
				}

				if (result.Model != null)
				{
					// model can have been mutated in deployment validation process, and can have at least model ID changed 
					Model = result.Model;
				}

				// model and draft are the same now
				IsModelDirty = false;
			};

			// On Error the draft, the session model and both dirty flags are left unchanged. Only
			// Warning and Success reset to the deployed state.
			switch (result.Status)
			{
				case DeploymentStatus.Error:
					validateResult = ValidateStatus.ValidateError;
					break;
				case DeploymentStatus.Warning:
					validateResult = ValidateStatus.ValidateWarning;
					resetToActual();
					break;
				case DeploymentStatus.Success:
					validateResult = ValidateStatus.ValidateSuccess;
					resetToActual();
					break;
			}

			validateResultNote = result.ResumeNote;
			validateMessages = MessagePanel.SerializeMessages(result.Messages);
		}

		[Command]
        internal void Regenerate(string itemType, string itemId, string actionType)
		{
			// Only the attribute variations action is handled; any other item type or action type
			// is ignored.
			if (itemType != "attribute" || actionType != "variations")
			{
				return;
			}

		    if (string.IsNullOrEmpty(itemId))
		        return;

		    var attributeId = new Guid(itemId);

            var attribute = SemanticModel.FindItem<Attribute>(attributeId);
		    // The existing variations are cleared on the session model first. The model returned
		    // by GenerateVariations then replaces it.
		    attribute.Variations.Clear();

            Model = SemanticModelDataSource.GenerateVariations(SemanticModel, attribute);
			IsModelDirty = true;
		}

		[Command]
		internal void UpdateConnectionString(string connectionString)
		{
			// Assumes the model uses a relational data source view and edits only its first data
			// source.
			var dsv = (RelationalDataSourceView)Model.DataSourceView;
			var dataSource = (RelationalDataSource)dsv.DataSources[0];

			// The compatibility check runs against the connection string with its tokens replaced,
			// but the stored value keeps the tokens. If the check throws, the data source and the
			// dirty flag are left unchanged.
			var tokenReplaced = ConnectionStringFacility.ReplaceTokens(connectionString);
			ValidateDsvCompatibility(Model, dsv, tokenReplaced, CommandTimeout);
			dataSource.ConnectionString = connectionString;

			IsModelDirty = true;
		}

		#endregion

		#region Class: ModelPropertyProvider

		/// <summary>
		/// Supplies the model-level rows of the property editor: name, command timeout and
		/// connection string. Each setter goes back through the editor's own members.
		/// </summary>
		private sealed class ModelPropertyProvider : IPropertyProvider
		{
			#region Class: ConnectionStringEditor

			/// <summary>
			/// Adds a "wizard" button to the connection string row. Its handler calls the given
			/// client function with the textarea or input inside the nearest ancestor element that
			/// has a property attribute, found with jQuery.
			/// </summary>
			private sealed class ConnectionStringEditor : ICustomEditor
			{
				private readonly string _call;

			    public ConnectionStringEditor(string call)
				{
					_call = call;
				}

				public string RenderValue(object value)
				{
					// Returning null here, together with IsExtension true, adds only the button;
					// the editor keeps its own way of showing the value.
					return null;
				}

			    public bool IsExtension
			    {
			        get { return true; }
			    }

			    public IEnumerable<DialogButton> RequestButtons(object value)
				{
					return new List<DialogButton>
						   {
							   new DialogButton
							   {
								   Name = "wizard",
								   Handler = _call + "($(this).parents('*[property]').find('textarea,input'));",
							   }
						   };
				}
			}

			#endregion

			private readonly ModelEditor _editor;

			public ModelPropertyProvider(ModelEditor editor)
			{
				_editor = editor;
			}

			public IEnumerable<IPropertyDescription> Properties
			{
				get
				{
					yield return new CallbackablePropertyDescription(SR.ModelPropertyModelNameLabel, typeof(string), () => _editor.ModelDescription.Value.Name, (name) => _editor.RenameModel(name))
					{
						Description = SR.ModelPropertyModelNameDescription
					};

					// An empty string removes the timeout. Other text must parse as an Int32, so
					// "45" stores 45 and "abc" throws InvalidOperationException. TryParse accepts
					// a sign, so "-5" is stored as -5.
					yield return new CallbackablePropertyDescription(SR.ModelPropertyCommandTimeoutLabel, typeof(int), () => _editor.CommandTimeout, timeoutString =>
					{
						if (String.IsNullOrEmpty(timeoutString))
						{
							_editor.CommandTimeout = null;
							return;
						}

                        int timeoutParsed;
						if (Int32.TryParse(timeoutString, out timeoutParsed))
						{
							_editor.CommandTimeout = timeoutParsed;
						}
						else
						{
							throw new InvalidOperationException(SR.InvalidTimeout);
						}
					})
					{
						Description = SR.ModelPropertyCommandTimeoutDescription
					};

					// The first data source is read when the properties are enumerated, and the
					// getter below captures that object.
					var ds = _editor.Model.DataSourceView.DataSources[0];

					// String.Compare with no options is case-sensitive, so only the exact text
					// SQLITE shows the read-only "N/A" row with no setter.
					if (String.Compare(ds.Provider, "SQLITE") == 0)
					{
						yield return new CallbackablePropertyDescription(
							SR.ModelPropertyConnectionStringLabel,
							typeof(string),
							() => "N/A",
							null);
					}
					else
					{
						yield return new CallbackablePropertyDescription(
							SR.ModelPropertyConnectionStringLabel,
							typeof(string),
							() => ds.ConnectionString,
							(connection) => _editor.UpdateConnectionString(connection))
						{
							CustomEditor = new ConnectionStringEditor(_editor.InstanceName + "._showBuilder")
						};
					}
				}
			}
		}

        #endregion

		#region Class: MessagePanelStatusListener

		/// <summary>
		/// Keeps Message and State in view state, so both survive postbacks. On render it registers
		/// a client init call that is passed the message panel's instance name, then serializes its
		/// client properties.
		/// </summary>
		[DefaultProperty("Message"), ToolboxItem(false)]
		private sealed class MessagePanelStatusListener : ClientControl, IStatusListener
		{
			private MessagePanel _messagePanel;

			public MessagePanelStatusListener(MessagePanel messagePanel)
			{
				_messagePanel = messagePanel;
			}
			#region Overrides of ClientControl

			[DefaultValue(""), ClientProperty("Message"), Category("Appearance")]
			public string Message
			{
				get { return ViewState["Message"] as string ?? ""; }
				set { ViewState["Message"] = value; }
			}

			[DefaultValue(StatusListenerState.None), ClientProperty("State"), Category("Appearance")]
			public StatusListenerState State
			{
				get { return ViewState["State"] == null ? StatusListenerState.None : (StatusListenerState)ViewState["State"]; }
				set { ViewState["State"] = value; }
			}

			protected override string ResourceScript
			{
				get { return "QuaveRen.Server.Management.Resources.Scripts.MessagePanelStatusListener.js"; }
			}

			protected override void RenderScript()
			{
				base.RenderScript();

			    string initScript = String.Format("{0}.init({1}, {2});", InstanceName, _messagePanel.InstanceName, 3);
			    Page.ClientScript.RegisterClientScriptBlock(GetType(), "init:" + InstanceName, initScript, true);
			    
				ClientPropertiesSerializer.Serialize(Page.ClientScript, this);
			}

			#endregion
		}

		#endregion

		#region Class: Container

		/// <summary>
		/// Plain div with an optional class attribute and an optional cid attribute; each is
		/// written only when its value is not null or empty.
		/// </summary>
		private sealed class Container : HtmlContainerControl
		{
			public Container(string cssClass)
				: base("div")
			{
				if (!String.IsNullOrEmpty(cssClass))
				{
					Attributes["class"] = cssClass;
				}
			}

			public Container(string cssClass, string cid)
				: this(cssClass)
			{
				if (!String.IsNullOrEmpty(cid))
				{
					Attributes["cid"] = cid;
				}
			}
		}

		#endregion

		#region Class: TitleBar

        /// <summary>
        /// The lower-cased name becomes both the item attribute and the item argument in the client
        /// calls; Role, for example, becomes "role".
        /// </summary>
        private enum ItemType
        {
            Entity,
            Attribute,
            Role
        }

        private enum ActionType
        {
            Add,
            Edit,
            Regenerate
        }

		/// <summary>
		/// Renders a panel title: one clickable div for each action, in the order given, followed
		/// by the label text.
		/// </summary>
		private sealed class TitleBar : Control
		{
			private readonly string _modelEditorInstance;
			private readonly string _label;
		    private readonly ItemType _itemType;
			private readonly ActionType[] _actions;

		    public TitleBar(string modelEditorInstance, string label, ItemType itemType, params ActionType[] actions)
			{
				_modelEditorInstance = modelEditorInstance;
				_label = label;
				_itemType = itemType;
				_actions = actions;
			}

			protected override void Render(HtmlTextWriter writer)
			{
				writer.WriteLine("<div class={0}>", Css.ElementPanel.Title);

				foreach (var action in _actions)
				{
					RenderAction(writer, action);
				}

				writer.WriteLine(string.Format("{0}</div>", _label));
			}

			private void RenderAction(HtmlTextWriter writer, ActionType actionType)
			{
			    var itemName = _itemType.ToString().ToLower();

			    // Entity actions read the id from the client EntityId(), and attribute and role
			    // actions from SelectedItemId().
			    var itemIdPredicate = (_itemType == ItemType.Entity) ?
					String.Format("{0}.EntityId()", _modelEditorInstance) :
					String.Format("{0}.SelectedItemId()", _modelEditorInstance);

				string actionName;
				string actionOnClick;
				string actionTitle;
			    // Example: an attribute Edit renders the onclick
			    // "<instance>._editItem('attribute', <instance>.SelectedItemId());". Regenerate
			    // always targets attribute variations, whatever the item type.
			    switch (actionType)
			    {
			        case ActionType.Add:
			            actionName = "add";
			            actionTitle = Resources.SR.ModelEditorAddAction;
			            actionOnClick = String.Format("{0}._addItem('{1}');", _modelEditorInstance, itemName);
			            break;
			        case ActionType.Edit:
			            actionName = "edit";
			            actionTitle = Resources.SR.ModelEditorEditAction;
			            actionOnClick = String.Format("{0}._editItem('{1}', {2});", _modelEditorInstance, itemName, itemIdPredicate);
			            break;
			        case ActionType.Regenerate:
			            actionName = "regenerate";
			            actionTitle = Resources.SR.ModelEditorRegenerateAction;
			            actionOnClick = String.Format("{0}._regenerate('attribute', 'variations');", _modelEditorInstance);
			            break;
			        default:
			            throw new ArgumentOutOfRangeException("actionType");
			    }

                // Only the entity Add link is visible when rendered; every other action link
                // starts hidden with an inline style.
                string visiblityTemplate = (_itemType == ItemType.Entity && actionType == ActionType.Add) ? "" : "style='display: none'";

                // The placeholders are out of order: {4} places the visibility style before
                // onclick, and {5} supplies the link text.
                writer.WriteLine("<div class='{0}' {4} onclick=\"{1}\" action='{2}' item='{3}'>{5}</div>",
                                 Css.ElementPanel.AddLink, actionOnClick, actionName, itemName, visiblityTemplate, actionTitle);
			}
		}

		#endregion

		#region Data layer

		/// <summary>
		/// Builds a copy of the first data source using the new connection string and generates a
		/// data source view from it with the given timeout. The checker then compares that view
		/// with the current one, using the model's procedure parameters and the new view's
		/// procedure columns.
		/// </summary>
		internal static void ValidateDsvCompatibility(SemanticModel model, RelationalDataSourceView currentDsv, string newDsvConnectionString, int? timeout)
		{
			var newDataSource = ((RelationalDataSource)currentDsv.DataSources[0]).Clone();
			newDataSource.ConnectionString = newDsvConnectionString;

			RelationalDataSourceView newDsv;
			try
			{
				newDsv = DataSourceViewManager.GenerateDataSourceView(newDataSource, timeout, false, false, null);
			}
			catch (GenerationException ex)
			{
				var description = Resources.SR.ModelEditor_DatabaseProcessingFailed;

				// The inner error's newlines become <br/>, so a message "a" NewLine "b" is shown
				// as "a<br/>b" after the fixed failure text.
				if (ex.InnerException != null)
					description = description + Resources.SR.ModelEditor_DatabaseProcessingFailDetails + "<br/>" +
								  ex.InnerException.Message.Replace(System.Environment.NewLine, "<br/>");

				throw new Exception(description, ex);
			}

			var dsvCompatibilityChecker = new DsvCompatibilityChecker(new ProcedureParametersProvider(model),
				new ProcedureColumnsProvider(newDsv));

			dsvCompatibilityChecker.Check(currentDsv, newDsv, timeout);
		}

        #endregion

		#region Drafts

        /// <summary>
        /// Collects every unique constraint in the view and removes those that no foreign key
        /// refers to. For example, if table A holds U1 and U2 and a foreign key in B refers to U1,
        /// only U2 is removed. Removal is attempted on every table for each unreferenced
        /// constraint, and the view is then assigned back to the model.
        /// </summary>
        private static void RemoveUnusedConstraints(SemanticModel model)
        {
            var dsv = (RelationalDataSourceView)model.DataSourceView;

            var unique = new HashSet<UniqueConstraint>(dsv.Tables.SelectMany(x => x.Constraints).OfType<UniqueConstraint>());
            var foreign = new HashSet<UniqueConstraint>(dsv.Tables.SelectMany(x => x.ForeignKeyConstraints).OfType<ForeignKeyConstraint>().Select(o => o.UniqueConstraint));
            var unconstrained = unique.Except(foreign).ToList();
            
            if (unconstrained.Count > 0)
            {
                foreach (var table in dsv.Tables)
                {
                    for (var i = 0; i < unconstrained.Count; i++)
                    {
                        table.Constraints.Remove(unconstrained[i]);
                    }
                }

                model.DataSourceView = dsv;
            }
        }

        #endregion

		#region Session variables

		/// <summary>
		/// Stored in view state; a missing entry converts to false.
		/// </summary>
		private bool ModelDataIsInvalid
		{
            get { return Convert.ToBoolean(ViewState["ModelDataIsInvalid"]); }
            set { ViewState["ModelDataIsInvalid"] = value; }
		}

		/// <summary>
		/// Every read first runs ValidateModelData, so a pending ModelId change clears the session
		/// copy before it can be returned. The setter skips that check.
		/// </summary>
		private SemanticModel Model
		{
			get
			{
                ValidateModelData();
				return (SemanticModel) Page.Session[SessionKey.Model];
			}
			set { Page.Session[SessionKey.Model] = value; }
		}

		private IDocumentEnvelope<Model> ModelDescription
		{
			get
			{
                ValidateModelData();
				return (IDocumentEnvelope<Model>) Page.Session[SessionKey.Description];
			}
			set { Page.Session[SessionKey.Description] = value; }
		}

		private IDocumentEnvelope<ModelDraft> ModelDraftDescription
		{
			get
			{
                ValidateModelData();
				return (IDocumentEnvelope<ModelDraft>) Page.Session[SessionKey.DraftDescription];
			}
			set { Page.Session[SessionKey.DraftDescription] = value; }
		}

		/// <summary>
		/// Writing sets both flags to the same value: any edit marks the draft as needing a save,
		/// and clearing this flag clears both. A missing entry reads as false.
		/// </summary>
		private bool IsModelDirty
		{
            get { return (bool?)Page.Session[SessionKey.Dirty] ?? false; }
			set
			{
				Page.Session[SessionKey.Dirty] = value;
				Page.Session[SessionKey.DraftDirty] = value;
			}
		}

		/// <summary>
		/// Kept apart from IsModelDirty, so Save can clear only this flag while the model still
		/// differs from the published one.
		/// </summary>
		private bool IsModelDraftDirty
		{
            get { return (bool?)Page.Session[SessionKey.DraftDirty] ?? false; }
			set { Page.Session[SessionKey.DraftDirty] = value; }
		}

		#endregion

		#region Private: PrepareModel, UpdateToolbar

        /// <summary>
        /// Requires a session, a ModelId and an existing stored model, and throws
        /// InvalidOperationException otherwise. When the user has a draft, the draft's name is
        /// copied onto the in-session model document so the caption shows the draft name. The model
        /// body is not loaded here; the Load command loads it.
        /// </summary>
        private void PrepareModel()
        {
            if (Page == null || Page.Session == null)
            {
                throw new InvalidOperationException("Session does not exist.");
            }

            if (String.IsNullOrEmpty(ModelId))
            {
                throw new InvalidOperationException("Model is not initalized.");
            }
            var modelDescription = SemanticModelStorageDataSource.Select(ModelId);
            if (modelDescription == null)
            {
                throw new InvalidOperationException("Model could not be found.");
            }

            var userName = ServiceFactory.Get<RestStorageClient>().GetCurrentUser().Name;

            IDocumentEnvelope<ModelDraft> modelDraftDescription = null;
            if (HasDraft(modelDescription.Value.Id, userName))
            {
                modelDraftDescription = SemanticModelStorageDataSource.SelectDraft(ModelId, userName);
                modelDescription.Value.Name = modelDraftDescription.Value.Name;
            }

            ModelDescription = modelDescription;
            ModelDraftDescription = modelDraftDescription;

        }

        /// <summary>
        /// A one-shot reset that clears the cached model and both envelopes, then lowers the flag.
        /// The property setters used here do not call this method, so the reset does not recurse.
        /// </summary>
        private void ValidateModelData()
        {
            if (ModelDataIsInvalid)
            {
                Model = null;
                ModelDescription = null;
                ModelDraftDescription = null;

                ModelDataIsInvalid = false;
            }
        }

		private void UpdateToolbar()
		{
            // An asterisk is added to the model name whenever the model differs from the published
            // one.
            var caption = string.Format(SR.ModelEditorModelNameLabelFormat, ModelDescription.Value.Name);
            if (IsModelDirty)
            {
                caption += IsModelDirty ? "*" : "";
            }

            if (ModelDraftDescription != null)
            {
                string format = "h:mm tt";
                var now = DateTime.Now;
                var date = ModelDraftDescription.Modified;
                // The date part is shown only when the draft is from an earlier calendar day.
                // Example: draft saved at 23:00, now 01:00 the next day gives 1 calendar day, also
                // across a month boundary, so date and time are shown. A draft from earlier today
                // gives 0, so only the time is shown.
                var dayDifference = (now.Date - date.Date).Days;
                if (dayDifference > 0)
                {
                    // TimeSpan.Days counts whole 24-hour periods, so a draft 6 days 23 hours old
                    // still uses the time-and-weekday format, while one 7 or more days old uses
                    // the long date pattern "D".
                    if ((now - date).Days >= 7)
                    {
                        format = "D";
                    }
                    else
                    {
                        format += ", dddd, MM/dd/yyyy";
                    }
                }

                caption += string.Format(SR.ModelEditorDraftLabelFormat, date.ToString(format));
            }

            _toolbar.ToolbarText = caption;
            // The draft-dirty flag is passed to the client toolbar as its data.
            _toolbar.Data = IsModelDraftDirty;

            // Save is enabled only while the draft differs from its stored copy, and deploy only
            // while the model differs from the published one.
            _saveButton.Enabled = IsModelDraftDirty;
            _deployButton.Enabled = IsModelDirty;
		}

		#endregion

        /// <summary>
        /// Implements ISemanticModelProvider for the child controls given this editor as their
        /// provider. It returns the session model, so pending invalidation is applied first.
        /// </summary>
        public SemanticModel SemanticModel
        {
            get { return Model; }
        }
	}
}
