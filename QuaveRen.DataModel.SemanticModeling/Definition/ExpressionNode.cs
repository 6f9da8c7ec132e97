using System;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	/// <summary>
	/// Represents base class for nodes of an expression tree.
	/// </summary>
	public abstract class ExpressionNode : SemanticQueryItem, ICloneable
	{
		/// <summary>
		/// Set by the expression that contains this node; while it is null, the query and model
		/// lookups return null.
		/// </summary>
		private Expression _expression;

		/// <summary>
		/// Returns an object that is a copy of the current instance.
		/// </summary>
		/// <returns>A new object that is a copy of this instance.</returns>
		public abstract object Clone();

		/// <summary>
		/// Gets the <see cref="Expression"/> that contains this node.
		/// </summary>
		public Expression Expression { get { return _expression; } internal set { _expression = value; } }

		/// <summary>
		/// Gets the <see cref="SemanticQuery"/> for this instance.
		/// </summary>
		public override SemanticQuery SemanticQuery
		{
			// The query is always taken from the containing expression and cannot be set on the
			// node.
			get { return _expression == null ? null : _expression.SemanticQuery; }
			internal set { throw new NotSupportedException(); }
		}

		/// <summary>
		/// Gets the <see cref="SemanticModel"/> for this instance.
		/// </summary>
		public override SemanticModel SemanticModel
		{
			// Reads the model through the expression directly, not through the query.
			get { return _expression == null ? null : _expression.SemanticModel; }
		}
	}
}
