using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.Server.Execution;
using Newtonsoft.Json;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Formatter for the <see cref="GetDataSetQuerySchemaTask"/> class.
    /// </summary>
    internal class GetDataSetQuerySchemaFormatter : DataSetQueryTaskFormatter<GetDataSetQuerySchemaTask>
    {
        /// <summary>
        /// The name of the task type.
        /// </summary>
        /// <value>
        /// The name of the task type.
        /// </value>
        public override string TaskTypeName
        {
            get { return "GetDataSetQuerySchema"; }
        }
    }
}
