/*
 * Serializable snapshot of an exception for sending across a service boundary. The constructor
 * copies the help link, message, stack trace, type names and the Data dictionary, as bytes, into
 * plain members, then recurses into InnerException to build a matching chain of faults.
 * ExceptionFaultExtension.ConvertToException rebuilds an Exception from it.
 */
using System;
using System.ServiceModel;
using System.Runtime.Serialization;
using QuaveRen.Server.Extensions;

namespace QuaveRen.Server.Remoting.Controller
{
    [DataContract]
    public class ExceptionFault
    {
        public ExceptionFault(Exception exception)
        {
            if (exception == null)
            {
                throw new ArgumentNullException("exception");
            }
            HelpLink = exception.HelpLink;
            Message = exception.Message;
            StackTrace = exception.StackTrace;
            Type = exception.GetType().ToString();
            // The assembly-qualified name is what ConvertToException hands to Type.GetType; Type
            // holds only the namespace-qualified name.
            AssemblyQualifiedName = exception.GetType().AssemblyQualifiedName;
            Data = exception.Data.ToBinaryData();
            if (exception.InnerException != null)
            {
                InnerException = new ExceptionFault(exception.InnerException);
            }
        }

        [DataMember]
        public string HelpLink { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string StackTrace { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string AssemblyQualifiedName { get; set; }

        [DataMember]
        public byte[] Data { get; set; }

        [DataMember]
        public ExceptionFault InnerException { get; set; }
    }
}
