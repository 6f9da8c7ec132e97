/*
 * An empty naming container into which Dialog instantiates its Content template.
 */
using System.ComponentModel;
using System.Web.UI;

namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    public sealed class Content : Control, INamingContainer
    {
    }
}
