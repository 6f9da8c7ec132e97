using System;
using System.Runtime.Serialization;

using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling
{
    /// <summary>
    /// Represents an extended error of an <see cref="Expression"/> object.
    /// </summary>
    [Serializable]
    public sealed class ExpressionError : Error
    {
        #region Fields
        /// <summary>
        /// Refers to the <see cref="Expression"/> object on the error has occurred.
        /// </summary>
        private readonly Expression _expression;
        #endregion

        /// <summary>
        /// The code is looked up from the message text, so the message must be one of the standard
        /// texts or the constructor throws SemanticModelingException.
        /// </summary>
        public ExpressionError(ErrorLevel level, Expression expression, string message, params object[] messageArguments)
            : base(level, message, messageArguments)
        {
            // The expression is not written by GetObjectData, so it is null after deserialization.
            this._expression = expression;
        }

        #region Constructors
        /// <summary>
        /// Creates an instance of the <see cref="ExpressionError"/> passing within it the serialized data.
        /// </summary>
        /// <param name="info">A <see cref="SerializationInfo"/> containing the information required to 
        /// serialize the <see cref="ExpressionError"/>.</param>
        /// <param name="context">A <see cref="StreamingContext"/> containing the source and destination 
        /// of the serialized stream associated with the <see cref="ExpressionError"/>.</param>
        private ExpressionError(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets a reference to the <see cref="Expression"/> on the error has occurred.
        /// </summary>
        /// <value>An <see cref="Expression"/> object.</value>
        public Expression Expression
        {
            get
            {
                return this._expression;
            }
        }
        #endregion
    }
}
