/*
 * Unit-tests the report services' conversion and validation rules without the controller or an
 * agent. The tests map journal states to request states, wrap exceptions into error contracts,
 * check arguments before any call, validate a policy against its template, and round-trip
 * schedules and cache settings through the controller's types. A template description is also
 * passed through data-contract serialization. The nested Journal class gives GetRequestStatus
 * fixed answers chosen by each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using QuaveRen.Server;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Journal;
using QuaveRen.Server.ReportServices;
using QuaveRen.Server.ReportServices.Contracts;
using QuaveRen.Server.ReportServices.Contracts.Descriptions;
using QuaveRen.Server.ReportServices.Contracts.Errors;
using QuaveRen.Server.ReportServices.Servicing;
using QuaveRen.Server.ReportServices.Utilities;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Storage;
using Xunit;
using ContractPolicy = QuaveRen.Server.ReportServices.Contracts.Policy.Policy;
using Ctl = QuaveRen.Server.Remoting.Controller;
using CachePolicy = QuaveRen.Server.Storage.CachePolicy;
using Schedule = QuaveRen.Server.Scheduling.Schedule;

namespace QuaveRen.Tests.ReportServices
{
    /// <summary>The rules the report services' jobs rest on.</summary>
    public class ReportServicesRules
    {
        /// <summary>A journal that answers each query type from the test's values.</summary>
        private sealed class Journal : IJournal
        {
            /// <summary>
            /// These fields answer the status, URL and fault queries. Fails makes every query
            /// throw.
            /// </summary>
            public JournalEntryStatus Status;
            public string Url;
            public TaskFault Fault;
            public bool Fails;

            /// <summary>
            /// Chooses the answer by query type: a status query gets Status, a URL query gets Url,
            /// and any other query gets Fault. The casts go through object, so a result type that
            /// does not match the field fails with InvalidCastException at run time.
            /// </summary>
            public TResult Select<TResult>(IQuery<IJournalEntry, TResult> query)
            {
                // Checked before the type tests, so a failing journal throws no matter what is
                // asked.
                if (Fails) throw new InvalidOperationException("The journal is gone.");
                if (query is JournalEntryStatusQuery) return (TResult)(object)Status;
                if (query is JournalEntryUriQuery) return (TResult)(object)Url;
                return (TResult)(object)Fault;
            }
        }

        [Fact]
        public void RequestStatesFollowTheJournal_AndAFailingJournalMakesTheRequestUnavailable()
        {
            var id = Guid.NewGuid();
            // Accomplished maps to Accomplished, and the journal URL becomes PrimaryUrl unchanged.
            // RequestId is the Guid's string form.
            var done = new Journal { Status = JournalEntryStatus.Accomplished, Url = "?Accession=r&Salt=s&Name=r.csv" }.GetRequestStatus(id);
            Assert.Equal(RequestState.Accomplished, done.State);
            Assert.Equal("?Accession=r&Salt=s&Name=r.csv", done.PrimaryUrl);
            Assert.Equal(id.ToString(), done.RequestId);

            // The fault carries a message, an error code and error data, and each one appears on
            // the failed request's info.
            var fault = TaskFault.Create(new System.ServiceModel.ExceptionDetail(new InvalidOperationException("no data")), "NoData", new[] { "Sales" });
            var failed = new Journal { Status = JournalEntryStatus.Failed, Fault = fault }.GetRequestStatus(id);
            Assert.Equal(RequestState.Rejected, failed.State);
            Assert.Equal("no data", failed.Exception.Message);
            Assert.Equal("NoData", failed.ErrorCode);
            Assert.Equal(new[] { "Sales" }, failed.ErrorData);
            // A failed request exposes no result URL.
            Assert.Null(failed.PrimaryUrl);

            // Queued maps to Pending and Executing maps to Running, while Cancelled and
            // Unavailable keep their names.
            Assert.Equal(RequestState.Pending, new Journal { Status = JournalEntryStatus.Queued }.GetRequestStatus(id).State);
            Assert.Equal(RequestState.Running, new Journal { Status = JournalEntryStatus.Executing }.GetRequestStatus(id).State);
            Assert.Equal(RequestState.Cancelled, new Journal { Status = JournalEntryStatus.Cancelled }.GetRequestStatus(id).State);
            Assert.Equal(RequestState.Unavailable, new Journal { Status = JournalEntryStatus.Unavailable }.GetRequestStatus(id).State);
            // A journal that throws is reported as Unavailable instead of letting the exception
            // escape.
            Assert.Equal(RequestState.Unavailable, new Journal { Fails = true }.GetRequestStatus(id).State);
        }

        [Fact]
        public void ErrorsAreReportedAsContracts_AnUnreachableServerAsANonCriticalCommunicationError()
        {
            var service = new ReportService();

            // An endpoint that cannot be reached becomes a non-critical error named "Communication
            // Error".
            var unreachable = (ExceptionError)service.WrapException(new System.ServiceModel.EndpointNotFoundException("net.tcp://nowhere"));
            Assert.True(unreachable.NonCritical);
            Assert.Equal("Communication Error", unreachable.Name);

            var result = new ValidationResult();
            result.Errors.Add("The report has no body.");
            result.Warnings.Add("The report has no data set.");
            // The validation result's errors and warnings are copied into separate lists, and the
            // error is critical.
            var invalid = Assert.IsType<ValidationError>(service.WrapException(new ValidationException(result)));
            Assert.Equal(new[] { "The report has no body." }, invalid.Errors);
            Assert.Equal(new[] { "The report has no data set." }, invalid.Warnings);
            Assert.False(invalid.NonCritical);

            // The aggregate is unwrapped, so the inner exception's code, parameters and
            // description reach the contract.
            var coded = (ExceptionError)service.WrapException(new AggregateException(new ArsException("DuplicateDocumentName", "The name is taken.", "Sales")));
            Assert.Equal("DuplicateDocumentName", coded.ErrorCode);
            Assert.Equal(new object[] { "Sales" }, coded.Parameters);
            Assert.Equal("The name is taken.", coded.Description);

            // Wrapping also writes the message to the log storage.
            Assert.Contains(LogsStorage.GetEntries(), x => x.Contains("The name is taken."));
        }

        [Fact]
        public void ArgumentsAreCheckedBeforeAnyCall()
        {
            var designer = new DesignerServiceImpl();
            // Each call throws on its null or unsuitable argument before the token is ever used.
            Assert.Throws<ArgumentNullException>(() => designer.RenderReport("token", null, new RenderOptions()));
            Assert.Throws<ArgumentNullException>(() => designer.ExportDocument("token", new ReportDescription(), null));
            // A theme description is refused with InvalidOperationException, not with an argument
            // exception.
            Assert.Throws<InvalidOperationException>(() => designer.SetDescription("token", new ThemeDescription()));
            Assert.Throws<ArgumentNullException>(() => designer.SetReportDescription("token", null));
            Assert.Throws<ArgumentNullException>(() => new ReportService().SendReportEmail("token", new ReportDescription(), new RenderOptions(), null));
        }

        [Fact]
        public void APolicyFromATemplateMustKeepTheTemplatesSettings()
        {
            // A daily rule ending after three occurrences, shared by the template and every policy
            // built below.
            var rule = new RecurrenceRule { Frequency = Frequency.Daily, Interval = 1, Termination = new TerminationByCount { Value = 3 } };
            var template = new SharedPolicyTemplateData
            {
                RecurrenceSet = new RecurrenceSet { StartDate = new DateTime(2026, 1, 1), RecurrenceRules = new[] { rule } },
                CachePolicy = new CachePolicy { AbsoluteExpirationAppendage = TimeSpan.FromHours(2) },
                DistributionMethod = new EMailDistribution { To = new[] { "boss@example.test" }, Subject = "Sales" },
                RenderingFormat = "PDF"
            };
            // A factory, so each case starts from a fresh policy that matches the template and one
            // case's changes never leak into another.
            Func<ContractPolicy> policy = () => new ContractPolicy
            {
                Schedule = new Schedule { Enabled = true, RecurrenceSet = new RecurrenceSet { StartDate = new DateTime(2026, 1, 1), RecurrenceRules = new[] { rule } } },
                CachePolicy = new CachePolicy { AbsoluteExpirationAppendage = TimeSpan.FromHours(2) },
                Distribution = new EMailDistribution { To = new[] { "boss@example.test" }, Subject = "Sales" },
                JournalEntry = new Server.ReportServices.Contracts.Policy.JournalEntryTemplate { Job = new RenderOptions { Extension = "PDF" } }
            };
            var validator = new SchedulePolicyValidator();

            // A policy that matches the template in schedule, cache, distribution type and format
            // has no fatal errors.
            Assert.False(validator.Validate(policy(), template).HasFatalErrors);

            // Three separate changes produce three separate messages, so the validator reports
            // every mismatch rather than stopping at the first.
            var changed = policy();
            changed.CachePolicy.AbsoluteExpirationAppendage = TimeSpan.FromHours(5);
            changed.Distribution = new FileShareDistribution { Path = "/tmp" };
            changed.JournalEntry.Job.Extension = "CSV";
            var errors = validator.Validate(changed, template);
            Assert.True(errors.HasFatalErrors);
            Assert.Contains("Provided cache policy differs from cache policy in template", errors.Errors);
            Assert.Contains("Provided distribution type differs from distribution type in template", errors.Errors);
            Assert.Contains("Provided rendering format differs from rendering format in template", errors.Errors);

            var unscheduled = policy();
            unscheduled.Schedule = null;
            // Without a schedule, that message is the only error and none of the comparisons are
            // reported.
            Assert.Equal(new[] { "Schedule settings is not provided." }, validator.Validate(unscheduled, template).Errors);
        }

        [Fact]
        public void PoliciesKeepTheirScheduleAndCacheSettingsOnTheirWayToTheController()
        {
            var set = new RecurrenceSet
            {
                StartDate = new DateTime(2026, 3, 1),
                RecurrenceRules = new[] { new RecurrenceRule { Frequency = Frequency.Weekly, Interval = 2, Termination = new TerminationByEndDate { Value = new DateTime(2026, 6, 1) } } },
                ExceptionRules = new[] { new RecurrenceRule { Frequency = Frequency.Daily, Termination = new TerminationByCount { Value = 4 } } }
            };

            // A round trip through the controller's form must keep the start, the end-date
            // termination, the interval of 2 and the exception rule's count of 4.
            var back = set.ToController().ToScheduling();
            Assert.Equal(set.StartDate, back.StartDate);
            Assert.Equal(new DateTime(2026, 6, 1), ((TerminationByEndDate)back.RecurrenceRules.Single().Termination).Value);
            Assert.Equal(2, back.RecurrenceRules.Single().Interval);
            Assert.Equal(4, ((TerminationByCount)back.ExceptionRules.Single().Termination).Value);

            // The two cache priority enums number their members differently: they meet by name.
            var low = new CachePolicy { Priority = Server.Storage.CacheItemPriority.Low, SlidingExpiration = TimeSpan.FromMinutes(9) }.ToController();
            Assert.Equal(Server.Caching.CacheItemPriority.Low, low.Priority);
            Assert.Equal(TimeSpan.FromMinutes(9), low.SlidingExpiration);
            // Converting back to the contract restores Low in the storage enum.
            var contract = new Ctl.Policy { Id = Guid.NewGuid(), CachePolicy = low }.ToContract(ReportType.SectionReport);
            Assert.Equal(Server.Storage.CacheItemPriority.Low, contract.CachePolicy.Priority);
        }

        [Fact]
        public void AHistoryEntryWithoutAJournalEntryIsListed()
        {
            // The entry has no journal entry, so the item is still built with its name but has no
            // document link.
            var item = Ctl.ConvertPolicy.ToHistoryItem(new Ctl.PolicyHistoryEntry { PolicyId = Guid.NewGuid(), PolicyName = "nightly" });

            Assert.Equal("nightly", item.ScheduleName);
            Assert.Null(item.DocumentLink);
        }

        [Fact]
        public void ATemplateDescriptionReachesTheClientWithItsScheduleCount()
        {
            // A round trip through DataContractSerializer; ScheduleCount comes back as 3 only if
            // it is serialized as a data member.
            var serializer = new DataContractSerializer(typeof(SharedPolicyTemplateDescription));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, new SharedPolicyTemplateDescription { Name = "Nightly", ScheduleCount = 3 });
            // Rewinds the stream so that ReadObject starts reading at the beginning.
            stream.Position = 0;

            Assert.Equal(3, ((SharedPolicyTemplateDescription)serializer.ReadObject(stream)).ScheduleCount);
        }
    }
}
