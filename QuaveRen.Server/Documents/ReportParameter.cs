/*
 * Holds one report parameter's name, its domain and its values for a report task or schedule. The
 * shorter constructors chain to the full one: without a domain it becomes SpecifiedValues, and
 * without values it gets an empty array.
 */
using System;

namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// A value of a report parameter given to a report task or schedule.
    /// </summary>
    [Serializable]
    public class ReportParameter
    {
        /// <summary>
        /// Leaves Name and Values null and Domain at its default value.
        /// </summary>
        public ReportParameter()
        {
        }

        public ReportParameter(string name, ReportParameterDomain domain, string[] values)
        {
            Name = name;
            Domain = domain;
            Values = values;
        }

        public ReportParameter(string name, string[] values)
            : this(name, ReportParameterDomain.SpecifiedValues, values)
        {
        }

        /// <summary>
        /// Values starts as an empty array rather than null.
        /// </summary>
        public ReportParameter(string name, ReportParameterDomain domain)
            : this(name, domain, new string[0])
        {
        }

        public string Name { get; set; }

        public ReportParameterDomain Domain { get; set; }

        public string[] Values { get; set; }
    }
}
