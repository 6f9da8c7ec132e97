/*
 * Server-side control that edits an entity's default security filter. During init it builds a main
 * dialog from an embedded template, two attribute-selector dialogs and a remove-confirmation
 * dialog, and at render time it emits one client `initialize` call that hands all of them to the
 * client script. The client then calls the [Command] methods `Show`, `CanRemove`, `Remove` and
 * `Apply`, each identified by an entity id. `Show` reads the current filter into out values.
 * `Apply` either points the entity at a boolean filter attribute that some entity already uses, or
 * builds a comparison between a chosen attribute and a user context value. `Remove` clears the
 * reference, and optionally clears the shared filter everywhere. Every change is made in place on
 * the model taken from the provider, and `ModelUpdated` is raised after a change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Management.Controls.Connection;
using QuaveRen.Server.Security;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;
using Expression = QuaveRen.DataModel.SemanticModeling.Definition.Expression;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
    /// <summary>
    /// Sealed, internal control that is hidden from the designer toolbox. It implements
    /// `IStatusProvider` through the `Listener` property, which `OnInit` points at the main
    /// dialog's status bar.
    /// </summary>
    [ToolboxItem(false)]
    internal sealed class SecurityFilterEditor : CommandBasedCallbackableControl, IStatusProvider
    {
        /// <summary>
        /// The model is read through this provider on every access to `Model` rather than cached,
        /// so every command works on the provider's current model.
        /// </summary>
        private readonly ISemanticModelProvider _semanticModelProvider;
		
		/// <summary>
		/// These dialog and selector fields are assigned only in `OnInit`. `RenderScript` and the
		/// help and image setup read them, so they must not run before init.
		/// </summary>
		private Dialog _dialog;
        private AttributeSelector _attributeSelector;
        private Dialog _attributeSelectorDialog;
        private AttributeSelector _filterSelector;
        private Dialog _filterSelectorDialog;
        private RemoveConfirmationDialog _removeConfirmationDialog;

        /// <summary>
        /// A null provider is rejected at once, because every command reaches the model through it.
        /// </summary>
        internal SecurityFilterEditor(ISemanticModelProvider semanticModelProvider)
        {
            if (semanticModelProvider == null)
                throw new ArgumentNullException("semanticModelProvider");
            _semanticModelProvider = semanticModelProvider;
        }

        private SemanticModel Model { get { return _semanticModelProvider.SemanticModel; } }

        public event EventHandler<ParametrizedEventArgs<SemanticModel>> ModelUpdated;

        /// <summary>
        /// Raised by `Apply` and `Remove` only after the model was actually changed, and it carries
        /// the current model instance.
        /// </summary>
        private void RaiseModelUpdated()
        {
            if (ModelUpdated != null)
                ModelUpdated(this, new ParametrizedEventArgs<SemanticModel>(Model));
        }

        /// <summary>
        /// Manifest name of the embedded client script for this control, so it must match the
        /// resource name in the assembly.
        /// </summary>
        protected override string ResourceScript
        {
            get { return "QuaveRen.Server.Management.Resources.Scripts.SecurityFilterEditor.js"; }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            _dialog = new Dialog
                {
                    ShowStatusBar = true,
                    ShowCloseButton = true,
                    CloseButtonTitle = Resources.SR.DialogButton_Cancel,
                    Width = 450,
                    Height = 300,
                    Title = Resources.SR.SecurityFilterEditor_DialogTitle,
                    Buttons =
                        {
                            new DialogButton
                                {
                                    // Button handlers are client-side script strings that call
                                    // methods on the client instance named by `InstanceName`.
                                    Name = Resources.SR.SecurityFilterEditor_RemoveFilterButton,
                                    CustomId = "_removeFilterButton",
                                    Handler = InstanceName + ".onRemoveButtonClick()"
                                },
                            new DialogButton
                                {
                                    Name = Resources.SR.DialogButton_Apply,
                                    CustomId = "_applyButton",
                                    Handler = InstanceName + ".onApplyButtonClick()"
                                },
                        },
                    Content = new UserTemplate(Resources.EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.SecurityFilterEditor.ascx"))
                };
            Controls.Add(_dialog);
            // The status bar shows only error states. It also becomes the `Listener`, which is
            // serialized to the client as `StatusListener`.
            _dialog.StatusBar.VisibleStates = new[] { StatusListenerState.Error };
            Listener = _dialog.StatusBar;

            // The attribute selector offers attributes that pass `IsAcceptableAttribute`, while
            // the filter selector offers existing boolean filter attributes. Both selectors walk
            // only one-to-one roles.
            _attributeSelectorDialog = CreateSelectorDialog(Resources.SR.SecurityFilterEditor_SelectAttributeDialogTitle,
                                                            IsAcceptableAttribute,
                                                            HelpTopic.SelectAttribute,
                                                            Resources.SR.SecurityFilterEditor_SelectAttributeLabel,
                                                            out _attributeSelector);
            // Fixed IDs give the selector dialogs stable client ids.
            _attributeSelectorDialog.ID = "_attributeSelectorDialog";
            Controls.Add(_attributeSelectorDialog);
            _filterSelectorDialog = CreateSelectorDialog(Resources.SR.SecurityFilterEditor_SelectFilterDialogTitle, 
                                                         IsSecurityFilter,
                                                         HelpTopic.SelectExistingFilter,
                                                         Resources.SR.SecurityFilterEditor_SelectExistingFilterLabel,
                                                         out _filterSelector);
            _filterSelectorDialog.ID = "_filterSelectorDialog";
            Controls.Add(_filterSelectorDialog);
            // The confirmation dialog receives this editor as its constructor argument.
            _removeConfirmationDialog = new RemoveConfirmationDialog(this);
            Controls.Add(_removeConfirmationDialog);

            // These three calls look up controls inside `_dialog`'s template by id, so they come
            // after the dialog is created and added to `Controls`.
            InitDialogControls();
            PopulateFilterFunctions();
            PopulateUserContextKeys();
        }

        private void InitDialogControls()
        {
            // With an `InstanceName` of `ed`, the first button's client click becomes
            // `ed.onSelectAttributeClick();`.
            SetButtonClickHandler("_buttonSelectAttribute", "onSelectAttributeClick");
            SetButtonClickHandler("_buttonSelectSecurityFilter", "onSelectSecurityFilterClick");
            SetImageUrl("_helpIcon", "QuaveRen.Server.Management.Resources.Images.HelpIcon.png");
            SetImageUrl("_refCounterImage", "QuaveRen.Server.Management.Resources.Images.Warning.png");
            // The template must contain a `HyperLink` with this id. The `as` cast yields null
            // otherwise, and the next line would then throw.
            var helpLink = _dialog.FindControl("_helpLink") as HyperLink;
            helpLink.NavigateUrl = GetHelpTopicUrl(HelpTopic.SecurityFilterEditor);
        }

        /// <summary>
        /// Wires a template button to a client method of this instance. The id must name a `Button`
        /// in the dialog template.
        /// </summary>
        private void SetButtonClickHandler(string id, string functionName)
        {
            var button = _dialog.FindControl(id) as Button;
            button.OnClientClick = String.Format("{0}.{1}();", InstanceName, functionName);
        }

        private void SetImageUrl(string id, string imageResourceName)
        {
            // The id must name an `Image` in the dialog template, or `image` is null.
            var image = _dialog.FindControl(id) as Image;
            image.ImageUrl = GetImageUrl(imageResourceName);
        }

        /// <summary>
        /// Builds a web resource URL for an embedded image. The resource is looked up in the
        /// assembly that holds this control's type.
        /// </summary>
        private string GetImageUrl(string imageResourceName)
        {
            return Page.ClientScript.GetWebResourceUrl(GetType(), imageResourceName);
        }

        /// <summary>
        /// Creates the selector and returns it through the out parameter, and also places it inside
        /// the dialog's template lambda. The table is only built when the template is instantiated,
        /// but the selector instance is fixed here. Both selector dialogs use the same
        /// `onAttributeSelected` OK handler.
        /// </summary>
        private Dialog CreateSelectorDialog(string title, 
                                            Predicate<Attribute> attributeFilter, 
                                            HelpTopic helpTopic,
                                            string selectAttributeLabel,
                                            out AttributeSelector attributeSelector)
        {
            var selector = new AttributeSelector
                               {
                                   SemanticModelProvider = _semanticModelProvider,
                                   AttributeFilter = attributeFilter,
                                   RoleFilter = role => role.Cardinality == Cardinality.OneToOne
                               };
            attributeSelector = selector;
            return new Dialog
                       {
                           ShowStatusBar = false,
                           ShowCloseButton = true,
                           CloseButtonTitle = Resources.SR.DialogButton_Cancel,
                           Width = 400,
                           Height = 400,
                           Title = title,
                           Buttons =
                               {
                                   new DialogButton
                                       {
                                           Name = Resources.SR.DialogButton_Ok,
                                           CustomId = "_okButton",
                                           Handler = InstanceName + ".onAttributeSelected()"
                                       }
                               },
                           Content = new Template(x =>
                                                      {
                                                          // Layout: the first row holds the label and a
                                                          // right-aligned help icon link that opens in a new
                                                          // window, and the second row holds the selector.
                                                          var table = new Table
                                                                          {
                                                                              Width = new Unit("100%"),
                                                                              CellSpacing = 5,
                                                                              CellPadding = 2
                                                                          };
                                                          var row = table.CreateRow();
                                                          row.CreateCell(new Label
                                                                             {
                                                                                 Text = selectAttributeLabel,
                                                                                 ForeColor = System.Drawing.Color.FromArgb(59, 105, 162)
                                                                             });
                                                          var helpLink = new HyperLink
                                                                             {
                                                                                 NavigateUrl = GetHelpTopicUrl(helpTopic),
                                                                                 Target = "_blank"
                                                                             };
                                                          helpLink.Controls.Add(new Image
                                                              {
                                                                  ImageUrl = GetImageUrl("QuaveRen.Server.Management.Resources.Images.HelpIcon.png")
                                                              });
                                                          row.CreateCell(helpLink).Style.Add("text-align", "right");
                                                          table.CreateRow().CreateCell(selector);
                                                          x.Controls.Add(table);
                                                      })
                       };
        }

        /// <summary>
        /// Offers attributes that can be compared with a user context value. Aggregates, existing
        /// filters and Boolean, Guid and Binary types are excluded. For example, a non-aggregate
        /// String attribute returns true, while any Boolean attribute returns false.
        /// </summary>
        private bool IsAcceptableAttribute(Attribute attribute)
        {
            if (attribute.IsAggregate || attribute.IsFilter)
                return false;

            switch (attribute.DataType)
            {
                case DataType.Boolean:
                case DataType.Guid:
                case DataType.Binary:
                    return false;

                default:
                    return true;
            }
        }

        /// <summary>
        /// Matches the shape of the filter attributes that `Apply` creates: `IsFilter` set, with
        /// Boolean data type.
        /// </summary>
        private bool IsSecurityFilter(Attribute attribute)
        {
            return attribute.IsFilter && attribute.DataType == DataType.Boolean;
        }

        /// <summary>
        /// The item values `EqualTo` and `NotEqualTo` are posted back to `Apply` as the function
        /// name for `NewFunction`. The first item is preselected, which matches the default that
        /// `Show` returns.
        /// </summary>
        private void PopulateFilterFunctions()
        {
            var list = _dialog.FindControl("_filterFunction") as DropDownList;
            list.Items.Add(new ListItem(Resources.SR.FunctionLabel_EqualTo, "EqualTo") { Selected = true });
            list.Items.Add(new ListItem(Resources.SR.FunctionLabel_NotEqualTo, "NotEqualTo"));
            list.SelectedIndex = 0;
        }

        /// <summary>
        /// Resolved from `ServiceFactory` on every access, not cached.
        /// </summary>
        private static ISecurityProvider SecurityProvider
        {
            get { return ServiceFactory.Instance.Get<ISecurityProvider>(); }
        }

        private static IEnumerable<string> GetUserContextKeys()
        {
            return SecurityProvider.GetUserContextKeys();
        }

        /// <summary>
        /// Each key is shown prefixed while the raw key is the value. For example, key `Region`
        /// appears as "UserContext.Region" with value `Region`.
        /// </summary>
        private void PopulateUserContextKeys()
        {
            var list = _dialog.FindControl("_userContextKey") as DropDownList;
            foreach (var key in GetUserContextKeys())
                list.Items.Add(new ListItem("UserContext." + key, key));
        }

        protected override void RenderScript()
        {
            // Runs after the base script rendering. The `initialize` block is registered once per
            // page under the key `InstanceName` + `_initialize`, and the client properties (the
            // status listener) are serialized afterwards.
            base.RenderScript();

            var script = this.ToExpression().Invoke("initialize", _dialog.ToExpression(),
                                                    _attributeSelector.ToExpression(),
                                                    _attributeSelectorDialog.ToExpression(),
                                                    _filterSelector.ToExpression(),
                                                    _filterSelectorDialog.ToExpression(),
                                                    _removeConfirmationDialog.ToExpression());
            Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", ScriptWriter.Write(script), true);

            ClientPropertiesSerializer.Serialize(Page.ClientScript, this);
        }

        [ClientProperty("StatusListener")]
        public IStatusListener Listener { get; set; }
        
        /// <summary>
        /// Fills the client dialog for an entity. Defaults are set first so that every out value is
        /// assigned on each return path. `isNewFilter` is true when the entity has no default
        /// filter reference or the reference has no attribute. `userContextKey` defaults to the
        /// first key the security provider reports, or to an empty string.
        /// </summary>
        [Command]
        internal void Show(string entityId, 
                           out string filterName,
                           out string attributeId,
                           out string attributeName,
                           out string existingAttributeId,
                           out string existingAttributeName,
                           out string functionName,
                           out string userContextKey,
                           out string refCounterMessage,
                           out bool isNewFilter)
        {
            if (String.IsNullOrEmpty(entityId))
                throw new ArgumentNullException("entityId");

            var entity = FindEntity(entityId);

            filterName = "Security Filter";
            attributeId = "";
            attributeName = "";
            existingAttributeId = "";
            existingAttributeName = "";
            functionName = "EqualTo";
            userContextKey = GetUserContextKeys().FirstOrDefault() ?? "";
            refCounterMessage = "";
            isNewFilter = false;
            
            if (entity.DefaultSecurityFilter == null)
            {   // It's a new filter
                isNewFilter = true;
                return;   
            }

            var filter = entity.DefaultSecurityFilter.Attribute;
            if (filter == null)
            {
                isNewFilter = true;
                return;
            }

            // The entity itself is counted, so `refCount` is at least 1 whenever the code gets
            // here, and the message is then set.
            var refCount = EvalRefCount(filter);
            if (refCount > 0)
                refCounterMessage = String.Format(Resources.SR.SecurityFilterEditor_RefCountFormat, refCount);

            filterName = filter.Name ?? "";
            // When the filter attribute belongs to another entity, it is a shared filter reached
            // through the reference's role path. In that case only the "existing" fields are
            // filled, and `attributeId` and `attributeName` stay empty.
            var entityIsDifferent = filter.Entity != entity;
            if (entityIsDifferent)
            {
                existingAttributeId = GetPathIds(filter, entity.DefaultSecurityFilter.Path);
                existingAttributeName = filter.Name;
            }

            if (filter.Expression != null)
            {
                // Only a top-level function node is read. Its name, its first attribute-reference
                // argument and its user context key are used to repopulate the dialog.
                var function = filter.Expression.Node as FunctionNode;
                if (function != null)
                {
                    functionName = function.FunctionName;
                    var attrReference = FindAttributeReference(function);
                    if (attrReference != null && !entityIsDifferent)
                    {
                        var attribute = ((AttributeReferenceNode)attrReference.Node).Attribute;
                        attributeId = GetPathIds(attribute, attrReference.Path);
                        attributeName = attrReference.Name;
                   }

                    userContextKey = ExpressionHelper.GetUserContextKey(function);
                }
            }
        }

        /// <summary>
        /// Joins role ids and the attribute id with slashes. For example, roles R1 and R2 with
        /// attribute A give "R1/R2/A". A null or empty path gives just "A", because joining an
        /// empty array yields an empty string and no slash is added. `FindAttribute` splits this
        /// same format.
        /// </summary>
        private static string GetPathIds(Attribute attribute, IEnumerable<RolePathItem> path)
        {
            var pathIds = path == null
                              ? null
                              : String.Join("/", path.Select(x => x.RoleId.ToString()).ToArray());
            if (!String.IsNullOrEmpty(pathIds))
                pathIds += "/";
            return pathIds + attribute.Id;
        }

        /// <summary>
        /// Returns null when the expression has no attribute reference. Otherwise it returns the
        /// same path-id string that the client posts to `Apply`, so the two can be compared.
        /// </summary>
        private static string GetAttributeId(Expression filter)
        {
            var expr = FindAttributeReference(filter);
            if (expr == null)
                return null;

            return GetPathIds(((AttributeReferenceNode)expr.Node).Attribute, expr.Path);  
        }

        /// <summary>
        /// Only looks one level deep. A root that is not a `FunctionNode` yields null.
        /// </summary>
        private static Expression FindAttributeReference(Expression filter)
        {
            var function = filter.Node as FunctionNode;
            if (function != null)
            {
                return FindAttributeReference(function);
            }
            return null;
        }

        private static Expression FindAttributeReference(FunctionNode function)
        {
            // Returns the first argument whose node is an `AttributeReferenceNode` with a non-null
            // `Attribute`, or null if there is none.
            return function.Arguments
                           .Where(x =>
                               {
                                   var reference = x.Node as AttributeReferenceNode;
                                   return reference != null && reference.Attribute != null;
                               })
                           .FirstOrDefault();
        }

        /// <summary>
        /// Counts the entities whose default security filter reference points, by `==`, at this
        /// attribute.
        /// </summary>
        private int EvalRefCount(Attribute attribute)
        {
            return Model.Entities.Count(x => x.DefaultSecurityFilter != null && x.DefaultSecurityFilter.Attribute == attribute);
        }

        /// <summary>
        /// Reports how many other entities share this entity's filter. Subtracting 1 removes the
        /// entity itself; for example, three entities sharing one filter give 2. With no filter, or
        /// a reference without an attribute, the result is 0.
        /// </summary>
        [Command]
        internal void CanRemove(string entityId, out int refCount)
        {
            if (String.IsNullOrEmpty(entityId))
                throw new ArgumentNullException("entityId");

            var entity = FindEntity(entityId);
            refCount = 0;
            var securityFilter = GetSecurityFilter(entity);
            if (securityFilter != null)
                refCount = EvalRefCount(securityFilter) - 1;
        }

        [Command]
        internal void Remove(string entityId, string removeOption)
        {
            if (String.IsNullOrEmpty(entityId))
                throw new ArgumentNullException("entityId");

            var entity = FindEntity(entityId);
            // The model update event fires only when `RemoveFilter` reports a change.
            if (RemoveFilter(entity, removeOption))
                RaiseModelUpdated();
        }

        /// <summary>
        /// Returns false only when the entity has no filter reference. The entity's own reference
        /// is always cleared. Only a `removeOption` equal to `RemoveAll`, compared
        /// case-insensitively so that "removeall" also matches, also clears every other entity's
        /// reference to the same attribute and deletes the attribute from this entity's fields when
        /// the entity owns it.
        /// </summary>
        private bool RemoveFilter(Entity entity, string removeOption)
        {
            if (entity.DefaultSecurityFilter == null)
                return false;

            var securityFilter = entity.DefaultSecurityFilter.Attribute;
            if (securityFilter == null)
            {
                entity.DefaultSecurityFilter = null;
                return true;
            }

            // Cleared before the `RemoveAll` loop runs, so the lazy query below no longer yields
            // this entity.
            entity.DefaultSecurityFilter = null;

            if (String.Compare(removeOption, "RemoveAll", StringComparison.OrdinalIgnoreCase) != 0)
                return true;

            // Clear security filter references from other entities
            foreach (var item in GetReferencedEntities(securityFilter))
            {
                item.DefaultSecurityFilter = null;
            }

            // A filter attribute owned by another entity stays in that entity's fields, although
            // every reference to it has been cleared.
            if (securityFilter.Entity == entity)
                entity.Fields.Remove(securityFilter);
            
            return true;
        }

        /// <summary>
        /// Lazy query that is evaluated on enumeration, so it reflects model changes made before
        /// iteration.
        /// </summary>
        internal IEnumerable<Entity> GetReferencedEntities(Attribute filter)
        {
            return from entity in Model.Entities
                   where entity.DefaultSecurityFilter != null && entity.DefaultSecurityFilter.Attribute == filter
                   select entity;
        }

        /// <summary>
        /// `attributeId` uses the `GetPathIds` format of optional role ids followed by the
        /// attribute id. An empty entity id, attribute id or filter name throws before the model is
        /// touched.
        /// </summary>
        [Command]
        internal void Apply(string entityId, string filterName, string attributeId, string functionName, string userContextKey)
        {
            if (String.IsNullOrEmpty(entityId))
                throw new ArgumentNullException("entityId");
            if (String.IsNullOrEmpty(attributeId))
                throw new ArgumentNullException("attributeId");
            if (String.IsNullOrEmpty(filterName))
                throw new ArgumentNullException("filterName");

            var entity = FindEntity(entityId);
            string[] roleIds;
            var attribute = FindAttribute(attributeId, out roleIds);

            // An attribute that some entity already uses as its security filter is treated as a
            // shared filter. The entity then references it through the role path resolved from
            // `roleIds`, with no new expression. If the entity already points at this same
            // attribute, nothing changes and no event is raised.
            if (EvalRefCount(attribute) > 0)
            {
                if (entity.DefaultSecurityFilter != null && 
                    entity.DefaultSecurityFilter.Attribute == attribute)
                    return; //nothing to do

                var securityFilter = new AttributeReference(attribute);
                Entity referencedEntity;
                var path = SemanticModelDataSource.ResolveRolePath(entity, roleIds, out referencedEntity);
                securityFilter.Path.AddRange(path);
                entity.DefaultSecurityFilter = securityFilter;
            }
            else
            {
                // Otherwise a comparison is built. For example, function `EqualTo` with key
                // `Region` yields `EqualTo(attributeRef, GetUserValue("Region"))`, with the user
                // value cast to the attribute's type.
                if (String.IsNullOrEmpty(userContextKey))
                    throw new ArgumentNullException("userContextKey");

                var getUserValue = ExpressionHelper.NewFunction("GetUserValue", ExpressionHelper.NewLiteral(userContextKey));
                try
                {
                    getUserValue = ExpressionHelper.CastStringToSemanticType(getUserValue, attribute.DataType);
                }
                catch (InvalidCastException ex)
                {
                    throw new InvalidOperationException(
                        String.Format("Can not use attribute {0} with '{1}' data type in security filter.", attribute.Name, attribute.DataType), ex);
                }

                var left = SemanticModelDataSource.CreateAttributeReferenceExpression(entity, attribute, roleIds);
                var right = ExpressionHelper.NewFunction(functionName, left, getUserValue);

                var securityFilter = entity.DefaultSecurityFilter != null
                    ? entity.DefaultSecurityFilter.Attribute
                    : null;

                // A new hidden boolean filter attribute is created when the entity has no filter,
                // or when its filter belongs to another entity, so a shared filter is never
                // rewritten from here. Otherwise the entity's own filter attribute is updated in
                // place.
                var filterIsNew = securityFilter == null || securityFilter.Entity != entity;
                if (filterIsNew)
                {
                    securityFilter = new Attribute
                                         {
                                             IsFilter = true,
                                             DataType = DataType.Boolean,
                                             Hidden = true,
                                             Nullable = true
                                         };
                }
                else
                {
                    // Returns early without raising an event when the name, the attribute path and
                    // the formatted expression all match the existing filter.
                    var existingAttributeId = securityFilter.Expression != null
                        ? GetAttributeId(securityFilter.Expression)
                        : null;
                    if (securityFilter.Expression != null && 
                        securityFilter.Name == filterName &&
                        attributeId == existingAttributeId &&
                        right.Format() == securityFilter.Expression.Format())
                        return; //nothing to do
                }

                securityFilter.Name = filterName;
                securityFilter.Expression = right;
                if (filterIsNew)
                {   
                    // If the user does not want to modify original field we need to create a new one
                    entity.Fields.Add(securityFilter);
                }

                // The reference is rebuilt without a role path, because the filter attribute now
                // belongs to this entity.
                entity.DefaultSecurityFilter = new AttributeReference(securityFilter);
            }

            RaiseModelUpdated();
        }

        /// <summary>
        /// `new Guid(id)` throws `FormatException` for a string that is not a GUID, and a missing
        /// entity throws `InvalidOperationException`.
        /// </summary>
        internal Entity FindEntity(string id)
        {
            var entity = Model.FindItem<Entity>(new Guid(id));
            if (entity == null)
                throw new InvalidOperationException(String.Format("Unable to find entity by id '{0}'", id));
            return entity;
        }

        /// <summary>
        /// The last slash-separated segment is the attribute id and the earlier segments are role
        /// ids. For example, "R1/R2/A" gives role ids ["R1","R2"] and id "A", while a plain "A"
        /// leaves `roleIds` empty. The error message shows the whole path, not only the id.
        /// </summary>
        private Attribute FindAttribute(string path, out string[] roleIds)
        {
            roleIds = new string[] { };
            var items = path.Split('/');
            var id = items[items.Length - 1];
            if (items.Length > 1)
                roleIds = items.Take(items.Length - 1).ToArray();

            var attribute = Model.FindItem<Attribute>(new Guid(id));
            if (attribute == null)
                throw new InvalidOperationException(String.Format("Unable to find attribute by id '{0}'", path));
            return attribute;
        }

        /// <summary>
        /// Null-safe accessor: returns null when the entity has no filter reference.
        /// </summary>
        internal static Attribute GetSecurityFilter(Entity entity)
        {
            return entity.DefaultSecurityFilter == null
                       ? null
                       : entity.DefaultSecurityFilter.Attribute;
        }

        private enum HelpTopic
        {
            SecurityFilterEditor,
            SelectAttribute,
            SelectExistingFilter
        }

        /// <summary>
        /// All three topics map to the same help link, and any other value throws
        /// `ArgumentOutOfRangeException`.
        /// </summary>
        private static string GetHelpTopicUrl(HelpTopic topic)
        {
            switch (topic)
            {
                case HelpTopic.SecurityFilterEditor:
                case HelpTopic.SelectAttribute:
                case HelpTopic.SelectExistingFilter:
                    return Resources.SR.SecurityFilterEditor_HelpLink;

                default:
                    throw new ArgumentOutOfRangeException("topic");
            }
        }
    }
}
