/*
 * Returns default rendering settings as name/value pairs for a given extension, together with a
 * flag that marks FPL reports.
 */
using System.Collections.Specialized;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal interface IRenderingSettingsProvider<TExtension> where TExtension : class
    {
        NameValueCollection GetDefaultSettings(IReportExtension<TExtension> extension, bool isFplReport);
    }
}
