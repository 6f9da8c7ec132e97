/*
 * Serializable, mutable holder for an array of distributive methods, exposed through
 * ITaskDistribution.
 */
using System;

using QuaveRen.Server.Execution;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Implementation
{
    [Serializable]
    public class TaskDistribution : ITaskDistribution
    {
        public ITaskDistributiveMethod[] Methods { get; set; }
    }
}
