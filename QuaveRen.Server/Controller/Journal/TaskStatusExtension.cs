using System;
using System.Linq;
using QuaveRen.Server.Controller.Data;

namespace QuaveRen.Server.Controller.Journal
{
    /// <summary>
    /// The statuses the work distribution reports before a task ends.
    /// </summary>
    internal static class TaskStatusExtension
    {
        /// <summary>
        /// The work distribution took the task: its job entry is executing.
        /// </summary>
        public static void SetAcceptedStatus(this IDataSource dataSource, Guid taskId)
        {
            dataSource.Update<JobEntry>(x => x.TaskEntries.Any(y => y.Id == taskId) &&
                                             (x.JobEntryStatus == (byte)JobEntryStatus.Queued || x.JobEntryStatus == (byte)JobEntryStatus.Started),
                x => x.Status = JobEntryStatus.Executing);
        }

        /// <summary>
        /// An agent runs the task: the task entry is accepted and its job entry executing, as when
        /// an agent took a task itself.
        /// </summary>
        public static void SetExecutingStatus(this IDataSource dataSource, Guid taskId)
        {
            dataSource.Chain(source =>
            {
                source.Update<JobEntry>(x => x.TaskEntries.Any(y => y.Id == taskId) &&
                                             (x.JobEntryStatus == (byte)JobEntryStatus.Queued || x.JobEntryStatus == (byte)JobEntryStatus.Started),
                    x => x.Status = JobEntryStatus.Executing);
                source.Update<TaskEntry>(x => x.Id == taskId &&
                                              (x.TaskEntryStatus == (byte)TaskEntryStatus.Pending || x.TaskEntryStatus == (byte)TaskEntryStatus.Executing),
                    x => x.Status = TaskEntryStatus.Accepted);
            });
        }
    }
}
