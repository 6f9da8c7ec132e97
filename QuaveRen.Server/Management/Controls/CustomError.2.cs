/*
 * Fills an error page built from an embedded template. In OnPreRender it finds the title, text and
 * help controls, chooses a title and messages, and writes the messages as labels separated by line
 * breaks. The request's "code" value is checked first: 404, 404.13 and 410 map to fixed texts. If
 * none matches, the server's last exception decides. A licensing exception wrapped in
 * HttpUnhandledException shows its own message. A caller with a verified admin token sees a
 * diagnostics link plus the formatted exception. Everyone else gets a generic message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace QuaveRen.Server.Management.Controls
{
    [System.ComponentModel.ToolboxItem(false)]
    public sealed class CustomError : TemplatedControl
    {

        /// <summary>
        /// Stored in view state. It is resolved with ResolveUrl only on the admin branch of
        /// ResolveErrorInfo.
        /// </summary>
        public string AdminDiagnosticsUrl
        {
            get => (string)ViewState["AdminDiagnosticsUrl"];
            set => ViewState["AdminDiagnosticsUrl"] = value;
        }

        protected override ITemplate GetDefaultTemplate()
        {
            // The template must define a Literal "_title", a Panel "_text" and a Literal "_help",
            // because OnPreRender uses them without checking for null.
            return new UserTemplate(Resources.EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.Error.ascx"));
        }

        protected override void OnPreRender(System.EventArgs e)
        {
            var title = Container.FindControl<Literal>("_title");
            var text = Container.FindControl<Panel>("_text");
            var help = Container.FindControl<Literal>("_help");

            // A factory is used instead of one shared instance because a control can have only one
            // parent, so every separator needs its own br element.
            Func<Control> brControl = () => new HtmlGenericControl("br");

            var errorInfo = ResolveErrorInfo(Page.Request);
            title.Text = errorInfo.Title;
            // The support link is built as raw HTML and passed as {0} and {1}, the opening and
            // closing anchor tags of the support text.
            string link = "<a href=\"" + Resources.SR.LinkToTechnicalSupport + "\">";
            help.Text = string.Format(Resources.SR.TextForTechnicalSupport, link, "</a>");
            // For example, the messages ["A","B"] produce Label A, a br, then Label B, with no
            // trailing break.
            text.Controls.AddRange(Join(errorInfo.Messages.Select(msg => ControlExtensions.AsLabel(msg)), brControl));
        }

        /// <summary>
        /// Holds a title with one or more messages. The single-message constructor wraps its
        /// message in a one-element array.
        /// </summary>
        private struct ErrorInfo
        {
            public readonly string Title;
            public readonly string[] Messages;

            public ErrorInfo(string title, string[] messages)
            {
                Title = title;
                Messages = messages;
            }

            public ErrorInfo(string title, string message) : this(title, new[] { message })
            {
            }
        }

        private ErrorInfo ResolveErrorInfo(HttpRequest request)
        {
            switch (request["code"])
            {
                case "404":
                    // The message's {0} receives the application root URL.
                    return new ErrorInfo(Resources.SR.CustomError_PageNotFound_Title, string.Format(Resources.SR.CustomError_PageNotFound_Message, ResolveUrl("~/")));
                case "404.13":
                    return new ErrorInfo(Resources.SR.CustomError_FileUploadError_Title, Resources.SR.CustomError_FileUploadError_Message);
                case "410":
                    return new ErrorInfo(Resources.SR.CustomError_InternalError_DocumentNotFound, Resources.SR.CustomError_DocumentWasRemoved);
            }

            // This can be null when the page is reached without an exception. FormatError returns
            // null in that case, so nothing extra is added.
            var error = HttpContext.Current.Server.GetLastError();

            if (error is HttpUnhandledException && ((HttpUnhandledException)error).InnerException is QuaveRen.Server.Licensing.LicensingException)
            {
                return new ErrorInfo(Resources.SR.CustomError_LicenseError_Title, ((HttpUnhandledException)error).InnerException.Message);
            }

            string title = Resources.SR.CustomError_InternalError_Title;

            // Only a caller whose admin token verifies sees the diagnostics link and the exception
            // text.
            if (AuthImpl.VerifyAdminToken(AuthImpl.GetAdminToken()))
            {
                var fullDesc = new List<string>() { string.Format(Resources.SR.CustomError_InternalError_Message, ResolveUrl(AdminDiagnosticsUrl), Resources.SR.TechnicalSupportUrl) };

                var errorDesc = FormatError(error);

                // Empty or null descriptions are skipped, so the admin view may show only the
                // diagnostics message.
                if (!string.IsNullOrEmpty(errorDesc))
                {
                    fullDesc.Add(errorDesc);
                }

                return new ErrorInfo(title, fullDesc.ToArray());
            }

            return new ErrorInfo(title, Resources.SR.CustomError_UnexpectedError);
        }

        /// <summary>
        /// Checks are made in this order: a null error gives null; an exceeded request length gives
        /// the formatted length text; an inner DocumentNotFoundException gives fixed text;
        /// otherwise the message of the unwrapped inner exception is returned.
        /// </summary>
        private static string FormatError(Exception error)
        {
            if (error == null)
            {
                return null;
            }

            // The "as" cast yields null for any exception that is not an HttpException, and
            // IsMaxRequestExceededException returns false for null.
            if (IsMaxRequestExceededException(error as HttpException))
            {
                return string.Format(Resources.SR.CustomError_InternalError_MaxRequestLengthExceeded, error.InnerException != null ? error.InnerException.Message : error.Message);
            }

            if (error.InnerException is TeslaDb.Common.DocumentNotFoundException)
            {
                return Resources.SR.CustomError_InternalError_DocumentNotFound;
            }

            var unhandledError = error as HttpUnhandledException;
            if (unhandledError != null && unhandledError.InnerException != null)
            {
                error = unhandledError.InnerException;
            }

            if (error == null)
            {
                return null;
            }

            return error.Message;
        }

        /// <summary>
        /// Decides whether an HttpException, possibly wrapped in HttpUnhandledException, came from
        /// a request body larger than the configured limit.
        /// </summary>
        private static bool IsMaxRequestExceededException(HttpException exception)
        {
            // A wrapper carrying this error code is unwrapped so that the inner HttpException is
            // tested against the same code.
            if (exception is HttpUnhandledException && exception.ErrorCode == -2147467259)
            {
                exception = ((HttpUnhandledException) exception).InnerException as HttpException;
            }

            if (exception != null && exception.ErrorCode == -2147467259)
            {
                try
                {
                    // maxRequestLength is in kilobytes, so it is multiplied by 1024 as a long and
                    // capped at Int32.MaxValue. For example, 4096 becomes 4,194,304 bytes, and a
                    // longer ContentLength counts as exceeded.
                    var httpRuntime = System.Web.Configuration.WebConfigurationManager.GetSection("system.web/httpRuntime") as System.Web.Configuration.HttpRuntimeSection;
                    if (HttpContext.Current.Request.ContentLength > System.Math.Min(Int32.MaxValue, 1024L * httpRuntime.MaxRequestLength))
                    {
                        return true;
                    }
                }
                catch
                {
                    // Cannot read current MaxRequestLength (as there are no rights to do this for anonymous user). Assume that
                    // if http exception is caused by max request being exceeded error, we can be sure that error occured while parsing request.
                    if (exception.StackTrace.Contains("GetEntireRawContent"))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Each item is expanded into [item, separator], and the last separator is dropped. Three
        /// items give 6 elements, of which the first 5 are kept. An empty sequence stays empty
        /// because Take with a negative count yields nothing. sep runs once per item, including the
        /// separator that is dropped.
        /// </summary>
        private static T[] Join<T>(IEnumerable<T> seq, System.Func<T> sep)
        {
            var joined = seq.SelectMany(i => new[] {i, sep()}, (i, j) => j).ToArray();

            return joined.Take(joined.Length - 1).ToArray();
        }
    }
}
