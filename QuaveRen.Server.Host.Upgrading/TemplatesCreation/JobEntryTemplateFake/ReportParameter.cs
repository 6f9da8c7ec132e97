/*
 * Immutable report parameter that holds a name, a domain and string values. Every constructor
 * passes through the three-argument one, which validates the name.
 */
using System;

namespace QuaveRen.Server.Host.Upgrading.TemplatesCreation.JobEntryTemplateFake
{
    [Serializable]
    [Obsolete]
    internal class ReportParameter
    {
        private readonly string _name;
        private readonly ReportParameterDomain _domain;
        private readonly string[] _values; 

        public ReportParameter(string name, ReportParameterDomain domain, string[] values)
        {
            // A null name and an empty name are both rejected, and each throws
            // ArgumentNullException.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            _name = name;
            _domain = domain;
            // Values is never null after construction, so callers can iterate it without a check.
            _values = values ?? new string[0];
        }
        
        /// <summary>
        /// The domain defaults to SpecifiedValues. A null value gives a one-element array holding null, not
        /// an empty array.
        /// </summary>
        public ReportParameter(string name, string value) : this(name, ReportParameterDomain.SpecifiedValues, new [] {value})
        {}

        public ReportParameter(string name, string[] values): this(name, ReportParameterDomain.SpecifiedValues, values)
        {}

        /// <summary>
        /// Gives a parameter with the chosen domain and an empty values array.
        /// </summary>
        public ReportParameter(string name, ReportParameterDomain domain) : this(name, domain, new string[0])
        {}

        public string Name
        {
            get { return _name; }
        }

        public ReportParameterDomain Domain
        {
            get { return _domain; }
        }

        /// <summary>
        /// Returns the stored array itself, so element changes made through it are seen by every
        /// holder.
        /// </summary>
        public string[] Values
        {
            get { return _values; }
        }
    }
}
