/*
 * Maps a data-source schema task to and from flat string key/value pairs. SetProperties lets the
 * base formatter fill its part first, then copies the URL template, user name, password, data
 * source id and user context out of the dictionary. EnumerateProperties writes those same values
 * back out. In accession mode it ignores the task entirely and yields a single random value.
 */
using System;
using System.Collections.Generic;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Serialization.Tasks;

namespace QuaveRen.Server.Implementation
{
    internal class GetDataSourceSchemaTaskFormatter : TaskDefinitionFormatter<GetDataSourceSchemaTask>
    {
        /// <summary>
        /// These key names are used both when reading and when writing, so changing one means
        /// values written under the old name are no longer found.
        /// </summary>
        protected const string DataSourceIdProperty = "DataSourceId";
        protected const string UserNameProperty = "UserName";
        protected const string PasswordProperty = "Password";
        protected const string UserContextProperty = "UserContext";

        public override string TaskTypeName => "GetDataSourceSchema";

        /// <summary>
        /// Sets <see cref="GetDataSourceSchemaTask"/> properties using provided dictionary.
        /// </summary>
        /// <param name="task"><see cref="ITaskDefinition"/> instance</param>
        /// <param name="properties"><see cref="ITask"/> properties including extended data</param>
        protected override void SetProperties(GetDataSourceSchemaTask task, IDictionary<string, string> properties)
        {
            base.SetProperties(task, properties);
            task.UrlTemplate = properties.GetValue<string>(UrlTemplateProperty);
            task.UserName = properties.GetValue<string>(UserNameProperty);
            task.Password = properties.GetValue<string>(PasswordProperty);
            task.DataSourceId = properties.GetValue<string>(DataSourceIdProperty);
            task.UserContext = properties.GetValue<string>(UserContextProperty);
        }

        /// <inheritdoc />
        protected override IEnumerable<KeyValuePair<string, string>> EnumerateProperties(GetDataSourceSchemaTask task, bool isAccession)
        {
            // In accession mode the task's fields play no part. One pair with an empty key and a
            // new GUID is yielded, so two calls for the same task give different output.
            if (isAccession)
            {
                yield return new KeyValuePair<string, string>(string.Empty, Guid.NewGuid().ToString());
                yield break;
            }
            // A null agent string is written as empty text, while the values below are yielded
            // exactly as they are, nulls included.
            yield return new KeyValuePair<string, string>("AllowedAgents", task.GetAllowedAgentsString() ?? string.Empty);
            yield return new KeyValuePair<string, string>("UrlTemplate", task.UrlTemplate);
            yield return new KeyValuePair<string, string>(UserNameProperty, task.UserName);
            yield return new KeyValuePair<string, string>(PasswordProperty, task.Password);
            yield return new KeyValuePair<string, string>(DataSourceIdProperty, task.DataSourceId);
            yield return new KeyValuePair<string, string>(UserContextProperty, task.UserContext);
        }
        
    }
}
