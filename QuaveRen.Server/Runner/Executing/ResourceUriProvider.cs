using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace QuaveRen.Server.Runner.Executing
{
    /// <summary>
    /// Nicely encode name of file
    /// </summary>
    internal static class ResourceUriProvider
    {
        /// <summary>
        /// Fills {0} with the URL-encoded full resource name and {1} with a cleaned file name plus
        /// its original extension.
        /// </summary>
        public static Uri Create(string template, string resourceName)
        {
            if (string.IsNullOrEmpty(template)) throw new ArgumentException("template");
            if (string.IsNullOrEmpty(resourceName)) throw new ArgumentException("resourceName");

            //Since URI-templates standards do not allow some special characters in Query part, we should encode them.
            var spRegEx = new Regex(@"[%#&+]");

            var fileName = Path.GetFileNameWithoutExtension(resourceName);
            var extension = Path.GetExtension(resourceName);

            if (!String.IsNullOrEmpty(fileName))
            {
                // E.g. "Q1 & Q2..pdf" gives "Q1  Q2." here, then "Q1  Q2" once trailing dots are
                // cut, so {1} is "Q1  Q2.pdf".
                fileName = spRegEx.Replace(fileName, "");
                if (!String.IsNullOrEmpty(fileName))
                {
                    while (fileName.Length > 0 && fileName[fileName.Length - 1] == '.')
                        fileName = fileName.Substring(0, fileName.Length - 1);
                }
            }
            // A name made only of removed characters or dots becomes "Report".
            if (String.IsNullOrEmpty(fileName)) fileName = "Report";

            // WebUtility: under Mono, HttpUtility starts System.Web's configuration in the executors'
            // sandbox domain, which then no longer reads the sandbox's configuration file.
            return new Uri(string.Format(template, WebUtility.UrlEncode(resourceName),
                                                   fileName + extension), UriKind.RelativeOrAbsolute);
        }

    }
}
