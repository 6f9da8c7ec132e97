namespace QuaveRen.Server.SQLiteSecurity
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Logs information to the trace listeners.
    /// </summary>
    internal static class EventLogger
    {
        /// <summary>
        /// Writes the exception information as a trace error.
        /// </summary>
        /// <param name="e">The exception that occurred.</param>
        /// <param name="action">The action that was taking place when the exception occurred.</param>
        /// <param name="eventSource">The source of the event logging.</param>
        public static void Write(Exception e, string action, string eventSource)
        {
            // The source and action come first so the trace entry can be read without the
            // exception body; null values format as empty text.
            string info = String.Format("An exception occurred in {0}.{1}", eventSource, Environment.NewLine);
            info += "Action: " + action + Environment.NewLine;
            // Concatenating the exception calls its ToString, which includes the type, message,
            // inner exceptions and stack trace.
            info += "Exception: " + e;

            Trace.TraceError(info);
        }

        /// <summary>
        /// Writes a debugging message (such as the command text about to run) to the debug listeners.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="eventSource">The source of the event logging.</param>
        public static void Debug(string message, string eventSource)
        {
            System.Diagnostics.Debug.WriteLine(message, eventSource);
        }
    }
}
