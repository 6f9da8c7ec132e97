using QuaveRen.Server.Controller.Journal;
using TeslaNb.Facade;

namespace QuaveRen.Server.Controller.Execution
{
    internal partial class TeslaNbFacility
    {
        private partial class WorkRegistry
        {
            /// <summary>
            /// Cancelled work leaves the registry and its task is marked cancelled.
            /// </summary>
            public void WorkCancelled(ObjectId workId)
            {
                RemoveWork(workId, taskId => this._dataSource.CancelTask(taskId));
            }
        }
    }
}
