/*
 * Carries a job, priority and code; Version can only be read.
 */
using QuaveRen.Server.Journal;

namespace QuaveRen.Server.Scheduling {
	public interface IJobEntryTemplate {
		string AccessionCode { get; set; }
		JobEntryPriority Priority { get; set; }
		int Version { get; }
		IJob Job { get; set; }
	}
}
