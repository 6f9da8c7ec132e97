using System;
using System.ComponentModel;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls
{
	/// <summary> 
	/// The control used to process the request to download an QuaveRen Server remote agent installation file.
	/// </summary>
	[ToolboxItem(false)]
	public sealed class AgentInstaller : Control
	{
		#region Constants

		private const string AgentInstallerName = "QuaveRen 12 Server Agent.exe";

		#endregion

		#region Methods

		protected override void OnLoad(EventArgs e)
		{
			// Without a page, nothing is written to the response.
			if (Page == null)
			{
				return;
			}

			var response = HttpContext.Current.Response;

			try
			{
				// The installer file name is resolved relative to the current request's path.
				var fi = new FileInfo(Page.Request.MapPath(AgentInstallerName));
				// The length is that of the bytes sent (the file may be a link to the program).
				var content = File.ReadAllBytes(fi.FullName);
				response.AddHeader("Content-Length", content.Length.ToString());
				response.AddHeader("Content-Disposition", "attachment; filename=\"" + fi.Name + "\"");
				response.ContentType = "application/octet-stream";

				response.BinaryWrite(content);
				// Response.End throws ThreadAbortException. It is caught below so that a
				// successful download is not turned into a 404.
				response.End();
			}
			catch (System.Threading.ThreadAbortException)
			{
				//Ignore ThreadAbortException that occur after Response.End called.
			}
			catch (Exception)
			{
				// Any other failure, such as a missing file, drops buffered output and answers
				// 404.
				response.Clear();
				response.StatusCode = 404;
			}
		}

		#endregion
	}
}
