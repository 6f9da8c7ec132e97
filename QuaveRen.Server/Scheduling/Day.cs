using System;
using System.Runtime.Serialization;

namespace QuaveRen.Server.Scheduling
{
	/// <summary>
	/// Represents a day of a week.
	/// </summary>
	[DataContract(Namespace = QuaveRenServiceModel.SchemaNamespace)]
	public struct Day : IEquatable<Day>
	{
		/// <summary>
		/// Gets or sets optional ordinal modifier (first, second, ..., last).
		/// </summary>
		[DataMember(IsRequired = true)]
		public int? Ordinal;

		/// <summary>
		/// Gets or sets a day of a week (Monday, Tuesday, ..., Sunday).
		/// </summary>
		[DataMember(IsRequired = true)]
		public DayOfWeek DayOfWeek;

		/// <inheritdoc/>
		public bool Equals(Day other)
		{
			// Ordinal is compared as a nullable, so null equals only null. A null ordinal and an
			// ordinal of 0 are different days.
			return other.Ordinal.Equals(Ordinal) && Equals(other.DayOfWeek, DayOfWeek);
		}

		/// <inheritdoc/>
		public override bool Equals(object obj)
		{
			// A struct is never null, so a null argument can only come from a caller passing
			// object. A boxed Day passes the type check below.
			if (obj == null)
				return false;
			if (!(obj is Day))
				return false;
			return Equals((Day)obj);
		}

		/// <inheritdoc/>
		public override int GetHashCode()
		{
			unchecked
			{
				// A null ordinal hashes like 0. That is allowed because equal values still hash
				// the same. Example: Ordinal 2 with Monday (1) gives (2 * 397) ^ 1 = 795.
				int result = (Ordinal ?? 0);
				result = (result * 397) ^ DayOfWeek.GetHashCode();
				return result;
			}
		}

		/// <summary>
		/// Checks two instances for equality.
		/// </summary>
		/// <param name="left">The first <see cref="Day"/> instance.</param>
		/// <param name="right">The second <see cref="Day"/> instance</param>
		/// <returns>true if both instances are equal; otherwise, false.</returns>
		public static bool operator ==(Day left, Day right)
		{
			return left.Equals(right);
		}

		/// <summary>
		/// Checks two instances for inequality.
		/// </summary>
		/// <param name="left">The first <see cref="Day"/> instance.</param>
		/// <param name="right">The second <see cref="Day"/> instance</param>
		/// <returns>true if instances are not equal; otherwise, false.</returns>
		public static bool operator !=(Day left, Day right)
		{
			return !left.Equals(right);
		}
	}
}
