/*
 * Holds a dialog button's label, element id and click script, which Dialog reads to build its
 * client button list.
 */
using System.ComponentModel;
using System.Web.UI;

namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    public sealed class DialogButton : Control
    {
        public string Name { get; set; }
        public string CustomId { get; set; }
        public string Handler { get; set; }
    }
}
