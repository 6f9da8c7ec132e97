/*
 * Serializable ITaskDistribution carrying an array of ITaskDistributiveMethod; the array stays
 * null until assigned.
 */
using QuaveRen.Server.Execution;
using QuaveRen.Server.Journal;
using System;

namespace QuaveRen.Server.Implementation
{
    [Serializable]
    public class TaskDistribution : ITaskDistribution
    {
        public ITaskDistributiveMethod[] Methods { get; set; }
    }
}
