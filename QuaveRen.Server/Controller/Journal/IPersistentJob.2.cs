using System.Linq;
using QuaveRen.Server.Journal;
using IJob = QuaveRen.Server.Journal.IJob;

namespace QuaveRen.Server.Controller.Journal
{
    /// <summary>
    /// Provides access to an IJob instance extended with methods used to store a job data.
    /// </summary>
    internal interface IPersistentJob
    {
        /// <summary>
        /// Gets the string representation of an IJob instance.
        /// </summary>
        /// <returns>The string representation of an IJob instance.</returns>
        string GetAccessionString();

        /// <summary>
        /// Gets the grouping representation of an IJob instance.
        /// </summary>
        /// <returns>The grouping representation of an IJob instance.</returns>
        IGrouping<IJob, IPersistentTask> GetDefinition();

        /// <summary>
        /// Gets a byte array of the persistent job.
        /// </summary>
        /// <returns>Persistent job byte array.</returns>
        byte[] GetData();
    }
}
