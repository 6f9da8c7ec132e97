/*
 * Tests of the controller's rules, run against the shared ControllerFixture of the "Controller"
 * collection. Recurrence sets are stepped occurrence by occurrence through RecurrenceItem.
 * PolicyComparer compares stored policies with unsaved ones, and ScheduleDataContext is checked to
 * delete a policy's parts along with it. The job queue and journal come from the running server's
 * container, so its request merging is checked against the real store. The licence manager is
 * built over an in-memory registry and key checks whose outcome the serial key names. Akka master
 * and worker actors hand out work while an Inbox actor records what the master sends back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Akka.Actor;
using QuaveRen.Server;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Controller.Licensing;
using QuaveRen.Server.Controller.Licensing.Activation;
using QuaveRen.Server.Controller.Scheduling;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Serialization;
using TeslaNb.Core.Actors;
using TeslaNb.Facade;
using TeslaNb.Facade.Messages;
using TeslaNb.Facade.State;
using Xunit;
using Schedule = QuaveRen.Server.Implementation.Schedule;
using Job = QuaveRen.Server.Implementation.Job;
using JobEntry = QuaveRen.Server.Implementation.JobEntry;
using JobEntryPriority = QuaveRen.Server.Journal.JobEntryPriority;
using JobEntryStatus = QuaveRen.Server.Controller.Data.JobEntryStatus;
using ScheduleData = QuaveRen.Server.Controller.Data;

namespace QuaveRen.Tests.Controller
{
    /// <summary>
    /// The rules the controller's jobs rest on: calendar recurrence, policy comparison, the job
    /// queue's merging of requests, licence states and the hand-out of work to agents' workers.
    /// </summary>
    [Collection("Controller")]
    public class ControllerRules
    {
        /// <summary>
        /// Shared by every test of the collection; only the job queue test uses it, to reach the
        /// running server's service container.
        /// </summary>
        private readonly ControllerFixture _fixture;

        public ControllerRules(ControllerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Counts from tomorrow, so a Monday today gives the Monday seven days on. DateTime.Today
        /// is midnight, so the result is 9:00; recurrences built on it start in the future.
        /// </summary>
        private static DateTime NextMonday()
        {
            var day = DateTime.Today.AddDays(1);
            while (day.DayOfWeek != DayOfWeek.Monday)
            {
                day = day.AddDays(1);
            }
            return day.AddHours(9);
        }

        /// <summary>
        /// Only the start and the recurrence rules vary. The other lists are empty arrays, and a
        /// test that needs exception dates assigns them afterwards.
        /// </summary>
        private static RecurrenceSet Set(DateTime start, params RecurrenceRule[] rules) => new RecurrenceSet
        {
            StartDate = start,
            RecurrenceDates = new DateTime[0],
            ExceptionDates = new DateTime[0],
            RecurrenceRules = rules,
            ExceptionRules = new RecurrenceRule[0]
        };

        /// <summary>
        /// The first item is built from the set with the number 1, and each later item from the one
        /// before it, so item k yields the k-th occurrence. Once a set has no further occurrence,
        /// the tests expect DateTime.MaxValue.
        /// </summary>
        private static IEnumerable<DateTime> Occurrences(RecurrenceSet set, int count)
        {
            var item = new RecurrenceItem(1, set);
            for (var i = 0; i < count; i++)
            {
                yield return item.NextOccurrence;
                item = new RecurrenceItem(item);
            }
        }

        [Fact]
        public void Calendar_RecurrenceRulesIntervalsExceptionsAndCounts()
        {
            var monday = NextMonday();
            var days = new[] { new Day { DayOfWeek = DayOfWeek.Monday }, new Day { DayOfWeek = DayOfWeek.Friday } };

            // Every second week on Mondays and Fridays.
            var weekly = Set(monday, new RecurrenceRule { Frequency = Frequency.Weekly, Interval = 2, ByDayList = days });
            // Interval 2 on Mondays and Fridays: Monday (+0) and Friday (+4) of the first week,
            // then +14 and +18 two weeks on, then +28.
            Assert.Equal(new[] { 0, 4, 14, 18, 28 }.Select(x => monday.AddDays(x)), Occurrences(weekly, 5));

            // Every second day at 9:00 and 17:00.
            var hours = Set(monday, new RecurrenceRule { Frequency = Frequency.Daily, Interval = 2, ByHourList = new[] { 9, 17 } });
            // Start is 9:00, so the hours 9 and 17 are offsets 0 and 8. The next day in the series
            // is two days on, giving 48 and 56.
            Assert.Equal(new[] { 0, 8, 48, 56 }.Select(x => monday.AddHours(x)), Occurrences(hours, 4));

            // Daily, three times, with the second day excepted; then no more.
            var counted = Set(monday, new RecurrenceRule { Frequency = Frequency.Daily, Interval = 1, Termination = new TerminationByCount { Value = 3 } });
            // The excepted date is Tuesday, the second day of the daily series.
            counted.ExceptionDates = new[] { monday.AddDays(1) };
            // The count of three is filled by Monday, Wednesday and Thursday, so the excepted
            // Tuesday does not use one of the three. After that only MaxValue follows.
            Assert.Equal(new[] { monday, monday.AddDays(2), monday.AddDays(3), DateTime.MaxValue }, Occurrences(counted, 4));

            // A start in the past with no rule never fires.
            Assert.Equal(DateTime.MaxValue, Occurrences(Set(DateTime.Now.AddDays(-1)), 1).Single());

            // Daily until Tuesday, and every third day: the second rule keeps its own progress.
            var ended = new RecurrenceRule { Frequency = Frequency.Daily, Interval = 1, Termination = new TerminationByEndDate { Value = monday.AddDays(1) } };
            // The ended rule gives days 0 and 1 and stops at Tuesday. The every-third-day rule
            // gives 0, 3 and 6, and merged in order they make 0, 1, 3, 6.
            var twoRules = Set(monday, ended, new RecurrenceRule { Frequency = Frequency.Daily, Interval = 3 });
            Assert.Equal(new[] { 0, 1, 3, 6 }.Select(x => monday.AddDays(x)), Occurrences(twoRules, 4));

            // Hourly at minutes 0 and 30, started two days ago: the next half hour.
            var halfHours = Occurrences(Set(DateTime.Today.AddDays(-2), new RecurrenceRule { Frequency = Frequency.Hourly, Interval = 1, ByMinuteList = new[] { 0, 30 } }), 1).Single();
            // The next half hour lies at most 30 minutes after now; the lower bound leaves a
            // minute of slack before now.
            Assert.InRange(halfHours, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(30));
            Assert.Contains(halfHours.Minute, new[] { 0, 30 });

            // Monthly on the first Monday, month after month.
            var firstMondays = Enumerable.Range(1, 2).Select(m => Enumerable.Range(0, 7)
                .Select(d => new DateTime(monday.Year, monday.Month, 1).AddMonths(m).AddDays(d).AddHours(9)).First(x => x.DayOfWeek == DayOfWeek.Monday));
            // The expected months are found by scanning the first seven days of each of the next
            // two months for a Monday at 9:00. The start date itself is expected as the first
            // occurrence.
            var monthly = Set(monday, new RecurrenceRule { Frequency = Frequency.Monthly, Interval = 1, ByDayList = new[] { new Day { DayOfWeek = DayOfWeek.Monday } }, ByOccurrenceList = new[] { 1 } });
            Assert.Equal(new[] { monday }.Concat(firstMondays), Occurrences(monthly, 3));
        }

        [Fact]
        public void PolicyComparison_SameSettingsAreEqual_AnyScheduleOrOwnerDifferenceIsNot()
        {
            var monday = NextMonday();
            var daily = new RecurrenceRule { Frequency = Frequency.Daily, Interval = 1, ByDayList = new Day[0] };
            var stored = new QuaveRen.Server.Controller.Data.Policy
            {
                CreatedBy = "owner",
                TargetId = "report",
                Schedule = new QuaveRen.Server.Controller.Data.Schedule { RecurrenceSet = RecurrenceSetSerializer.Serialize(Set(monday, daily)) }
            };
            // The stored policy keeps its recurrence set serialized, while this one keeps the
            // object. Equality therefore needs the comparer to compare the set's content.
            var same = new NotPersistentPolicy { CreatedBy = "owner", TargetId = "report", Schedule = new Schedule { RecurrenceSet = Set(monday, daily) } };
            Assert.True(new PolicyComparer(stored).Equals(same));

            // Moving the start one day later is enough to make the policies differ.
            same.Schedule.RecurrenceSet = Set(monday.AddDays(1), daily);
            Assert.False(new PolicyComparer(stored).Equals(same));
            // Only CreatedBy differs here.
            Assert.False(new PolicyComparer(stored).Equals(new NotPersistentPolicy { CreatedBy = "other", TargetId = "report", Schedule = new Schedule { RecurrenceSet = Set(monday, daily) } }));

            // Policies without a schedule compare by their other settings.
            stored.Schedule = null;
            // With both schedules null, owner and target alone decide.
            Assert.True(new PolicyComparer(stored).Equals(new NotPersistentPolicy { CreatedBy = "owner", TargetId = "report" }));
            // `same` still carries a schedule while the stored policy has none.
            Assert.False(new PolicyComparer(stored).Equals(same));

            // A report parameter with more values than the stored one is a difference.
            Func<string[], Job> job = values => new Job(new[] { new RenderReportTask { Parameters = { new ReportParameter("Region", ReportParameterDomain.Values, values) } } });
            // The stored template holds the job as binary data, with Region = EU.
            stored.JobEntryTemplate = new QuaveRen.Server.Controller.Data.JobEntryTemplate { Data = job(new[] { "EU" }).ToBinaryData() };
            // Region = EU, US against the stored EU makes the policies differ.
            Assert.False(new PolicyComparer(stored).Equals(new NotPersistentPolicy { CreatedBy = "owner", TargetId = "report", JobEntry = new QuaveRen.Server.Implementation.JobEntryTemplate { Job = job(new[] { "EU", "US" }) } }));
        }

        [Fact]
        public void PolicyDeletion_TakesItsScheduleDistributionCacheRuleAndJobTemplateAlong()
        {
            var policy = new ScheduleData.Policy
            {
                Id = Guid.NewGuid(), TargetId = "report", Name = "rules-deleted", CreatedBy = "owner", ModifiedBy = "owner",
                CreationDate = DateTime.Now, ModifiedDate = DateTime.Now,
                Schedule = new ScheduleData.Schedule { RecurrenceSet = RecurrenceSetSerializer.Serialize(Set(NextMonday())) },
                Distribution = new ScheduleData.Distribution { Methods = new byte[] { 0 } },
                CachePolicy = new ScheduleData.CachePolicy { SlidingExpiration = 60 },
                JobEntryTemplate = new ScheduleData.JobEntryTemplate { AccessionCode = "rules-deleted", Data = new Job(new ITaskDefinition[0]).ToBinaryData() }
            };
            using (var data = new ScheduleDataContext())
            {
                data.AddPolicy(policy);
                data.SaveChanges();
            }
            // The ids are read only after SaveChanges, once the policy and its parts are stored.
            long schedule = policy.Schedule.Id, distribution = policy.Distribution.Id, cache = policy.CachePolicy.Id, template = policy.JobEntryTemplate.Id;

            // Deleted as the scheduler deletes a policy: loaded in a context of its own.
            using (var data = new ScheduleDataContext())
            {
                // The policy is fetched fresh, so deletion must find its parts without the first
                // context's tracked objects.
                data.DeletePolicy(data.Policies.Single(x => x.Id == policy.Id));
                data.SaveChanges();
            }
            // A third context reads from the store, not from entities tracked by the deleting
            // context.
            using (var data = new ScheduleDataContext())
            {
                Assert.False(data.Policies.Any(x => x.Id == policy.Id));
                Assert.False(data.Schedules.Any(x => x.Id == schedule));
                Assert.False(data.Distributions.Any(x => x.Id == distribution));
                Assert.False(data.CachePolicies.Any(x => x.Id == cache));
                Assert.False(data.JobEntryTemplates.Any(x => x.Id == template));
            }
        }

        [Fact]
        public void JobQueue_MergesRequestsIntoAQueuedEntry_UnlessANewEntryIsRequired_AndCancelsAnEntryWithItsLastRequest()
        {
            // These come from the running server, so requests pass through its real queue and
            // journal.
            var queue = _fixture.Container.Get<IJobQueue>();
            var journal = _fixture.Container.Get<IJournal>();
            var job = new Job(new ITaskDefinition[] { new LayoutDocumentTask { Name = "rules", DocumentId = Guid.NewGuid().ToString() } });
            var later = DateTime.Now.AddHours(1);
            string code;
            // Same target, priority, time and job with AllowReuseEntry, so the second request is
            // expected to join the first one's entry.
            var first = queue.Enqueue(new JobEntry(string.Empty, JobEntryPriority.Normal, MergePolicy.AllowReuseEntry, later, job), out code);
            var merged = queue.Enqueue(new JobEntry(string.Empty, JobEntryPriority.Normal, MergePolicy.AllowReuseEntry, later, job), out code);
            // RequireNewEntry gets an entry of its own even though everything else matches.
            var separate = queue.Enqueue(new JobEntry(string.Empty, JobEntryPriority.Normal, MergePolicy.RequireNewEntry, later, job), out code);

            Assert.Equal(Entry(first), Entry(merged));
            Assert.NotEqual(Entry(first), Entry(separate));

            // Dequeue takes a request id. The first request is cancelled, but the entry stays
            // waiting because the merged request still holds it.
            queue.Dequeue(first);
            Assert.Equal(JournalEntryStatus.AbortedCancelled, journal.Select(new QuaveRen.Server.Implementation.JournalEntryStatusQuery(first)));
            Assert.Equal(JournalEntryStatus.Waiting, journal.Select(new QuaveRen.Server.Implementation.JournalEntryStatusQuery(merged)));
            // This is the entry's last request, so the entry itself must end as Cancelled.
            queue.Dequeue(merged);
            using (var data = new JournalDataContext())
            {
                var entry = Entry(merged);
                // The status is stored as a byte, so the enum is cast to compare.
                Assert.Equal((byte)JobEntryStatus.Cancelled, data.JobEntries.Single(x => x.Id == entry).JobEntryStatus);
            }
        }

        /// <summary>
        /// Maps a request id to the id of the entry it was put in; Single fails the test unless
        /// exactly one request matches.
        /// </summary>
        private static Guid Entry(Guid request)
        {
            using (var journal = new JournalDataContext())
            {
                return journal.JobRequests.Where(x => x.Id == request).Select(x => x.JobEntryId).Single();
            }
        }

        [Fact]
        public void LicenceStates_FollowTheKeyChecks_AndAgentsAreLicensedOnlyUnderAControllerLicence()
        {
            var registry = new MemoryLicenseRegistry();
            // The registry starts empty and KeyChecks answers by serial key.
            var manager = new LicenseManager(registry, new KeyChecks(), TimeSpan.Zero);
            var controller = SubjectFactory.GetControllerId();
            var agent = Guid.NewGuid();
            // The agent is only known to the manager through the registry's subjects.
            registry.Subjects.Add(new Subject { SubjectId = agent });

            // No licence yet: the controller is invalid.
            Assert.Equal(LicenseStatus.Invalid, manager.GetLicenseStatus(controller));
            // INVALID fails the key check. EXPIRED is a trial with 0 days left. ADDON is refused
            // because no controller licence exists yet.
            Assert.Throws<LicensingException>(() => manager.AddLicense("INVALID", "a", "l"));
            Assert.Throws<LicensingException>(() => manager.AddLicense("EXPIRED", "a", "l"));
            Assert.Throws<LicensingException>(() => manager.AddLicense("ADDON", "a", "l"));

            // A trial licences the controller, and the agent follows the controller's state.
            manager.AddLicense("TRIAL", "a", "l");
            Assert.Equal(LicenseStatus.Trial, manager.GetLicenseStatus(controller));
            Assert.Equal(LicenseStatus.Trial, manager.GetLicenseStatus(agent));
            // A trial is not enough for the add-on.
            Assert.Throws<LicensingException>(() => manager.AddLicense("ADDON", "a", "l"));

            // A full licence replaces the trial, and the agents follow it.
            manager.AddLicense("FULL", "a", "l");
            // Only FULL is listed, so TRIAL is no longer kept.
            Assert.Equal(new[] { "FULL" }, manager.GetLicenses().Select(x => x.SerialKey));
            Assert.Equal(LicenseStatus.Activated, manager.GetLicenseStatus(agent));
            manager.AddLicense("ADDON", "a", "l");
            // Under the full licence the add-on key is accepted and licenses the designer add-on
            // subject.
            Assert.Equal(LicenseStatus.Activated, manager.GetLicenseStatus(SubjectFactory.GetDesignerAddonId()));

            // Without the controller's licence no agent is licensed.
            manager.RemoveLicense("FULL");
            // Removing FULL leaves no licence listed, ADDON included.
            Assert.Empty(manager.GetLicenses());
            Assert.Equal(LicenseStatus.Invalid, manager.GetLicenseStatus(agent));
        }

        [Fact]
        public void WorkDistribution_HandsWorkToAWorkerItMayGoTo_AndFailsWorkNoWorkerMayTake()
        {
            // An actor system of the test's own, shut down at the end of the using block.
            using (var system = ActorSystem.Create("rules"))
            {
                var watcher = new Inbox(system);
                var agent = Guid.NewGuid();
                // The name "master" is the path the worker looks up. The predicate lets work go
                // only to a worker whose AgentId metadata is this agent's id, and never for the
                // job "refused".
                var master = system.ActorOf(Props.Create(() => new Master(watcher.Ref, (job, metadata) => metadata["AgentId"] == agent.ToString() && !"refused".Equals(job))), "master");
                // The worker carries the matching AgentId, and its runner factory makes an
                // EchoRunner for every job.
                system.ActorOf(Props.Create(() => new Worker(system.ActorSelection("/user/master"), e => TaskFault.Create(e, null, null),
                    job => Props.Create(() => new EchoRunner()), new Dictionary<string, string> { { "AgentId", agent.ToString() } }, WorkPriority.Normal)));

                // Registration is asynchronous, so the test waits for the master to report one
                // worker before sending work.
                Assert.True(ControllerFixture.Eventually(() => master.Ask<WorkerStateEvent[]>(new TeslaNb.Facade.Messages.WorkersInfoRequest()).Result.Length == 1));
                var work = WorkersApi.NewWork("job", WorkPriority.Normal);
                // The watcher is the sender, so every reply about the work lands in the inbox.
                master.Tell(work, watcher.Ref);
                // Expected order: accepted, then in progress, then the result. Next fails on any
                // other order.
                watcher.Next<WorkersApi.WorkAccepted>();
                Assert.Equal(work.WorkId, watcher.Next<WorkInProgress>().WorkId);
                // EchoRunner puts the job, "job", in PrimaryUrl.
                Assert.Equal("job", ((TaskResult)watcher.Next<WorkResult>().Result).PrimaryUrl);

                var refused = WorkersApi.NewWork("refused", WorkPriority.Normal);
                master.Tell(refused, watcher.Ref);
                // Refused work is still accepted first, then faults because no worker may take it.
                watcher.Next<WorkersApi.WorkAccepted>();
                Assert.IsType<WorkersNotFoundException>(watcher.Next<WorkFault>().Reason);
            }
        }

        /// <summary>
        /// Keeps the messages an actor gets, in order.
        /// </summary>
        private sealed class Inbox
        {
            /// <summary>
            /// Filled on the collector actor's thread and read on the test thread, hence a blocking
            /// collection.
            /// </summary>
            private readonly System.Collections.Concurrent.BlockingCollection<object> _messages = new System.Collections.Concurrent.BlockingCollection<object>();

            public Inbox(ActorSystem system)
            {
                Ref = system.ActorOf(Props.Create(() => new Collector(_messages)));
            }

            public IActorRef Ref { get; }

            /// <summary>
            /// Waits up to 15 s for the next message and fails the test if none comes or it is not
            /// a T. Messages are taken strictly in arrival order.
            /// </summary>
            public T Next<T>()
            {
                object message;
                Assert.True(_messages.TryTake(out message, TimeSpan.FromSeconds(15)), "no message");
                return Assert.IsType<T>(message);
            }

            private sealed class Collector : ReceiveActor
            {
                public Collector(System.Collections.Concurrent.BlockingCollection<object> messages)
                {
                    // Every message, of any type, is kept.
                    ReceiveAny(messages.Add);
                }
            }
        }

        /// <summary>
        /// A runner that answers each work item with a result naming its job.
        /// </summary>
        private sealed class EchoRunner : ReceiveActor
        {
            public EchoRunner()
            {
                // The job is cast to string, so this runner only handles string jobs. The result
                // carries that string back to the test.
                Receive<Work>(work => Sender.Tell(new WorkComplete(new TaskResult { PrimaryUrl = (string)work.Job })));
            }
        }

        /// <summary>
        /// The test's own key checks: the key names its outcome.
        /// </summary>
        private sealed class KeyChecks : IActivationSystem
        {
            /// <summary>
            /// Every serial key passes this step; CheckLicense alone decides the outcome.
            /// </summary>
            public void ValidateSerialKey(string serialKey)
            {
            }

            public string CreateActivationKey() => "activation";

            public LicenseValidationResult CheckLicense(string serialKey, string activationKey, string licenseKey)
            {
                switch (serialKey)
                {
                    // Full licence, Pro, 365 days.
                    case "FULL": return new LicenseValidationResult(true, false, 365, PackageCode.Pro);
                    // Valid trial, Core, 30 days.
                    case "TRIAL": return new LicenseValidationResult(true, true, 30, PackageCode.Core);
                    // Valid but a trial with 0 days left; the test expects AddLicense to refuse
                    // it.
                    case "EXPIRED": return new LicenseValidationResult(true, true, 0, PackageCode.Core);
                    // A non-trial Designer package, used as the add-on.
                    case "ADDON": return new LicenseValidationResult(true, false, 365, PackageCode.Designer);
                    // Any other key is not valid.
                    default: return new LicenseValidationResult(false, false, 0);
                }
            }
        }

        private sealed class MemoryLicenseRegistry : ILicenseRegistry
        {
            /// <summary>
            /// The licences added through the manager, in the order added.
            /// </summary>
            private readonly List<QuaveRen.Server.Controller.Data.License> _licenses = new List<QuaveRen.Server.Controller.Data.License>();

            /// <summary>
            /// Public so the test can register agents directly.
            /// </summary>
            public readonly List<Subject> Subjects = new List<Subject>();

            public event EventHandler DataChanged;

            /// <summary>
            /// Each stored licence is turned into LicenseData with the given key checks, on every
            /// call.
            /// </summary>
            public LicenseData[] GetLicenseData(IActivationSystem activationSystem) =>
                _licenses.Select(x => LicenseData.GetFor(x, activationSystem)).ToArray();

            public Subject[] GetSubjects() => Subjects.ToArray();

            public void AddLicense(QuaveRen.Server.Controller.Data.License license) => _licenses.Add(license);

            /// <summary>
            /// Removes every licence with this product key.
            /// </summary>
            public void RemoveLicense(string serialKey, bool updateSubjects) => _licenses.RemoveAll(x => x.ProductKey == serialKey);

            public void RemoveLicenses(IEnumerable<string> serialKeys) => _licenses.RemoveAll(x => serialKeys.Contains(x.ProductKey));

            /// <summary>
            /// Sets the serial key on each subject with this id; an unknown id changes nothing.
            /// </summary>
            public void UpdateSubjectRegistration(Guid subjectId, string serialKey) =>
                Subjects.Where(x => x.SubjectId == subjectId).ToList().ForEach(x => x.SerialKey = serialKey);
        }
    }
}
