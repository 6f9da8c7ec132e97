using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuaveRen.Server.ReportServices.Utilities
{
    /// <summary>
    /// The latest errors of the report services, kept in memory so that a submitted bug report can
    /// carry them. The oldest entries are dropped beyond the capacity.
    /// </summary>
    internal static class LogsStorage
    {
        private const int Capacity = 50;

        private static readonly LinkedList<string> Entries = new LinkedList<string>();

        public static void Log(Exception exception)
        {
            if (exception == null) throw new ArgumentNullException("exception");

            lock (Entries)
            {
                Entries.AddLast(string.Format(CultureInfo.InvariantCulture, "{0:u} {1}", DateTime.UtcNow, exception));
                while (Entries.Count > Capacity)
                    Entries.RemoveFirst();
            }
        }

        /// <summary>The kept entries, oldest first.</summary>
        public static string[] GetEntries()
        {
            lock (Entries)
            {
                var result = new string[Entries.Count];
                Entries.CopyTo(result, 0);
                return result;
            }
        }
    }
}
