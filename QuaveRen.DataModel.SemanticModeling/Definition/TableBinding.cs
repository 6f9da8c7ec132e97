namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Represents a table binding of an entity.
    /// </summary>
    public class TableBinding : Binding
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TableBinding"/> class.
        /// </summary>
        public TableBinding() : base(BindingType.Table)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TableBinding"/> class.
        /// </summary>
        /// <param name="name">Binding name.</param>
        public TableBinding(string name) : base(BindingType.Table, name)
        {
        }
    }
}
