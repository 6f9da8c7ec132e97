/*
 * Carries the details attached to a diagnostic test: an array of messages plus an optional WCF
 * ExceptionDetail, both serialized as data members. Every constructor leaves Information non-null,
 * turning a null single message or null array into an empty array, so consumers can iterate it
 * without checks; Exception stays null unless one is supplied.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class Detail
    {
        public Detail(DiagMessage information)
        {
            Information = information != null
                              ? new[]
                                  {
                                      information
                                  }
                              : new DiagMessage[0];
        }

        public Detail(Exception exception)
        {
            // Information gets one message whose data is the exception text, so clients reading
            // only Information still see the cause of the failure.
            var detail = new ExceptionDetail(exception);

            Information = new[]
                              {
                                  DiagMessage.Create("", detail.Message)
                              };

            Exception = detail;
        }

        /// <summary>
        /// Wraps the exception first and delegates, so it behaves exactly like the ExceptionDetail
        /// overload.
        /// </summary>
        public Detail(DiagMessage information, Exception exception) : this(information, new ExceptionDetail(exception))
        {
        }

        public Detail(DiagMessage information, ExceptionDetail exception)
        {
            Information = information != null
                              ? new[]
                                  {
                                      information
                                  }
                              : new DiagMessage[0];
            Exception = exception;
        }

        public Detail(DiagMessage[] information)
        {
            Information = information ?? new DiagMessage[0];
        }

        public Detail(DiagMessage[] information, Exception exception)
        {
            Information = information ?? new DiagMessage[0];
            Exception = new ExceptionDetail(exception);
        }

        [DataMember]
        public DiagMessage[] Information { get; set; }

        [DataMember]
        public ExceptionDetail Exception { get; set; }
    }
}
