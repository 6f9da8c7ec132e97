/*
 * A page frame built from an embedded template. Child controls written in markup are collected
 * into Content. When the template initializes, they are moved into its "_content" panel, and the
 * header and footer images receive URLs held in view state.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.UI;

namespace QuaveRen.Server.Management.Controls
{
    [ParseChildren(typeof(Control), DefaultProperty = "Content", ChildrenAsProperties = true), ToolboxItem(false)]
    public sealed class GenericMaster : TemplatedControl
    {
        protected override ITemplate GetDefaultTemplate() { return new UserTemplate(Resources.EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.GenericMaster.ascx")); }

        protected override void InitializeTemplate()
        {
            // Content is copied to an array before AddRange because adding a control moves it to a
            // new parent.
            this.With<System.Web.UI.WebControls.Panel>("_content", x => x.Controls.AddRange(Content.ToArray()));
            this.With<System.Web.UI.WebControls.Image>("_headerImg", x => x.ImageUrl = HeaderLogoUrl);
            this.With<System.Web.UI.WebControls.Image>("_footerImg", x => x.ImageUrl = FooterLogoUrl);
        }

        /// <summary>
        /// This list is not kept in view state, so it has to be filled on every request, as markup
        /// parsing does.
        /// </summary>
        private readonly List<Control> _controls = new List<Control>();
        /// <summary>
        /// list of controls placed in the content area
        /// </summary>
        public List<Control> Content { get { return _controls; } }
        /// <summary>
        /// Url for logo displayed in header area
        /// </summary>
        public string HeaderLogoUrl
        {
            // Returns null until a value has been set.
            get { return (string)ViewState["HeaderLogoUrl"]; }
            set { ViewState["HeaderLogoUrl"] = value; }
        }
        /// <summary>
        /// Url for logo displayed in footer area
        /// </summary>
        public string FooterLogoUrl
        {
            get { return (string)ViewState["FooterLogoUrl"]; }
            set { ViewState["FooterLogoUrl"] = value; }
        }
    }
}
