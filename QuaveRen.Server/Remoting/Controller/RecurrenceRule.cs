#region Using directives

using System;
using System.Runtime.Serialization;
using QuaveRen.Server.Scheduling;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Controller
{
	/// <summary>
	/// Represents a recurrence rule which defines a recurring pattern on a calendar.
	/// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/controller")]
    public sealed class RecurrenceRule
	{
		#region Public properties

		/// <summary>
		/// Gets or sets the frequency at which the date/time based event should recur.
		/// This defines the interval at which the recurrence should repeat itself.
		/// </summary>
        [DataMember(IsRequired = true)]
        public Frequency Frequency { get; set; }

		/// <summary>
		/// Gets or sets the termination condition for the recurrence of an instance of a recurring date/time based event.
		/// </summary>
        [DataMember(IsRequired = true)]
        public Termination Termination { get; set; }

		/// <summary>
		/// Gets or sets the interval at which the recurrence rule repeats, based on the Frequency.
		/// This value must be an integer from 1 to 999, inclusive.
		/// For example, a rule with a Frequency value of Daily and an Interval value of 8 occurs every eight days that the rule is valid.
		/// 
		/// For Frequency values of Secondly, Minutely, Hourly, Daily, Weekly, and Monthly, this value may not exceed 1000.
		/// 
		/// For Frequency values of Yearly, this value may not exceed 7000.
		/// </summary>
        [DataMember(IsRequired = true)]
        public int Interval { get; set; }

		/// <summary>
		/// Gets or sets the day of the week on which the week interval ("Interval") for the recurrence rule starts.
		/// The default value is Sunday.
		/// </summary>
        [DataMember(IsRequired = true)]
        public DayOfWeek StartDayOfWeek { get; set; }

		/// <summary>
		/// Gets or sets the list of seconds within a minute. Valid values are 0 to 59. EXAMPLE: "0,15,30,45".
		/// </summary>
        [DataMember(IsRequired = true)]
        public int[] BySecondList { get; set; }

		/// <summary>
		/// Gets or sets the list of minutes within an hour. Valid values are 0 to 59. EXAMPLE: "0,15,30,45".
		/// </summary>
        [DataMember(IsRequired = true)]
        public int[] ByMinuteList { get; set; }

		/// <summary>
		/// Gets or sets the list of hours of the day. Valid values are 0 to 23. EXAMPLE: "0,23".
		/// </summary>
        [DataMember(IsRequired = true)]
        public int[] ByHourList { get; set; }

		/// <summary>
		/// Gets or sets the list of days of the week. EXAMPLE: "-1SU,+1SU,FR" (the last Sunday in the (monthly or yearly) period, the first Sunday in the (monthly or yearly) period, and every Friday).
		/// </summary>
        [DataMember(IsRequired = true)]
        public Day[] ByDayList { get; set; }

		/// <summary>
		/// Gets or sets the list of days of the month. Valid values are 1 to 31 or -31 to -1. EXAMPLE: "10,11,12,13,14,15" (the 10th through the 15th of each period) and "-1,-2" (the last and second-to-last day of each period).
		/// </summary>
        [DataMember(IsRequired = true)]
        public int[] ByMonthDayList { get; set; }

		/// <summary>
		/// Gets or sets the list of days of the year. Valid values are 1 to 366 or -366 to -1. EXAMPLE: "1,100,200" (the 1st, 100th, and 200th day of the yearly period) or "-1,-100,-200" (the last day, the 100-to-the-last day, and the 200-to-the-last day of the yearly period).
		/// </summary>
        [DataMember(IsRequired = true)]
        public int[] ByYearDayList { get; set; }

		/// <summary>
		/// Gets or sets the list of weeks of the year. Valid values are 1 to 53 or -53 to -1. EXAMPLE: "1,20,30" (the 1st, 20th, and 30th week of the yearly period) or "-1,-20,-30" (the last week, the 20-to-the-last week, and the 30-to-the-last week of the yearly period).
		/// </summary>
        [DataMember(IsRequired = true)]
        public int[] ByWeekList { get; set; }

		/// <summary>
		/// Gets or sets the list of the months of the year. Valid values are 1 to 12. EXAMPLE: 1,4,7,10 (January, April, July, and October).
		/// </summary>
        [DataMember(IsRequired = true)]
        public int[] ByMonthList { get; set; }

		/// <summary>
		/// Gets or sets the list of the SetPosition rule part, where each SetPosition part value corresponds to a specific occurrence of the event within the monthly or yearly period, This part indicates which occurrence is valid when multiple occurrences of the event exist in the Frequency period. Valid values are 1 to 366 or -366 to -1. For example, an event that recurs monthly on the third Tuesday of every month can be represented as FREQ=MONTHLY;COUNT=12;BYDAY=TU;BYSETPOS=3. For example, an event that recurs on the first weekday of every month can be represented as FREQ=MONTHLY;COUNT=12;BYDAY=MO,TU,WE,TH,FR;BYSETPOS=1. For a daily event, this value is represented as FREQ=DAILY;COUNT=10;BYDAY=WE,FR;BYSETPOS=2, meaning the event occurs daily on the second Wednesdays and Fridays of the month. Example: a daily event only every other Tuesday, Wednesday, and Thursday can be represented as FREQ=DAILY;COUNT=24;BYDAY=TU,WE,TH;INTERVAL=2;BYSETPOS=1.
		/// </summary>
        [DataMember(IsRequired = true)]
        public int[] ByOccurrenceList { get; set; }

        #endregion Public properties
    }
}
