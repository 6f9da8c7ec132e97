using System.Linq;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.Server.Validation
{
    /// <summary>
    /// Provides helper methods supplementing Semantic Model object.
    /// </summary>
    internal static class SemanticModelExtensions
    {
        private const string CommandTimeoutPropertyName = "CommandTimeout";

        /// <summary>
        /// Returns command time out value if it is set on semantic model - otherwise returns <see langword="null"/>
        /// </summary>
        /// <param name="model">Semantic model to get command timeout from.</param>
        public static int? GetCommandTimeout(this SemanticModel model)
        {
            int? timeout = null;
            var customProperty = model.CustomProperties.Find(CommandTimeoutPropertyName);
            // Only a value stored as an int counts. A missing property or a value of any other
            // type gives null.
            if (customProperty != null && customProperty.Value is int)
            {
                timeout = (int) customProperty.Value;
            }
            return timeout;
        }
    }
}
