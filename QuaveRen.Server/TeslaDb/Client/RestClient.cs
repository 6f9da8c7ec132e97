using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TeslaDb.Client
{
    /// <summary>
    /// Calls of the store's REST API for one token. Urls are relative to the base address; an
    /// answer other than 2xx is handed to the error handler (which throws), or raised as a WebException.
    /// </summary>
    public class RestClient
    {
        public const string AuthTokenHeader = "AuthToken";

        private readonly Action<JObject> _errorHandler;

        public RestClient(Action<JObject> errorHandler, string baseAddress, string authToken)
        {
            if (string.IsNullOrEmpty(baseAddress)) throw new ArgumentNullException(nameof(baseAddress));
            _errorHandler = errorHandler;
            BaseAddress = baseAddress.EndsWith("/") ? baseAddress : baseAddress + "/";
            AuthToken = authToken;
        }

        public string BaseAddress { get; }

        public string AuthToken { get; }

        public JToken Post(string url, object body) => Json("POST", url, body);

        public JToken Put(string url, object body) => Json("PUT", url, body);

        public JToken Patch(string url, object body) => Json("PATCH", url, body);

        /// <summary>Sends the method with the value as JSON body (none when null); the JSON answer, or null when empty.</summary>
        public JToken Json(string method, string url, object body)
        {
            byte[] data = null;
            if (body != null)
                data = Encoding.UTF8.GetBytes(body is JToken ? body.ToString() : JsonConvert.SerializeObject(body));
            var answer = Send(method, url, data, "application/json");
            var text = Encoding.UTF8.GetString(answer);
            return string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text);
        }

        /// <summary>Sends the request and returns the answer's body; null as answer when the document is not found and notFoundIsNull is set.</summary>
        public byte[] Send(string method, string url, byte[] body, string contentType, bool notFoundIsNull = false)
        {
            var request = (HttpWebRequest)WebRequest.Create(BaseAddress + url.TrimStart('/'));
            request.Method = method;
            request.Proxy = null;
            if (AuthToken != null)
                request.Headers[AuthTokenHeader] = AuthToken;
            if (body != null)
            {
                request.ContentType = contentType;
                request.ContentLength = body.Length;
                using (var stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
            }
            else if (method != "GET" && method != "DELETE")
            {
                request.ContentLength = 0;
            }

            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                    return ReadAll(response);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                var response = (HttpWebResponse)ex.Response;
                var data = ReadAll(response);
                if (notFoundIsNull && response.StatusCode == HttpStatusCode.NotFound)
                    return null;
                JObject error = null;
                try
                {
                    error = JObject.Parse(Encoding.UTF8.GetString(data));
                }
                catch (JsonException)
                {
                }
                if (error != null && _errorHandler != null)
                    _errorHandler(error);
                throw;
            }
        }

        private static byte[] ReadAll(WebResponse response)
        {
            using (response)
            using (var stream = response.GetResponseStream())
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }
}
