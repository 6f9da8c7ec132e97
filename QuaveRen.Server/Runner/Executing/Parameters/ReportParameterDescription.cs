/*
 * Enumerates parameter data types and parameter states.
 */
namespace QuaveRen.Server.Runner.Executing.Parameters
{
    internal enum ReportParameterType
    {
        Boolean,
        DateTime,
        Integer,
        Float,
        String
    }

    internal enum ReportParameterState
    {
        HasValidValue,
        /// <summary>
        /// An alias with the same underlying value as HasValidValue, so the two compare equal and
        /// cannot be told apart at run time.
        /// </summary>
        HasValidValues = HasValidValue,
        MissingValidValue,
        HasOutstandingDependencies,
        DynamicValuesUnavailable
    }
}
