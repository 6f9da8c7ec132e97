/*
 * A job in persisted form: an accession string, the job's tasks grouped under it, and raw bytes.
 */
using System.Linq;
using QuaveRen.Server.Journal;

namespace QuaveRen.Server.Controller.Journal
{
    internal interface IPersistentJob
    {
        string GetAccessionString();

        IGrouping<IJob, IPersistentTask> GetDefinition();

        byte[] GetData();
    }
}
