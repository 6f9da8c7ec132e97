/*
 * Server side of a web editor for one semantic model. It builds the entity, attribute and role
 * panels, the dialogs and the toolbar, and exposes command methods that load the model, save
 * drafts, validate, deploy, rename it and change its connection string. The edited model, its
 * stored description, the draft description and two dirty flags live in the session under fixed
 * keys, while the model ID and a reload flag live in view state. Setting ModelId marks that data
 * stale, so the next read clears it; OnLoad then calls PrepareModel to fetch the descriptions, and
 * the Load command fills in the model. Edits from child controls set the dirty flags, which
 * UpdateToolbar turns into the enabled state of Save and Deploy before rendering.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Data.SqlClient;
using System.Dynamic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using QuaveRen.DataModel.RelationalProvider;
using QuaveRen.DataModel.RelationalProvider.Data;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.RelationalProvider.Extensibility.Generation;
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
using QuaveRen.Server.Security;
using QuaveRen.Server.Storage;
using System.Web.UI.WebControls;
using TeslaDb.Common;

namespace QuaveRen.Server.Management.Controls {
  /// <summary>
  /// Represents a model editor client control.
  /// </summary>
  [ToolboxItem(false)]
  public sealed class ModelEditor : CommandBasedCallbackableControl, IStatusProvider, ISemanticModelProvider {
    #region Constants

    /// <summary>
    /// Contains constants of CSS classes of the model editor.
    /// </summary>
    private static class Css {
      /// <summary>
      /// Contains constants for CSS class of the content area.
      /// </summary>
      public const string Content = "sw-model-editor-content";

      /// <summary>
      /// Contains constants for CSS class of the entity content area.
      /// </summary>
      public const string EntityContent = "sw-model-editor-entity-content";

      /// <summary>
      /// Contains constants for CSS class of the working panel.
      /// </summary>
      public const string WorkingPanel = "sw-model-editor-working-panel";

      /// <summary>
      /// Contains constant for CSS class of the left panel.
      /// </summary>
      public const string Left = "sw-left";

      /// <summary>
      /// Contains constant for CSS class of the right panel.
      /// </summary>
      public const string Right = "sw-right";

      /// <summary>
      /// Contains constants for CSS class of the item panel.
      /// </summary>
      public static class ElementPanel {
        /// <summary>
        /// The CSS class of the element panel.
        /// </summary>
        public const string Panel = "sw-element-panel";
        /// <summary>
        /// The CSS class of the entity list in the element-panel.
        /// </summary>
        public const string EntityList = "sw-entity-list";
        /// <summary>
        /// The CSS class of the role list in the element-panel.
        /// </summary>
        public const string RoleList = "sw-role-list";
        /// <summary>
        /// The CSS class of the title.
        /// </summary>
        public const string Title = "sw-panel-title";
        /// <summary>
        /// The CSS class of the add link in the element-panel.
        /// </summary>
        public const string AddLink = "sw-add-link";
        /// <summary>
        /// The CSS class of the element-panel content.
        /// </summary>
        public const string Content = "sw-panel-content";
      }

      /// <summary>
      /// Contains constants for CSS class of the item panel.
      /// </summary>
      public static class Toolbar {
        /// <summary>
        /// The CSS class of the save button.
        /// </summary>
        public const string Save = "sw-toolbar-button sw-save";

        /// <summary>
        /// The CSS class of the validate button.
        /// </summary>
        public const string Validate = "sw-toolbar-button sw-validate";

        /// <summary>
        /// The CSS class of the deploy button.
        /// </summary>
        public const string Deploy = "sw-toolbar-button sw-deploy";

        /// <summary>
        /// The CSS class of the properties button.
        /// </summary>
        public const string Properties = "sw-toolbar-button sw-properties";
      }
    }

    /// <summary>
    /// Represents nesting items of the title bar.
    /// </summary>
    private enum ItemType {
      /// <summary>
      /// Entity items.
      /// </summary>
      Entity,
      /// <summary>
      /// Attribute items.
      /// </summary>
      Attribute,
      /// <summary>
      /// Role items.
      /// </summary>
      Role,
    }

    /// <summary>
    /// Represents action types of the title bar.
    /// </summary>
    private enum ActionType {
      /// <summary>
      /// Add an item.
      /// </summary>
      Add,
      /// <summary>
      /// Edit an item.
      /// </summary>
      Edit,
      /// <summary>
      /// Regenerate an item.
      /// </summary>
      Regenerate
    }

    /// <summary>
    /// Contains constants of the element IDs for the property editor.
    /// </summary>
    private static class CustomId {
      /// <summary>
      /// The CustomId of the entity list.
      /// </summary>
      public const string EntityList = "entityList";
      /// <summary>
      /// The CustomId of the attribute list.
      /// </summary>
      public const string AttributeList = "attributeList";
      /// <summary>
      /// The CustomId of the role list.
      /// </summary>
      public const string RoleList = "roleList";
    }

    /// <summary>
    /// Contains the view state keys.
    /// </summary>
    private static class ViewStateKey {
      /// <summary>
      /// The key of the model ID.
      /// </summary>
      public const string ModelId = "ModelId";
    }

    /// <summary>
    /// Contains the session keys.
    /// </summary>
    private static class SessionKey {
      /// <summary>
      /// The key of the model.
      /// </summary>
      public const string Model = "EditingModel";

      /// <summary>
      /// The key of the model description.
      /// </summary>
      public const string Description = "EditingModel_Description";

      /// <summary>
      /// The key of the model draft description.
      /// </summary>
      public const string DraftDescription = "EditingModel_DraftDescription";

      /// <summary>
      /// The key of the clean/dirty flag of the edited model.
      /// </summary>
      public const string Dirty = "EditingModel_IsDirty";

      /// <summary>
      /// The key of the clean/dirty flag of the edited model draft.
      /// </summary>
      public const string DraftDirty = "EditingModel_IsDraftDirty";
    }

    /// <summary>
    /// Contains constants of edit statuses of the toolbar.
    /// </summary>
    private static class ValidateStatus {
      /// <summary>
      /// The success validation status.
      /// </summary>
      public const string ValidateSuccess = "success";
      /// <summary>
      /// The warning validation status.
      /// </summary>
      public const string ValidateWarning = "warning";
      /// <summary>
      /// The error validation status.
      /// </summary>
      public const string ValidateError = "error";
    }

    /// <summary>
    /// Name of the custom property on the semantic model that holds the command timeout;
    /// CommandTimeout reads and writes it.
    /// </summary>
    private const string CommandTimeoutPropertyName = "CommandTimeout";
    /// <summary>
    /// Read once when the type is initialized, then passed unchanged to the client initialize call
    /// in RenderScript.
    /// </summary>
    private static readonly string AutosaveTimeout = Settings.AutosaveTimeout;
    #endregion

    #region Fields

    /// <summary>
    /// All of these are created in OnInit except _deployButton and _saveButton, which are assigned
    /// in OnLoad when the toolbar buttons are added.
    /// </summary>
    private Toolbar _toolbar;
    private ToolbarButton _deployButton;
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
    private Dialog _useDraftDialog;
    private SecurityFilterEditor _securityFilterEditor;
    #endregion

    protected override string ResourceScript {
      get {
        return  "QuaveRen.Server.Management.Resources.Scripts.ModelEditor.js";
      }
    }

    /// <summary>
    /// The control renders as a div element that wraps all of its children.
    /// </summary>
    protected override HtmlTextWriterTag TagKey {
      get {
        return HtmlTextWriterTag.Div;
      }
    }

    #region Model
    /// <summary>
    /// Gets or sets the model ID.
    /// </summary>
    /// <value>
    /// The ID of the model.
    /// </value>
    /// <exception cref="InvalidOperationException"></exception>
    public string ModelId {
      // Null until a page sets it; PrepareModel throws when it is still null or empty at load
      // time.
      get {
        return (string)ViewState[ViewStateKey.ModelId];
      }
      set {
        // The value is compared with the string form of the auditing model's GUID, so that model
        // can never be opened for editing through this property.
        if(value == AuditConfiguration.SemanticModelId.ToString()) {
          throw new InvalidOperationException("Auditing model not editable.");
        }
        ViewState[ViewStateKey.ModelId] = value;
        // Flags the session data as stale: the next read of Model, ModelDescription or
        // ModelDraftDescription clears them, so data left over from another model is not reused.
        ModelDataIsInvalid = true;
      }
    }

    private int? CommandTimeout {
      get {
        var timeoutProperty = SemanticModel.CustomProperties.Find(CommandTimeoutPropertyName);
        // A missing property and a property whose value is not a boxed int both read as no
        // timeout.
        if (timeoutProperty == null || !(timeoutProperty.Value is int)) {
          return null;
        }

        return (int)timeoutProperty.Value;
      }
      set {
        var timeoutProperty = SemanticModel.CustomProperties.Find(CommandTimeoutPropertyName);
        // Clearing a timeout that does not exist changes nothing, so the model is not flagged
        // dirty.
        if (timeoutProperty == null && !value.HasValue) return;

        // Three cases follow: null removes the existing property, a value with no property adds
        // one, and a value with a property overwrites it. For example, setting 30 on a model with
        // no timeout adds CommandTimeout = 30.
        if (!value.HasValue) {
          SemanticModel.CustomProperties.Remove(timeoutProperty);
        } else if (timeoutProperty == null) {
          timeoutProperty = new CustomProperty(CommandTimeoutPropertyName, value.Value);
          SemanticModel.CustomProperties.Add(timeoutProperty);
        } else {
          timeoutProperty.Value = value.Value;
        }

        // Each branch that gets here changed the model, so both dirty flags are set through
        // IsModelDirty.
        IsModelDirty = true;
      }
    }

    /// <summary>
    /// Raises the Init event and builds the child controls of the editor.
    /// </summary>
    /// <param name="e">The <see cref="T:System.EventArgs" /> object that contains the event data.</param>
    protected override void OnInit(EventArgs e) {
      base.OnInit(e);

      // Shared by child editors that change items of the current model; unlike the handler further
      // down, it only flags the model and does not replace it.
      EventHandler<ParametrizedEventArgs<string>> dirtyEventHandler = (sender, args) => {
        IsModelDirty = true;
      };

      _toolbar = new Toolbar();
      // Lets the toolbar ask for its text and button states to be recomputed, not only during
      // OnPreRender.
      _toolbar.RefreshRequested += (o, evt) => { UpdateToolbar(); };
      Controls.Add(_toolbar);

      _messagePanel = new MessagePanel();
      // The adapter is the status listener shared by the list and property editors. It is added
      // here, but the panel itself is added last in OnInit, after the main container.
      _messagePanelListenerAdapter = new MessagePanelStatusListener(_messagePanel);
      Controls.Add(_messagePanelListenerAdapter);

      _entityList = new CollectionEditor {
        CssClass = Css.ElementPanel.EntityList,
        HideHeader = true,
        Listener = _messagePanelListenerAdapter
      };
      _entityList.CollectionProviderRequested += (o, evt) => {
        // A new provider is built on each request from the current session model, so it always
        // reflects the latest Model value.
        evt.RequestedItem = new EntitiesProvider(Model);
      };
      _entityList.CollectionUpdated += dirtyEventHandler;

      _attributeList = new AttributeList { Listener = _messagePanelListenerAdapter };
      _attributeList.AttributeDeleted += dirtyEventHandler;
      ((ISemanticModelProviderClient)_attributeList).SemanticModelProvider = this;

      _roleList = new CollectionEditor {
        CssClass = Css.ElementPanel.RoleList,
        HideHeader = true,
        Listener = _messagePanelListenerAdapter
      };
      _roleList.CollectionProviderRequested += (o, evt) => {
        // The request key is the ID of the entity whose roles are listed. A key that is not a GUID
        // makes the Guid constructor throw FormatException.
        evt.RequestedItem = new RolesProvider(Model.FindItem<Entity>(new Guid(evt.Key)));
      };
      _roleList.CollectionUpdated += dirtyEventHandler;

      _propertyEditor = new PropertyEditor {
        Listener = _messagePanelListenerAdapter
      };
      _propertyEditor.PropertyUpdated += dirtyEventHandler;

      _connectionBuilder = new ConnectionBuilderDialog();

      _attrRefCollEditor = new CollectionEditor();
      _attrRefCollEditor.CollectionProviderRequested += (o, evt) => {
        // The key has the form a@b. The part before '@' is passed to the provider as is, and the
        // part after must parse as the GUID of the owning entity.
        var arguments = evt.Key.Split('@');
        evt.RequestedItem = new AttrRefCollProvider(arguments[0], Model.FindItem<Entity>(new Guid(arguments[1])));
      };
      _attrRefCollEditor.CollectionUpdated += dirtyEventHandler;

      _attrRefCollEditorDialog = new Dialog {
        ShowStatusBar = true,
        ShowCloseButton = true,
        Width = 400,
        Height = 300,
        Title = SR.ModelEditor_AttributeReferenceCollectionEditor_Title,
        Content = new Template(x => {
          x.Controls.Add(_attrRefCollEditor);
        }),
        Buttons = {
          new DialogButton {
            // Dialog button handlers are client script text built from InstanceName, so they call
            // methods of this editor's client instance.
            Name = SR.ModelEditorAddAction,
            Handler = InstanceName + "._showAttrRefEditor()"
          }
        }
      };

      _attrRefEditor = new AttributeRefEditor {
        ExpandImageUrl = "Images/CollapseIcon.png",
        CollapseImageUrl = "Images/ExpandIcon.png",
        OneEntitiesImageUrl = "Images/OneEntityNodeImage.png",
        ManyEntitiesImageUrl = "Images/ManyEntitiesNodeImage.png",
      };
      ((ISemanticModelProviderClient)_attrRefEditor).SemanticModelProvider = this;

      _attrRefEditorDialog = new Dialog {
        Width = 500,
        Height = 410,
        Title = SR.ModelEditor_AttributeReferenceEditor_Title,
        Content = new Template(x => {
          x.Controls.Add(_attrRefEditor);
        }),
        Buttons = {
          new DialogButton {
            // OK adds the chosen attribute reference through the client _addAttrRef; Close only
            // closes the dialog through the client.
            Name = SR.DialogButton_Ok,
            Handler = InstanceName + "._addAttrRef()"
          },
          new DialogButton {
            Name = SR.DialogButton_Close ,
            Handler = InstanceName + "._closeAttrRefEditor()"
          }
        }
      };

      _hiddenFieldsEditor = new CollectionEditor();
      _hiddenFieldsEditor.CollectionProviderRequested += (o, evt) => {
        var key = evt.Key;
        // The key is the ID of the role whose hidden fields are edited.
        var role = Model.FindItem<Role>(new Guid(key));
        evt.RequestedItem = new HiddenFieldsProvider(role);
      };
      _hiddenFieldsEditor.CollectionUpdated += dirtyEventHandler;

      _hiddenFieldsEditorDialog = new Dialog {
        ShowStatusBar = true,
        ShowCloseButton = true,
        Width = 400,
        Height = 300,
        Title = SR.ModelEditor_HiddenFields_Title,
        Content = new Template(x => {
          x.Controls.Add(_hiddenFieldsEditor);
        }),
        Buttons = {
          new DialogButton {
            Name = SR.ModelEditorAddAction,
            Handler = InstanceName + "._showFieldRefEditor()"
          }
        }
      };

      // Given the role list CSS class, so the role list inside the field selector is styled like
      // the main role list.
      _fieldSelector = new FieldSelector() { RoleListCss = Css.ElementPanel.RoleList };
      ((ISemanticModelProviderClient)_fieldSelector).SemanticModelProvider = this;

      _fieldSelectorDialog = new Dialog {
        Width = 500,
        Height = 410,
        Title = SR.ModelEditor_SelectField_Title,
        Content = new Template(x => {
          x.Controls.Add(_fieldSelector);
        }),
        Buttons = {
          new DialogButton {
            Name = SR.DialogButton_Ok,
            Handler = InstanceName + "._addHiddenField()"
          },
          new DialogButton {
            Name = SR.DialogButton_Close,
            Handler = InstanceName + "._closeFieldSelector()"
          }
        }
      };

      // Used by the editors that hand back a whole model. The parameter replaces the session
      // model, and both dirty flags are set.
      EventHandler<ParametrizedEventArgs<SemanticModel>> modelUpdatedEventHandler = (sender, args) => {
        Model = args.Parameter;
        IsModelDirty = true;
      };

      _attributeWizard = new AttributeWizard(this);
      _attributeWizard.ModelUpdated += modelUpdatedEventHandler;

      // Created through a factory method. Its Dialog, not the editor itself, is the control added
      // to the container further down.
      _attributeEditor = AttributeExpressionEditor.CreateDialog(this);
      _attributeEditor.ModelUpdated += modelUpdatedEventHandler;

      _entityEditor = new EntityEditor(this) {
        VerifyImageUrl = "Images/VerifyImage.png",
        VerificationSuccessfulImageUrl = "Images/VerificationSuccessfulImage.png",
        VerificationFailedImageUrl = "Images/VerificationFailedImage.png",
        ObtainColumnsImageUrl = "Images/ObtainColumnsImage.png",
        ObtainDataImageUrl = "Images/ObtainDataImage.png",
        SelectTableImageUrl = "Images/SelectItem.png"
      };
      _entityEditor.EditComplete += modelUpdatedEventHandler;

      _roleEditor = new RoleEditor(this) { SelectRelationImageUrl = "Images/SelectItem.png" };
      _roleEditor.ModelUpdated += modelUpdatedEventHandler;

      // The close button is titled No, and the single Yes button runs the client _useDraftClick
      // handler.
      _useDraftDialog = new Dialog {
        ShowStatusBar = false,
        ShowCloseButton = true,
        CloseButtonTitle = SR.DialogButton_No,
        Width = 400,
        Height = 160,
        Title = SR.ModelEditorContinueDraftDialogTitle,
        Content = new Template(x => {
          var panel = new Panel() { CssClass = "sw-use-draft-message-editor" };
          panel.Controls.Add(SR.ModelEditorContinueDraftDialogHint.AsLabel());
          x.Controls.Add(panel);
        }),
        Buttons = {
          new DialogButton {
            Name = SR.DialogButton_Yes,
            Handler = InstanceName + "._useDraftClick()"
          }
        }
      };

      _securityFilterEditor = new SecurityFilterEditor(this);
      _securityFilterEditor.ModelUpdated += modelUpdatedEventHandler;

      // Composition:
      //
      // container
      //    entityList container
      //       entityList
      //    splitter container
      //      container
      //        attributeList container
      //           attributeList            
      //      container     
      //        roleList container
      //           roleList            
      //    container
      //

      var container = new Container(Css.Content);

      //Entity list
      Container entityList = new Container(Css.ElementPanel.Panel + " " + Css.Left) {
        Controls = {
          new TitleBar(InstanceName, SR.ModelEditorEntityListTitle, ItemType.Entity, ActionType.Add, ActionType.Edit),
          new Container(Css.ElementPanel.Content, CustomId.EntityList) {
            Controls = {
              _entityList
            } 
          }
        }
      };
      container.Controls.Add(entityList);

      // Model editor
      var entityContainer = new Container(Css.EntityContent);
      //attributeList
      Container rightPanel = new Container(Css.ElementPanel.Panel + " " + Css.Right) {
          Controls = {
            new TitleBar(InstanceName, SR.ModelEditorAttributeListTitle, ItemType.Attribute, ActionType.Regenerate, ActionType.Add, ActionType.Edit),
            new Container(Css.ElementPanel.Content, CustomId.AttributeList) {
              Controls = {
                _attributeList
              }
            },
            new TitleBar(InstanceName, SR.ModelEditorRelationListTitle, ItemType.Role, ActionType.Add, ActionType.Edit),
            new Container(Css.ElementPanel.Content, CustomId.RoleList) {
              Controls = {
                _roleList
              }
            },
          }
        };
      entityContainer.Controls.Add(rightPanel);

      // Working panel
      Container workingPanel = new Container(Css.WorkingPanel) {
        Controls = {
          _propertyEditor,
          _attrRefCollEditorDialog,
          _attrRefEditorDialog,
          _hiddenFieldsEditorDialog,
          _fieldSelectorDialog,
          _securityFilterEditor
        }
      };
      entityContainer.Controls.Add(workingPanel);

      // Entity split panel
      container.Controls.Add(entityContainer);

      // clear:both makes the controls that follow start below any floated panels.
      var div = new HtmlGenericControl("div");
      div.Attributes.Add("style", "clear:both;margin:0;padding:0;");

      // The role, entity and attribute editors, the attribute expression dialog, the connection
      // builder and the draft dialog all sit in the main container after the clearing div.
      container.Controls.AddRange(
        div,
        _roleEditor,
        _entityEditor,
        _attributeWizard,
        _attributeEditor.Dialog,
        _connectionBuilder,
        _useDraftDialog);

      Controls.Add(container);
      // The message panel is rendered after the whole editor container.
      Controls.Add(_messagePanel);
    }

    /// <summary>
    /// Called when the server control is loaded into the Page object.
    /// </summary>
    /// <param name="e">The <see cref="T:System.EventArgs" /> object that contains the event data.</param>
    protected override void OnLoad(EventArgs e) {
      // ModelDescription reads null on a fresh session or after ModelId changed, because
      // ValidateModelData clears it. Only then are the description and the draft description
      // fetched, and this happens before base.OnLoad.
      if (ModelDescription == null) {
        PrepareModel();
      }
      base.OnLoad(e);

      // The deploy and save buttons are kept in fields because UpdateToolbar enables them from the
      // dirty flags. Each OnClick passes the client click argument on to a method of the client
      // editor instance.
      _toolbar.Buttons.AddRange(new[] {
        _deployButton = new ToolbarButton {
          ID = "deploy",
          ToolTip = SR.ModelEditorSaveAndPublishButtonTooltip,
          CssClass = Css.Toolbar.Deploy,
          OnClick = InstanceName + "._deployModel(arguments[0])",
        },
        _saveButton = new ToolbarButton {
          ID = "save",
          ToolTip = SR.ModelEditorSaveDraftButtonTooltip,
          CssClass = Css.Toolbar.Save,
          OnClick = InstanceName + "._saveDraft(arguments[0])",
        },
         new ToolbarButton{
            ID = "validate",
            ToolTip = SR.ModelEditorValidateButtonTooltip,
            CssClass = Css.Toolbar.Validate,
            OnClick = InstanceName + "._validateModel(arguments[0])",
         },
        new ToolbarButton {
            ID = "properties",
            ToolTip = SR.ModelEditorShowPropertiesButtonTooltip,
            CssClass = Css.Toolbar.Properties,
            OnClick = InstanceName + "._showProperties(arguments[0])"
        }
      });

      // Keys are either the literal "model" or the GUID of an entity, attribute or role. The type
      // of provider follows the runtime type of the item that is found.
      _propertyEditor.PropertyProviderRequested += (o, evt) => {
        switch (evt.Key) {
          case "model":
            evt.RequestedItem = new ModelPropertyProvider(this);
            break;
          default:
            var item = Model.FindItem<BindableItem>(new Guid(evt.Key));
            switch (item) {
              case Entity entity:
                // The entity provider gets names of client functions it can wire into its editors,
                // each prefixed with this editor's InstanceName.
                evt.RequestedItem = new EntityPropertyProvider(
                  entity, InstanceName + "._editAttrRefCol",
                  InstanceName + "._selectItem",
                  InstanceName + "._editSecurityFilter",
                  InstanceName + "._removeSecurityFilter");
                break;
              case DataModel.SemanticModeling.Definition.Attribute attr:
                evt.RequestedItem = new AttributePropertyProvider(attr);
                break;
              case Role role:
                evt.RequestedItem = new RolePropertyProvider(role, InstanceName + "._selectItem",
                  InstanceName + "._editHiddenFieldCol");

                break;
              // Any other result ends the request with NotSupportedException naming the key; this
              // includes no item at all, because a null value matches no type pattern.
              default:
                throw new NotSupportedException(
                  $"Unable to find item by specified guid '{evt.Key}'.");
            }

            break;
        }
      };
    }

    /// <summary>
    /// Called before the server control is rendered.
    /// </summary>
    /// <param name="e">The <see cref="T:System.EventArgs" /> object that contains the event data.</param>
    protected override void OnPreRender(EventArgs e) {
      base.OnPreRender(e);

      // Refreshing here lets the toolbar reflect flags changed by any command or event handled
      // earlier in the same request.
      UpdateToolbar();
    }

    protected override void RenderScript() {
      base.RenderScript();

      // The current user name is fetched from the storage service and used twice: in the edited-by
      // text and to check whether that user has a draft.
      var storageClient = ServiceFactory.Get<RestStorageClient>();
      var userName = storageClient.GetCurrentUser().Name;
      var editedBy = string.Format("(Edited by {0})", userName);
      // These arguments form a positional list for the client initialize call: the edited-by text,
      // the has-draft flag as "true" or "false", the autosave timeout, then each child's client
      // expression. Reordering them changes which value each client parameter receives.
      var initialize = this.ToExpression().Invoke("initialize", new ScriptExpression[] {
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
        _securityFilterEditor.ToExpression()
      });
      // The block is registered under a key built from InstanceName, so each editor instance
      // registers its own initialize script once per page.
      Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", ScriptWriter.Write(initialize), true);
    }

    /// <summary>
    /// Supplies the property editor rows for the model as a whole: name, command timeout and
    /// connection string. Each row reads and writes through the owning editor.
    /// </summary>
    private sealed class ModelPropertyProvider : IPropertyProvider {
      private readonly ModelEditor _editor;
      public ModelPropertyProvider(ModelEditor editor) {_editor = editor;}

      public IEnumerable<IPropertyDescription> Properties {
        get {
          // Renaming goes through RenameModel, which validates the name and commits it to the
          // stored description straight away.
          yield return new CallbackablePropertyDescription(
            SR.ModelPropertyModelNameLabel,
            typeof(string),
            () => _editor.ModelDescription.Value.Name,
            name => _editor.RenameModel(name)) { Description = SR.ModelPropertyModelNameDescription };
          yield return new CallbackablePropertyDescription(
            SR.ModelPropertyCommandTimeoutLabel,
            typeof(int),
            () => _editor.CommandTimeout,
            timeoutString => {
              // Empty input clears the timeout, and "45" sets 45. Text that is not an int throws
              // with a localized message, leaving the timeout unchanged.
              if (string.IsNullOrEmpty(timeoutString)) {
                _editor.CommandTimeout = null;
              } else {
                if (int.TryParse(timeoutString, out var timeout)) {
                  _editor.CommandTimeout = timeout;
                } else {
                  throw new InvalidOperationException(SR.InvalidTimeout);
                }
              }
            }) { Description = SR.ModelPropertyCommandTimeoutDescription };
          // Only the first data source of the model's view is shown. It is looked up once, when
          // the properties are enumerated, and the getter below reads the connection string of
          // that object.
          var dataSource = _editor.Model.DataSourceView.DataSources[0];
          // string.Compare here is case-sensitive. A provider equal to "SQLITE" gets a read-only
          // "N/A" row with no setter; any other provider gets an editable row with the builder
          // button.
          if (string.Compare(dataSource.Provider, "SQLITE") != 0) {
            yield return new CallbackablePropertyDescription(
              SR.ModelPropertyConnectionStringLabel,
              typeof(string),
              () => dataSource.ConnectionString,
              connection => _editor.UpdateConnectionString(connection)) {
              CustomEditor = new ConnectionStringEditor(_editor.InstanceName + "._showBuilder")
            };
          } else {
            yield return new CallbackablePropertyDescription(
              SR.ModelPropertyConnectionStringLabel,
              typeof(string),
              () => "N/A",
              null);
          }
        }
      }

      /// <summary>
      /// Custom editor for the connection string row that adds a builder button rather than
      /// rendering a value of its own.
      /// </summary>
      private sealed class ConnectionStringEditor : ICustomEditor {
        private readonly string _call;

        public ConnectionStringEditor(string call) {
          _call = call;
        }

        public string RenderValue(object value) {
          // Renders no value of its own.
          return null;
        }

        public bool IsExtension {
          get { return true; }
        }

        public IEnumerable<DialogButton> RequestButtons(object value) {
          return new List<DialogButton> {
            new DialogButton {
              Name = "wizard",
              Handler= _call+"($(this).parents('*[property]').find('textarea,input'));"
            }
          };
        }
      }
    }

    #endregion

    /// <summary>
    /// Kept in view state so it survives postbacks. Convert.ToBoolean reads a missing entry as
    /// false.
    /// </summary>
    private bool ModelDataIsInvalid {
      get { return Convert.ToBoolean(ViewState["ModelDataIsInvalid"]); }
      set { ViewState["ModelDataIsInvalid"] = value; }
    }
    #region Semantic layer
    internal static bool HasDraft(string modelId, string userName) {
      // Opens a document session only for this lookup and disposes it. The result is true when a
      // draft of the model exists for that user name.
      using (var session = ServiceFactory.Get<IDocumentSession>()) {
        return session.FindModelDraft(modelId, userName) != null;
      }
    }

    internal static void ValidateDsvCompatibility(SemanticModel model, RelationalDataSourceView currentDsv, string newDsvConnectionString, int? timeout) {
      // Tests a new connection string without touching the model: the first data source is cloned
      // and pointed at the new string, and a fresh view is generated from the clone.
      var currentDataSource = (RelationalDataSource)currentDsv.DataSources[0];
      var clonedDataSource = currentDataSource.Clone();
      clonedDataSource.ConnectionString = newDsvConnectionString;
      RelationalDataSourceView newDsv;
      try {
        newDsv = (RelationalDataSourceView)DataSourceViewManager.GenerateDataSourceView(clonedDataSource, timeout, false, false);
      } catch (GenerationException ex) {
        // Generation failures are rewrapped in a plain Exception. Its text is the localized
        // failure message, plus the inner message with line breaks turned into <br/> when an inner
        // exception exists.
        var message = SR.ModelEditor_DatabaseProcessingFailed;
        if (ex.InnerException != null) {
          message += SR.ModelEditor_DatabaseProcessingFailDetails + "<br/>" +
                     ex.InnerException.Message.Replace(Environment.NewLine, "<br/>");
        }
        throw new Exception(message, ex);
      }
      // The checker compares the current view with the new one, using procedure parameters taken
      // from the model and procedure columns taken from the new view.
      var checker = new DsvCompatibilityChecker(new ProcedureParametersProvider(model),
        new ProcedureColumnsProvider(newDsv));

      // The timeout is passed on, so checking uses the model's command timeout.
      checker.Check(currentDsv, newDsv, timeout);
    }

    /// <summary>
    /// Gets the status listener of the editor.
    /// </summary>
    /// <returns>The status listener of the editor.</returns>
    [ClientProperty("Listener")]
    public IStatusListener Listener {
      get {
        // Returns the message panel adapter created in OnInit.
        return _messagePanelListenerAdapter;
      }
      set {

      }
    }

    #endregion

    #region Commands
    #region SecFilter
    [Command]
    internal void SetSecFilter(string entityid, string sessionkey) {
      // The filter object is handed over through the session under the given key, not as a command
      // argument. An empty key clears the entity's default filter.
      var entity = Model.FindItem<Entity>(new Guid(entityid));
      entity.DefaultSecurityFilter = string.IsNullOrEmpty(sessionkey) ? null : (AttributeReference)Page.Session[sessionkey];
      // The session entry is removed after use, so each handed-over filter is read once.
      Page.Session.Remove(sessionkey);
      IsModelDirty = true;
    }
    #endregion
    #region Actions

    [Command]
    internal void Load(bool useDraft) {
      // Declining the draft deletes the stored draft and forgets its description, so the published
      // model is loaded below.
      if (!useDraft && ModelDraftDescription != null) {
        SemanticModelStorageDataSource.Delete(ModelDraftDescription);
        ModelDraftDescription = null;
      }
      // A draft is loaded whenever one is still known; otherwise the published model is loaded
      // from its description.
      var model = ModelDraftDescription != null
        ? SemanticModelStorageDataSource.Load<ModelDraft>(ModelDraftDescription)
        : SemanticModelStorageDataSource.Load<Model>(ModelDescription);
      if (model == null)
        throw new Exception(
          $"The model was not found. Possibly the model was deleted.");
      Model = model;
      // Resuming a draft counts as unpublished changes, which enables Deploy. The draft flag must
      // be reset after that, because the IsModelDirty setter also sets it, and a freshly loaded
      // draft matches storage.
      IsModelDirty = useDraft;
      IsModelDraftDirty = false;
    }

    [Command]
    internal void Save(ref bool autosaveMode, out string validateMessages) {
      validateMessages = "";

      // Nothing is written when there have been no edits since the last draft save, and
      // validateMessages stays empty.
      if (!IsModelDraftDirty) {
        return;
      }

      try {
        // Unique constraints that no foreign key refers to are pruned before saving, as in Deploy.
        RemoveUnusedConstraints(Model);
        // Whatever SaveDraft returns replaces the draft description in the session. On the first
        // save of a session with no draft, the description passed in is null.
        ModelDraftDescription = SemanticModelStorageDataSource.SaveDraft(ModelDraftDescription, ModelDescription, Model);
        IsModelDraftDirty = false;
      } catch (ValidationException ex) {
        var messages = ex.Result.Errors.Select(e => new Message { MessageType = MessageType.Error, Text = e }).ToArray();
        validateMessages = MessagePanel.SerializeMessages(messages);
      }
    }

    [Command]
    internal void RenameModel(string newName) {
      // The name must match the shared resource name pattern; a mismatch throws with the localized
      // rule text.
      if (!Regex.IsMatch(newName, InputOutputProcessor.ResourceNameValidationExpression)) {
        throw new Exception(SR.ResourceNameValidationErrorMessage);
      }
      if (ModelDescription.Value.Name == newName) return;
      ModelDescription.Value.Name = newName;
      // The new name is committed to the stored description at once, apart from any draft save or
      // deploy, and only then is the model flagged dirty.
      ModelDescription.CommitChanges();
      IsModelDirty = true;
    }

    [Command]
    internal void Validate(out string validateResult, out string validateResultNote, out string validateMessages) {
      // Validation runs on the session model under the description's name and changes nothing. The
      // status maps to "error", "warning" or "success"; any other status leaves the result empty.
      var result = DeploymentHelper.Validate(ModelDescription.Value.Name, Model);
      validateResult = "";
      switch (result.Status) {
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
    internal void Deploy([Optional] string comment, out string validateResult, out string validateResultNote,
      out string validateMessages) {
      // Pruning happens first, so the deployed view keeps only the unique constraints that some
      // foreign key refers to.
      RemoveUnusedConstraints(Model);

      var result = DeploymentHelper.Deploy(Model, ModelDescription.Value.Id, ModelDescription.Value.Name, comment);
      validateResult = "";

      // Runs on success and on warnings, not on errors. It deletes the draft, replaces the model
      // with the deployed one when the helper returns it, and clears both dirty flags.
      Action onSuccess = () => {
        if (ModelDraftDescription != null) {
          SemanticModelStorageDataSource.Delete(ModelDraftDescription);
          ModelDraftDescription = null;
        }
        if (result.Model != null) {
          Model = result.Model;
        }
        IsModelDirty = false;
      };

      switch (result.Status) {
        case DeploymentStatus.Error:
          validateResult = ValidateStatus.ValidateError;
          break;
        case DeploymentStatus.Warning:
          validateResult = ValidateStatus.ValidateWarning;
          onSuccess();
          break;
        case DeploymentStatus.Success:
          validateResult = ValidateStatus.ValidateSuccess;
          onSuccess();
          break;
      }
      // The note and the messages are returned in every case, errors included, so the client can
      // show why deployment failed.
      validateResultNote = result.ResumeNote;
      validateMessages = MessagePanel.SerializeMessages(result.Messages);
    }

    [Command]
    internal void Regenerate(string itemType, string itemId, string actionType) {
      // Only the pair "attribute" and "variations", which the title bar's regenerate link sends,
      // does any work. Other pairs and an empty item ID are ignored.
      if (itemType != "attribute" || actionType != "variations") {
        return;
      }
      if (string.IsNullOrEmpty(itemId)) {
        return;
      }
      var attrId = new Guid(itemId);
      var attr = SemanticModel.FindItem<DataModel.SemanticModeling.Definition.Attribute>(attrId);
      // Existing variations are cleared first; the model returned by GenerateVariations then
      // replaces the session model.
      attr.Variations.Clear();
      Model = SemanticModelDataSource.GenerateVariations(SemanticModel, attr);
      IsModelDirty = true;
    }

    [Command]
    internal void UpdateConnectionString(string connectionString) {
      var dsv = (RelationalDataSourceView)Model.DataSourceView;
      var dataSource = (RelationalDataSource)dsv.DataSources[0];
      // Tokens are replaced only for the compatibility check; the string stored in the data source
      // keeps its tokens.
      var sqlConnectionString = ConnectionStringFacility.ReplaceTokens(connectionString);
      // If validation throws, the lines below do not run, so the connection string and the dirty
      // flags stay as they were.
      ValidateDsvCompatibility(Model, dsv, sqlConnectionString, CommandTimeout);
      dataSource.ConnectionString = connectionString;
      IsModelDirty = true;
    }
    #endregion

    #region Utilities
    private static void RemoveUnusedConstraints(SemanticModel model) {
      var dsv = (RelationalDataSourceView)model.DataSourceView;
      // For example, with unique constraints A and B and a single foreign key that points at A, B
      // is the only redundant constraint and is removed below.
      var uniqueConstraints = new HashSet<UniqueConstraint>(dsv.Tables.SelectMany(x => x.Constraints).OfType<UniqueConstraint>());
      var referencedConstraints = new HashSet<UniqueConstraint>(dsv.Tables.SelectMany(x => x.ForeignKeyConstraints).OfType<ForeignKeyConstraint>().Select(o => o.UniqueConstraint));
      var redundantConstraints = uniqueConstraints.Except(referencedConstraints).ToList();

      if (redundantConstraints.Count > 0) {
        // Each redundant constraint is removed from every table's constraint list, so it is
        // dropped from whichever table holds it.
        foreach (var table in dsv.Tables) {
          for (var i = 0; i < redundantConstraints.Count; i++) {
            table.Constraints.Remove(redundantConstraints[i]);
          }
        }
        // The view is assigned back only when something was removed.
        model.DataSourceView = dsv;
      }
    }

    private void ValidateModelData() {
      // Called by the session-backed getters. After ModelId changes, it drops the cached model and
      // both descriptions once and then clears the flag. The setters used here do not call it, so
      // there is no recursion.
      if (!ModelDataIsInvalid) return;
      Model = null;
      ModelDescription = null;
      ModelDraftDescription = null;
      ModelDataIsInvalid = false;
    }

    /// <summary>
    /// Gets the edited semantic model.
    /// </summary>
    public SemanticModel SemanticModel {
      // Public read access goes through Model, so clients of ISemanticModelProvider see the
      // current session model.
      get { return Model; }
    }

    private SemanticModel Model {
      get {
        ValidateModelData();
        // The session keys are fixed, so every editor instance in one session shares this model
        // and the descriptions below.
        return (SemanticModel)Page.Session[SessionKey.Model];
      }
      set { Page.Session[SessionKey.Model] = value; }
    }
    private IDocumentEnvelope<Model> ModelDescription {
      get {
        ValidateModelData();
        return (IDocumentEnvelope<Model>)Page.Session[SessionKey.Description];
      }
      set { Page.Session[SessionKey.Description] = value; }
    }

    private IDocumentEnvelope<ModelDraft> ModelDraftDescription {
      get {
        ValidateModelData();
        return (IDocumentEnvelope<ModelDraft>)Page.Session[SessionKey.DraftDescription];
      }
      set {
        Page.Session[SessionKey.DraftDescription] = value;
      }
    }

    private bool IsModelDirty {
      // A missing entry reads as false.
      get { return (bool)(Page.Session[SessionKey.Dirty] ?? false); }
      set {
        // Setting this also sets the draft flag to the same value. Any edit therefore enables both
        // Save and Deploy, and clearing it after a deploy also clears the draft flag.
        Page.Session[SessionKey.Dirty] = value;
        Page.Session[SessionKey.DraftDirty] = value;
      }
    }

    private bool IsModelDraftDirty {
      get { return (bool)(Page.Session[SessionKey.DraftDirty] ?? false); }
      set {
        // Changes only the draft flag. Save clears it after a successful draft save while the
        // model flag, and so Deploy, stays on.
        Page.Session[SessionKey.DraftDirty] = value;
      }
    }

    private void PrepareModel() {
      // Fetches the stored description of ModelId and, when the current user has a draft, the
      // draft description. The model body itself is loaded later by the Load command.
      if (Page == null || Page.Session == null)
        throw new InvalidOperationException($"Session does not exist.");

      if (string.IsNullOrEmpty(ModelId))
        throw new InvalidOperationException($"Model is not initalized.");
      var description = SemanticModelStorageDataSource.Select(ModelId);

      if (description == null)
        throw new InvalidOperationException($"Model could not be found.");

      var storageClient = ServiceFactory.Get<RestStorageClient>();
      var userName = storageClient.GetCurrentUser().Name;
      IDocumentEnvelope<ModelDraft> draftDescription = null;
      if (HasDraft(description.Value.Id, userName)) {
        draftDescription = SemanticModelStorageDataSource.SelectDraft(ModelId, userName);
        // The draft's name replaces the name on the loaded description object so the toolbar shows
        // it; nothing is committed here.
        description.Value.Name = draftDescription.Value.Name;
      }

      ModelDescription = description;
      ModelDraftDescription = draftDescription;
    }

    private void UpdateToolbar() {

      // The text is the formatted model name, followed by "*" when there are unpublished changes.
      string status = string.Format(SR.ModelEditorModelNameLabelFormat, ModelDescription.Value.Name);
      if (IsModelDirty) {
        status += IsModelDirty ? "*" : "";
      }

      if (ModelDraftDescription != null) {
        // A draft modified today shows only its time, such as "3:05 PM". An earlier day less than
        // seven days back adds the weekday and the month/day/year date.
        string formatString = "h:mm tt";
        var date = DateTime.Now;
        var modified = ModelDraftDescription.Modified;
        var span = date - modified;
        // True when the draft was modified on an earlier calendar day, which also covers spans
        // under 24 hours that cross midnight. For example, 23:00 to 01:00 the next day gives 0
        // days, but the calendar date of the draft is earlier, also across a month boundary.
        if (span.Days > 0 || date.Date > modified.Date) {
          // Seven or more whole days use the long date pattern "D" alone, with no time.
          if ((date - modified).Days >= 7) {
            formatString = "D";
          } else {
            formatString += ", dddd, MM/dd/yyyy";
          }
        }
        status += string.Format(SR.ModelEditorDraftLabelFormat, modified.ToString(formatString));
      }

      _toolbar.ToolbarText = status;
      // Data hands the draft dirty flag to the client toolbar. Save follows the draft flag, and
      // Deploy follows the model flag.
      _toolbar.Data = IsModelDraftDirty;
      _saveButton.Enabled = IsModelDraftDirty;
      _deployButton.Enabled = IsModelDirty;
    }
    #endregion
    #endregion

    #region Private classes

    /// <summary>
    /// Represents a model editor container.
    /// </summary>
    private sealed class Container : HtmlContainerControl {

      public Container(string cssClass) : base("div") {
        // A null or empty class adds no class attribute.
        if (!string.IsNullOrEmpty(cssClass)) {
          Attributes.Add("class", cssClass);
        }
      }

      public Container(string cssClass, string cid) : this(cssClass) {
        if (!string.IsNullOrEmpty(cid)) {
          // The cid attribute carries one of the CustomId values of the list panels; a null or
          // empty value adds none.
          Attributes.Add("cid", cid);
        }
      }
    }

    /// <summary>
    /// Represents a message panel status listener (adapter for <see cref="T:QuaveRen.Server.Management.Controls.IStatusListener" />).
    /// </summary>
    [DefaultProperty("Message")]
    [ToolboxItem(false)]
    private sealed class MessagePanelStatusListener : ClientControl, IStatusListener {

      private MessagePanel _messagePanel;

      public MessagePanelStatusListener(MessagePanel messagePanel) {
        _messagePanel = messagePanel;
      }

      /// <summary>
      /// Gets or sets the status message.
      /// </summary>
      [Category("Appearance")]
      [ClientProperty("Message")]
      [DefaultValue("")]
      public string Message {
        get {
          // A missing view state entry reads as an empty message.
          return ViewState["Message"] as string ?? "";
        }
        set {
          ViewState["Message"] = value;
        }
      }

      /// <summary>
      /// Gets or sets the status state.
      /// </summary>
      [ClientProperty("State")]
      [DefaultValue(StatusListenerState.None)]
      [Category("Appearance")]
      public StatusListenerState State {
        get {
          // A missing view state entry reads as None.
          if (ViewState["State"] == null) {
            return StatusListenerState.None;
          }
          return (StatusListenerState)ViewState["State"];
        }
        set {
          ViewState["State"] = value;
        }
      }

      protected override string ResourceScript {
        get { return "QuaveRen.Server.Management.Resources.Scripts.MessagePanelStatusListener.js"; }
      }

      protected override void RenderScript() {
        base.RenderScript();

        // The client listener is initialized with the panel's client instance and an autoHide
        // value of 3. The registration key includes InstanceName, so each listener registers once
        // per page.
        const int autoHide = 3;
        var script = $"{InstanceName}.init({_messagePanel.InstanceName}, {autoHide});";
        Page.ClientScript.RegisterClientScriptBlock(GetType(), "init:" + InstanceName, script, true);

        ClientPropertiesSerializer.Serialize(Page.ClientScript, this);
      }
    }

    /// <summary>
    /// Represents a title bar.
    /// </summary>
    private sealed class TitleBar : Control {
      private readonly string _modelEditorInstance;
      private readonly string _label;
      private readonly ItemType _itemType;
      private readonly ActionType[] _actions;

      /// <summary>
      /// Actions are rendered in the order they are passed, each before the label text.
      /// </summary>
      public TitleBar(string modelEditorInstance, string label, ItemType itemType, params ActionType[] actions) {
        _modelEditorInstance = modelEditorInstance;
        _label = label;
        _itemType = itemType;
        _actions = actions;
      }

      protected override void Render(HtmlTextWriter writer) {
        writer.WriteLine("<div class={0}>", Css.ElementPanel.Title);
        foreach (var action in _actions) {
          RenderAction(writer, action);
        }
        writer.WriteLine($"{_label}</div>");
      }

      private void RenderAction(HtmlTextWriter writer, ActionType actionType) {
        string itemTypeString = _itemType.ToString().ToLower();
        // Entity actions target the current entity through the client EntityId(); attribute and
        // role actions use the client SelectedItemId().
        string itemIdString =  (_itemType == ItemType.Entity
            ?  $"{_modelEditorInstance}.EntityId()"
            :  $"{_modelEditorInstance}.SelectedItemId()");

        string nameString;
        string labelString;
        string command;
        switch (actionType) {
          case ActionType.Add:
            nameString = "add";
            labelString = SR.ModelEditorAddAction;
            command = $"{_modelEditorInstance}._addItem('{itemTypeString}');";
            break;
          case ActionType.Edit:
            nameString = "edit";
            labelString = SR.ModelEditorEditAction;
            command = $"{_modelEditorInstance}._editItem('{itemTypeString}', {itemIdString});";
            break;
          case ActionType.Regenerate:
            nameString = "regenerate";
            labelString = SR.ModelEditorRegenerateAction;
            // Regenerate ignores the item type and always sends "attribute" and "variations", the
            // only pair the Regenerate command acts on.
            command = $"{_modelEditorInstance}._regenerate('attribute', 'variations');";
            break;
          default:
            throw new ArgumentOutOfRangeException(nameof(actionType));
        }

        // Only the entity Add link starts visible; every other link is written with display: none.
        var addActionVisible = _itemType == ItemType.Entity && actionType == ActionType.Add;
        var addActionStyle = addActionVisible ? "" : "style='display: none'";
        // Each link carries action and item attributes. For example, the attribute Edit link gets
        // action='edit' and item='attribute' and calls _editItem('attribute',
        // ....SelectedItemId()).
        writer.WriteLine(
          $"<div class='{Css.ElementPanel.AddLink}' {addActionStyle} onclick=\"{command}\" action='{nameString}' item='{itemTypeString}'>{labelString}</div>");
      }
    }
    #endregion
  }
}
