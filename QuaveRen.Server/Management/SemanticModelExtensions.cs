/*
 * Extension method that reads an optional integer command timeout from a semantic model's custom
 * properties.
 */
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.Server.Management
{
    internal static class SemanticModelExtensions
    {
        private const string CommandTimeoutPropertyName = "CommandTimeout";

        public static int? GetCommandTimeout(this SemanticModel model)
        {
            var commandTimeout = default(int?);

            var commandTimeoutProperty = model.CustomProperties.Find(CommandTimeoutPropertyName);
            // A missing property or a value of another type, such as a long or a string, leaves
            // the result null instead of throwing.
            if (commandTimeoutProperty != null && commandTimeoutProperty.Value is int)
            {
                commandTimeout = (int)commandTimeoutProperty.Value;
            }

            return commandTimeout;
        }
    }
}
