using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Controller.Journal
{
    /// <summary>
    /// Provides access to task extended with methods used to store task data.
    /// </summary>
    internal interface IPersistentTask
    {
        /// <summary>
        /// Gets the <see cref="QuaveRen.Server.Execution.ITaskPolicy">task policies</see> instance.
        /// </summary>
        ITaskPolicy Policy { get; }

        /// <summary>
        /// Gets the <see cref="QuaveRen.Server.Execution.ITaskDefinition">task definition</see> instance.
        /// </summary>
        ITaskDefinition Definition { get; }

        /// <summary>
        /// Gets a byte array of the persistent task.
        /// </summary>
        /// <returns>Persistent task byte array.</returns>
        byte[] GetData();
    }
}
