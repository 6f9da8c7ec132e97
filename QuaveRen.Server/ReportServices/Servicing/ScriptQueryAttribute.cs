using System;
using System.Linq;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace QuaveRen.Server.ReportServices.Servicing
{
    /// <summary>
    /// Lets a GET operation of a script endpoint read its parameters as the page's scripts write
    /// them: each one JSON, URL-encoded, in the query string. Mono unescapes the whole query before
    /// it splits it at '&amp;' and '=', so a value holding either (a token in base64 ends with "==")
    /// was read cut off, and the fault Mono then wrote ended the site's worker. They are written as
    /// JSON escapes (\u003d, \u0026) first: in JSON they stand only within strings, where the
    /// escapes read back as the same characters.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ScriptQueryAttribute : Attribute, IOperationBehavior
    {
        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
        {
        }

        /// <summary>Mono applies the operation's behaviours after the endpoint's, which give its formatter.</summary>
        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            dispatchOperation.Formatter = new Formatter(dispatchOperation.Formatter);
        }

        public void Validate(OperationDescription operationDescription)
        {
        }

        private sealed class Formatter : IDispatchMessageFormatter
        {
            private readonly IDispatchMessageFormatter _inner;

            public Formatter(IDispatchMessageFormatter inner)
            {
                _inner = inner;
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                var to = message.Headers.To;
                if (to == null || to.Query.Length <= 1)
                {
                    _inner.DeserializeRequest(message, parameters);
                    return;
                }

                var pairs = to.Query.Substring(1).Split('&').Select(pair =>
                {
                    var i = pair.IndexOf('=');
                    return i < 0 ? pair : pair.Substring(0, i + 1) + Uri.EscapeDataString(
                        Uri.UnescapeDataString(pair.Substring(i + 1)).Replace("=", "\\u003d").Replace("&", "\\u0026"));
                });
                message.Headers.To = new UriBuilder(to) { Query = string.Join("&", pairs) }.Uri;
                _inner.DeserializeRequest(message, parameters);
                // Mono reads a string parameter by cutting off its quotes, leaving JSON escapes as they are.
                for (var i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i] is string value)
                        parameters[i] = value.Replace("\\u003d", "=").Replace("\\u0026", "&");
                }
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result) =>
                _inner.SerializeReply(messageVersion, parameters, result);
        }
    }
}
