/*
 * Evaluates a relative date expression against the current local time and culture, in the named
 * DateDomain or in Global when no domain is given.
 */
using System;
using System.Globalization;
using QuaveRen.Server.Implementation;

namespace QuaveRen.Server.Runner.Executing.DDR
{
  public sealed class DynamicDateContext
  {
    public DateTime? GetRelativeDate(string value, string domain)
    {
        DateDomain myDomain = !string.IsNullOrEmpty(domain) ? (DateDomain)Enum.Parse(typeof(DateDomain), domain) : DateDomain.Global;
      
      return DynamicDateEvaluator.Evaluate(value, DateTime.Now, myDomain, CultureInfo.CurrentCulture);
    }     
  }
}
