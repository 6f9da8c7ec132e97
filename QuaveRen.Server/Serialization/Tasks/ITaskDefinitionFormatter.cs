/*
 * Contract for one task type, named by TaskTypeName. It turns an ITaskDefinition into bytes, a
 * string property map and an accession string, and rebuilds a task from a property map or from a
 * string array plus an accession code.
 */
using System.Collections.Generic;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Serialization.Tasks
{
    internal interface ITaskDefinitionFormatter
    {
        string TaskTypeName { get; }

        byte[] GetData(ITaskDefinition task);

        Dictionary<string, string> GetProperties(ITaskDefinition task);

        string GetAccession(ITaskDefinition task);

        ITaskDefinition CreateTask(IDictionary<string, string> properties);

        ITaskDefinition CreateTask(string[] data, string accessionCode);
    }
}
