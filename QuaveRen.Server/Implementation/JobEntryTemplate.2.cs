/*
 * Mutable template carrying an accession code, priority, version number and job, with no
 * validation; any property may be left null or default.
 */
using System;

using QuaveRen.Server.Journal;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Implementation
{
    public class JobEntryTemplate : IJobEntryTemplate
    {
        public string AccessionCode { get; set; }

        public JobEntryPriority Priority { get; set; }

        public int Version { get; set; }

        public IJob Job { get; set; }
    }
}
