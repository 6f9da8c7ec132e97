/*
 * Builds validation message text, putting the line number and position from IXmlLineInfo in front
 * of the message when that information is available.
 */
using System;
using System.Xml;

namespace QuaveRen.Server.Validation
{
    internal static class Diagnostics
    {
        private const string LineInfoFormat = "In Line {0} at Position {1}: {2}";

        internal const string TraceWarningFormat = "Validation Warning: {0}";
        internal const string TraceErrorFormat = "Validation Error: {0}";

        internal static string FormatMessage(IXmlLineInfo lineInfo, string baseMessage)
        {
            if (lineInfo == null)
            {
                return baseMessage;
            }
            return String.Format(LineInfoFormat, lineInfo.LineNumber, lineInfo.LinePosition, baseMessage);
        }
    }
}
