// Stand-in for the Microsoft.Owin library, which is not served: the request and response
// abstractions the REST code reads and writes. Written from the server's calls only; a host
// implements the interfaces.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IOwinRequest Request { get; }

        IOwinResponse Response { get; }

        /// <summary>The values the route matched for the current handler (empty outside a route).</summary>
        IReadableStringCollection Parameters { get; }

        T Get<T>(string key);

        IOwinContext Set<T>(string key, T value);
    }

    public interface IOwinRequest
    {
        string Method { get; }

        /// <summary>The path below PathBase, starting with "/".</summary>
        PathString Path { get; }

        PathString PathBase { get; }

        Uri Uri { get; }

        IReadableStringCollection Query { get; }

        IHeaderDictionary Headers { get; }

        Stream Body { get; set; }

        string ContentType { get; }

        string RemoteIpAddress { get; }

        /// <summary>Reads the body as an url-encoded form.</summary>
        Task<IFormCollection> ReadFormAsync();
    }

    public interface IOwinResponse
    {
        int StatusCode { get; set; }

        string ContentType { get; set; }

        Stream Body { get; set; }

        IHeaderDictionary Headers { get; }

        ResponseCookieCollection Cookies { get; }

        Task WriteAsync(string text);

        Task WriteAsync(byte[] data);
    }

    /// <summary>Names with string values; a name may hold several values, Get joins them with ",".</summary>
    public interface IReadableStringCollection : IEnumerable<KeyValuePair<string, string[]>>
    {
        /// <summary>The value of the name, or null when there is none.</summary>
        string this[string key] { get; }

        string Get(string key);

        IList<string> GetValues(string key);
    }

    public interface IFormCollection : IReadableStringCollection
    {
    }

    public interface IHeaderDictionary : IReadableStringCollection
    {
        void Set(string key, string value);
    }

    /// <summary>A list of names and values, names compared without case.</summary>
    public class ReadableStringCollection : IFormCollection, IHeaderDictionary
    {
        private readonly IDictionary<string, string[]> _store;

        public ReadableStringCollection(IDictionary<string, string[]> store)
        {
            _store = new Dictionary<string, string[]>(store ?? new Dictionary<string, string[]>(), StringComparer.OrdinalIgnoreCase);
        }

        public string this[string key] => Get(key);

        public string Get(string key)
        {
            var values = GetValues(key);
            return values == null ? null : string.Join(",", values);
        }

        public IList<string> GetValues(string key)
        {
            string[] values;
            return key != null && _store.TryGetValue(key, out values) ? values : null;
        }

        public void Set(string key, string value) => _store[key] = new[] { value };

        public IEnumerator<KeyValuePair<string, string[]>> GetEnumerator() => _store.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Reads "a=1&amp;b=2" (url-encoded; a leading "?" is skipped).</summary>
        public static ReadableStringCollection Parse(string text)
        {
            var store = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in (text ?? string.Empty).TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var at = pair.IndexOf('=');
                var name = Decode(at < 0 ? pair : pair.Substring(0, at));
                var value = at < 0 ? string.Empty : Decode(pair.Substring(at + 1));
                List<string> list;
                if (!store.TryGetValue(name, out list))
                    store[name] = list = new List<string>();
                list.Add(value);
            }
            return new ReadableStringCollection(store.ToDictionary(p => p.Key, p => p.Value.ToArray()));
        }

        private static string Decode(string text) => Uri.UnescapeDataString(text.Replace('+', ' '));
    }

    /// <summary>A request path; Value is null for no path.</summary>
    public struct PathString
    {
        public PathString(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public bool HasValue => !string.IsNullOrEmpty(Value);

        public static implicit operator string(PathString path) => path.Value;

        public override string ToString() => Value ?? string.Empty;
    }

    public class CookieOptions
    {
        public DateTime? Expires { get; set; }

        public string Path { get; set; }
    }

    /// <summary>Writes Set-Cookie headers to the response.</summary>
    public class ResponseCookieCollection
    {
        private readonly IHeaderDictionary _headers;

        public ResponseCookieCollection(IHeaderDictionary headers)
        {
            _headers = headers;
        }

        public void Append(string key, string value) => Append(key, value, new CookieOptions());

        public void Append(string key, string value, CookieOptions options)
        {
            var cookie = Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value ?? string.Empty) + "; path=" + (options.Path ?? "/");
            if (options.Expires.HasValue)
                cookie += "; expires=" + options.Expires.Value.ToUniversalTime().ToString("ddd, dd-MMM-yyyy HH:mm:ss 'GMT'", System.Globalization.CultureInfo.InvariantCulture);
            var existing = _headers.GetValues("Set-Cookie");
            _headers.Set("Set-Cookie", existing == null ? cookie : string.Join(",", existing) + "," + cookie);
        }
    }
}
