using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Extensions;

namespace QuaveRen.Server.Serialization.Tasks
{
    /// <summary>
    /// Base of the task formatters: a task of type <typeparamref name="T"/> turns into named
    /// properties (for the WCF contracts), into data (the stored form: the task type name followed
    /// by the properties as name/value pairs, joined with an escaped ';') and into its accession
    /// code (the same form built from the accession properties), and back.
    /// </summary>
    internal abstract class TaskDefinitionFormatter<T> : ITaskDefinitionFormatter
        where T : ITaskDefinition, new()
    {
        protected const string UrlTemplateProperty = "UrlTemplate";

        protected const string AllowedAgentsProperty = "AllowedAgents";

        private const char Delimiter = ';';

        public abstract string TaskTypeName { get; }

        protected virtual IEnumerable<KeyValuePair<string, string>> EnumerateProperties(T task, bool isAccession)
        {
            yield break;
        }

        /// <summary>
        /// Reads the properties every task has; derived formatters read their own after calling this.
        /// </summary>
        protected virtual void SetProperties(T task, IDictionary<string, string> properties)
        {
            task.AllowedAgents.FillGuidCollection(properties.GetValue<string>(AllowedAgentsProperty));
        }

        public byte[] GetData(ITaskDefinition task)
        {
            return Join(EnumerateProperties((T)task, false)).GetBytes();
        }

        public Dictionary<string, string> GetProperties(ITaskDefinition task)
        {
            var properties = new Dictionary<string, string> { { TaskDefinitionExtensions.TaskTypeProperty, TaskTypeName } };
            foreach (var property in EnumerateProperties((T)task, false))
            {
                properties[property.Key] = property.Value;
            }

            return properties;
        }

        public string GetAccession(ITaskDefinition task)
        {
            return Join(EnumerateProperties((T)task, true));
        }

        public ITaskDefinition CreateTask(IDictionary<string, string> properties)
        {
            var task = new T();
            SetProperties(task, properties);
            return task;
        }

        /// <summary>
        /// Creates the task from the name/value pairs that follow the task type name in its data.
        /// </summary>
        public ITaskDefinition CreateTask(string[] data, string accessionCode)
        {
            var properties = new Dictionary<string, string>();
            for (var i = 0; i + 1 < data.Length; i += 2)
            {
                properties[data[i]] = data[i + 1];
            }

            return CreateTask(properties);
        }

        private string Join(IEnumerable<KeyValuePair<string, string>> properties)
        {
            return new[] { TaskTypeName }
                .Concat(properties.SelectMany(x => new[] { x.Key, x.Value }))
                .JoinEscaped(Delimiter);
        }
    }
}
