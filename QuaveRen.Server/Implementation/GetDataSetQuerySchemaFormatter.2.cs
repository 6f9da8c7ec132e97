using QuaveRen.Server.Serialization.Tasks;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Provides formatting for the <see cref="GetDataSetQuerySchemaTask" /> object.
    /// </summary>
    internal class GetDataSetQuerySchemaFormatter : DataSetQueryTaskFormatter<GetDataSetQuerySchemaTask>
    {
        #region Properties

        /// <inheritdoc />
        public override string TaskTypeName
        {
            // This name is the only thing that sets the formatter apart; all of its properties
            // come from the base query formatter.
            get { return "GetDataSetQuerySchema"; }
        }
        #endregion
    }
}
