using System;
using System.Runtime.Serialization;

namespace QuaveRen.Server.Scheduling
{
    /// <summary>
    /// Represents an object that determines when a sequence of recurrence should be stopped.
    /// </summary>
    [DataContract(Namespace = QuaveRenServiceModel.SchemaNamespace)]
    [KnownType(typeof(TerminationByCount))]
    [KnownType(typeof(TerminationByEndDate))]
    public abstract class Termination
    {
        
    }

    /// <summary>
    /// Represents a termination by count.
    /// </summary>
    [DataContract(Namespace = QuaveRenServiceModel.SchemaNamespace)]
    public sealed class TerminationByCount : Termination, IEquatable<TerminationByCount>
    {
        /// <summary>
        /// Gets or sets a value of the termination count.
        /// </summary>
        [DataMember]
        public int Value { get; set; }
        
        /// <inheritdoc />
        public bool Equals(TerminationByCount other)
        {
            // "other == null" uses the overloaded operator, which ends in object.Equals. It does
            // not recurse back here.
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Two terminations are equal exactly when their counts match.
            return other.Value == Value;
            
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            var termination = obj as TerminationByCount;
            // An object of any other type, including TerminationByEndDate, compares unequal.
            return termination != null && Equals(termination);
        }

        
        /// <inheritdoc />
        public override int GetHashCode()
        {
            // The count itself is the hash, e.g. Value 10 hashes to 10. Equal counts always give
            // equal hashes.
            return Value;
        }

        /// <summary>
        /// Checks two instances for equality.
        /// </summary>
        /// <param name="left">The first <see cref="TerminationByCount"/> instance.</param>
        /// <param name="right">The second <see cref="TerminationByCount"/> instance</param>
        /// <returns>true if both instances are equal; otherwise, false.</returns>
        public static bool operator ==(TerminationByCount left, TerminationByCount right)
        {
            // object.Equals returns true for two nulls and false when only one side is null.
            // Otherwise it calls Equals(object).
            return Equals(left, right);
        }
        
        /// <summary>
        /// Checks two instances for inequality.
        /// </summary>
        /// <param name="left">The first <see cref="TerminationByCount"/> instance.</param>
        /// <param name="right">The second <see cref="TerminationByCount"/> instance</param>
        /// <returns>true if instances are not equal; otherwise, false.</returns>
        public static bool operator !=(TerminationByCount left, TerminationByCount right)
        {
            return !Equals(left, right);
        }

        
    }

    /// <summary>
    /// Represents a termination by end date.
    /// </summary>
    [DataContract(Namespace = QuaveRenServiceModel.SchemaNamespace)]
    public sealed class TerminationByEndDate : Termination
    {
        /// <summary>
        /// Gets or sets a value of the termination end date.
        /// </summary>
        [DataMember]
        public DateTime Value { get; set; }

        /// <inheritdoc />
        public bool Equals(TerminationByEndDate other)
        {
            // The overloaded == sends this null test through object.Equals, so it does not
            // recurse.
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // DateTime equality compares ticks only and ignores Kind. 10:00 Utc and 10:00 Local
            // therefore compare equal.
            return other.Value == Value;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            var termination = obj as TerminationByEndDate;
            return termination != null && Equals(termination);
        }

        
        /// <inheritdoc />
        public override int GetHashCode()
        {
            // DateTime's hash is also built from ticks alone, so it agrees with the tick-only
            // equality above.
            return Value.GetHashCode();
        }

        /// <summary>
        /// Checks two instances for equality.
        /// </summary>
        /// <param name="left">The first <see cref="TerminationByEndDate"/> instance.</param>
        /// <param name="right">The second <see cref="TerminationByEndDate"/> instance</param>
        /// <returns>true if both instances are equal; otherwise, false.</returns>
        public static bool operator ==(TerminationByEndDate left, TerminationByEndDate right)
        {
            // object.Equals treats two nulls as equal and one null as unequal. Otherwise it calls
            // Equals(object).
            return Equals(left, right);
        }
        
        /// <summary>
        /// Checks two instances for inequality.
        /// </summary>
        /// <param name="left">The first <see cref="TerminationByEndDate"/> instance.</param>
        /// <param name="right">The second <see cref="TerminationByEndDate"/> instance</param>
        /// <returns>true if instances are not equal; otherwise, false.</returns>
        public static bool operator !=(TerminationByEndDate left, TerminationByEndDate right)
        {
            return !Equals(left, right);
        }
    }
}
