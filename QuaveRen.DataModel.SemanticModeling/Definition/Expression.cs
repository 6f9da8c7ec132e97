using System;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Represents a property expression of an item.
    /// </summary>
	public class Expression : SemanticQueryItem, ICloneable
	{
		private SemanticQuery _semanticQuery;
        private SemanticModelItem _parentSemanticModelItem;
        private SemanticQueryItem _parentSemanticQueryItem;
		private string _name;
		private ExpressionNode _node;

		private readonly ExpressionPath _path;
		private readonly CustomPropertyCollection _customProperties;

		/// <summary>
		/// Initializes a new instance of <see cref="Expression"/>.
		/// </summary>
		public Expression()
		{
            // The parameterless constructor leaves Node null; Clone copies such an expression
            // with a null node.
            _name = String.Empty;
			_path = new ExpressionPath(this);
			_customProperties = new CustomPropertyCollection();
		}

		/// <summary>
		/// Initializes a new instance of <see cref="Expression"/> with a specified name and syntactic node.
		/// </summary>
		/// <param name="name">The name of the expression.</param>
		/// <param name="node">A root syntactic node of the expression.</param>
		public Expression(string name, ExpressionNode node)
		{
            // An empty name is rejected along with null, even though the Name setter later accepts
            // empty.
            if (String.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
            if (node == null) throw new ArgumentNullException("node");

			_name = name;
			_node = node;
		    // The node is pointed back at this expression so it can reach the query and model
		    // through it.
		    _node.Expression = this;

			_path = new ExpressionPath(this);
			_customProperties = new CustomPropertyCollection();
		}

#region Properties

		/// <summary>
		/// Gets the semantic query the expression belongs to.
		/// </summary>
		/// <remarks>
		/// If the <see cref="ParentSemanticQueryItem"/> is an expression, and the semantic query was not 
		/// explicitly set for it, the expression returns the root expression's semantic query.
		/// </remarks>
		public override SemanticQuery SemanticQuery
		{
			get
			{
                SemanticQuery semanticQuery = _semanticQuery;
                
				// A query set directly takes priority; otherwise it comes from the parent query
				// item, which lets nested expressions inherit the root query.
				if (semanticQuery == null)
				{
				    if (_parentSemanticQueryItem == null)
				    {
				        return null;
				    }

				    semanticQuery = _parentSemanticQueryItem.SemanticQuery;
				}

				return semanticQuery;
			}

			internal set
			{
                _semanticQuery = value;
			}
		}

		/// <summary>
		/// Gets the semantic model item that owns the expression.
		/// </summary>
		/// <value>
		/// A <see cref="SemanticModel"/> that represents the semantic model item that owns the expression.
		/// </value>
		public override SemanticModel SemanticModel
		{
			get
			{
			    // Order of lookup: the explicit query's model, then the model-item parent, then
			    // the query-item parent. With none of them set the result is null.
			    if (_semanticQuery == null)
			    {
			        if (_parentSemanticModelItem == null)
			        {
			            if (_parentSemanticQueryItem == null)
			            {
			                return null;
			            }

			            return _parentSemanticQueryItem.SemanticModel;
			        }

			        return _parentSemanticModelItem.SemanticModel;
			    }

			    return _semanticQuery.SemanticModel;
			}
		}

        internal SemanticModelItem ParentSemanticModelItem
        {
            get
            {
                return _parentSemanticModelItem;
            }

            set
            {
                // Only one kind of parent is held at a time; setting a model-item parent clears
                // the query-item parent.
                _parentSemanticModelItem = value;
                _parentSemanticQueryItem = null;
            }
        }

        /// <summary>
        /// Gets the item this expression is a subpart of.
        /// </summary>
        public SemanticQueryItem ParentSemanticQueryItem
        {
            get { return _parentSemanticQueryItem; }
            internal set
            {
                // This is the reverse of ParentSemanticModelItem: setting a query-item parent
                // clears the model-item parent.
                _parentSemanticQueryItem = value;
                _parentSemanticModelItem = null;
            }
        }

		/// <summary>
		/// Gets the name of the expression.
		/// </summary>
		/// <value>
		/// A <see cref="String"/> that represents the name of the expression.
		/// </value>
		public string Name
		{
			get
			{
				return _name;
			}

			set
			{
				if (value == null)
				{
					value = String.Empty;
				}

				_name = value;
			}
		}

		/// <summary>
		/// Gets the syntactic node data of the expression.
		/// </summary>
		/// <value>
		/// An <see cref="ExpressionNode"/> that represents the syntactic node data of the expression.
		/// </value>
		public ExpressionNode Node
		{
			get
			{
				return _node;
			}

			set
			{
				_node = value;
                // The new node is parented to this expression. A replaced node keeps its old
                // Expression link.
                if (_node != null) _node.Expression = this;
			}
		}

		/// <summary>
		/// Gets the expression path.
		/// </summary>
		/// <value>
		/// An <see cref="ExpressionPath"/> that represents the expression path.
		/// </value>
		/// <remarks>
		/// This property can be used if the expression represents a specific path traversal. Leave the collection empty otherwise.
		/// </remarks>
		public ExpressionPath Path
		{
			get
			{
				return _path;
			}
		}

		/// <summary>
		/// Gets a user-defined, custom properties for the expression.
		/// </summary>
		/// <value>
		/// A <see cref="CustomPropertyCollection"/> that represents user-defined, custom properties for the expression.
		/// </value>
		public CustomPropertyCollection CustomProperties
		{
			get
			{
				return _customProperties;
			}
		}

#endregion

		/// <summary>
		/// Returns a <see cref="String"/> that represents the <see cref="Expression"/>.
		/// </summary>
		/// <returns>A <see cref="String"/> that represents the <see cref="Expression"/>.</returns>
		public override string ToString()
		{
			// ToString returns only the name, which is empty for an unnamed expression.
			return Name;
		}

        /// <summary>
        /// Creates a new object that is a copy of the current <see cref="Expression.Node"/> property value.
        /// </summary>
        /// <returns>A new object that is a copy of the <see cref="Expression.Node"/>.</returns>
        public object Clone()
        {
            Expression expression = new Expression();

            // Fields are copied directly, except the node, which goes through the Node setter so
            // the cloned node refers to the new expression.
            expression._name = _name;
            if (_node != null) expression.Node = (ExpressionNode) _node.Clone();
            // The clone keeps the same query and parents, yet the parent collections do not hold
            // it.
            expression._semanticQuery = _semanticQuery;
            expression._parentSemanticModelItem = _parentSemanticModelItem;
            expression._parentSemanticQueryItem = _parentSemanticQueryItem;

            foreach (RolePathItem rolePathItem in _path)
            {
                // Path items are rebuilt from their Role only; adding them through _path sets
                // their Expression to the clone.
                expression._path.Add(new RolePathItem(rolePathItem.Role));
            }

            foreach (CustomProperty customProperty in _customProperties)
            {
                // Custom properties are copied by name and value, so the clone's list is separate,
                // but the values themselves are shared objects.
                expression._customProperties.Add(new CustomProperty(customProperty.Name, customProperty.Value));
            }

            return expression;
        }
	}
}
