/*
 * Builds a resource URI by filling a format template. Placeholder {0} gets the URL-encoded
 * resource name, and {1} gets a cleaned file name with the original extension.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;

namespace QuaveRen.Server.Runner.Executing
{
	internal static class ResourceUriProvider
	{
		public static Uri Create(string template, string resourceName)
		{
			if (string.IsNullOrEmpty(template))
				throw new ArgumentException(nameof(template));

			if (string.IsNullOrEmpty(resourceName))
				throw new ArgumentException(nameof(resourceName));

			var invalidPathChars = new Regex(@"[%#&+]");
			var fileName = Path.GetFileNameWithoutExtension(resourceName);
			var extension = Path.GetExtension(resourceName);

			// Removes %, #, & and +, then any trailing dots; if nothing remains, the name becomes
			// Report. For example, "#.pdf" yields "Report.pdf".
			if (!string.IsNullOrEmpty(fileName))
			{
				fileName = invalidPathChars.Replace(fileName, "");

				if (!string.IsNullOrEmpty(fileName))
					while (fileName.Length > 0 && fileName[fileName.Length - 1] == '.')
						fileName = fileName.Substring(0, fileName.Length - 1);
			}

			if (string.IsNullOrEmpty(fileName))
				fileName = "Report";

			var url = string.Format(template, HttpUtility.UrlEncode(resourceName), fileName + extension);
			return new Uri(url, UriKind.RelativeOrAbsolute);
		}
	}
}
