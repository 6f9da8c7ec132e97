// Stand-in for the report engine (not the engine): the runtime report parameters of a page
// document, filled from the report definition (static or data set default and valid values).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace GrapeCity.QuaveRen.Expressions.ExpressionObjectModel
{
    public enum ParameterType
    {
        String,
        Boolean,
        DateTime,
        Integer,
        Float
    }

    public enum ParameterState
    {
        HasValidValue,
        MissingValidValue,
        HasOutstandingDependencies,
        DynamicValuesUnavailable
    }

    public sealed class ParameterValue
    {
        public string Label { get; set; }
        public object Value { get; set; }
    }

    public sealed class ParameterValueCollection : List<ParameterValue>
    {
    }

    public sealed class Parameter
    {
        public string Name { get; internal set; }
        public string Prompt { get; internal set; }
        public ParameterType DataType { get; internal set; }
        public bool Nullable { get; internal set; }
        public bool Hidden { get; internal set; }
        public bool Multiline { get; internal set; }
        public bool MultiValue { get; internal set; }
        public bool AllowBlank { get; internal set; }
        public bool DefinesValidValues { get; internal set; }
        public ParameterValue SelectAllValue { get; internal set; }
        public ParameterValueCollection Values { get; } = new ParameterValueCollection();
        public ParameterValueCollection DefaultValues { get; } = new ParameterValueCollection();
        public ParameterValueCollection ValidValues { get; } = new ParameterValueCollection();
        public ParameterCollection DependentParameters { get; } = new ParameterCollection();

        /// <summary>The single value, the array of values of a multi-value parameter, or null.</summary>
        public object CurrentValue
        {
            get
            {
                if (MultiValue)
                    return Values.Count == 0 ? null : Values.Select(v => v.Value).ToArray();
                return Values.Count == 0 ? null : Values[0].Value;
            }
        }

        public ParameterState State
        {
            get
            {
                if (DependentParameters.Any(p => p.Values.Count == 0 && !p.Nullable))
                    return ParameterState.HasOutstandingDependencies;
                if (Values.Count == 0 && !Nullable)
                    return ParameterState.MissingValidValue;
                if (DefinesValidValues && Values.Any(v => !ValidValues.Any(valid => Equals(valid.Value, v.Value))))
                    return ParameterState.MissingValidValue;
                return ParameterState.HasValidValue;
            }
        }
    }

    public sealed class ParameterCollection : IEnumerable<Parameter>
    {
        private readonly List<Parameter> _items = new List<Parameter>();

        internal void Add(Parameter parameter) => _items.Add(parameter);

        internal Parameter Find(string name) =>
            _items.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public IEnumerator<Parameter> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace GrapeCity.QuaveRen.Expressions.Remote
{
    /// <summary>Creates the instances of a report's code classes.</summary>
    public interface IInstanceFactory
    {
        object CreateInstance(System.Type type);
    }
}
