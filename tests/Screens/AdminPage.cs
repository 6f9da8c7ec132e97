using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaveRen.Tests.Site;
using Xunit;

namespace QuaveRen.Tests.Screens
{
    /// <summary>
    /// One admin page as its client scripts use it: the callbacks of its controls (the commands the
    /// scripts invoke) and the postbacks of its links, for the administrator of the test site.
    /// </summary>
    internal sealed class AdminPage
    {
        private readonly SiteClient _client;

        private AdminPage(SiteClient client, string path)
        {
            _client = client;
            Path = path;
            Reload();
        }

        public string Path { get; }

        public SiteClient.Response Page { get; private set; }

        public string Html => WebUtility.HtmlDecode(Page.Body);

        public static AdminPage Open(string path)
        {
            var client = new SiteClient();
            var login = client.Get("/admin/login.aspx");
            var signedIn = client.Post("/admin/login.aspx", login, new Dictionary<string, string>
            {
                { "UserName", SiteHost.Admin },
                { "Password", SiteHost.AdminPassword },
                { "LoginButton", "Sign in" }
            });
            Assert.Equal(302, signedIn.Status);
            return new AdminPage(client, path);
        }

        public void Reload()
        {
            Page = _client.Get(Path);
            Assert.Equal(200, Page.Status);
        }

        /// <summary>The unique id of the index-th client instance of the SideWinder type on the page.</summary>
        public string Instance(string type, int index = 0)
        {
            var matches = Regex.Matches(Page.Body, "new SideWinder\\." + type + "\\(\\{\\s*clientId:\\s*'[^']*',\\s*uniqueId:\\s*'([^']+)'");
            Assert.True(matches.Count > index, "No instance of " + type);
            return matches[index].Groups[1].Value;
        }

        /// <summary>
        /// The unique id of an instance the server hands to the client instance of the type in its
        /// initialize call (argument index, 0 being the first).
        /// </summary>
        public string Part(string type, int argument)
        {
            var call = Regex.Match(Page.Body, "_" + Regex.Escape(Instance(type)) + "\\.initialize\\(([^)]*)\\)");
            Assert.True(call.Success, "No initialize call of " + type);
            return call.Groups[1].Value.Split(',')[argument].Trim().TrimStart('_');
        }

        /// <summary>Runs a command of the control as its script does; the answer is {Status, CommandName, Data}.</summary>
        public Answer Callback(string uniqueId, string command, object args = null)
        {
            var commandArgs = args == null
                ? new JArray()
                : new JArray(JObject.FromObject(args).Properties().Select(x => new JObject
                {
                    { "Key", x.Name },
                    { "Value", x.Value.Type == JTokenType.String ? x.Value : x.Value.ToString(Formatting.None) }
                }));
            var request = new JObject { { "CommandName", command }, { "CommandArgs", commandArgs } };
            var response = _client.Post(Path, Page, new Dictionary<string, string>
            {
                { "__CALLBACKID", uniqueId },
                { "__CALLBACKPARAM", request.ToString(Formatting.None) }
            });
            Assert.Equal(200, response.Status);
            Assert.True(response.Body.IndexOf('{') >= 0, response.Body);
            return new Answer(JObject.Parse(response.Body.Substring(response.Body.IndexOf('{'))));
        }

        /// <summary>
        /// Posts the page back as the first link after the marker text does whose postback has the
        /// argument; the page is then the answer.
        /// </summary>
        public SiteClient.Response PostBack(string marker, string argument, IDictionary<string, string> fields = null)
        {
            var html = Html;
            var start = marker == null ? 0 : html.IndexOf(marker, StringComparison.Ordinal);
            Assert.True(start >= 0, "No " + marker + " on the page");
            var m = new Regex("__doPostBack\\('([^']*)','" + Regex.Escape(argument) + "'\\)").Match(html, start);
            Assert.True(m.Success, "No postback " + argument + " after " + marker);
            var values = new Dictionary<string, string>(fields ?? new Dictionary<string, string>()) { { "__EVENTARGUMENT", argument } };
            Page = _client.Post(Path, Page, values, m.Groups[1].Value);
            Assert.Equal(200, Page.Status);
            return Page;
        }

