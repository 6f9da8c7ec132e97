/*
 * Decides whether a stored policy row already matches an in-memory IPolicy, field by field. Equals
 * first checks the creator, the shared template id and the target id. It then builds one nested
 * comparer around each stored part: schedule, distribution, job entry template and cache policy.
 * Three of those comparers turn stored bytes back into objects in their constructors (a recurrence
 * set, one distribution method and a BinaryFormatter job), so every Equals call deserializes again
 * and no comparer outlives the call. Each nested comparer first treats null on both sides as equal
 * and null on one side as unequal, then compares members by position.
 */
using System;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Scheduling;
using Job = QuaveRen.Server.Implementation.Job;

namespace QuaveRen.Server.Controller.Scheduling
{
    /// <summary>
    /// Compares a stored Policy with an IPolicy using owner, shared template, target, schedule,
    /// distribution, job entry and cache policy. Id, Name, PolicyType and the creation and
    /// modification fields are ignored, and the first difference returns false.
    /// </summary>
    internal class PolicyComparer : IEquatable<IPolicy>
    {
        /// <summary>
        /// The stored row on the left side of every comparison. Equals reads its members without a
        /// null check, so a non-null policy is required.
        /// </summary>
        private readonly Data.Policy _policy;

        /// <summary>
        /// Only stores the row. Nothing is deserialized until Equals builds the nested comparers.
        /// </summary>
        public PolicyComparer(Data.Policy policy)
        {
            _policy = policy;
        }

