/*
 * Turns the serialized user context stored on a ReportTask into objects. ResolveUserContext
 * returns the deserialized UserContext, and ResolveDataContext copies its keys into a private
 * IUserContext implementation. Both return null when the task carries no context string.
 */
using QuaveRen.DataModel.SemanticModeling.Extensibility;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Security;
using System;

namespace QuaveRen.Server.Runner.Executing
{
    internal static class ReportTaskExtension
    {
        public static UserContext ResolveUserContext(this ReportTask task)
        {
            if (task == null)
                throw new ArgumentNullException("task");

            var reportUserContext = task.UserContext;
            // Deserialization errors are not caught here and reach the caller, unlike in
            // ResolveDataContext.
            return String.IsNullOrEmpty(reportUserContext) ? null : UserContextExtensions.Deserialize(reportUserContext);
        }

        public static IUserContext ResolveDataContext(this ReportTask task)
        {
            var taskUserContext = task.UserContext;
            if (String.IsNullOrEmpty(taskUserContext)) return null;
            try
            {
                var userContext = UserContextExtensions.Deserialize(taskUserContext);
                var dataContext = new LancerUserContext();
                // Empty keys are skipped. A key's single value wins, and its multiple values are
                // copied only when it has no single value, so a key holding both keeps just the
                // single one.
                foreach (var key in userContext.Keys)
                {
                    if (String.IsNullOrEmpty(key)) continue;
                    var value = userContext.GetValue(key);
                    if (value != null)
                        dataContext.SetValue(key, value);
                    else
                    {
                        var values = userContext.GetValues(key);
                        if (values != null)
                            dataContext.SetValues(key, values);
                    }
                }

                return dataContext;
            }
            catch (Exception e)
            {
                // Any failure while parsing or copying is traced and turned into null, so a
                // malformed context yields no data context rather than an error.
                DiagContext.Runner.TraceError("Unable to parse user context: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Keeps single and multiple values in separate dictionaries, so one key can hold one of
        /// each. Looking up a missing key returns null, and a null or empty key throws
        /// ArgumentNullException.
        /// </summary>
        private sealed class LancerUserContext : IUserContext
        {
            #region IUserContext Members

            public string GetValue(string key)
            {
                if (string.IsNullOrEmpty(key)) throw new ArgumentNullException("key");
                string value;
                if (!_singleValues.TryGetValue(key, out value))
                {
                    return null;
                }

                return value;
            }

            public string[] GetValues(string key)
            {
                if (string.IsNullOrEmpty(key)) throw new ArgumentNullException("key");
                string[] value;
                if (!_multiValues.TryGetValue(key, out value))
                {
                    return null;
                }

                return value;
            }

            public void SetValue(string key, string value)
            {
                if (string.IsNullOrEmpty(key)) throw new ArgumentNullException("key");
                if (value == null) throw new ArgumentNullException("value");
                // Setting a key again replaces its old value instead of throwing on the duplicate.
                // SetValues does the same for arrays, and a null value or array is rejected.
                if (_singleValues.ContainsKey(key))
                {
                    _singleValues.Remove(key);
                }

                _singleValues.Add(key, value);
            }

            public void SetValues(string key, string[] values)
            {
                if (string.IsNullOrEmpty(key)) throw new ArgumentNullException("key");
                if (values == null) throw new ArgumentNullException("values");
                if (_multiValues.ContainsKey(key))
                {
                    _multiValues.Remove(key);
                }

                _multiValues.Add(key, values);
            }

            #endregion

            private readonly System.Collections.Generic.Dictionary<string, string> _singleValues =
                new System.Collections.Generic.Dictionary<string, string>();

            private readonly System.Collections.Generic.Dictionary<string, string[]> _multiValues =
                new System.Collections.Generic.Dictionary<string, string[]>();
        }
    }
}
