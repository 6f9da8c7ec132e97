/*
 * Extension methods that move a task record through failure, cancellation, completion and agent
 * assignment, and that update the job that owns the task when needed. FailTask, CancelTask and
 * CompleteTask clear the assignee and set the task's final or retry status. FailTask and
 * CompleteTask may also write to the owning job. SetAssignee and ResetAssignee guard the assignee
 * field against another agent's claim.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Controller.Resources;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using JobEntry = QuaveRen.Server.Controller.Data.JobEntry;

namespace QuaveRen.Server.Controller.Journal
{
	internal static class TaskDataSourceExtension
	{
        public static void FailTask(this IDataSource dataSource, Guid id, ITaskResult result)
	    {
	        // A non-forced failure first checks whether the task still has a retry left before it
	        // fails the whole job.
	        FailTask(dataSource, id, result, false);
	    }

	    public static void FailTask(this IDataSource dataSource, Guid id, ITaskResult result, bool forceFail)
		{
            dataSource.Chain(source =>
            {
                // Stays false when forceFail is set, so a forced failure is always final.
                var firstAttempt = false;

                if (!forceFail)
                {
                    // A task that is already retrying or has already failed once counts as a final
                    // failure. For example, an Executing task becomes FailedOnFirstAttempt, and a
                    // later failure from Reexecuting becomes final. If no task matches the id,
                    // FirstOrDefault returns false, which also counts as final.
                    firstAttempt = source.Query<TaskEntry, bool>(query =>
                       query.Where(x => x.Id == id)
                                    .Select(x => x.TaskEntryStatus != (int)TaskEntryStatus.Reexecuting &&
                                                 x.TaskEntryStatus != (int)TaskEntryStatus.Reaccepted &&
                                                 x.TaskEntryStatus != (int)TaskEntryStatus.FailedOnFirstAttempt)
                                    .FirstOrDefault());
                }

                // On a final failure, the job that contains this task is cancelled.
                if (!firstAttempt)
                {
                    // cancel job if this is the farewell error
                    source.Update<JobEntry>(x => x.TaskEntries.Any(y => y.Id == id),
                        x => x.Status = JobEntryStatus.Cancelled);
                }

                // mark task as failed
                source.Update<TaskEntry>(x => x.Id == id, x =>
                    {
                        // On a first failure, only this task changes and the job is left running.
                        x.Status = firstAttempt ? TaskEntryStatus.FailedOnFirstAttempt : TaskEntryStatus.Failed;
                        if (result != null)
                        {
                            x.Details = result.ToBinaryData();
                        }

                        // reassign tasks to other agents
                        if (x.Assignee != null)
                        {
                            // Clearing the assignee frees the task for another agent to pick up.
                            x.Assignee = null;
                        }
                    });

                // This runs after the task itself is marked Failed, so the status filter below
                // skips it. The filter also keeps sibling tasks that have already finished.
                if (!firstAttempt)
                {
                    // move all pending tasks to aborted state
                    source.Update<TaskEntry>(x => x.JobEntry.TaskEntries.Any(y => y.Id == id) &&
                                                  x.TaskEntryStatus != (int)TaskEntryStatus.Accomplished &&
                                                  x.TaskEntryStatus != (int)TaskEntryStatus.Cancelled &&
                                                  x.TaskEntryStatus != (int)TaskEntryStatus.Failed,
                              x => x.Status = TaskEntryStatus.Aborted);
                }
            });
		}

        public static void CancelTask(this IDataSource dataSource, Guid id)
        {
            // Unlike FailTask and CompleteTask, this is a single update and does not touch the
            // job.
            dataSource.Update<TaskEntry>(x => x.Id == id,
                                           x =>
                                           {
                                               x.Assignee = null;
                                               x.Status = TaskEntryStatus.Cancelled;
                                           });
        }

        public static void CompleteTask(this IDataSource dataSource, Guid id, ITaskResult result, bool cancelled)
		{
            dataSource.Chain(source =>
			{
                source.Update<TaskEntry>(x => x.Id == id, x =>
				{
					// The status comes from the cancelled flag, so a result is still stored for a
					// cancelled task.
					x.Status = cancelled ? TaskEntryStatus.Cancelled : TaskEntryStatus.Accomplished;
                    x.Assignee = null;
					if (result != null)
					{
						x.Details = result.ToBinaryData();
					}
				});

			    // Only a TaskResult carries PrimaryUrl; other ITaskResult types skip the job
			    // update.
			    var taskEntryResult = result as TaskResult;
                if (taskEntryResult != null)
			    {
			        var primaryUrl = taskEntryResult.PrimaryUrl;
                    if (!String.IsNullOrEmpty(primaryUrl))
                    {
                        byte[] jobDetails = SerializationExtension.GetBytes(primaryUrl);
                        // The job's Details are overwritten with the URL bytes and replace any
                        // earlier value.
                        source.Update<JobEntry>(x => x.TaskEntries.Any(y => y.Id == id), x => x.Details = jobDetails);
                    }   
			    }
			});
		}

        public static void SetAssignee(this IDataSource dataSource, Guid taskId, Guid agentId)
        {
            // Set only inside the update callback, so it stays false when no task matches taskId.
            bool taskExists = false;
            dataSource.Update<TaskEntry>(x => x.Id == taskId, x =>
                {
                    // Assigning the same agent again is allowed and just rewrites the same value.
                    if (x.Assignee.HasValue && x.Assignee != agentId)
                    {
                        throw new InvalidOperationException(string.Format(SR.AgentProxy_TaskIsAlreadyAssigned, taskId));
                    }

                    taskExists = true;
                    x.Assignee = agentId;
                });

            if (!taskExists)
            {
                throw new InvalidOperationException(string.Format(SR.AgentProxy_TaskDoesNotExist, taskId));
            }
        }

        /// <summary>
        /// An unassigned task is left alone. Another agent's claim throws. Unlike SetAssignee, a
        /// missing task raises no error.
        /// </summary>
        public static void ResetAssignee(this IDataSource dataSource, Guid taskId, Guid agentId)
        {
            dataSource.Update<TaskEntry>(x => x.Id == taskId, 
                x =>
                {
                    if (!x.Assignee.HasValue)
                    {
                        return;
                    }

                    if (x.Assignee != agentId)
                    {
                        throw new InvalidOperationException(
                            string.Format(SR.AgentProxy_TaskIsAssignedToOtherAgent, taskId));
                    }

                    x.Assignee = null;
                });
        }
    }
}
