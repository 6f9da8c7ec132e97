using System;

using System.Linq;

using QuaveRen.Server.Implementation;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    /// <summary>
    /// Provides methods for calculating dynamic date use in expressions
    /// </summary>
    public sealed class DynamicDateContext
    {

        /// <summary>
        /// Returns a date calculated from supplied DynamicDate value and domain
        /// </summary>
        /// <param name="value">The DynamicDate value</param>
        /// <param name="domain">The domain of the dynamic date, either 'Report' or 'Calendar'</param>
        /// <returns>Date calculated from supplied DynamicDate value and domain</returns>

        public DateTime? GetRelativeDate(string value, string domain)
        {
            // A null or empty domain defaults to Calendar. Enum.Parse is case-sensitive, so a name
            // that does not match a DateDomain member exactly throws ArgumentException.
            var parsedDomain = !string.IsNullOrEmpty(domain) ? (DateDomain)Enum.Parse(typeof(DateDomain), domain) : DateDomain.Calendar;

            // This is evaluated against the server's local clock and current culture, so the same
            // value can give different dates on differently configured servers.
            return DynamicDateEvaluator.Evaluate(value, DateTime.Now, parsedDomain,
                System.Globalization.CultureInfo.CurrentCulture);
        }

    }
}
