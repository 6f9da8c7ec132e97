using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    /// <summary>
    /// Runs the [DiagnosticTest] methods of a fixture object. A test method reports through
    /// <see cref="DiagAssert"/>; its arguments are the request's parameters (a string argument is
    /// the parameter of its name, an IDictionary&lt;string, string&gt; argument all of them) and
    /// the services of the service provider (any other type). A test that requires parameters runs
    /// only when all its arguments are at hand.
    /// </summary>
    public sealed class Fixture
    {
        private static readonly MethodInfo GetService = typeof(IServiceProvider).GetMethod("Get");

        private readonly object _instance;
        private readonly IServiceProvider _serviceProvider;
        private readonly IDictionary<string, string> _parameters;

        internal Fixture(object instance, IServiceProvider serviceProvider, IDictionary<string, string> parameters)
        {
            _instance = instance;
            _serviceProvider = serviceProvider;
            _parameters = parameters;
        }

        /// <summary>
        /// Runs the tests of the given categories (of all, when none is given); the results of a
        /// test of a category are grouped under that category.
        /// </summary>
        public IEnumerable<DiagnosticItem> Run(ICollection<Categories> categories)
        {
            var items = new List<DiagnosticItem>();
            var methods = _instance.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (var method in methods)
            {
                var attribute = (DiagnosticTestAttribute)method.GetCustomAttributes(typeof(DiagnosticTestAttribute), false).FirstOrDefault();
                if (attribute == null || (categories.Count > 0 && !categories.Any(x => (attribute.Category & x) != 0)))
                {
                    continue;
                }

                object[] arguments;
                if (!TryGetArguments(method, out arguments) && attribute.AreParametersRequired)
                {
                    continue;
                }

                var records = RunTest(method, arguments).ToArray();
                var category = attribute.Category & ~Categories.RequireParameters;
                if (category == Categories.NoCategory)
                {
                    items.AddRange(records);
                }
                else
                {
                    items.Add(new DiagnosticCategory(category.ToString(), records));
                }
            }

            return items;
        }

        private IEnumerable<DiagnosticItem> RunTest(MethodInfo method, object[] arguments)
        {
            DiagAssert.GetRecords();
            try
            {
                method.Invoke(_instance, arguments);
            }
            catch (TargetInvocationException ex) when (ex.InnerException is AssertionException)
            {
                // The failed assertion is in the records already.
            }
            catch (TargetInvocationException ex)
            {
                var records = (DiagAssert.GetRecords() ?? Enumerable.Empty<DiagnosticItem>()).ToList();
                records.Add(new DiagnosticTest(DiagnosticTestStatus.Error,
                    DiagMessage.Create("Diag_ExecutingDiagnosticsError", method.Name), new Detail(ex.InnerException)));
                return records;
            }

            return DiagAssert.GetRecords() ?? Enumerable.Empty<DiagnosticItem>();
        }

        /// <summary>
        /// False when an argument has no value; it is then null.
        /// </summary>
        private bool TryGetArguments(MethodInfo method, out object[] arguments)
        {
            var parameters = method.GetParameters();
            arguments = new object[parameters.Length];
            var complete = true;
            for (var i = 0; i < parameters.Length; i++)
            {
                var type = parameters[i].ParameterType;
                if (type.IsAssignableFrom(typeof(Dictionary<string, string>)))
                {
                    arguments[i] = _parameters;
                }
                else if (type == typeof(string))
                {
                    string value = null;
                    _parameters?.TryGetValue(parameters[i].Name, out value);
                    arguments[i] = value;
                }
                else if (type.IsClass || type.IsInterface)
                {
                    arguments[i] = _serviceProvider == null ? null : GetService.MakeGenericMethod(type).Invoke(_serviceProvider, null);
                }

                complete &= arguments[i] != null;
            }

            return complete;
        }
    }
}
