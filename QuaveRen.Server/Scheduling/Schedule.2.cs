using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace QuaveRen.Server.Scheduling
{
    /// <remarks><threadsafety>Instances of this class are safe for concurrent reads but not writes.</threadsafety></remarks>
    [DataContract(Namespace = Namespace.Ars)]
    public class Schedule : ISchedule
    {
        /// <summary>
        /// Enabled and RecurrenceSet are optional data members, so RecurrenceSet may arrive null.
        /// </summary>
        [DataMember]
        public bool Enabled { get; set; }
        [DataMember]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "DataContractSerializer needs setter")]
        public RecurrenceSet RecurrenceSet { get; set; }
    }
}
