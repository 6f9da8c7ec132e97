// Stand-in for the Owin.Routing library, which is not served: routes a request by method and path
// template ("docs/{collection}/{id}") to a handler, and gives the handler the matched values.
// Written from the server's calls only.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Owin.Routing
{
    public static class RoutingExtensions
    {
        public const string RouteValuesKey = "owin.routing.values";

        /// <summary>Routes of one path template.</summary>
        public static RouteBuilder Route(this IAppBuilder app, string template) => new RouteBuilder(app, template);

        /// <summary>Routes whose templates are given with each handler.</summary>
        public static RouteBuilder Route(this IAppBuilder app) => new RouteBuilder(app, null);

        public static IAppBuilder Get(this IAppBuilder app, string template, Func<IOwinContext, Task> handler)
        {
            new RouteBuilder(app, template).Get(handler);
            return app;
        }

        /// <summary>The value the route matched for the name, or null.</summary>
        public static string GetRouteValue(this IOwinContext context, string name)
        {
            var values = context.Get<IDictionary<string, string>>(RouteValuesKey);
            string value;
            return values != null && values.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>The matched value converted to T (FormatException when it does not convert).</summary>
        public static T GetRouteValue<T>(this IOwinContext context, string name)
        {
            var value = context.GetRouteValue(name);
            if (value == null) return default(T);
            try
            {
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
            }
            catch (Exception ex) when (!(ex is FormatException))
            {
                throw new FormatException(string.Format("Route value '{0}' is not a valid {1}.", name, typeof(T).Name), ex);
            }
        }

        /// <summary>Matches "a/{x}/b" against a path ("/a/1/b"); segments compare without case.</summary>
        internal static IDictionary<string, string> Match(string template, string path)
        {
            var t = template.Trim('/').Split('/');
            var p = (path ?? string.Empty).Trim('/').Split('/');
            if (t.Length != p.Length) return null;
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < t.Length; i++)
            {
                if (t[i].StartsWith("{") && t[i].EndsWith("}"))
                {
                    if (p[i].Length == 0) return null;
                    values[t[i].Substring(1, t[i].Length - 2)] = Uri.UnescapeDataString(p[i]);
                }
                else if (!string.Equals(t[i], p[i], StringComparison.OrdinalIgnoreCase))
                    return null;
            }
            return values;
        }
    }

    /// <summary>Adds handlers by HTTP method; a request that matches none goes on down the pipeline.</summary>
    public class RouteBuilder
    {
        private readonly IAppBuilder _app;
        private readonly string _template;

        internal RouteBuilder(IAppBuilder app, string template)
        {
            _app = app;
            _template = template;
        }

        public RouteBuilder Get(Func<IOwinContext, Task> handler) => Add("GET", _template, handler);

        public RouteBuilder Post(Func<IOwinContext, Task> handler) => Add("POST", _template, handler);

        public RouteBuilder Post(string template, Func<IOwinContext, Task> handler) => Add("POST", template, handler);

        public RouteBuilder Put(Func<IOwinContext, Task> handler) => Add("PUT", _template, handler);

        public RouteBuilder Delete(Func<IOwinContext, Task> handler) => Add("DELETE", _template, handler);

        public RouteBuilder Patch(Func<IOwinContext, Task> handler) => Add("PATCH", _template, handler);

        /// <summary>The custom UPDATE method.</summary>
        public RouteBuilder Update(Func<IOwinContext, Task> handler) => Add("UPDATE", _template, handler);

        private RouteBuilder Add(string method, string template, Func<IOwinContext, Task> handler)
        {
            if (template == null) throw new ArgumentNullException(nameof(template));
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            _app.Use((ctx, next) =>
            {
                if (!string.Equals(ctx.Request.Method, method, StringComparison.OrdinalIgnoreCase))
                    return next();
                var values = RoutingExtensions.Match(template, ctx.Request.Path.Value);
                if (values == null)
                    return next();
                ctx.Set(RoutingExtensions.RouteValuesKey, values);
                return handler(ctx);
            });
            return this;
        }
    }
}
