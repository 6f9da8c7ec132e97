using System.Web.UI;

// The report controls' scripts and styles, served through WebResource.axd and ScriptResource.axd.
[assembly: WebResource("QuaveRen.Server.ReportControls.Resources.jquery-1.4.1.min.js", "text/javascript")]
[assembly: WebResource("QuaveRen.Server.ReportControls.Resources.ReportList.js", "text/javascript")]
[assembly: WebResource("QuaveRen.Server.ReportControls.Resources.ReportList.Blue.style.css", "text/css")]
[assembly: WebResource("QuaveRen.Server.ReportControls.Resources.ReportList.Green.style.css", "text/css")]
[assembly: WebResource("QuaveRen.Server.ReportControls.Resources.AC_OETags.js", "text/javascript")]
[assembly: WebResource("QuaveRen.Server.ReportControls.Resources.KeyboardAdapter.js", "text/javascript")]
[assembly: WebResource("QuaveRen.Server.ReportControls.Resources.Cookies.js", "text/javascript")]
[assembly: WebResource("QuaveRen.Server.ReportControls.Resources.Designer.noflash.css", "text/css")]
