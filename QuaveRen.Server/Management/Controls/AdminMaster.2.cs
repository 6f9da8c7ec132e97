/*
 * Wraps the markup placed inside it into the "_content" panel of an embedded admin page template,
 * and puts script tags into the page header. The parser fills Content with the child controls
 * because of the ParseChildren attribute. When the base class creates the child controls and
 * instantiates the template, InitializeTemplate checks the admin cookie and moves that content
 * into the panel. OnLoad then adds one script tag per entry in Scripts, except during callbacks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    [ParseChildren(typeof(Control), DefaultProperty = "Content", ChildrenAsProperties = true)]
    public sealed class AdminMaster : TemplatedControl
    {
        /// <summary>
        /// The tags are added to the header in array order, so the browser loads jquery.js before
        /// the plugin files listed after it.
        /// </summary>
        private static readonly string[] Scripts =
            {
                "jquery.js",
                "jquery.deferred.js",
                "jquery.ui.js",
                "json2.js",
                "jquery.editable-select.js",
                "jquery.datepicker.js",
                "jquery.tabs.js",
                "jquery.tooltip.js",
                "jquery.maskedinput.js",
                "jquery.fileinput.js",
                "ui.spinner.min.js",
                "jquery.data.js",
                "jquery.watermark.js",
                "jquery.ui.slider.js",
                "jquery.ui.timepicker.addon.js",
                "jquery.ui.i18n.datepicker.js",
                "jquery.ui.i18n.timepicker.js"
            };

        private readonly List<Control> _controls = new List<Control>();

        /// <summary>
        /// Markup children land here because ParseChildren names Content as the default property,
        /// with ChildrenAsProperties set.
        /// </summary>
        public List<Control> Content
        {
            get
            {
                return _controls;
            }
        }

        protected override ITemplate GetDefaultTemplate()
        {
            return new UserTemplate(EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.AdminMaster.ascx"));
        }

        protected override void InitializeTemplate()
        {
            // The cookie check runs before any content is attached, each time the child controls
            // are created.
            AuthImpl.CheckAdminCookie();
            // If the template has no Panel with id "_content", With does nothing and the content
            // is never rendered.
            With<Panel>("_content", x => x.Controls.AddRange(Content.ToArray()));
        }

        protected override void OnLoad(EventArgs e)
        {
            // Callbacks render no page header, so the script tags are only needed on full
            // requests.
            if (Page.IsCallback)
            {
                return;
            }
            // The setting is joined to the file name as is, so it must end with a separator;
            // "~/Scripts/" gives "~/Scripts/jquery.js", which ResolveUrl turns into an
            // application-rooted URL.
            var path = ConfigurationManager.AppSettings["ScriptsFolder"];
            foreach (var script in Scripts)
            {
                var item = new HtmlGenericControl
                {
                    TagName = "script"
                };
                item.Attributes.Add("type", "text/javascript");
                item.Attributes.Add("src", ResolveUrl(path + script));
                Page.Header.Controls.Add(item);
            }
        }
    }
}
