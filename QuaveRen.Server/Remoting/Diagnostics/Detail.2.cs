using System.Runtime.Serialization;
using System.ServiceModel;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    /// <summary>
    /// Detailed information for diagnostic.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class Detail
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Detail"/> with the information.
        /// </summary>
        /// <param name="information">Information</param>
        public Detail(DiagMessage information)
        {
            // A null message gives an empty array, so Information is never null after this
            // constructor.
            Information = information != null ? new[] { information } : new DiagMessage[0];
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Detail"/> with the <paramref name="exception"/>.
        /// </summary>
        /// <param name="exception">Exception</param>
        public Detail(System.Exception exception)
        {
            // The exception message is also the single information entry, with an empty key, so
            // clients that only show Information still see the error.
            var exceptionDetail = new ExceptionDetail(exception);
            Information = new[] { DiagMessage.Create("", exceptionDetail.Message) };
            Exception = exceptionDetail;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Detail"/> with the <paramref name="information"/> and <paramref name="exception"/>.
        /// </summary>
        /// <param name="information">Information</param>
        /// <param name="exception">Exception</param>
        public Detail(DiagMessage information, System.Exception exception) : this(information, new ExceptionDetail(exception))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Detail"/> with the <paramref name="information"/> and <paramref name="exception"/>.
        /// </summary>
        /// <param name="information">Information</param>
        /// <param name="exception">Exception</param>
        public Detail(DiagMessage information, ExceptionDetail exception)
        {
            // A null message again gives an empty array instead of an array with a null element.
            Information = information != null ? new[] { information } : new DiagMessage[0];
            Exception = exception;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Detail"/> with the <paramref name="information"/>.
        /// </summary>
        /// <param name="information">Information</param>
        public Detail(DiagMessage[] information)
        {
            // The caller's array is kept as is; only null is replaced with an empty array.
            Information = information ?? new DiagMessage[0];
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Detail"/> with the <paramref name="information"/> and <paramref name="exception"/>.
        /// </summary>
        /// <param name="information">Information</param>
        /// <param name="exception">Exception</param>
        public Detail(DiagMessage[] information, System.Exception exception)
        {
            Information = information ?? new DiagMessage[0];
            Exception = new ExceptionDetail(exception);
        }

        /// <summary>
        /// Information about fixture.
        /// </summary>
        [DataMember]
        public DiagMessage[] Information { get; set; }

        /// <summary>
        /// Exception of the fixture.
        /// </summary>
        [DataMember]
        public ExceptionDetail Exception { get; set; }
    }
}
