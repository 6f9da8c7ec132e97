using System;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	/// <summary>
	/// Represents base class for items of a semantic query.
	/// </summary>
	public abstract class SemanticQueryItem : SemanticModelItem
	{
		/// <summary>
		/// Gets the <see cref="SemanticQuery"/> for this instance.
		/// </summary>
		public abstract SemanticQuery SemanticQuery { get; internal set; }

		/// <summary>
		/// Gets the <see cref="SemanticModel"/> for this instance.
		/// </summary>
		public override SemanticModel SemanticModel
		{
			get
			{
				// No query means no model, so null propagates.
				var semanticQuery = SemanticQuery;
				return semanticQuery == null ? null : SemanticQuery.SemanticModel;
			}
			// The model is always derived from the query and cannot be set directly.
			internal set { throw new NotSupportedException(); }
		}
	}
}
