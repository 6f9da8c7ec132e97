/*
 * Wraps admin page content in an embedded template and adds the admin script tags to the page
 * head. Controls declared inside the tag are collected into Content and moved into the template's
 * "_content" panel after the admin cookie check. On each load that is not a callback, one script
 * element per listed file is appended to the head. Each src is built from the ScriptsFolder app
 * setting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using QuaveRen.Server.Management.Resources;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

// ReSharper disable once CheckNamespace
namespace QuaveRen.Server.Management.Controls
{
	/// <summary>
	/// Provides admin area looking.
	/// </summary>
	[ToolboxItem(false)]
	[ParseChildren(typeof(Control), DefaultProperty = "Content", ChildrenAsProperties = true)]
	public sealed class AdminMaster : TemplatedControl
	{
		private readonly List<Control> _controls = new List<Control>();
		/// <summary>
		/// The tags are appended to the head in array order, so reordering this list changes the
		/// order in which the browser loads the files.
		/// </summary>
		private static readonly string[] Scripts = new[]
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

		/// <summary>
		/// Gets controls.
		/// </summary>
		/// <value>The controls.</value>
		public List<Control> Content
		{
			get { return _controls; }
		}

		/// <summary>
		/// Gets default template.
		/// </summary>
		/// <returns></returns>
		protected override ITemplate GetDefaultTemplate()
		{
			return new UserTemplate(EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.AdminMaster.ascx"));
		}

        /// <summary>
        /// Checks the admin cookie and places the content into the template.
        /// </summary>
        protected override void InitializeTemplate()
        {
            // The admin cookie is checked before any content control is placed into the template.
            AuthImpl.CheckAdminCookie();

			With<Panel>("_content", x => x.Controls.AddRange(Content.ToArray()));
		}

		protected override void OnLoad(EventArgs e)
		{
			// A client callback sends back only the callback result, so header tags added here
			// would have no effect.
			if (Page.IsCallback)
			{
				return;
			}

			// The setting is joined to the file name as is, so it needs its own trailing slash.
			// For example, "~/Scripts/" + "jquery.js" resolves from "~/Scripts/jquery.js". A
			// missing setting concatenates as empty, leaving just "jquery.js" resolved relative to
			// the control.
			var scriptsFolder = ConfigurationManager.AppSettings["ScriptsFolder"];
			foreach (var script in Scripts)
			{
				var scriptCtrl = new HtmlGenericControl { TagName = "script" };
				scriptCtrl.Attributes.Add("type", "text/javascript");
				scriptCtrl.Attributes.Add("src", ResolveUrl(scriptsFolder + script));
				Page.Header.Controls.Add(scriptCtrl);
			}
		}
    }
}
