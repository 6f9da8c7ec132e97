using System;
using System.Runtime.Serialization;

namespace TeslaNb.Facade
{
    /// <summary>
    /// The reason a work item fails when no registered worker may take it.
    /// </summary>
    [Serializable]
    public class WorkersNotFoundException : Exception
    {
        public WorkersNotFoundException()
            : base("No workers are available to take the work")
        {
        }

        protected WorkersNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
