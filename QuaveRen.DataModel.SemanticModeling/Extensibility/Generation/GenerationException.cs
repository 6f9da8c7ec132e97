using System;
using System.Runtime.Serialization;

namespace QuaveRen.DataModel.SemanticModeling.Extensibility.Generation
{
    /// <summary>
    /// The exception that is thrown when an error occurs during the metadata generation process. 
    /// </summary>
    [Serializable]
    public class GenerationException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <b>GenerationException</b> class.
        /// </summary>
        public GenerationException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <b>GenerationException</b> class.
        /// </summary>
        /// <param name="message">The error message.</param>
        public GenerationException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <b>GenerationException</b> class.
        /// </summary>
        /// <param name="message">The error message.</param>
        /// <param name="innerException">The inner exception that caused this exception.</param>
        public GenerationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <b>GenerationException</b> class.
        /// </summary>
        /// <param name="info">The SerializationInfo that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The StreamingContext that contains contextual information about the source or destination.</param>
        protected GenerationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
