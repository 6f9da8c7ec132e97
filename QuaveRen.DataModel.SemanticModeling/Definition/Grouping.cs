using System;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Represents a grouping of a semantic query <see cref="Hierarchy"/> item.
    /// </summary>
	public class Grouping : SemanticQueryItem
	{
        private Hierarchy _hierarchy;
		private string _name;
		private Expression _expression;
		private readonly DetailCollection _details;

        /// <summary>
        /// Initializes a new instance of <see cref="Grouping"/>.
        /// </summary>
        public Grouping()
        {
            _name = String.Empty;
            // Details are owned by this grouping; each expression in them gets this grouping as
            // its parent.
            _details = new DetailCollection(this);
        }

        /// <summary>
        /// Initializes a new instance of <see cref="Grouping"/> with a specified name and expression.
        /// </summary>
        /// <param name="name">The name of the grouping.</param>
        /// <param name="expression">A grouping expression.</param>
        public Grouping(string name, Expression expression)
        {
            if (String.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
            if (expression == null) throw new ArgumentNullException("expression");

            _name = name;
            // Assigned through the setter, so this expression is given the grouping as its
            // parent.
            Expression = expression;
            _details = new DetailCollection(this);
        }

#region Properties

        /// <summary>
        /// Gets the hierarchy the grouping belongs to.
        /// </summary>
        public Hierarchy Hierarchy
        {
            get
            {
                return _hierarchy;
            }
            internal set 
            {
                _hierarchy = value;
            }
        }

		/// <summary>
		/// Gets the semantic query the grouping belongs to.
		/// </summary>
		/// <remarks>
		/// The semantic query is taken from the <see cref="Hierarchy"/> the grouping belongs to.
		/// </remarks>
		public override SemanticQuery SemanticQuery
		{
			get
			{
                // A grouping takes its query only from its hierarchy and has none while it is
                // detached.
                if (_hierarchy == null)
                {
                    return null;
                }

				return _hierarchy.SemanticQuery;
			}

			internal set
			{
                // The query cannot be set; it always follows the hierarchy.
                throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Gets or sets the grouping name.
		/// </summary>
		/// <value>
		/// A <see cref="String"/> that represents the grouping name.
		/// </value>
		/// <remarks>
		/// If the grouping name is left empty, <see cref="Expression"/> is used as a name.
		/// </remarks>
		public string Name
		{
			get
			{
				return _name;
			}

			set
			{
				// Null becomes empty; an empty name means the expression serves as the name, per
				// the summary.
				if (value == null)
				{
					value = String.Empty;
				}

				_name = value;
			}
		}

		/// <summary>
		/// Gets or sets the grouping expression.
		/// </summary>
		/// <value>
		/// An <see cref="Expression"/> that represents the grouping expression.
		/// </value>
		public Expression Expression
		{
			get
			{
				return _expression;
			}

			set
			{
				_expression = value;

                // A new expression is parented to this grouping; a replaced one keeps its old
                // parent.
                if (_expression != null)
                {
                    _expression.ParentSemanticQueryItem = this;
                }
			}
		}

		/// <summary>
		/// Gets or sets a collection of expressions to constrain the grouping.
		/// </summary>
		public DetailCollection Details
		{
			get { return _details; }
		}

#endregion

	}
}
