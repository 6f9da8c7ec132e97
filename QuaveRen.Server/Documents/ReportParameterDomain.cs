/*
 * Lists parameter domains as byte values: three named members 0 to 2, an explicit Configuration at
 * 3, and aliases that each reuse one of the first three values.
 */
using System;

namespace QuaveRen.Server.Documents
{
    /// <remarks><threadsafety>Constants are safe for concurrent reads.</threadsafety></remarks>
    [Serializable]
    public enum ReportParameterDomain : byte
    {
        SpecifiedValues,
        SelectAll,
        AcceptingDynamicValues,
        Values = SpecifiedValues,
        Dynamic = AcceptingDynamicValues,
        /// <summary>
        /// Configuration is the only value above 2, and every other alias maps to 0, 1 or 2.
        /// </summary>
        Configuration = 3,
        None = SpecifiedValues,
        Undefined = SpecifiedValues,
        Query = SpecifiedValues,
        Custom = AcceptingDynamicValues,
        UserInput = AcceptingDynamicValues,
        Valid = SelectAll,
        All = SelectAll,
        DataSource = SelectAll
    }
}
