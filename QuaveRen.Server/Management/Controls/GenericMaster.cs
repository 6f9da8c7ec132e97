/*
 * Page layout control built from an embedded .ascx template. The child controls declared in markup
 * are collected into Content. When the template is initialized, they are moved into the template's
 * _content panel, and the header and footer images take their logo URLs from view state.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls
{
  /// <summary>
  /// The template control that defines layout for the viewer and model pages. Includes QuaveRen header and footer.
  /// </summary>
  [ToolboxItem(false)]
  [ParseChildren(typeof(Control), DefaultProperty = "Content", ChildrenAsProperties = true)]
  public sealed class GenericMaster : TemplatedControl
  {
    #region Members

    private readonly List<Control> _controls = new List<Control>();

    #endregion

    #region Properties

    /// <summary>
    /// Represents the collection of page controls.
    /// </summary>
    public List<Control> Content =>
      _controls;

    public string HeaderLogoUrl
    {
      get { return (string)ViewState["HeaderLogoUrl"]; }
      set { ViewState["HeaderLogoUrl"] = value; }
    }

    public string FooterLogoUrl
    {
      get { return (string)ViewState["FooterLogoUrl"]; }
      set { ViewState["FooterLogoUrl"] = value; }
    }

    #endregion

    #region Methods

    protected override ITemplate GetDefaultTemplate() =>
      new UserTemplate(EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.GenericMaster.ascx"));

    protected override void InitializeTemplate()
    {
      // The controls are moved here rather than rendered directly, so markup content appears
      // inside the template's content area. An unset logo URL reads as null from view state.
      With<Panel>("_content", x => x.Controls.AddRange(Content.ToArray()));
      With<Image>("_headerImg", x => x.ImageUrl = HeaderLogoUrl);
      With<Image>("_footerImg", x => x.ImageUrl = FooterLogoUrl);
    }
    #endregion
  }
}
