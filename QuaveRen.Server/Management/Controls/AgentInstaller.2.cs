/*
 * Sends a fixed installer file, found beside the requesting page, as a file download. The length,
 * attachment name and binary type are set before the bytes are written and the response is ended.
 * Any other failure clears the response and returns 404.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.UI;

namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    public sealed class AgentInstaller : Control
    {
        private const string AgentInstallerName = "QuaveRen 12 Server Agent.exe";

        protected override void OnLoad(EventArgs e)
        {
            if (Page == null)
            {
                return;
            }
            HttpResponse response = HttpContext.Current.Response;
            try
            {
                // MapPath resolves the bare file name against the current request's folder, so the
                // executable must sit next to the page that hosts this control.
                var installerFileInfo = new FileInfo(Page.Request.MapPath(AgentInstallerName));
                // FileInfo.Length throws FileNotFoundException when the file is absent, which
                // sends control to the 404 branch.
                response.AddHeader("Content-Length", installerFileInfo.Length.ToString());
                response.AddHeader("Content-Disposition", "attachment; filename=\"" + installerFileInfo.Name + "\"");
                response.ContentType = "application/octet-stream";
                var bytes = File.ReadAllBytes(installerFileInfo.FullName);
                response.BinaryWrite(bytes);
                // Response.End aborts the thread with ThreadAbortException; the empty catch lets
                // that through, so a completed download is not turned into a 404.
                response.End();
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception)
            {
                // Clear drops the buffered headers and content already added, so a failed download
                // sends no partial file headers.
                response.Clear();
                response.StatusCode = 404;
            }
        }
    }
}
