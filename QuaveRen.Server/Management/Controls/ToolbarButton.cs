using System.ComponentModel;
using System.Web.UI.WebControls;

namespace QuaveRen.Server.Management.Controls
{
	/// <summary>
	/// Represents a button on the toolbar.
	/// </summary>
	[ToolboxItem(false)]
	public sealed class ToolbarButton : Panel
	{
		/// <summary>
		/// Gets or sets client-side onclick action.
		/// </summary>
		public string OnClick
		{
			// Kept in a custom clientclick attribute rather than onclick, so the browser does not
			// bind it as a handler.
			get { return Attributes["clientclick"]; }
			set { Attributes["clientclick"] = value; }
		}
	}
}
