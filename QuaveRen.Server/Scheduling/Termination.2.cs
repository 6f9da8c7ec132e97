/*
 * Models how a recurrence ends, with an abstract Termination base and two sealed variants: after a
 * count or at an end date. KnownType lets DataContractSerializer write and read either variant
 * where a Termination is declared. Each variant bases value equality and a matching hash on its
 * single Value, so RecurrenceRule can compare and hash terminations by content.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace QuaveRen.Server.Scheduling
{
    /// <remarks><threadsafety>Instances of this class are safe for concurrent reads but not writes.</threadsafety></remarks>
    [DataContract(Namespace = Namespace.Ars)]
    [KnownType(typeof(TerminationByCount))]
    [KnownType(typeof(TerminationByEndDate))]
    public abstract class Termination
    {
        /// <summary>
        /// The protected constructor allows only derived types to create instances, and the base
        /// itself has no data members.
        /// </summary>
        protected Termination()
        {
        }
    }

    /// <remarks><threadsafety>Instances of this class are safe for concurrent reads but not writes.</threadsafety></remarks>
    [DataContract(Namespace = Namespace.Ars)]
#pragma warning disable 659
    public sealed class TerminationByCount : Termination, IEquatable<TerminationByCount>
#pragma warning restore 659
    {
        /// <summary>
        /// Value is the only data and the whole basis for equality and hashing.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "DataContractSerializer needs setter")]
        [DataMember]
        public int Value { get; set; }

        /// <summary>
        /// Distinct instances are equal exactly when their Values match, and null never is.
        /// </summary>
        public bool Equals(TerminationByCount other)
        {
            if (ReferenceEquals(null, other))
                return false;
            if (ReferenceEquals(this, other))
                return true;

            return other.Value == Value;
        }

        /// <summary>
        /// An object of another type, TerminationByEndDate included, is never equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;

            TerminationByCount other = obj as TerminationByCount;
            return other != null && Equals(other);
        }

        /// <summary>
        /// Returning Value itself keeps equal counts hashing alike, so a count of 5 hashes to 5.
        /// </summary>
        public override int GetHashCode()
        {
            return Value;
        }

        /// <summary>
        /// Goes through object.Equals, so two null operands compare equal and a single null does
        /// not.
        /// </summary>
        public static bool operator ==(TerminationByCount left, TerminationByCount right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(TerminationByCount left, TerminationByCount right)
        {
            return !Equals(left, right);
        }
    }

    /// <remarks><threadsafety>Instances of this class are safe for concurrent reads but not writes.</threadsafety></remarks>
    [DataContract(Namespace = Namespace.Ars)]
    public sealed class TerminationByEndDate : Termination
    {
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "DataContractSerializer needs setter")]
        [DataMember]
        public DateTime Value { get; set; }

        /// <summary>
        /// This class does not declare IEquatable, but this typed overload plays the same role for
        /// the object override below.
        /// </summary>
        public bool Equals(TerminationByEndDate other)
        {
            if (ReferenceEquals(null, other))
                return false;
            if (ReferenceEquals(this, other))
                return true;

            // DateTime equality compares ticks and ignores Kind. So 10:00 UTC equals 10:00 local,
            // while one instant held once as UTC and once as local differs unless the offset is
            // zero.
            return other.Value == Value;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;

            TerminationByEndDate other = obj as TerminationByEndDate;
            return other != null && Equals(other);
        }

        public override int GetHashCode()
        {
            // DateTime's hash also ignores Kind, which keeps it in step with the tick comparison
            // above.
            return Value.GetHashCode();
        }

        public static bool operator ==(TerminationByEndDate left, TerminationByEndDate right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(TerminationByEndDate left, TerminationByEndDate right)
        {
            return !Equals(left, right);
        }
    }
}
