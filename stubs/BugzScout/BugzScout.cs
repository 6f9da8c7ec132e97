// Stand-in for the BugzScout bug-submission library, which is not served: it posts an inquiry to
// the bug tracker address set in the appSettings key "BugzScoutUrl" (an address on this machine)
// and returns the tracker's answer. Written from the server's calls only.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;

namespace BugzScout
{
    public static class BugzScout
    {
        public const string UrlSetting = "BugzScoutUrl";

        /// <summary>
        /// Sends the inquiry (title, text and the sender's e-mail) and returns the answer text.
        /// </summary>
        public static string ReportInquiry(string title, string message, string email)
        {
            var url = ConfigurationManager.AppSettings[UrlSetting];
            if (string.IsNullOrEmpty(url))
            {
                throw new InvalidOperationException("No bug tracker address is set (appSettings \"" + UrlSetting + "\").");
            }

            using (var client = new HttpClient())
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "Description", title },
                    { "Extra", message },
                    { "Email", email }
                });
                var response = client.PostAsync(url, form).Result;
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsStringAsync().Result;
            }
        }

        /// <summary>
        /// A file sent along with an inquiry or feedback mail.
        /// </summary>
        public class Attachment
        {
            public string Name { get; set; }

            public byte[] Content { get; set; }
        }
    }
}
