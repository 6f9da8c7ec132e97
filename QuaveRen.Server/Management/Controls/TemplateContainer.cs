/*
 * When a user control is the only child, lookups go inside it, because that control is its own
 * naming container and hides its children.
 */
using System.ComponentModel;
using System.Web.UI;

namespace QuaveRen.Server.Management.Controls
{
  [ToolboxItem(false)]
  public sealed class TemplateContainer : Control, INamingContainer
  {
    public TControl FindControl<TControl>(string id) where TControl: class
    {
      Control parent = this;
      if (Controls.Count == 1 && Controls[0] is UserControl)
        parent = Controls[0];

      return parent.FindControl(id) as TControl;
    }
  }
}
