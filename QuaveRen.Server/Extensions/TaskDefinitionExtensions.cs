using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Serialization.Tasks;

namespace QuaveRen.Server.Extensions
{
    /// <summary>
    /// Turns task definitions into their properties, data and accession code and back, through the
    /// formatter registered for each task type.
    /// </summary>
    public static class TaskDefinitionExtensions
    {
        /// <summary>
        /// The property that names the task type in a property dictionary.
        /// </summary>
        internal const string TaskTypeProperty = "TaskType";

        public static byte[] GetData(this ITaskDefinition task)
        {
            return GetFormatter(task).GetData(task);
        }

        public static string GetAccession(this ITaskDefinition task)
        {
            return GetFormatter(task).GetAccession(task);
        }

        public static Dictionary<string, string> GetProperties(this ITaskDefinition task)
        {
            return GetFormatter(task).GetProperties(task);
        }

        /// <summary>
        /// Rebuilds a task from its properties; null when they name no known task type.
        /// </summary>
        public static ITaskDefinition FromProperties(this IDictionary<string, string> properties)
        {
            string taskType;
            if (properties == null || !properties.TryGetValue(TaskTypeProperty, out taskType))
            {
                return null;
            }

            return TaskDefinitionFormattersFactory.Instance.GetFormatter(taskType).IfNotNull(x => x.CreateTask(properties));
        }

        /// <summary>
        /// Rebuilds a task from its data; null when the data is empty or names no known task type.
        /// </summary>
        public static ITaskDefinition FromData(this string accessionCode, byte[] data)
        {
            var parts = data == null ? new string[0] : data.GetString().SplitEscaped(';').ToArray();
            if (parts.Length == 0)
            {
                return null;
            }

            return TaskDefinitionFormattersFactory.Instance.GetFormatter(parts[0])
                .IfNotNull(x => x.CreateTask(parts.Skip(1).ToArray(), accessionCode));
        }

        private static ITaskDefinitionFormatter GetFormatter(ITaskDefinition task)
        {
            if (task == null) throw new ArgumentNullException(nameof(task));

            var formatter = TaskDefinitionFormattersFactory.Instance.GetFormatter(task.GetType());
            if (formatter == null)
            {
                throw new NotSupportedException($"Task type {task.GetType().Name} has no formatter.");
            }

            return formatter;
        }
    }
}