        /// <summary>
        /// The other policy must be non-null too, since its members are read directly. The result
        /// is true only when all seven checks pass, and they run in the order written.
        /// </summary>
        public bool Equals(IPolicy other)
        {
            // Plain string == is ordinal and case-sensitive.
            if (_policy.CreatedBy != other.CreatedBy)
            {
                return false;
            }
            if (_policy.SharedPolicyTemplateId != other.SharedPolicyTemplateId)
            {
                return false;
            }
            if (_policy.TargetId != other.TargetId)
            {
                return false;
            }
            // The cheap scalar checks come first because each comparer below deserializes stored
            // bytes in its constructor.
            if (!new ScheduleComparer(_policy.Schedule).Equals(other.Schedule))
            {
                return false;
            }
            if (!new DistributionComparer(_policy.Distribution).Equals(other.Distribution))
            {
                return false;
            }
            if (!new JobEntryTemplateComparer(_policy.JobEntryTemplate).Equals(other.JobEntry))
            {
                return false;
            }
            // The cache policy is checked last. Unlike the comparers above, its comparer
            // deserializes nothing.
            if (!new CachePolicyComparer(_policy.CachePolicy).Equals(other.CachePolicy))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compares the start date and then each rule's interval, frequency and by-day list,
        /// position by position. Reordered rules or days count as different.
        /// </summary>
        private class ScheduleComparer : IEquatable<ISchedule>
        {
            /// <summary>
            /// Kept only for the null test in Equals. All field comparisons read the deserialized
            /// _recurrenceSet instead.
            /// </summary>
            private readonly Data.Schedule _schedule;
            /// <summary>
            /// Null when the schedule or its stored bytes are null.
            /// </summary>
            private readonly RecurrenceSet _recurrenceSet;

            public ScheduleComparer(Data.Schedule schedule)
            {
                _schedule = schedule;
                if (_schedule != null)
                {
                    // Left null when the stored bytes are null.
                    _recurrenceSet = Deserialize(_schedule.RecurrenceSet);
                }
            }

            public bool Equals(ISchedule other)
            {
                if ((_schedule == null && other != null) || (_schedule != null && other == null))
                {
                    return false;
                }
                if (_schedule == null && other == null)
                {
                    return true; // both null
                }
                // Only the start date and, per rule, the interval, frequency and by-day entries
                // are read. Recurrence sets that differ only in other members, such as a rule's
                // termination, compare equal.
                if (_recurrenceSet.StartDate != other.RecurrenceSet.StartDate)
                {
                    return false;
                }
                if (_recurrenceSet.RecurrenceRules.Length != other.RecurrenceSet.RecurrenceRules.Length)
                {
                    return false;
                }
                for (int i = 0; i < _recurrenceSet.RecurrenceRules.Length; i++)
                {
                    RecurrenceRule rule1 = _recurrenceSet.RecurrenceRules[i];
                    RecurrenceRule rule2 = other.RecurrenceSet.RecurrenceRules[i];
                    if (rule1.Interval != rule2.Interval)
                    {
                        return false;
                    }
                    if (rule1.Frequency != rule2.Frequency)
                    {
                        return false;
                    }
                    // Lengths are checked first so the index loop below stays inside both by-day
                    // arrays.
                    if (rule1.ByDayList.Length != rule2.ByDayList.Length)
                    {
                        return false;
                    }

                    for (int j = 0; j < rule1.ByDayList.Length; j++)
                    {
                        Day day1 = rule1.ByDayList[j];
                        Day day2 = rule2.ByDayList[j];
                        if (day1.DayOfWeek != day2.DayOfWeek)
                        {
                            return false;
                        }
                        // Ordinal is nullable, so a day with no ordinal matches only another day
                        // with no ordinal. Null against 2 is unequal.
                        if (day1.Ordinal != day2.Ordinal)
                        {
                            return false;
                        }
                    }
                }

                return true;
            }

            /// <summary>
            /// Passes a null byte array through as null. Any other array goes to
            /// RecurrenceSetSerializer.
            /// </summary>
            private static RecurrenceSet Deserialize(byte[] recurrenceSet)
            {
                if (recurrenceSet == null)
                {
                    return null;
                }
                return Serialization.RecurrenceSetSerializer.Deserialize(recurrenceSet);
            }
        }

        /// <summary>
        /// Compares distribution methods position by position, including the e-mail and file share
        /// settings.
        /// </summary>
        private class DistributionComparer : IEquatable<IDistribution>
        {
            private readonly Data.Distribution _distribution;
            /// <summary>
            /// Null when the distribution or its stored Methods bytes are null. Otherwise it is an
            /// array holding one method.
            /// </summary>
            private readonly DistributionMethod[] _methods;

            public DistributionComparer(Data.Distribution distribution)
            {
                _distribution = distribution;
                if (_distribution != null)
                {
                    _methods = Deserialize(distribution.Methods);
                }
            }

            /// <summary>
            /// Methods are paired by index, so the single stored method is matched against
            /// other.Methods[0] once the lengths agree.
            /// </summary>
            public bool Equals(IDistribution other)
            {
                // Null on exactly one side means unequal, and null on both sides means equal.
                if ((_distribution == null && other != null) || (_distribution != null && other == null))
                {
                    return false;
                }
                if (_distribution == null && other == null)
                {
                    return true; // both null
                }

                if (_methods.Length != other.Methods.Length)
                {
                    return false;
                }

                for (int i = 0; i < _methods.Length; i++)
                {
                    DistributionMethod method1 = _methods[i];
                    // Both arrays have the same length here, so index i is valid on the other side
                    // too.
                    DistributionMethod method2 = other.Methods[i];
                    // An equal runtime type guarantees the casts below succeed.
                    if (method1.GetType() != method2.GetType())
                    {
                        return false;
                    }
                    // Only e-mail and file share methods have their fields compared. A method of
                    // any other type passes as soon as its runtime type matches.
                    var smtp1 = method1 as EMailDistribution;
                    if (smtp1 != null)
                    {
                        var smtp2 = (EMailDistribution) method2;
                        if (smtp1.AsAttachment != smtp2.AsAttachment)
                        {
                            return false;
                        }
                        if (smtp1.AsLink != smtp2.AsLink)
                        {
                            return false;
                        }
                        if (smtp1.BaseUri != smtp2.BaseUri)
                        {
                            return false;
                        }
                        if (smtp1.MessageBody != smtp2.MessageBody)
                        {
                            return false;
                        }
                        if (smtp1.Subject != smtp2.Subject)
                        {
                            return false;
                        }
                        // Recipients are compared in order, so the same addresses in another order
                        // are unequal.
                        if ((smtp1.To == null && smtp2.To != null) || (smtp1.To != null && smtp2.To == null))
                        {
                            return false;
                        }
                        // When both recipient lists are null the loop is skipped and the lists
                        // count as equal.
                        if (smtp1.To != null && smtp2.To != null)
                        {
                            if (smtp1.To.Length != smtp2.To.Length)
                            {
                                return false;
                            }
                            for (int j = 0; j < smtp1.To.Length; j++)
                            {
                                var address1 = smtp1.To[j];
                                var address2 = smtp2.To[j];
                                if (address1 != address2)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                    var fileShare1 = method1 as FileShareDistribution;
                    if (fileShare1 != null)
                    {
                        var fileShare2 = (FileShareDistribution) method2;
                        if (fileShare1.ExistingBehavior != fileShare2.ExistingBehavior)
                        {
                            return false;
                        }
                        if (fileShare1.FileName != fileShare2.FileName)
                        {
                            return false;
                        }
                        if (fileShare1.Path != fileShare2.Path)
                        {
                            return false;
                        }
                        if (fileShare1.ExtensionBehavior != fileShare2.ExtensionBehavior)
                        {
                            return false;
                        }
                        if (fileShare1.User != fileShare2.User)
                        {
                            return false;
                        }
                    }
                }

                return true;
            }

            /// <summary>
            /// The stored bytes hold a single method, so the stored side has length one. Another
            /// side with two methods is therefore unequal.
            /// </summary>
            private static DistributionMethod[] Deserialize(byte[] distributionMethod)
            {
                if (distributionMethod == null)
                {
                    return null;
                }
                return new[]
                {
                    Serialization.DistributionMethodSerializer.Deserialize(distributionMethod),
                };
            }
        }

        /// <summary>
        /// Compares job templates task by task. The stored Data is a BinaryFormatter-serialized
        /// Job.
        /// </summary>
        private class JobEntryTemplateComparer : IEquatable<IJobEntryTemplate>
        {
            /// <summary>
            /// One formatter, created once, is shared by every instance and used only in
            /// Deserialize.
            /// </summary>
            private static readonly BinaryFormatter Serializer = new BinaryFormatter();

            private readonly Data.JobEntryTemplate _jobEntryTemplate;
            /// <summary>
            /// Null when the template or its Data bytes are null. The job null checks in Equals
            /// then decide the result.
            /// </summary>
            private readonly Job _job;

            public JobEntryTemplateComparer(Data.JobEntryTemplate template)
            {
                _jobEntryTemplate = template;
                if (_jobEntryTemplate != null)
                {
                    _job = Deserialize(_jobEntryTemplate.Data);
                }
            }

            /// <summary>
            /// The template null check runs before the job null check. Two non-null templates whose
            /// jobs are both null therefore compare equal without any task being read.
            /// </summary>
            public bool Equals(IJobEntryTemplate other)
            {
                if ((_jobEntryTemplate == null && other != null) || (_jobEntryTemplate != null && other == null))
                {
                    return false;
                }
                if (_jobEntryTemplate == null && other == null)
                {
                    return true; // both null
                }

                // A job of any type other than Job is treated as null.
                var otherJob = other.Job as Job;
                if ((_job == null && otherJob != null) || (_job != null && otherJob == null))
                {
                    return false;
                }
                if (_job == null && otherJob == null)
                {
                    return true; // both null
                }

                // Tasks is read through LINQ Count and ElementAt, which step through the sequence
                // from the start whenever it is not an indexable list.
                if (_job.Tasks.Count() != otherJob.Tasks.Count())
                {
                    return false;
                }

                // Tasks are matched by position and must have the same runtime type.
                for (int i = 0; i < _job.Tasks.Count(); i++)
                {
                    ITaskDefinition task1 = _job.Tasks.ElementAt(i);
                    // Both sequences have the same count here, so ElementAt(i) finds an element on
                    // each side.
                    ITaskDefinition task2 = otherJob.Tasks.ElementAt(i);
                    if (task1.GetType() != task2.GetType())
                    {
                        return false;
                    }

                    // Render tasks are compared by extension, report type and parameters, and
                    // printer options belong only to print tasks below. Tasks of any other type
                    // pass once their runtime types match.
                    var render1 = task1 as RenderReportTask;
                    if (render1 != null)
                    {
                        var render2 = (RenderReportTask) task2;
                        if (render1.Extension != render2.Extension)
                        {
                            return false;
                        }
                        if (render1.ReportType != render2.ReportType)
                        {
                            return false;
                        }
                        if (!EqualParameters(render1.Parameters, render2.Parameters))
                        {
                            return false;
                        }
                    }
                    var print1 = task1 as PrintReportTask;
                    if (print1 != null)
                    {
                        var print2 = task2 as PrintReportTask;
                        if (print2 == null)
                        {
                            return false;
                        }
                        if (print1.ReportType != print2.ReportType)
                        {
                            return false;
                        }
                        if (!EqualPrinterOptions(print1.PrinterOptions, print2.PrinterOptions))
                        {
                            return false;
                        }
                        if (!EqualParameters(print1.Parameters, print2.Parameters))
                        {
                            return false;
                        }
                    }
                }

                return true;
            }

            /// <summary>
            /// All printer strings are compared ordinally, so names differing only in case are
            /// unequal.
            /// </summary>
            private static bool EqualPrinterOptions(PrintingOptions selfOptions, PrintingOptions otherOptions)
            {
                // The three string checks use the static String.Equals, which returns true when
                // both strings are null, so two options with no paper name match. Color, Copies
                // and TwoSided use ==.
                return (selfOptions.Color == otherOptions.Color) && 
                    (String.Equals(selfOptions.PrinterId, otherOptions.PrinterId, StringComparison.Ordinal)) && 
                    (selfOptions.Copies == otherOptions.Copies) && 
                    (String.Equals(selfOptions.PaperName, otherOptions.PaperName, StringComparison.Ordinal)) && 
                    (String.Equals(selfOptions.PaperSourceName, otherOptions.PaperSourceName, StringComparison.Ordinal)) && 
                    (selfOptions.TwoSided == otherOptions.TwoSided);
            }

            /// <summary>
            /// Parameters are matched by position, not by name, comparing Domain and then each
            /// value in order.
            /// </summary>
            private static bool EqualParameters(ReportParameterCollection selfParameters, ReportParameterCollection otherParameters)
            {
                // Counts are compared first so indexing both collections by j stays in range.
                if (selfParameters.Count != otherParameters.Count)
                {
                    return false;
                }

                for (int j = 0; j < selfParameters.Count; j++)
                {
                    ReportParameter parameter1 = selfParameters[j];
                    ReportParameter parameter2 = otherParameters[j];
                    if (parameter1.Domain != parameter2.Domain)
                    {
                        return false;
                    }
                    if (parameter1.Values.Length != parameter2.Values.Length)
                    {
                        return false;
                    }
                    for (int k = 0; k < parameter1.Values.Length; k++)
                    {
                        string value1 = parameter1.Values[k];
                        string value2 = parameter2.Values[k];
                        // String != is ordinal, so "A" and "a" differ, and two null values count
                        // as equal.
                        if (value1 != value2)
                        {
                            return false;
                        }
                    }
                }

                return true;
            }

            /// <summary>
            /// Null bytes give a null job. Otherwise the whole array is read as one BinaryFormatter
            /// object graph.
            /// </summary>
            private static Job Deserialize(byte[] job)
            {
                if (job == null)
                {
                    return null;
                }
                // Casting the result throws InvalidCastException when the bytes hold another type.
                using (var s = new System.IO.MemoryStream(job))
                {
                    return (Job) Serializer.Deserialize(s);
                }
            }
        }

        /// <summary>
        /// Compares only expiration settings. Priority is not part of the comparison.
        /// </summary>
        private class CachePolicyComparer : IEquatable<ICachePolicy>
        {
            /// <summary>
            /// Holds expiration values as tick counts, which Equals converts to TimeSpan before
            /// comparing.
            /// </summary>
            private readonly Data.CachePolicy _cachePolicy;

            public CachePolicyComparer(Data.CachePolicy cachePolicy)
            {
                _cachePolicy = cachePolicy;
            }

            public bool Equals(ICachePolicy other)
            {
                if ((_cachePolicy == null && other != null) || (_cachePolicy != null && other == null))
                {
                    return false;
                }
                if (_cachePolicy == null && other == null)
                {
                    return true; // both null
                }

                // An expiration that is null or not an ExpirationRule makes the policies unequal.
                var expiration = other.Expiration as Implementation.ExpirationRule;
                if (expiration == null)
                {
                    return false;
                }

                // HasValue is compared first, so Value is read only when both sides have one. A
                // stored value with none on the other side, or the reverse, is unequal.
                if (_cachePolicy.AbsoluteExpirationAppendage.HasValue != expiration.AbsoluteExpirationAppendage.HasValue)
                {
                    return false;
                }
                if (_cachePolicy.AbsoluteExpirationAppendage.HasValue)
                {
                    // Stored ticks are turned back into a TimeSpan, for example 36,000,000,000
                    // ticks is one hour.
                    if (TimeSpan.FromTicks(_cachePolicy.AbsoluteExpirationAppendage.Value) !=
                        expiration.AbsoluteExpirationAppendage.Value)
                    {
                        return false;
                    }
                }

                // Sliding expiration follows the same rule, and both unset counts as a match. For
                // example, two policies that each have only a one-hour absolute expiration are
                // equal.
                if (_cachePolicy.SlidingExpiration.HasValue != expiration.SlidingExpiration.HasValue)
                {
                    return false;
                }
                if (_cachePolicy.SlidingExpiration.HasValue)
                {
                    if (TimeSpan.FromTicks(_cachePolicy.SlidingExpiration.Value) !=
                        expiration.SlidingExpiration.Value)
                    {
                        return false;
                    }
                }

                // Reached only when both expiration settings agree.
                return true;
            }
        }
    }
}
