using System;
using System.Runtime.Serialization;

namespace QuaveRen.DataModel.SemanticModeling
{
    /// <summary>
    /// Represents an error that occurs in the semantic modeling library.
    /// </summary>
    [Serializable]
    public class SemanticModelingException : LancerException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SemanticModelingException"/> class.
        /// </summary>
        public SemanticModelingException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SemanticModelingException"/> class with specified message.
        /// </summary>
        /// <param name="message">Description of exception.</param>
        public SemanticModelingException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SemanticModelingException"/> class with specified message and innerException.
        /// </summary>
        /// <param name="message">Description of exception</param>
        /// <param name="innerException">InnerException of the exception.</param>
        public SemanticModelingException(string message, Exception innerException) :
            base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SemanticModelingException"/> class with serialized data.
        /// </summary>
        /// <param name="info">The object that holds the serialized object data.</param>
        /// <param name="context">The contextual information about the source or destination.</param>
        protected SemanticModelingException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
