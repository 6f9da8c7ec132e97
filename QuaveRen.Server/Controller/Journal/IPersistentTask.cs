/*
 * A persisted task that pairs its policy and definition with a raw byte payload.
 */
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Controller.Journal
{
    internal interface IPersistentTask
    {
        ITaskPolicy Policy { get; }

        ITaskDefinition Definition { get; }

        byte[] GetData();
    }
}
