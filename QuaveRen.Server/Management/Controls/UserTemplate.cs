using System;
using System.Web;
using System.Web.Compilation;
using System.Web.UI;

namespace QuaveRen.Server.Management.Controls
{
  /// <summary>
  /// Represents a user template with the specified virtual path.
  /// </summary>
  internal sealed class UserTemplate : ITemplate
  {
    private readonly string _virtualPath;

    public UserTemplate(string virtualPath)
    {
      // An empty path is rejected too, with ArgumentNullException.
      if (string.IsNullOrEmpty(virtualPath))
        throw new ArgumentNullException(nameof(virtualPath));

      _virtualPath = virtualPath;
    }

    # region ITemplate Members

    public void InstantiateIn(Control container)
    {
      if (container == null)
        throw new ArgumentNullException(nameof(container));

      // The path is compiled on every instantiation. The cast throws unless the result is a
      // UserControl.
      var control = (UserControl)BuildManager.CreateInstanceFromVirtualPath(_virtualPath, typeof(TemplateControl));
      // The template's controls resolve relative URLs (such as the client URLs the views compute
      // for their links) in the folder of the requested page, not in the template's folder.
      if (HttpContext.Current != null)
        control.AppRelativeVirtualPath = HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath;
      // The control is bound to the container's page before it is added to the container.
      control.InitializeAsUserControl(container.Page);

      container.Controls.Add(control);
    }
    #endregion
  }
}
