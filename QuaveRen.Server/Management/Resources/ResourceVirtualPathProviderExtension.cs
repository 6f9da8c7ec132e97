/*
 * Rewrites a resource stream line by line, replacing each %key% token with the string the resource
 * manager returns for key. The result is a new in-memory stream positioned at its start.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace QuaveRen.Server.Management.Resources
{
	static class ResourceVirtualPathProviderExtension
	{
		public static Stream ProcessTokens(this Stream stream, IResourceManager manager)
		{
			return stream == null ? stream : Process(stream, manager);
		}

		private static Stream Process(Stream stream, IResourceManager manager)
		{
			var result = new MemoryStream();
			var reader = new StreamReader(stream);
			var writer = new StreamWriter(result, reader.CurrentEncoding);
			string line;
			// Each line is rewritten with WriteLine, so every line in the output, including the
			// last, ends with the platform newline.
			while (reader.Peek() >= 0)
			{
				line = reader.ReadLine();
				if (line != null)
					writer.WriteLine(TokenRegex.Replace(line, token => TokenCapture(token, manager)));
			}
			// Closing the reader also closes the source stream, leaving the caller with only the
			// new stream.
			reader.Close();
			writer.Flush();
			result.Seek(0, SeekOrigin.Begin);

			return result;
		}

		private static string TokenCapture(Match match, IResourceManager manager)
		{
			string capture;
			Group group = match.Groups["token"];
			if (group == null)
			{
				throw new ArgumentException("The token is invalid.", "match");
			}

			var resourceKey = Convert.ToString(match.Groups["token"].Value);
			capture = manager.GetString(resourceKey);

			// An unknown key leaves the bare key: "%Title%" becomes "Title" when GetString returns
			// null.
			return capture ?? resourceKey;
		}

		private static readonly Regex TokenRegex = new Regex(@"%(?<token>[\w_\.]+)%", RegexOptions.Compiled | RegexOptions.IgnoreCase);
	}
}
