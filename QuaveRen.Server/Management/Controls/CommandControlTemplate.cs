/*
 * Abstract base whose subclasses create and return a control on demand.
 */
using System.Web.UI;
using System.Web.UI.WebControls;

namespace QuaveRen.Server.Management.Controls
{
    internal abstract class CommandControlTemplate
    {
        public abstract Control Instantiate();
    }

}
