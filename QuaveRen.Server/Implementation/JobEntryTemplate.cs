/*
 * A plain mutable data holder implementing IJobEntryTemplate that pairs an accession code,
 * priority and version with a job.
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
