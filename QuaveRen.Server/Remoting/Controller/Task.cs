/*
 * Defines the serializable task message, the fault and the opaque result that go with it. A Task
 * built in code has to go through the four-argument constructor, which checks the accession code.
 * The private setters still let the data-contract serializer fill those members.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Remoting.Controller
{
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class Task
    {
        public Task()
        {
        }

        public Task(Guid id, string accessionCode, Dictionary<string, string> definition, string authToken)
        {
            // Only accessionCode is checked. An empty string also raises ArgumentNullException,
            // while id, definition and authToken may be empty or null.
            if (string.IsNullOrEmpty(accessionCode))
            {
                throw new ArgumentNullException("accessionCode");
            }

            Id = id;
            AccessionCode = accessionCode;
            // Stores the caller's dictionary reference as given.
            Definition = definition;
            AuthToken = authToken;
        }

        [DataMember]
        public Guid Id { get; private set; }

        [DataMember]
        public string AccessionCode { get; private set; }

        [DataMember]
        public string AuthToken { get; private set; }

        [DataMember]
        public IDictionary<string, string> Definition{ get; set; }
    }

    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public sealed class TaskFault : ITaskResult
    {
        [DataMember]
        public string ErrorCode { get; set; }

        [DataMember]
        public string[] ErrorData { get; set; }

        /// <summary>
        /// Public field rather than property, but still serialized because it carries DataMember.
        /// </summary>
        [DataMember]
        public ExceptionDetail Details;
    }

    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class TaskResult
    {
        [DataMember]
        public byte[] Details { get; set; }
    }
}
