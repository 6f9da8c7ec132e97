/*
 * Groups a start date with recurrence dates, exception dates, recurrence rules and exception rules
 * into one data contract with no behavior of its own. No occurrence is computed here.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace QuaveRen.Server.Scheduling
{
    /// <remarks><threadsafety>Instances of this class are safe for concurrent reads but not writes.</threadsafety></remarks>
    [DataContract(Namespace = Namespace.Ars)]
    public sealed class RecurrenceSet
    {
        /// <summary>
        /// All five members are IsRequired, so DataContractSerializer rejects a payload that lacks
        /// any of them. An array element may still be present but nil, which leaves it null.
        /// </summary>
        [DataMember(IsRequired = true)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "DataContractSerializer needs setter")]
        public DateTime StartDate { get; set; }

        [DataMember(IsRequired = true)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "DataContractSerializer needs setter")]
        public DateTime[] RecurrenceDates { get; set; }

        [DataMember(IsRequired = true)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "DataContractSerializer needs setter")]
        public DateTime[] ExceptionDates { get; set; }

        /// <summary>
        /// Each rule carries its own Termination, and that Termination keeps its concrete subclass
        /// through the KnownType list on Termination.
        /// </summary>
        [DataMember(IsRequired = true)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "DataContractSerializer needs setter")]
        public RecurrenceRule[] RecurrenceRules { get; set; }

        [DataMember(IsRequired = true)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "DataContractSerializer needs setter")]
        public RecurrenceRule[] ExceptionRules { get; set; }
    }
}
