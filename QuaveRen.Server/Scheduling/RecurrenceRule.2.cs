/*
 * Holds one recurrence rule as a data contract: a frequency, an interval, a termination, the
 * week's start day and nine By lists. Equality mixes three kinds of comparison: scalars and
 * Termination compare by value, ByDayList compares element by element, and the int[] lists compare
 * only by reference. GetHashCode follows the same split, so rules that compare equal also hash
 * alike. For JSON, Termination goes through TerminationConverter so that its concrete type
 * survives.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace QuaveRen.Server.Scheduling
{
    /// <remarks><threadsafety>Instances of this class are safe for concurrent reads but not writes.</threadsafety></remarks>
    [DataContract(Namespace = Namespace.Ars)]
#pragma warning disable 659
    public sealed class RecurrenceRule : IEquatable<RecurrenceRule>
#pragma warning restore 659
    {
        /// <summary>
        /// IsRequired makes DataContractSerializer throw on deserialization when the element is
        /// missing, and every member in this class carries it.
        /// </summary>
        [DataMember(IsRequired = true)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "DataContractSerializer needs setter")]
        public Frequency Frequency { get; set; }

        /// <summary>
        /// Termination is abstract. The JSON converter writes a Type name beside its fields so that
        /// reading can pick TerminationByCount or TerminationByEndDate, while data contract
        /// serialization uses the KnownType list on Termination.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "DataContractSerializer needs setter")]
        [DataMember(IsRequired = true)]
        [JsonConverter(typeof(TerminationConverter))]
        public Termination Termination { get; set; }
        /// <summary>
        /// Interval takes part in equality and is mixed into the hash as its raw int value.
        /// </summary>
        [DataMember(IsRequired = true)]
        public int Interval { get; set; }
        /// <summary>
        /// Gets or sets the day of week a week begins on.
        /// </summary>
        /// <value>
        /// The start day of week of the week, the default value is Sunday.
        /// </value>
        [DataMember(IsRequired = true)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "DataContractSerializer needs setter")]
        public DayOfWeek StartDayOfWeek { get; set; }
        /// <summary>
        /// Like the other int[] lists below, this one equals another rule's list only when both
        /// reference the same array or both are null. Two separate arrays holding the same numbers
        /// count as different.
        /// </summary>
        [DataMember(IsRequired = true)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "DataContractSerializer needs setter")]
        public int[] BySecondList { get; set; }
        [DataMember(IsRequired = true)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "DataContractSerializer needs setter")]
        public int[] ByMinuteList { get; set; }
        [DataMember(IsRequired = true)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "DataContractSerializer needs setter")]
        public int[] ByHourList { get; set; }
        /// <summary>
        /// ByDayList is the only list compared by content, through the private Equals(Day[], Day[])
        /// overload.
        /// </summary>
        [DataMember(IsRequired = true)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "DataContractSerializer needs setter")]
        public Day[] ByDayList { get; set; }
        [DataMember(IsRequired = true)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "DataContractSerializer needs setter")]
        public int[] ByMonthDayList { get; set; }
        [DataMember(IsRequired = true)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "DataContractSerializer needs setter")]
        public int[] ByYearDayList { get; set; }
        [DataMember(IsRequired = true)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "DataContractSerializer needs setter")]
        public int[] ByWeekList { get; set; }
        [DataMember(IsRequired = true)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "DataContractSerializer needs setter")]
        public int[] ByMonthList { get; set; }
        [DataMember(IsRequired = true)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "DataContractSerializer needs setter")]
        public int[] ByOccurrenceList { get; set; }

        /// <summary>
        /// Null is never equal and the same instance always is. Otherwise every member below must
        /// match.
        /// </summary>
        public bool Equals(RecurrenceRule other)
        {
            if (ReferenceEquals(null, other))
                return false;
            if (ReferenceEquals(this, other))
                return true;

            // Each two-argument Equals here binds by argument type. Day[] arguments pick the
            // private element-wise overload, and all others, the int[] lists included, go to
            // object.Equals(object, object). For arrays that means reference identity, and for
            // Termination it calls the subclass's overridden Equals.
            return Equals(other.Frequency, Frequency)
                && Equals(other.Termination, Termination)
                && other.Interval == Interval
                && Equals(other.StartDayOfWeek, StartDayOfWeek)
                && Equals(other.BySecondList, BySecondList)
                && Equals(other.ByMinuteList, ByMinuteList)
                && Equals(other.ByHourList, ByHourList)
                && Equals(other.ByDayList, ByDayList)
                && Equals(other.ByMonthDayList, ByMonthDayList)
                && Equals(other.ByYearDayList, ByYearDayList)
                && Equals(other.ByWeekList, ByWeekList)
                && Equals(other.ByOccurrenceList, ByOccurrenceList)
                && Equals(other.ByMonthList, ByMonthList);
        }

        /// <summary>
        /// Only another RecurrenceRule can be equal, so any other type gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;

            RecurrenceRule other = obj as RecurrenceRule;
            return other != null && Equals(other);
        }

        /// <summary>
        /// Hash combining with the multiplier 397 in unchecked arithmetic, so overflow wraps
        /// silently. Array hashes are reference-based, in step with how Equals treats the int[]
        /// lists. ByDayList is hashed element by element, in step with how Equals compares it.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked {
                // Worked step: if Frequency hashes to 2 and Termination is null, result becomes
                // (2*397)^0 = 794 before Interval is mixed in.
                int result = Frequency.GetHashCode();
                result = (result * 397) ^ (Termination != null ? Termination.GetHashCode() : 0);
                // Continuing with Interval 3, this gives (794*397)^3 = 315218^3 = 315217.
                result = (result * 397) ^ Interval;
                result = (result * 397) ^ StartDayOfWeek.GetHashCode();
                result = (result * 397) ^ (BySecondList != null ? BySecondList.GetHashCode() : 0);
                result = (result * 397) ^ (ByMinuteList != null ? ByMinuteList.GetHashCode() : 0);
                result = (result * 397) ^ (ByHourList != null ? ByHourList.GetHashCode() : 0);
                // ByDayList goes through HashDays, so its part of the hash depends on the days'
                // contents, matching the element-wise Equals.
                result = (result * 397) ^ HashDays(ByDayList);
                result = (result * 397) ^ (ByMonthDayList != null ? ByMonthDayList.GetHashCode() : 0);
                result = (result * 397) ^ (ByYearDayList != null ? ByYearDayList.GetHashCode() : 0);
                result = (result * 397) ^ (ByWeekList != null ? ByWeekList.GetHashCode() : 0);
                result = (result * 397) ^ (ByOccurrenceList != null ? ByOccurrenceList.GetHashCode() : 0);
                result = (result * 397) ^ (ByMonthList != null ? ByMonthList.GetHashCode() : 0);
                return result;
            }
        }

        /// <summary>
        /// Nulls are handled before the override runs: object.Equals makes two nulls equal and one
        /// null unequal.
        /// </summary>
        public static bool operator ==(RecurrenceRule left, RecurrenceRule right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(RecurrenceRule left, RecurrenceRule right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// Seeds with the array length and then folds in each day's hash. Two days hashing to h1
        /// and h2 give ((2*397)^h1)*397^h2. A null array and an empty array both give 0.
        /// </summary>
        private static int HashDays(Day[] days)
        {
            if (days == null)
                return 0;
            unchecked {
                int hash = days.Length;
                // Iterating as object boxes each element if Day is a value type, and a null
                // element contributes 0.
                foreach (object day in days)
                    hash = (hash * 397) ^ (day != null ? day.GetHashCode() : 0);
                return hash;
            }
        }

        /// <summary>
        /// Compares by length and then position by position with object.Equals, so order matters:
        /// the same days in another order are unequal.
        /// </summary>
        private static bool Equals(Day[] left, Day[] right)
        {
            // A null left array equals only a null right one.
            if (ReferenceEquals(null, left))
                return ReferenceEquals(null, right);
            // The same array instance returns true without scanning.
            if (ReferenceEquals(left, right))
                return true;
            int length = left.Length;
            if (length != right.Length)
                return false;
            for (int i = 0; i < length; i++) {
                if (!Equals(left[i], right[i]))
                    return false;
            }
            return true;
        }
    }
}
