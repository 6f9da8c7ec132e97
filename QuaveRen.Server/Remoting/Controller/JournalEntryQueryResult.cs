/*
 * Result contracts for journal entry queries: an empty base and a generic subclass holding one
 * typed Value. The known types list the closed generics allowed on the wire, and two more
 * single-entry query types, for status and task faults, are declared here too.
 */
using System.ServiceModel;
using System.Runtime.Serialization;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Journal;

namespace QuaveRen.Server.Remoting.Controller
{
    [KnownType(typeof (JournalEntryQueryValueResult<ExceptionDetail>))]
    [KnownType(typeof(JournalEntryQueryValueResult<Job>))]
    [KnownType(typeof(JournalEntryQueryValueResult<JournalEntryStatus>))]
    [KnownType(typeof(JournalEntryQueryValueResult<string>))]
    [KnownType(typeof(JournalEntryQueryValueResult<TaskFault>))]
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class JournalEntryQueryResult
    {
    }

    /// <summary>
    /// The {0} placeholder inserts the generic argument's contract name, giving each closed type a
    /// distinct wire name, for example JournalEntryQueryValueResultOfstring for string.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver", Name = "JournalEntryQueryValueResultOf{0}")]
    public class JournalEntryQueryValueResult<TResult> : JournalEntryQueryResult
    {
        [DataMember(IsRequired = true)]
        public TResult Value { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class JournalEntryStatusQuery : SingleJournalEntryQuery
    {
    }

    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class JournalEntryTaskFaultQuery : SingleJournalEntryQuery
    {
    }



}
