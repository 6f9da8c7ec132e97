/*
 * Fills an embedded error template with a title, message lines and a technical-support link.
 * ResolveErrorInfo chooses the text in order. A "code" request value of 404, 404.13 or 410 gets
 * fixed messages. Otherwise a licensing failure shows its own message. A request with a valid
 * admin token sees a diagnostics link and the formatted error, and everyone else sees a generic
 * message. Messages are rendered as labels separated by br elements.
 */
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Management.Resources;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using TeslaDb.Common;

namespace QuaveRen.Server.Management.Controls
{
	/// <summary>
	/// Provides support for friendly errors information.
	/// </summary>
	[ToolboxItem(false)]
	public sealed class CustomError : TemplatedControl
	{
		/// <summary>
		/// Gets or sets admin diagnostics URL.
		/// </summary>
		/// <value>URL of admin diagnostics page.</value>
		public string AdminDiagnosticsUrl
		{
			// Kept in view state, so the value survives postbacks.
			get { return (string)ViewState["AdminDiagnosticsUrl"]; }
			set { ViewState["AdminDiagnosticsUrl"] = value; }
		}

		/// <summary>
		/// Gets default template.
		/// </summary>
		/// <returns></returns>
		protected override ITemplate GetDefaultTemplate()
		{
			return new UserTemplate(EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.Error.ascx"));
		}

		/// <summary>
		/// Fills the template with the error information before rendering.
		/// </summary>
		protected override void OnPreRender(EventArgs e)
		{
			// Bind data
			var titleControl = Container.FindControl<Literal>("_title");
			// The template must contain controls with the ids _title, _text and _help.
			var textControl = Container.FindControl<Panel>("_text");
			var helpControl = Container.FindControl<Literal>("_help");

			// ReSharper disable once ConvertToLambdaExpression
			Func<Control> breakLineSelector = () => new HtmlGenericControl("br");

			// The HttpRequest indexer looks the code up in the query string, form, cookies and
			// server variables.
			var errorInfo = ResolveErrorInfo(Page.Request);
			titleControl.Text = errorInfo.Title;
			var aHtmlTagLinkToTechnicalSupport = "<a href=\"" + SR.LinkToTechnicalSupport + "\">";
			// The support text's {0} and {1} placeholders receive the opening and closing anchor
			// tags around the link text.
			helpControl.Text = String.Format(SR.TextForTechnicalSupport, aHtmlTagLinkToTechnicalSupport, "</a>");
			textControl.Controls.AddRange(Join(errorInfo.Messages.Select<string, Control>(msg => msg.AsLabel()), breakLineSelector));
		}

		private ErrorInfo ResolveErrorInfo(HttpRequest request)
		{
			var code = request["code"];
			switch (code)
			{
				case "404": return new ErrorInfo(SR.CustomError_PageNotFound_Title, String.Format(SR.CustomError_PageNotFound_Message, ResolveUrl("~/")));
				case "404.13": return new ErrorInfo(SR.CustomError_FileUploadError_Title, SR.CustomError_FileUploadError_Message);
				case "410": return new ErrorInfo(SR.CustomError_InternalError_DocumentNotFound, SR.CustomError_DocumentWasRemoved);
			}

			// Reached only when the code matched none of the fixed cases.
			var error = HttpContext.Current.Server.GetLastError();
			HttpUnhandledException unhandledError = error as HttpUnhandledException;
			if (unhandledError != null && unhandledError.InnerException is LicensingException)
			{
				return new ErrorInfo(SR.CustomError_LicenseError_Title, unhandledError.InnerException.Message);
			}

			var summary = SR.CustomError_InternalError_Title;
			// Only requests carrying a valid admin token see the diagnostics link and error text.
			if (AuthImpl.VerifyAdminToken(AuthImpl.GetAdminToken()))
			{
				var messages = new List<string> { String.Format(SR.CustomError_InternalError_Message, ResolveUrl(AdminDiagnosticsUrl), SR.TechnicalSupportUrl) };
				var formattedError = FormatError(error);
				if (!String.IsNullOrEmpty(formattedError))
				{
					messages.Add(formattedError);
				}
				return new ErrorInfo(summary, messages.ToArray());
			}

			return new ErrorInfo(summary, SR.CustomError_UnexpectedError);
		}

		#region Static Utilities

		/// <summary>
		/// Checks, in order: request too large, then a wrapped DocumentNotFoundException, then the
		/// unwrapped message.
		/// </summary>
		private static string FormatError(Exception error)
		{
			if (error == null)
				return null;

			// A non-HttpException casts to null, which makes the size check return false.
			if (IsMaxRequestExceededException(error as HttpException))
				return String.Format(SR.CustomError_InternalError_MaxRequestLengthExceeded,
									 error.InnerException != null ?
										 error.InnerException.Message :
										 error.Message);

			// file opening exception
			if (error.InnerException is DocumentNotFoundException)
				return SR.CustomError_InternalError_DocumentNotFound;

			// unwrap unhandled error
			var unhandledError = error as HttpUnhandledException;
			// Only one level of HttpUnhandledException is unwrapped.
			if (unhandledError != null && unhandledError.InnerException != null)
				error = unhandledError.InnerException;
			
			// fallback
			return error != null ? error.Message : null;
		}

		/// <summary>
		/// When the error code matches, compares the request's ContentLength with MaxRequestLength,
		/// which is in kilobytes, times 1024 and capped at Int32.MaxValue. For example, 4096 gives
		/// 4,194,304 bytes. If reading the section fails, a stack trace mentioning
		/// GetEntireRawContent counts as a match instead.
		/// </summary>
		private static bool IsMaxRequestExceededException(HttpException exception)
		{
			var unhandled = exception as HttpUnhandledException;
			// An HttpUnhandledException with the same code is unwrapped to its inner HttpException
			// before the test.
			if (unhandled != null && unhandled.ErrorCode == -2147467259)
				exception = unhandled.InnerException as HttpException;

			if (exception != null && exception.ErrorCode == -2147467259)
			{
				try
				{
					var section = WebConfigurationManager.GetSection("system.web/httpRuntime") as HttpRuntimeSection;
					if (HttpContext.Current.Request.ContentLength > Math.Min(Int32.MaxValue, 1024L * section.MaxRequestLength))
					{
						return true;
					}
				}
				catch
				{
					if (exception.StackTrace.Contains("GetEntireRawContent"))
						return true;
				}
			}

            return false;
        }

		/// <summary>
		/// Puts a separator after each item, then drops the last one; for example, [a, b] becomes
		/// a, sep, b, sep, which becomes a, sep, b. sep runs once per item, so each separator is a
		/// new control. An empty sequence gives an empty array.
		/// </summary>
		private static T[] Join<T>(IEnumerable<T> seq, Func<T> sep)
		{
			// The result selector keeps the inner elements, so the output is the flattened
			// item/separator pairs.
			var result = seq.SelectMany(i => new[] { i, sep() }, (i, j) => j).ToArray();
			return result.Take(result.Length - 1).ToArray();
		}

		#endregion

		#region Nested types.

		/// <summary>
		/// Title and message lines shown by the template; the single-message constructor wraps the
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

			public ErrorInfo(string title, string message) : this(title, new[] { message }) { }
		}

		#endregion
	}
}
