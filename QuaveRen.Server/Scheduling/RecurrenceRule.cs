using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace QuaveRen.Server.Scheduling
{
    /// <summary>
    /// Represents an rule to determine execution occurrences.
    /// </summary>
	[DataContract(Namespace = QuaveRenServiceModel.SchemaNamespace)]
	public sealed class RecurrenceRule : IEquatable<RecurrenceRule>
	{
		/// <summary>
		/// Gets or sets a frequency.
		/// </summary>
		[DataMember(IsRequired = true)]
		public Frequency Frequency { get; set; }

        /// <summary>
        /// Gets or sets a termination.
        /// </summary>
	    [JsonConverter(typeof(TerminationConverter))]
	    [DataMember(IsRequired = true)]
	    public Termination Termination { get; set; }
        
        /// <summary>
        /// Gets or sets a multiplier for frequency.
        /// </summary>
		[DataMember(IsRequired = true)]
		public int Interval { get; set; }

		/// <summary>
		/// Gets or sets a day to start a week for frequency of 'Weekly' and an interval set to 2 and higher.
		/// </summary>
		[DataMember(IsRequired = true)]
		public DayOfWeek StartDayOfWeek { get; set; }

		/// <summary>
		/// Gets or sets a list of seconds.
		/// </summary>
		[DataMember(IsRequired = true)]
		public int[] BySecondList { get; set; }

		/// <summary>
		/// Gets or sets a list of minutes.
		/// </summary>
		[DataMember(IsRequired = true)]
		public int[] ByMinuteList { get; set; }

		/// <summary>
        /// Gets or sets a list of hours.
		/// </summary>
		[DataMember(IsRequired = true)]
		public int[] ByHourList { get; set; }

		/// <summary>
		/// Gets or sets a list of days of a week.
		/// When frequency is 'Monthly', ordinal modifier indicates direction for a list of days (left to right or right to left).
		/// </summary>
		[DataMember(IsRequired = true)]
		public Day[] ByDayList { get; set; }

		/// <summary>
		/// Gets or sets a list of dates of a month. 
		/// </summary>
		[DataMember(IsRequired = true)]
		public int[] ByMonthDayList { get; set; }

		/// <summary>
		/// Gets or sets a list of days of a year.
		/// </summary>
		[DataMember(IsRequired = true)]
		public int[] ByYearDayList { get; set; }

		/// <summary>
		/// Gets or sets a list of weeks of a year.
        /// If the week 53 spans across two calendar years the current year is always chosen.
		/// </summary>
		[DataMember(IsRequired = true)]
		public int[] ByWeekList { get; set; }

		/// <summary>
		/// Gets or sets a list of months.
		/// </summary>
		[DataMember(IsRequired = true)]
		public int[] ByMonthList { get; set; }

		/// <summary>
		/// Gets or sets a list of dates occurrence for a given list of days of a month.
		/// </summary>
        /// <remarks>Should be used in combination with <see cref="ByMonthDayList" /></remarks>
		[DataMember(IsRequired = true)]
		public int[] ByOccurrenceList { get; set; }

		/// <inheritdoc/>
		public bool Equals(RecurrenceRule other)
		{
			// "other == null" goes through the overloaded operator, which ends in object.Equals.
			// It therefore does not recurse back into this method.
			if (other == null)
			{
				return false;
			}
			if (ReferenceEquals(this, other))
			{
				return true;
			}
			// Termination is compared through object.Equals, so the subclass's value equality
			// applies and two null terminations match. ByDayList binds to the private Day[] helper
			// below and is compared element by element.
			return Equals(other.Frequency, Frequency) && Equals(other.Termination, Termination) && other.Interval == Interval
				&& Equals(other.StartDayOfWeek, StartDayOfWeek)
				&& Equals(other.BySecondList, BySecondList) && Equals(other.ByMinuteList, ByMinuteList)
				&& Equals(other.ByHourList, ByHourList) && Equals(other.ByDayList, ByDayList)
				&& Equals(other.ByMonthDayList, ByMonthDayList) && Equals(other.ByYearDayList, ByYearDayList)
				&& Equals(other.ByWeekList, ByWeekList) && Equals(other.ByOccurrenceList, ByOccurrenceList) && Equals(other.ByMonthList, ByMonthList);
		}

		/// <inheritdoc/>
		public override bool Equals (object obj)
		{
			if (obj == null)
			{
				return false;
			}
			if (ReferenceEquals(this, obj))
			{
				return true;
			}
			// Any object that is not a RecurrenceRule compares unequal.
			var rule = obj as RecurrenceRule;
			return rule == null ? false : Equals (rule);
		}

		/// <inheritdoc/>
		public override int GetHashCode ()
		{
			unchecked
			{
			    // Each field is folded in by multiplying by 397 and then XOR-ing, and a null field
			    // contributes 0. Example: a running result of 1 with Interval 5 gives (1 * 397) ^
			    // 5 = 392. unchecked lets the product wrap instead of throwing.
			    int result = Frequency.GetHashCode();
			    result = (result * 397) ^ (Termination != null ? Termination.GetHashCode() : 0);
				// A field added to Equals must also be folded in here, so equal rules keep equal
				// hashes.
				result = (result * 397) ^ Interval;
				result = (result * 397) ^ StartDayOfWeek.GetHashCode();
				result = (result * 397) ^ (BySecondList != null ? BySecondList.GetHashCode() : 0);
				result = (result * 397) ^ (ByMinuteList != null ? ByMinuteList.GetHashCode() : 0);
				result = (result * 397) ^ (ByHourList != null ? ByHourList.GetHashCode() : 0);
				result = (result * 397) ^ (ByDayList != null ? GetDayListHashCode(ByDayList) : 0);
				result = (result * 397) ^ (ByMonthDayList != null ? ByMonthDayList.GetHashCode() : 0);
				result = (result * 397) ^ (ByYearDayList != null ? ByYearDayList.GetHashCode() : 0);
				result = (result * 397) ^ (ByWeekList != null ? ByWeekList.GetHashCode() : 0);
				result = (result * 397) ^ (ByOccurrenceList != null ? ByOccurrenceList.GetHashCode() : 0);
				result = (result * 397) ^ (ByMonthList != null ? ByMonthList.GetHashCode() : 0);
				return result;
			}
		}

		/// <summary>
		/// Checks two instances for equality.
		/// </summary>
		/// <param name="left">The first <see cref="RecurrenceRule"/> instance.</param>
		/// <param name="right">The second <see cref="RecurrenceRule"/> instance</param>
		/// <returns>true if both instances are equal; otherwise, false.</returns>
		public static bool operator ==(RecurrenceRule left, RecurrenceRule right)
		{
			// object.Equals handles null on either side, so null == null is true. Otherwise it
			// calls Equals(object).
			return Equals(left, right);
		}

		/// <summary>
		/// Checks two instances for inequality.
		/// </summary>
		/// <param name="left">The first <see cref="RecurrenceRule"/> instance.</param>
		/// <param name="right">The second <see cref="RecurrenceRule"/> instance</param>
		/// <returns>true if instances are not equal; otherwise, false.</returns>
		public static bool operator !=(RecurrenceRule left, RecurrenceRule right)
		{
			return !Equals(left, right);
		}

		/// <summary>
		/// Chosen by overload resolution only for Day[] arguments. A null left array equals only a
		/// null right array. Two empty arrays are equal, and order matters.
		/// </summary>
		private static bool Equals(Day[] left, Day[] right)
		{
			if (left == null)
			{
				return right == null;
			}
			if (ReferenceEquals(left, right))
			{
				return true;
			}
			int count = left.Length;
			if (count != right.Length)
			{
				return false;
			}
			for (int index = 0; index < count; index++)
			{
				// Both arguments are Day, so this binds to object.Equals. That boxes them and
				// reaches Day.Equals(object).
				if (!Equals(left[index], right[index]))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Combines the hash codes of the days in order, so arrays with equal contents hash alike.
		/// </summary>
		private static int GetDayListHashCode(Day[] days)
		{
			unchecked
			{
				int result = 0;
				foreach (Day day in days)
				{
					result = (result * 397) ^ ((object)day != null ? day.GetHashCode() : 0);
				}
				return result;
			}
		}
	}
}
