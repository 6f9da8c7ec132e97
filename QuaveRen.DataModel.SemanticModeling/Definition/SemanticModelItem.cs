namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	/// <summary>
	/// Represents base class for items of a semantic model.
	/// </summary>
	public abstract class SemanticModelItem
	{
		/// <summary>
		/// Gets the <see cref="SemanticModel"/> for this instance.
		/// </summary>
		public abstract SemanticModel SemanticModel { get; internal set; }
	}
}
