/*
 * Data-contract recurrence set that holds a required start date plus optional explicit dates and
 * rule arrays, for both occurrences and exceptions.
 */
using System;
using System.Runtime.Serialization;

namespace QuaveRen.Server.Host.Upgrading.TemplatesCreation.SchedulingFake
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/QuaveRen.Server.Scheduling")]
    [Obsolete]
    public sealed class RecurrenceSet
    {
        /// <summary>
        /// With IsRequired set, deserialization fails when StartDate is missing from the payload.
        /// </summary>
        [DataMember(IsRequired = true)]
        public DateTime StartDate { get; set; }

        [DataMember]
        public DateTime[] RecurrenceDates { get; set; }

        [DataMember]
        public DateTime[] ExceptionDates { get; set; }

        [DataMember]
        public RecurrenceRule[] RecurrenceRules { get; set; }

        [DataMember]
        public RecurrenceRule[] ExceptionRules { get; set; }
    }
}
