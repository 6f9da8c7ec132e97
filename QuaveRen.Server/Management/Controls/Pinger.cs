/*
 * A control backed by the embedded Pinger script. Its Ping command does nothing on the server, so
 * a call only reaches it, and Timeout is sent to the client as a property.
 */
namespace QuaveRen.Server.Management.Controls
{
    [System.ComponentModel.ToolboxItem(false)]
    public sealed class Pinger : CommandBasedCallbackableControl
    {
        [ClientProperty("Timeout")]
        public int Timeout { get; set; }


        protected override string ResourceScript
        {
            get { return "QuaveRen.Server.Management.Resources.Scripts.Pinger.js"; }
        }


        [Command]
        internal static void Ping()
        {
            // do nothing
        }
    }
}
