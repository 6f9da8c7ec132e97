/*
 * Hands out executable tasks by id. TakeTask reads the owning job's accession code through the
 * data source, marks the job entry and the task entry as taken, and wraps the id in a Task that
 * shares the same data source and scheduler. Both dependencies are fixed at construction and
 * checked for null there.
 */
using System;
using System.Linq;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Controller.Scheduling;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Controller.Journal
{
    internal class TaskProvider : ITaskProvider
    {
        private readonly IDataSource _source;
        private readonly Scheduler _scheduler;

        public TaskProvider(IDataSource source, Scheduler scheduler)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (scheduler == null)
            {
                throw new ArgumentNullException("scheduler");
            }
            _source = source;
            _scheduler = scheduler;
        }

        public ITask TakeTask(Guid id)
        {

            // Follows the task entry to its job entry and job to read the accession code;
            // FirstOrDefault yields null when no task entry has this id.
            string accessionCode = _source.Query<TaskEntry, string>(entries=> entries.Where(x => x.Id == id).Select(x => x.JobEntry.Job.AccessionCode).FirstOrDefault());
            // A null code returns null before any status is changed, so an unknown id leaves the
            // stored entries untouched.
            if (accessionCode == null)
            {
                return null;
            }

            _source.Chain(source=>
                { 
                    // Set JobEntry status to Executing and TaskEntry status to Accepted/Reaccepted.
                    source.Update<JobEntry>(x => x.TaskEntries.Any(y => y.Id == id), x =>
                        {
                            // Only a job entry still in Started moves to Executing; one that is
                            // already Executing because of an earlier task keeps its status.
                            if (x.Status == JobEntryStatus.Started)
                            {
                                x.Status = JobEntryStatus.Executing;
                            }
                        }
                    );
                    // A task that is Reexecuting, Reaccepted or FailedOnFirstAttempt becomes
                    // Reaccepted, and any other status becomes Accepted, so a first pickup reads
                    // Accepted and every later pickup reads Reaccepted.
                    source.Update<TaskEntry>(x => x.Id == id,
                        x => x.Status = x.Status == TaskEntryStatus.Reexecuting || x.Status == TaskEntryStatus.Reaccepted
                            || x.Status == TaskEntryStatus.FailedOnFirstAttempt
                                ? TaskEntryStatus.Reaccepted
                                : TaskEntryStatus.Accepted 
                    );
                });
            return new Task(id, accessionCode, _source, _scheduler);
        }
    }
}
