/*
 * Converts scheduling objects from the SchedulingFake data-contract types into the matching
 * Scheduling types, covering recurrence sets and distribution methods. The two internal entry
 * points hand off to private Convert overloads, which the compiler picks by the static type of the
 * argument. A recurrence set is rebuilt by converting each of its rules, and each rule in turn
 * converts its days, frequency and termination. A null object at any of these levels converts to
 * null. An unknown subclass or an enum value without a case throws ArgumentOutOfRangeException.
 */
using System;
using System.Linq;
using Scheduling = QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Host.Upgrading.TemplatesCreation
{
    internal static class AuxiliaryConverter
    {
        /// <summary>
        /// The argument's static type binds this call to the RecurrenceSet overload of Convert, so
        /// a null schedule returns null.
        /// </summary>
        internal static Scheduling.RecurrenceSet ConvertRecurrenceSet(SchedulingFake.RecurrenceSet schedule)
        {
            return Convert(schedule);
        }

        /// <summary>
        /// Binds to the DistributionMethod overload of Convert, so a null distribution returns
        /// null.
        /// </summary>
        internal static Scheduling.DistributionMethod ConvertDistribution(SchedulingFake.DistributionMethod distribution)
        {
            return Convert(distribution);
        }

        /// <summary>
        /// Type tests run in a fixed order, email first and then file share. DistributionMethod is
        /// not abstract, so a plain base instance or any other subclass matches neither test and
        /// reaches the throw.
        /// </summary>
        private static Scheduling.DistributionMethod Convert(SchedulingFake.DistributionMethod distributionMethod)
        {
            if (distributionMethod == null)
            {
                return null;
            }

            var method = distributionMethod as SchedulingFake.EMailDistribution;
            if (method != null)
            {
                return new Scheduling.EMailDistribution
                            {
                                AsAttachment = method.AsAttachment,
                                AsLink = method.AsLink,
                                BaseUri = method.BaseUri,
                                MessageBody = method.MessageBody,
                                Subject = method.Subject,
                                To = method.To
                            };
            }
            // The file share branch also converts its two behavior enums, so an undefined value in
            // either one throws from inside this initializer.
            var shareDistribution = distributionMethod as SchedulingFake.FileShareDistribution;
            if (shareDistribution != null)
            {
                return new Scheduling.FileShareDistribution
                {
                    FileName = shareDistribution.FileName,
                    Path = shareDistribution.Path,
                    User = shareDistribution.User,
                    Password = shareDistribution.Password,
                    ExtensionBehavior = ConvertExtensionBehavior(shareDistribution.ExtensionBehavior),
                    ExistingBehavior = ConvertExistingBehavior(shareDistribution.ExistingBehavior)
                };
            }
            throw new ArgumentOutOfRangeException("distributionMethod");
        }

        /// <summary>
        /// Maps each member by name rather than casting the number, so the two enums need not share
        /// numeric values. An undefined value such as (ExistingFileBehavior)99 goes to the default
        /// case and throws.
        /// </summary>
        private static Scheduling.ExistingFileBehavior ConvertExistingBehavior(SchedulingFake.ExistingFileBehavior existingBehavior)
        {
            switch (existingBehavior)
            {
                case SchedulingFake.ExistingFileBehavior.NotSpecified:
                    return Scheduling.ExistingFileBehavior.NotSpecified;
                case SchedulingFake.ExistingFileBehavior.Overwrite:
                    return Scheduling.ExistingFileBehavior.Overwrite;
                case SchedulingFake.ExistingFileBehavior.Increment:
                    return Scheduling.ExistingFileBehavior.Increment;
                default:
                    throw new ArgumentOutOfRangeException("existingBehavior");
            }
        }

        /// <summary>
        /// Maps by name like ConvertExistingBehavior, and undefined values throw the same way.
        /// </summary>
        private static Scheduling.FileExtensionBehavior ConvertExtensionBehavior(SchedulingFake.FileExtensionBehavior extensionBehavior)
        {
            switch (extensionBehavior)
            {
                case SchedulingFake.FileExtensionBehavior.NotSpecified:
                    return Scheduling.FileExtensionBehavior.NotSpecified;
                case SchedulingFake.FileExtensionBehavior.Add:
                    return Scheduling.FileExtensionBehavior.Add;
                case SchedulingFake.FileExtensionBehavior.DontAdd:
                    return Scheduling.FileExtensionBehavior.DontAdd;
                default:
                    throw new ArgumentOutOfRangeException("extensionBehavior");
            }
        }

        /// <summary>
        /// Start date, recurrence dates and exception dates are assigned as they are, with no
        /// per-element conversion. Only the rule arrays are rebuilt.
        /// </summary>
        private static Scheduling.RecurrenceSet Convert(SchedulingFake.RecurrenceSet recurrenceSet)
        {
            if (recurrenceSet == null)
            {
                return null;
            }

            var schedule = new Scheduling.RecurrenceSet
                                {
                                    StartDate = recurrenceSet.StartDate,
                                    RecurrenceDates = recurrenceSet.RecurrenceDates,
                                    ExceptionDates = recurrenceSet.ExceptionDates
                                };

            // When a rule array is null, its target property is not set, so it keeps whatever
            // value Scheduling.RecurrenceSet gives it by default. Otherwise each element goes
            // through the RecurrenceRule overload, and null elements become null entries.
            if (recurrenceSet.ExceptionRules != null)
            {
                schedule.ExceptionRules = recurrenceSet.ExceptionRules.Select(Convert).ToArray();
            }
            if (recurrenceSet.RecurrenceRules != null)
            {
                schedule.RecurrenceRules = recurrenceSet.RecurrenceRules.Select(Convert).ToArray();
            }
            return schedule;
        }

        /// <summary>
        /// Only ByDayList, Frequency and Termination need conversion. Every other by-list, Interval
        /// and StartDayOfWeek are assigned directly from the source rule.
        /// </summary>
        private static Scheduling.RecurrenceRule Convert(SchedulingFake.RecurrenceRule recurrenceRule)
        {
            if (recurrenceRule == null)
            {
                return null;
            }

            return new Scheduling.RecurrenceRule
                       {
                           ByDayList =
                               recurrenceRule.ByDayList != null
                                   ? recurrenceRule.ByDayList.Select(Convert).ToArray()
                                   : null,
                           ByHourList = recurrenceRule.ByHourList,
                           ByMinuteList = recurrenceRule.ByMinuteList,
                           ByMonthDayList = recurrenceRule.ByMonthDayList,
                           ByMonthList = recurrenceRule.ByMonthList,
                           ByOccurrenceList = recurrenceRule.ByOccurrenceList,
                           BySecondList = recurrenceRule.BySecondList,
                           ByWeekList = recurrenceRule.ByWeekList,
                           ByYearDayList = recurrenceRule.ByYearDayList,
                           Frequency = Convert(recurrenceRule.Frequency),
                           Interval = recurrenceRule.Interval,
                           StartDayOfWeek = recurrenceRule.StartDayOfWeek,
                           Termination = Convert(recurrenceRule.Termination)
                       };
        }

        /// <summary>
        /// Count termination is tested before end-date termination. A null termination returns
        /// null, and any other subclass throws.
        /// </summary>
        private static Scheduling.Termination Convert(SchedulingFake.Termination Termination)
        {
            if (Termination == null)
            {
                return null;
            }

            var termination = Termination as SchedulingFake.TerminationByCount;
            if (termination != null)
            {
                return new Scheduling.TerminationByCount {Value = termination.Value};
            }
            var endDate = Termination as SchedulingFake.TerminationByEndDate;
            if (endDate != null)
            {
                return new Scheduling.TerminationByEndDate {Value = endDate.Value};
            }
            throw new ArgumentOutOfRangeException("Termination");
        }

        /// <summary>
        /// Each of the seven frequencies is mapped by name. A value outside them, for example one
        /// cast from an out-of-range integer, throws.
        /// </summary>
        private static Scheduling.Frequency Convert(SchedulingFake.Frequency frequency)
        {
            switch (frequency)
            {
                case SchedulingFake.Frequency.Daily:
                    return Scheduling.Frequency.Daily;
                case SchedulingFake.Frequency.Hourly:
                    return Scheduling.Frequency.Hourly;
                case SchedulingFake.Frequency.Minutely:
                    return Scheduling.Frequency.Minutely;
                case SchedulingFake.Frequency.Monthly:
                    return Scheduling.Frequency.Monthly;
                case SchedulingFake.Frequency.Secondly:
                    return Scheduling.Frequency.Secondly;
                case SchedulingFake.Frequency.Weekly:
                    return Scheduling.Frequency.Weekly;
                case SchedulingFake.Frequency.Yearly:
                    return Scheduling.Frequency.Yearly;
                default:
                    throw new ArgumentOutOfRangeException("frequency");
            }
        }

        /// <summary>
        /// Copies only DayOfWeek and Ordinal into a new Scheduling.Day.
        /// </summary>
        private static Scheduling.Day Convert(SchedulingFake.Day day)
        {
            return new Scheduling.Day
                       {
                           DayOfWeek = day.DayOfWeek,
                           Ordinal = day.Ordinal
                       };
        }
    }
}
