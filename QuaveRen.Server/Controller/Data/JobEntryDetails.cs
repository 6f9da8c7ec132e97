using System;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Controller.Data
{
    /// <summary>
    /// What JobEntry.Details holds: the task whose result stands for the entry, and that result.
    /// </summary>
    [Serializable]
    internal sealed class JobEntryDetails
    {
        public Guid TaskId { get; private set; }

        public ITaskResult Result { get; private set; }

        public static byte[] GetBytes(Guid taskId, ITaskResult result)
        {
            return new JobEntryDetails { TaskId = taskId, Result = result }.ToBinaryData();
        }

        /// <summary>
        /// Null for no data, and for data that is not the details of a task (an entry whose
        /// task completed with a primary URL keeps only the URL).
        /// </summary>
        public static JobEntryDetails FromBytes(byte[] data)
        {
            try
            {
                return data.FromBinaryData<object>() as JobEntryDetails;
            }
            catch (System.Runtime.Serialization.SerializationException)
            {
                return null;
            }
        }
    }
}
