/*
 * A two-panel picker over the semantic model being edited. One panel is an attribute list and the
 * other is a collection editor listing roles. Both are created in OnInit and linked to the client
 * script through initialize, together with a per-control session key. The key is a GUID created on
 * first read and kept in view state, so it survives postbacks. Client commands resolve a role's
 * related entity id, store the chosen field in session under that key, or remove it. The semantic
 * model provider must be assigned before OnInit, because CreateControls copies it to the attribute
 * list at that point.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;

using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    public sealed class FieldSelector : CommandBasedCallbackableControl, ISemanticModelProviderClient
    {
        private AttributeList _attrList;
        private CollectionEditor _roleList;
        private ISemanticModelProvider _semanticModelProvider;

        protected override string ResourceScript => "QuaveRen.Server.Management.Resources.Scripts.FieldSelector.js";

        public string RoleListCss
        {
            // This is read in CreateControls during OnInit, so a value must be set before then to
            // reach the role list.
            get => Convert.ToString(ViewState[ViewStateKeys.RoleListCss]);
            set => ViewState[ViewStateKeys.RoleListCss] = value;
        }

        /// <summary>
        /// On first read a GUID string is created and stored. On a postback, view state restores
        /// the same string, so session entries stay under one key for each control instance.
        /// </summary>
        private string SessionKey
        {
            get
            {
                string key = Convert.ToString(ViewState[ViewStateKeys.SessionKey]);
                if (string.IsNullOrEmpty(key))
                {
                    var guid = Guid.NewGuid();
                    ViewState[ViewStateKeys.SessionKey] = key = guid.ToString();
                }

                return key;
            }
        }

        public FieldSelector() 
        { 
            CssClass = Css.Main; 
        }

        protected override HtmlTextWriterTag TagKey => HtmlTextWriterTag.Div;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            CreateControls();
            LayoutControls();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (string.IsNullOrEmpty(SessionKey))
            {
                throw new ArgumentException("Session key was lost.");
            }
        }

        private void CreateControls()
        {
            // The provider is copied to the attribute list once, here. A provider assigned later
            // does not reach it.
            _attrList = new AttributeList();
            ((ISemanticModelProviderClient) _attrList).SemanticModelProvider = ((ISemanticModelProviderClient) this).SemanticModelProvider;

            _roleList = new CollectionEditor
            {
                CssClass = RoleListCss,
                HideHeader = true
            };

            // Parses the requested key as a Guid and looks up that Entity in the editing model.
            // new Guid throws FormatException if the key is malformed.
            _roleList.CollectionProviderRequested += (o, evt) => evt.RequestedItem = new ModelEditorImpl.RolesProvider(EditingModel.FindItem<Entity>(new Guid(evt.Key)), true);
        }

        private void LayoutControls()
        {
            var attrListHeader = new Panel { CssClass = Css.Header };
            attrListHeader.Controls.Add(new Label { Text = Resources.SR.FieldSelector_AttributeList_Panel });

            var attrListContent = new Panel { CssClass = Css.Panel };
            attrListContent.Attributes.Add("cid", "attrList");
            attrListContent.Controls.Add(_attrList);

            var roleListHeader = new Panel { CssClass = Css.Header };
            roleListHeader.Controls.Add(new Label { Text = Resources.SR.FieldSelector_RelationList_Panel });

            var roleListContent = new Panel { CssClass = Css.Panel };
            roleListContent.Attributes.Add("cid", "rolePanel");
            roleListContent.Controls.Add(_roleList);

            var attrTree = new Panel { CssClass = Css.AttrTree };
            attrTree.Controls.Add(attrListHeader);
            attrTree.Controls.Add(attrListContent);

            var roleTree = new Panel { CssClass = Css.RoleTree };
            roleTree.Controls.Add(roleListHeader);
            roleTree.Controls.Add(roleListContent);

            Controls.Add(attrTree);
            Controls.Add(roleTree);
        }

        protected override void RenderScript()
        {
            base.RenderScript();

            // Passes the two child instance names, then the session key. Only the key is given
            // Type string.
            var method = new MethodInvoke(new Const { Value = InstanceName }, "initialize")
            {
                Parameters =
                {
                    new Const{Value = _attrList.InstanceName},
                    new Const {Value =_roleList.InstanceName},
                    new Const {Value = SessionKey, Type = typeof(string)}
                }
            };

            Page.ClientScript.RegisterClientScriptBlock(GetType(), $"{InstanceName}_initialize", ScriptWriter.Write(method), true);
        }

        /// <summary>
        /// Exposed as a command. Its return value is labelled entityId by the return attribute.
        /// </summary>
        [Command]
        [return: CommandParameter("entityId")]
        internal string ResolveEntity(string roleId)
        {
            var role = EditingModel.FindItem<Role>(new Guid(roleId));
            Guid entityId = role.RelatedEntity.Id;
            return entityId.ToString();
        }

        [Command]
        internal void SelectField(string fieldId)
        {
            var field = EditingModel.FindItem<Field>(new Guid(fieldId));
            Page.Session[SessionKey] = new FieldFolderItem {Field = field};
        }

        [Command]
        internal void ResetField()
        {
            Page.Session.Remove(SessionKey);
        }

        ISemanticModelProvider ISemanticModelProviderClient.SemanticModelProvider { get => _semanticModelProvider; set => _semanticModelProvider = value; }

        /// <summary>
        /// Resolved on every access, and throws InvalidOperationException when no provider is set.
        /// All three commands and the role lookup go through here.
        /// </summary>
        private QuaveRen.DataModel.SemanticModeling.Definition.SemanticModel EditingModel
        {
            get
            {
                var provider = ((ISemanticModelProviderClient) this).SemanticModelProvider;
                if (provider == null)
                {
                    throw new InvalidOperationException("Semantic model provider is required.");
                }

                return provider.SemanticModel;
            }
        }

        private static class Css
        {
            public const string Main = "sw-field-selector";
            public const string Header = "sw-panel-header";
            public const string Panel = "sw-panel-content";
            public const string AttrTree = "sw-attr-tree";
            public const string RoleTree = "sw-role-tree";
        }

        /// <summary>
        /// Keys for values kept in view state across postbacks.
        /// </summary>
        private static class ViewStateKeys
        {
            public const string RoleListCss = "RoleListKey";

            public const string SessionKey = "SessionKey";
        }
    }
}
