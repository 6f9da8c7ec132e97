using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace QuaveRen.Server.Management.Controls
{
  /// <summary>
  /// Represents a HTML a element with the css button class.
  /// </summary>
  [ToolboxItem(false)]
  public sealed class ToolbarButton : Panel
  {
    /// <summary>
    /// Gets or sets javascript source code to be executed on button click.
    /// </summary>
    public string OnClick
    {
      // The click script is stored as a custom "clientclick" attribute and is not wired to the DOM
      // onclick.
      get { return Attributes["clientclick"]; }
      set { Attributes["clientclick"] = value; }
    }
  }
}
