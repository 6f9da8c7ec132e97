/*
 * Instantiates a template by loading the user control found at a virtual path into the given
 * container.
 */
using System;
using System.Web.Compilation;
using System.Web.UI;
namespace QuaveRen.Server.Management.Controls
{
  internal sealed class UserTemplate : ITemplate
  {
    private readonly string _virtualPath;

    public UserTemplate(string virtualPath)
    {
      if (string.IsNullOrEmpty(virtualPath)) throw new ArgumentNullException("virtualPath");

      _virtualPath = virtualPath;
    }

    public void InstantiateIn(Control container)
    {
      if (container == null) throw new ArgumentNullException("container");

      // The control is created from the path, initialized against the container's page and then
      // added; as the only child, TemplateContainer.FindControl searches inside it.
      var template = (UserControl)BuildManager.CreateInstanceFromVirtualPath(_virtualPath, typeof(TemplateControl));
      template.InitializeAsUserControl(container.Page);
      container.Controls.Add(template);
    }
  }
}