        /// <summary>The full name of the first form field after the marker text whose name ends with "$" + key.</summary>
        public string FieldAfter(string marker, string key)
        {
            var html = Html;
            var m = new Regex("name=\"([^\"]*\\$" + Regex.Escape(key) + ")\"").Match(html, html.IndexOf(marker, StringComparison.Ordinal));
            Assert.True(m.Success, "No field " + key + " after " + marker);
            return m.Groups[1].Value;
        }

        /// <summary>
        /// Posts the page's form with the fields (a button's name and value submits it); status 0
        /// takes any answer.
        /// </summary>
        public SiteClient.Response Submit(IDictionary<string, string> fields, int status = 200)
        {
            Page = _client.Post(Path, Page, fields);
            Assert.True(status == 0 || status == Page.Status, Page.Status + " " + Page.Location);
            return Page;
        }

        /// <summary>Uploads a file with the page's file box and Upload link, as the browser posts it.</summary>
        public SiteClient.Response Upload(string fileName, byte[] content)
        {
            var html = Html;
            var fileField = Regex.Match(html, "type=\"file\" name=\"([^\"]*\\$_fileUpload)\"").Groups[1].Value;
            var target = Regex.Match(html, "(?:WebForm_DoPostback\\(\"|__doPostBack\\(')([^\"']*\\$_upload)[\"']").Groups[1].Value;
            Assert.NotEmpty(fileField);
            Assert.NotEmpty(target);

            var boundary = "----screens" + Guid.NewGuid().ToString("N");
            var body = new System.IO.MemoryStream();
            Action<string> write = text => { var bytes = System.Text.Encoding.UTF8.GetBytes(text); body.Write(bytes, 0, bytes.Length); };
            var values = Regex.Matches(Page.Body, "<input[^>]*type=\"hidden\"[^>]*>").Cast<Match>()
                .Select(m => new { Name = Regex.Match(m.Value, "name=\"([^\"]*)\"").Groups[1].Value, Value = WebUtility.HtmlDecode(Regex.Match(m.Value, "value=\"([^\"]*)\"").Groups[1].Value) })
                .Where(x => x.Name.Length > 0 && x.Name != "__EVENTTARGET")
                .Concat(new[] { new { Name = "__EVENTTARGET", Value = target } });
            foreach (var value in values)
                write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + value.Name + "\"\r\n\r\n" + value.Value + "\r\n");
            write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + fileField + "\"; filename=\"" + fileName + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            body.Write(content, 0, content.Length);
            write("\r\n--" + boundary + "--\r\n");

            var request = (HttpWebRequest)WebRequest.Create(SiteHost.BaseUrl + Path);
            request.Method = "POST";
            request.CookieContainer = _client.Cookies;
            request.AllowAutoRedirect = false;
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            using (var stream = request.GetRequestStream())
                body.WriteTo(stream);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
                Page = new SiteClient.Response((int)response.StatusCode, null, reader.ReadToEnd());
            return Page;
        }

        /// <summary>The body of a GET of the site path with the page's cookies.</summary>
        public string Download(string path) => _client.Get(path).Body;

        public byte[] DownloadBytes(string path)
        {
            var request = (HttpWebRequest)WebRequest.Create(SiteHost.BaseUrl + path);
            request.CookieContainer = _client.Cookies;
            using (var response = request.GetResponse())
            using (var body = new System.IO.MemoryStream())
            {
                response.GetResponseStream().CopyTo(body);
                return body.ToArray();
            }
        }

        internal sealed class Answer
        {
            public Answer(JObject json)
            {
                Json = json;
            }

            public JObject Json { get; }

            public bool Succeeded => (int)Json["Status"] == 0;

            public string Error => (string)Json["Data"]?["ErrorMessage"];

            public JToken this[string key] =>
                ((JArray)Json["Data"]["Values"] ?? new JArray()).FirstOrDefault(x => (string)x["Key"] == key)?["Value"];
        }
    }
}
