using System;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Represents a semantic model function invocation of an <see cref="Expression"/>.
    /// </summary>
    public class FunctionNode : ExpressionNode
    {
        private string _functionName;
        private readonly ArgumentCollection _arguments;

        /// <summary>
        /// Initializes a new instance of <see cref="FunctionNode"/>.
        /// </summary>
        public FunctionNode()
        {
            _functionName = String.Empty;
            // The argument collection is owned by this node from construction onward.
            _arguments = new ArgumentCollection(this);
        }

        /// <summary>
        /// Initializes a new instance of <see cref="FunctionNode"/> with the specified name.
        /// </summary>
        /// <param name="functionName">The function name.</param>
        public FunctionNode(string functionName)
        {
            // An empty name is rejected here, although the FunctionName setter accepts empty.
            if (String.IsNullOrEmpty(functionName)) throw new ArgumentNullException("functionName");

            _functionName = functionName;
            _arguments = new ArgumentCollection(this);
        }

        #region Properties

        /// <summary>
        /// Gets or sets a semantic model function name for the node.
        /// </summary>
        /// <value>
        /// A <see cref="String"/> that represents a semantic model function name for the node.
        /// </value>
        public string FunctionName
        {
            get
            {
                return _functionName;
            }

            set
            {
                // Null becomes an empty string, the same as for the parameterless constructor.
                if (value == null)
                {
                    value = String.Empty;
                }

                _functionName = value;
            }
        }

        /// <summary>
        /// Gets a collection of expressions corresponding to the functions arguments.
        /// </summary>
        /// <value>
        /// An <see cref="ArgumentCollection"/> that represents a collection of expressions corresponding to the functions arguments.
        /// </value>
        public ArgumentCollection Arguments
        {
            get { return _arguments; }
        }

        #endregion

        /// <summary>
        /// Creates a new <see cref="FunctionNode"/> object that is a copy of the current instance.
        /// </summary>
        /// <returns>A new <see cref="FunctionNode"/> object that is a copy of this instance.</returns>
        public override object Clone()
        {
            FunctionNode functionNode = new FunctionNode();

            // The name and the owning Expression are copied as they are; the clone is not
            // re-parented.
            functionNode._functionName = _functionName;
            functionNode.Expression = Expression;

            foreach (Expression expression in _arguments)
            {
                // Arguments are deep-cloned, so changing a cloned argument does not affect the
                // original.
                functionNode._arguments.Add((Expression)expression.Clone());
            }

            return functionNode;
        }
    }
}
