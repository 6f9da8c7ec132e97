/*
 * Converts a RecurrenceSet, with its recurrence and exception rules, to XML bytes and back using
 * LINQ to XML. Serialize builds the tree through CreateRecurrenceSetElement, which nests rule
 * elements from CreateRecurrenceRuleElement, and those in turn hold termination elements from
 * CreateTerminationElement and day elements from CreateDayElement. Deserialize runs the same chain
 * in reverse, from DeserializeRecurrenceSet down through DeserializeRecurrenceRule,
 * DeserializeTermination and DeserializeDay. Both directions take their element names from the
 * nested constant classes, so a renamed constant changes the writer and the reader together but no
 * longer matches bytes already stored. The writer leaves out null lists and a null termination
 * instead of writing placeholders.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Serialization
{
    public class RecurrenceSetSerializer : ScheduleSerializerBase
    {
        #region Constants

        /// <summary>
        /// Element names for the set and its four lists. ExceptionRules and RecurrenceRules have no
        /// item name of their own: both hold RecurrenceRule elements, and only their wrapper
        /// element tells them apart.
        /// </summary>
        private static class RecurrenceSetConstants
        {
            internal const string ElementName = "RecurrenceSet";
            internal const string StartDateElement = "StartDate";
            internal const string ExceptionDatesElement = "ExceptionDates";
            internal const string ExceptionDateElement = "ExceptionDate";
            internal const string RecurrenceDatesElement = "RecurrenceDates";
            internal const string RecurrenceDateElement = "RecurrenceDate";
            internal const string RecurrenceRulesElement = "RecurrenceRules";
            internal const string ExceptionRulesElement = "ExceptionRules";
        }

        /// <summary>
        /// Element names inside one RecurrenceRule. Each By…List wrapper pairs with the singular
        /// item name listed after it, for example ByHourList holding Hour elements. ByDayList is
        /// the exception: its items are Day elements named in DayConstants.
        /// </summary>
        private static class RecurrenceRuleConstants
        {
            internal const string ElementName = "RecurrenceRule";
            internal const string ByDayListElement = "ByDayList";
            internal const string ByHourListElement = "ByHourList";
            internal const string HourElement = "Hour";
            internal const string ByMinuteListElement = "ByMinuteList";
            internal const string MinuteElement = "Minute";
            internal const string ByMonthDayListElement = "ByMonthDayList";
            internal const string MonthDayElement = "MonthDay";
            internal const string ByMonthListElement = "ByMonthList";
            internal const string MonthElement = "Month";
            internal const string ByOccurrenceListElement = "ByOccurrenceList";
            internal const string OccurrenceElement = "Occurrence";
            internal const string BySecondListElement = "BySecondList";
            internal const string SecondElement = "Second";
            internal const string ByWeekListElement = "ByWeekList";
            internal const string WeekElement = "Week";
            internal const string ByYearDayListElement = "ByYearDayList";
            internal const string YearDayElement = "YearDay";
            internal const string FrequencyElement = "Frequency";
            internal const string IntervalElement = "Interval";
            internal const string StartDayOfWeekElement = "StartDayOfWeek";
        }

        /// <summary>
        /// The two termination kinds are written as differently named elements. Each carries its
        /// payload in a Value child, a count for TerminationByCount and a date for
        /// TerminationByEndDate.
        /// </summary>
        private static class TerminationConstants
        {
            internal const string TerminationByCountElement = "TerminationByCount";
            internal const string TerminationByEndDateElement = "TerminationByEndDate";
            internal const string ValueElement = "Value";
        }

        /// <summary>
        /// A Day element always gets a DayOfWeek child, and gets an Ordinal child only when the
        /// ordinal has a value.
        /// </summary>
        private static class DayConstants
        {
            internal const string ElementName = "Day";
            internal const string DayOfWeekElement = "DayOfWeek";
            internal const string OrdinalElement = "Ordinal";
        }

        #endregion Constants

        /// <summary>
        /// Returns the XML for the whole set as a byte array. A null set throws
        /// ArgumentNullException instead of producing an empty document.
        /// </summary>
        public static byte[] Serialize(RecurrenceSet recurrenceSet)
        {
            if (recurrenceSet == null)
            {
                throw new ArgumentNullException("recurrenceSet");
            }

            using (var stream = new MemoryStream())
            using (var writer = XmlWriter.Create(stream))
            {
                var document = new XDocument();
                document.Add(CreateRecurrenceSetElement(recurrenceSet));

                document.Save(writer);
                // XmlWriter buffers its output, so it has to be flushed before the stream is
                // copied. Without the flush, ToArray can return a truncated document.
                writer.Flush();

                return stream.ToArray();
            }
        }

        /// <summary>
        /// Parses bytes produced by Serialize back into a RecurrenceSet. It returns null when
        /// neither the root nor one of its direct children is a RecurrenceSet element. Malformed
        /// XML surfaces as an exception from XDocument.Load.
        /// </summary>
        public static RecurrenceSet Deserialize(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            using (var stream = new MemoryStream(data))
            using (var reader = XmlReader.Create(stream))
            {
                var document = XDocument.Load(reader);
                return DeserializeRecurrenceSet(document.Root);
            }   
        }

        #region Private Methods

        #region Serialization

        /// <summary>
        /// Builds the RecurrenceSet element with StartDate first and always present. The four lists
        /// follow in the order ExceptionDates, ExceptionRules, RecurrenceDates, RecurrenceRules,
        /// and each is added only when it is non-null, so a null list produces no wrapper at all.
        /// Dates pass through ConvertDate before being placed in elements, while rule lists hand
        /// each rule to CreateRecurrenceRuleElement.
        /// </summary>
        internal static XElement CreateRecurrenceSetElement(RecurrenceSet recurrenceSet)
        {
            var recurrenceSetElement = new XElement(RecurrenceSetConstants.ElementName);

            recurrenceSetElement.Add(new XElement(RecurrenceSetConstants.StartDateElement, ConvertDate(recurrenceSet.StartDate)));
            if (recurrenceSet.ExceptionDates != null)
            {
                recurrenceSetElement.Add(CreateCollectionElement(recurrenceSet.ExceptionDates.Select(dateTime => ConvertDate(dateTime)),
                    RecurrenceSetConstants.ExceptionDatesElement, RecurrenceSetConstants.ExceptionDateElement));
            }
            if (recurrenceSet.ExceptionRules != null)
            {
                recurrenceSetElement.Add(CreateCollectionElement(recurrenceSet.ExceptionRules, RecurrenceSetConstants.ExceptionRulesElement, CreateRecurrenceRuleElement));
            }
            if (recurrenceSet.RecurrenceDates != null)
            {
                recurrenceSetElement.Add(CreateCollectionElement(recurrenceSet.RecurrenceDates.Select(dateTime => ConvertDate(dateTime)),
                    RecurrenceSetConstants.RecurrenceDatesElement, RecurrenceSetConstants.RecurrenceDateElement));
            }
            if (recurrenceSet.RecurrenceRules != null)
            {
                recurrenceSetElement.Add(CreateCollectionElement(recurrenceSet.RecurrenceRules, RecurrenceSetConstants.RecurrenceRulesElement, CreateRecurrenceRuleElement));
            }

            return recurrenceSetElement;
        }

        /// <summary>
        /// Builds one rule element with Interval, Frequency and StartDayOfWeek written first and
        /// unconditionally. The two enum values become element text through XElement content, which
        /// uses their names, and ParseEnumSafe reads them back. After those come the optional
        /// termination and each non-null By…List, in the fixed order shown.
        /// </summary>
        internal static XElement CreateRecurrenceRuleElement(RecurrenceRule recurrenceRule)
        {
            var recurrenceRuleElement = new XElement(RecurrenceRuleConstants.ElementName);

            recurrenceRuleElement.Add(new XElement(RecurrenceRuleConstants.IntervalElement, recurrenceRule.Interval));
            recurrenceRuleElement.Add(new XElement(RecurrenceRuleConstants.FrequencyElement, recurrenceRule.Frequency));
            recurrenceRuleElement.Add(new XElement(RecurrenceRuleConstants.StartDayOfWeekElement, recurrenceRule.StartDayOfWeek));

            // The predicate keeps CreateTerminationElement from being called with null. A null
            // termination would match neither subtype there and would throw NotSupportedException.
            recurrenceRuleElement.AddIfPermitted(recurrenceRule.Termination, CreateTerminationElement, x => x != null);
            if (recurrenceRule.ByDayList != null)
            {
                // Days are composite values, so this list builds each item with CreateDayElement.
                // The integer lists below instead pass an item element name.
                recurrenceRuleElement.Add(CreateCollectionElement(recurrenceRule.ByDayList, RecurrenceRuleConstants.ByDayListElement, CreateDayElement));
            }
            if (recurrenceRule.ByHourList != null)
            {
                recurrenceRuleElement.Add(CreateCollectionElement(recurrenceRule.ByHourList, RecurrenceRuleConstants.ByHourListElement, RecurrenceRuleConstants.HourElement));
            }
            if (recurrenceRule.ByMinuteList != null)
            {
                recurrenceRuleElement.Add(CreateCollectionElement(recurrenceRule.ByMinuteList, RecurrenceRuleConstants.ByMinuteListElement, RecurrenceRuleConstants.MinuteElement));
            }
            if (recurrenceRule.ByMonthDayList != null)
            {
                recurrenceRuleElement.Add(CreateCollectionElement(recurrenceRule.ByMonthDayList, RecurrenceRuleConstants.ByMonthDayListElement, RecurrenceRuleConstants.MonthDayElement));
            }
            if (recurrenceRule.ByMonthList != null)
            {
                recurrenceRuleElement.Add(CreateCollectionElement(recurrenceRule.ByMonthList, RecurrenceRuleConstants.ByMonthListElement, RecurrenceRuleConstants.MonthElement));
            }
            if (recurrenceRule.ByOccurrenceList != null)
            {
                recurrenceRuleElement.Add(CreateCollectionElement(recurrenceRule.ByOccurrenceList, RecurrenceRuleConstants.ByOccurrenceListElement, RecurrenceRuleConstants.OccurrenceElement));
            }
            if (recurrenceRule.BySecondList != null)
            {
                recurrenceRuleElement.Add(CreateCollectionElement(recurrenceRule.BySecondList, RecurrenceRuleConstants.BySecondListElement, RecurrenceRuleConstants.SecondElement));
            }
            if (recurrenceRule.ByWeekList != null)
            {
                recurrenceRuleElement.Add(CreateCollectionElement(recurrenceRule.ByWeekList, RecurrenceRuleConstants.ByWeekListElement, RecurrenceRuleConstants.WeekElement));
            }
            if (recurrenceRule.ByYearDayList != null)
            {
                recurrenceRuleElement.Add(CreateCollectionElement(recurrenceRule.ByYearDayList, RecurrenceRuleConstants.ByYearDayListElement, RecurrenceRuleConstants.YearDayElement));
            }

            return recurrenceRuleElement;
        }

        /// <summary>
        /// Chooses the element by the runtime subtype of the termination. Only TerminationByCount
        /// and TerminationByEndDate are handled, and any other subtype throws
        /// NotSupportedException. That exception aborts serialization of the whole set, not just
        /// the one rule.
        /// </summary>
        internal static XElement CreateTerminationElement(Termination termination)
        {
            var terminationByCount = termination as TerminationByCount;
            if (terminationByCount != null)
            {
                return CreateTerminationByCountElement(terminationByCount);
            }

            var terminationByEndDate = termination as TerminationByEndDate;
            if (terminationByEndDate != null)
            {
                return CreateTerminationByEndDateElement(terminationByEndDate);
            }

            throw new NotSupportedException("Termination type is not supported.");
        }

        private static XElement CreateTerminationByCountElement(TerminationByCount termination)
        {
            var terminationElement = new XElement(TerminationConstants.TerminationByCountElement);
            // The count goes into the element as its numeric text. DeserializeTerminationByCount
            // reads it back from the same Value child with ParseIntSafe.
            terminationElement.Add(new XElement(TerminationConstants.ValueElement, termination.Value));
            return terminationElement;
        }

        private static XElement CreateTerminationByEndDateElement(TerminationByEndDate termination)
        {
            var terminationElement = new XElement(TerminationConstants.TerminationByEndDateElement);
            // The end date uses the same ConvertDate conversion as StartDate and the date lists.
            // It is read back with the same ParseDateSafe.
            terminationElement.Add(new XElement(TerminationConstants.ValueElement, ConvertDate(termination.Value)));
            return terminationElement;
        }

        internal static XElement CreateDayElement(Day day)
        {
            var dayElement = new XElement(DayConstants.ElementName);
            dayElement.Add(new XElement(DayConstants.DayOfWeekElement, day.DayOfWeek));

            // Ordinal is written only when it has a value. For example, an ordinal of 0 still has
            // a value and produces an Ordinal element, while a null ordinal produces none.
            dayElement.AddIfPermitted(day.Ordinal, DayConstants.OrdinalElement, x => x.HasValue);

            return dayElement;
        }

        #endregion Serialization

        #region Deserialization

        /// <summary>
        /// Accepts either a parent whose direct child is RecurrenceSet, or the RecurrenceSet
        /// element itself. The child is checked first, so a RecurrenceSet element that itself
        /// contains a RecurrenceSet child reads the child. When neither matches, the result is null
        /// rather than an empty set.
        /// </summary>
        internal static RecurrenceSet DeserializeRecurrenceSet(XElement parentElement)
        {
            var recurrenceSetElement = parentElement.Element(RecurrenceSetConstants.ElementName);
            // The string constant converts to an XName with no namespace. As a result, an element
            // named RecurrenceSet inside a namespace does not match here.
            if (recurrenceSetElement == null && parentElement.Name == RecurrenceSetConstants.ElementName)
            {
                recurrenceSetElement = parentElement;
            }

            if (recurrenceSetElement == null)
            {
                return null;
            }

            // StartDate is parsed from the element text via DeserializeIfExists, while the date
            // lists parse each item element's Value. Both rule lists use DeserializeRecurrenceRule
            // and differ only in the wrapper name they look up.
            return new RecurrenceSet
            {
                StartDate = recurrenceSetElement.DeserializeIfExists(RecurrenceSetConstants.StartDateElement, ParseDateSafe),
                RecurrenceRules = recurrenceSetElement.DeserializeCollection(RecurrenceSetConstants.RecurrenceRulesElement, RecurrenceRuleConstants.ElementName,
                    DeserializeRecurrenceRule),
                RecurrenceDates = recurrenceSetElement.DeserializeCollection(RecurrenceSetConstants.RecurrenceDatesElement, RecurrenceSetConstants.RecurrenceDateElement,
                    x => ParseDateSafe(x.Value)),
                ExceptionRules = recurrenceSetElement.DeserializeCollection(RecurrenceSetConstants.ExceptionRulesElement, RecurrenceRuleConstants.ElementName,
                    DeserializeRecurrenceRule),
                ExceptionDates = recurrenceSetElement.DeserializeCollection(RecurrenceSetConstants.ExceptionDatesElement, RecurrenceSetConstants.ExceptionDateElement,
                    x => ParseDateSafe(x.Value))
            };
        }

        /// <summary>
        /// Reads one rule element, mirroring CreateRecurrenceRuleElement field for field. Scalar
        /// values go through ParseIntSafe or ParseEnumSafe, and every integer list parses its
        /// items' text with ParseIntSafe. The termination is looked up among the rule's direct
        /// children, which is where the writer places it.
        /// </summary>
        internal static RecurrenceRule DeserializeRecurrenceRule(XElement node)
        {
            return new RecurrenceRule
            {
                Interval = node.DeserializeIfExists(RecurrenceRuleConstants.IntervalElement, ParseIntSafe),
                Frequency = node.DeserializeIfExists(RecurrenceRuleConstants.FrequencyElement, ParseEnumSafe<Frequency>),
                StartDayOfWeek = node.DeserializeIfExists(RecurrenceRuleConstants.StartDayOfWeekElement, ParseEnumSafe<DayOfWeek>),
                Termination = DeserializeTermination(node),
                ByDayList = node.DeserializeCollection(RecurrenceRuleConstants.ByDayListElement, DayConstants.ElementName, DeserializeDay),
                ByHourList = node.DeserializeCollection(RecurrenceRuleConstants.ByHourListElement, RecurrenceRuleConstants.HourElement, x => ParseIntSafe(x.Value)),
                ByMinuteList = node.DeserializeCollection(RecurrenceRuleConstants.ByMinuteListElement, RecurrenceRuleConstants.MinuteElement, x => ParseIntSafe(x.Value)),
                ByMonthDayList = node.DeserializeCollection(RecurrenceRuleConstants.ByMonthDayListElement, RecurrenceRuleConstants.MonthDayElement, x => ParseIntSafe(x.Value)),
                ByMonthList = node.DeserializeCollection(RecurrenceRuleConstants.ByMonthListElement, RecurrenceRuleConstants.MonthElement, x => ParseIntSafe(x.Value)),
                ByOccurrenceList = node.DeserializeCollection(RecurrenceRuleConstants.ByOccurrenceListElement, RecurrenceRuleConstants.OccurrenceElement, x => ParseIntSafe(x.Value)),
                BySecondList = node.DeserializeCollection(RecurrenceRuleConstants.BySecondListElement, RecurrenceRuleConstants.SecondElement, x => ParseIntSafe(x.Value)),
                ByWeekList = node.DeserializeCollection(RecurrenceRuleConstants.ByWeekListElement, RecurrenceRuleConstants.WeekElement, x => ParseIntSafe(x.Value)),
                ByYearDayList = node.DeserializeCollection(RecurrenceRuleConstants.ByYearDayListElement, RecurrenceRuleConstants.YearDayElement, x => ParseIntSafe(x.Value)),
            };
        }

        /// <summary>
        /// Ordinal is parsed as an int and then cast to int?, so DeserializeIfExists yields a
        /// nullable value. That nullable type matches the Day.Ordinal property, which the writer
        /// tests with HasValue.
        /// </summary>
        internal static Day DeserializeDay(XElement node)
        {
            return new Day
            {
                DayOfWeek = node.DeserializeIfExists(DayConstants.DayOfWeekElement, ParseEnumSafe<DayOfWeek>),
                Ordinal = node.DeserializeIfExists(DayConstants.OrdinalElement, x => (int?)ParseIntSafe(x)),
            };
        }

        /// <summary>
        /// A count termination is looked for first. If both kinds were present, the count wins and
        /// the end date is ignored. If neither is present, the rule gets a null termination, the
        /// same state for which the writer leaves the element out.
        /// </summary>
        private static Termination DeserializeTermination(XContainer recurrenceRuleElement)
        {
            var terminationByCountElement = recurrenceRuleElement.Element(TerminationConstants.TerminationByCountElement);
            if (terminationByCountElement != null)
            {
                return DeserializeTerminationByCount(terminationByCountElement);
            }

            var terminationByEndDateElement = recurrenceRuleElement.Element(TerminationConstants.TerminationByEndDateElement);
            return terminationByEndDateElement == null ? null : DeserializeTerminationByEndDate(terminationByEndDateElement);
        }

        internal static TerminationByCount DeserializeTerminationByCount(XElement node)
        {
            return new TerminationByCount
            {
                Value = node.DeserializeIfExists(TerminationConstants.ValueElement, ParseIntSafe)
            };
        }

        /// <summary>
        /// Reads the Value child as a date. The count variant above reads the same child name as an
        /// integer.
        /// </summary>
        internal static TerminationByEndDate DeserializeTerminationByEndDate(XElement node)
        {
            return new TerminationByEndDate
            {
                Value = node.DeserializeIfExists(TerminationConstants.ValueElement, ParseDateSafe)
            };
        }

        #endregion Deserialization

        #endregion Private Methods
    }
}
