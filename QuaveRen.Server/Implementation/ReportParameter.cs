using System;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// The domain of the value
    /// </summary>
    [Serializable]
    public enum ReportParameterDomain : byte
    {
        /// <summary>
        /// Values are specified by the query
        /// </summary>
        SpecifiedValues,

        /// <summary>
        /// The given value represents "all options"
        /// </summary>
        SelectAll,

        /// <summary>
        /// The values are part of the dynamic query
        /// </summary>
        AcceptingDynamicValues,
    }

    /// <summary>
    /// Represents a report parameter. 
    /// </summary>
    [Serializable]
    public class ReportParameter
    {
        /// <summary>
        /// Instances are immutable by reference: name, domain and the values array are fixed at
        /// construction.
        /// </summary>
        private readonly string _name;
        private readonly ReportParameterDomain _domain;
        private readonly string[] _values;

        /// <summary>
        /// Initializes a new instance of the ReportParameter class.
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="domain">The domain of the value for this parameter.</param>
        /// <param name="values">Individual values.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="name"/> is <see langword="null"/> or <b>nothing</b> (<b>Nothing</b> in Visual Basic).</exception>
        public ReportParameter(string name, ReportParameterDomain domain, string[] values)
        {
            // An empty name is rejected too, but it still raises ArgumentNullException, not
            // ArgumentException.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            _name = name;
            _domain = domain;
            // Values is never null. A null array becomes an empty one, so new ReportParameter("x",
            // ReportParameterDomain.SelectAll) has Values.Length == 0. The single-value
            // constructor with a null value gives a one-element array holding null.
            _values = values ?? new string[0];
        }

        /// <summary>
        /// Initializes a new instance of the ReportParameter class.
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="value">Parameter value.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="name"/> is <see langword="null"/> or <b>nothing</b> (<b>Nothing</b> in Visual Basic).</exception>
        public ReportParameter(string name, string value) : this(name, ReportParameterDomain.SpecifiedValues, new[] { value })
        {
        }

        /// <summary>
        /// Initializes a new instance of the ReportParameter class.
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="values">Parameter sequence values.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="name"/> is <see langword="null"/> or <b>nothing</b> (<b>Nothing</b> in Visual Basic).</exception>
        public ReportParameter(string name, string[] values) : this(name, ReportParameterDomain.SpecifiedValues, values)
        {
        }

        /// <summary>
        /// Initializes a new instance of the ReportParameter class.
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="domain">The domain of the value for this parameter.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="name"/> is <see langword="null"/> or <b>nothing</b> (<b>Nothing</b> in Visual Basic).</exception>
		public ReportParameter(string name, ReportParameterDomain domain) : this(name, domain, new string[0])
        {
        }

        /// <summary>
        /// Gets parameter name.
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Gets the parameter domain.
        /// </summary>
        public ReportParameterDomain Domain
        {
            get { return _domain; }
        }

        /// <summary>
        /// Gets parameter values.
        /// </summary>
        public string[] Values
        {
            // Returns the stored array itself, so changing an element changes this parameter.
            get { return _values; }
        }
    }
}
