/*
 * Maps GenerateModelTask objects to and from string property maps under the type name
 * "GenerateModel". SetProperties runs the base step, reads the name, provider, connection
 * settings, author, comment and relation-detection flag, and then fills the task's unit collection
 * from one joined string. EnumerateProperties writes those values with empty-string fallbacks and
 * joins unit names with ';'. In accession mode it emits only a single random identifier.
 */
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Serialization.Tasks;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Task formatter for generate model task.
    /// </summary>
    internal class GenerateModelTaskFormatter : TaskDefinitionFormatter<GenerateModelTask>
    {
        #region Constants

        private const string NameProperty = "Name";
        private const string ConnectionStringProperty = "ConnectionString";
        private const string CommandTimeoutProperty = "CommandTimeout";
        private const string ProviderProperty = "Provider";
        private const string UnitsProperty = "Units";
        private const string CommentProperty = "Comment";
        private const string FindRelationsProperty = "FindRelations";
        private const string AuthorProperty = "Author";
        #endregion

        #region Properties

        /// <inheritdoc />
        public override string TaskTypeName
        {
            get { return "GenerateModel"; }
        }
        #endregion

        #region Methods

        /// <inheritdoc />
        protected override void SetProperties(GenerateModelTask task, IDictionary<string, string> properties)
        {
            base.SetProperties(task, properties);

            task.Name = properties.GetValue<string>(NameProperty, null);
            task.Provider = properties.GetValue<string>(ProviderProperty, null);
            task.ConnectionString = properties.GetValue<string>(ConnectionStringProperty, null);
            // Null is passed as the default for an absent entry; EnumerateProperties writes an
            // empty string for a null timeout.
            task.CommandTimeout = properties.GetValue<int?>(CommandTimeoutProperty, null);
            task.Author = properties.GetValue<string>(AuthorProperty, null);
            task.Comment = properties.GetValue<string>(CommentProperty, null);
            // Relation detection defaults to true when the entry is absent, the same value
            // GenerateModelTask's field initializer uses.
            task.FindRelations = properties.GetValue<bool>(FindRelationsProperty, true);
            // Units has a private setter, so entries go into the collection the constructor
            // created instead of replacing it.
            task.Units.FillUnitsCollection(properties.GetValue<string>(UnitsProperty, null));
        }

        /// <inheritdoc />
        protected override IEnumerable<KeyValuePair<string, string>> EnumerateProperties(GenerateModelTask task, bool isAccession)
        {
            // As in the snapshot formatter, accession output is a single empty-key pair with a new
            // GUID. No model settings, including the connection string, appear in it.
            if (isAccession)
            {
                yield return new KeyValuePair<string, string>(string.Empty, System.Guid.NewGuid().ToString());
                yield break;
            }
            yield return new KeyValuePair<string, string>(NameProperty, task.Name ?? string.Empty);

            yield return new KeyValuePair<string, string>(ProviderProperty, task.Provider ?? string.Empty);
            yield return new KeyValuePair<string, string>(ConnectionStringProperty, task.ConnectionString ?? string.Empty);
            // A timeout of 30 becomes "30"; a missing timeout becomes an empty string.
            yield return new KeyValuePair<string, string>(CommandTimeoutProperty, task.CommandTimeout.HasValue ? task.CommandTimeout.Value.ToString() : string.Empty);
            // Only each unit's Name is written, joined with ';' through JoinEscaped;
            // FillUnitsCollection reads this text back.
            yield return new KeyValuePair<string, string>(UnitsProperty, task.Units.Select(x => x.Name).JoinEscaped(';'));
            yield return new KeyValuePair<string, string>(AuthorProperty, task.Author ?? string.Empty);
            yield return new KeyValuePair<string, string>(CommentProperty, task.Comment ?? string.Empty);
            // bool.ToString writes "True" or "False".
            yield return new KeyValuePair<string, string>(FindRelationsProperty, task.FindRelations.ToString());
            yield return new KeyValuePair<string, string>("AllowedAgents", task.GetAllowedAgentsString() ?? string.Empty);
        }
        #endregion
    }
}
