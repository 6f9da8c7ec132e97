/*
 * Collects diagnostic test outcomes for the current thread: every result is appended to a
 * thread-static list that GetRecords hands over and clears, so tests must run and be drained on
 * the same thread. That, Warning, Information and Report each add one DiagnosticTest with a fixed
 * status, while RecordThat also throws AssertionException on failure to stop the calling test.
 * Record opens a scope; a RecordThat failing inside it parks its assertion on the scope, and
 * disposing the scope adds a single Healthy or Error test for the whole block.
 */
using System;
using System.Collections.Generic;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    public static class DiagAssert
    {
        /// <summary>
        /// Holds this thread's open Record scope; it is non-null from Record until its Dispose runs
        /// OnRecordComplete.
        /// </summary>
        [ThreadStatic]
        private static Recorder RecorderInstance;

        /// <summary>
        /// Accumulated results for this thread; null until the first Add and again after
        /// GetRecords.
        /// </summary>
        [ThreadStatic]
        private static List<DiagnosticItem> Items;

        public static IDisposable Record(DiagMessage description, DiagMessage information)
        {
            return Record(() => description, information);
        }

        public static IDisposable Record(Func<DiagMessage> descriptor, DiagMessage information)
        {
            // Opening a second scope before disposing the first fails here, so a scope that is
            // never disposed blocks later Record calls on the same thread.
            if (RecorderInstance != null) throw new InvalidOperationException("Only one instance of Recorder is allowed.");

            RecorderInstance = new Recorder(descriptor, information);
            // The handler adds the final test and resets RecorderInstance, which is what allows
            // the next Record call.
            RecorderInstance.RecordComplete += OnRecordComplete;

            return RecorderInstance;
        }

        public static void RecordThat(bool condition, DiagMessage description, DiagMessage information)
        {
            RecordThat(() => condition, description, information);
        }

        public static void RecordThat(Action action, DiagMessage description, DiagMessage information)
        {
            RecordThat(action, description, information, string.Empty);
        }

        public static void RecordThat(Action action, DiagMessage description, DiagMessage information, string helpCode)
        {
            // An action passes if it returns without throwing; any exception it throws is caught
            // below and recorded with the assertion.
            RecordThat(() =>
            {
                action();
                return true;
            }, description, information, helpCode);
        }

        public static void RecordThat(Func<bool> condition, DiagMessage description, DiagMessage information)
        {
            RecordThat(condition, description, information, string.Empty);
        }

        public static void RecordThat(Func<bool> condition, DiagMessage description, DiagMessage information, string helpCode)
        {
            Assertion assertion = null;
            try
            {
                if (!condition())
                {
                    assertion = new Assertion
                    {
                        Description = description,
                        Information = information,
                        HelpCode = helpCode
                    };
                }
            }
            catch (Exception ex)
            {
                // A throwing condition is a failure too, and the exception is kept so the
                // resulting Detail carries it.
                assertion = new Assertion
                {
                    Description = description,
                    Information = information,
                    Exception = ex,
                    HelpCode = helpCode
                };
            }

            if (assertion != null)
            {
                // Inside a scope the assertion replaces any earlier one and is reported when the
                // scope is disposed; outside a scope it becomes an Error test at once.
                if (RecorderInstance != null)
                {
                    RecorderInstance.Assertion = assertion;
                }
                else
                {
                    Add(assertion.ToTest());
                }

                // Thrown in both cases so the caller's test stops at the first failed check.
                throw new AssertionException();
            }
        }

        public static void That(bool condition, DiagMessage success, DiagMessage failed)
        {
            That(condition, success, failed, null);
        }

        public static void That(bool condition, DiagMessage success, DiagMessage failed, DiagMessage information)
        {
            That(() => condition, success, failed, information);
        }

        public static void That(Action action, DiagMessage success, DiagMessage failed, DiagMessage information)
        {
            That(() =>
            {
                action();
                return true;
            }, success, failed, information);
        }

        public static void That(Func<bool> condition, DiagMessage success, DiagMessage failed, DiagMessage information)
        {
            That(condition, () => success, () => failed, () => information);
        }

        public static void That(Func<bool> condition, Func<DiagMessage> success, Func<DiagMessage> failed, Func<DiagMessage> information)
        {
            DiagnosticTest test;
            try
            {
                // Information is always built, but only the success or the failed message is,
                // depending on the condition. Unlike RecordThat, a failure is recorded and the
                // method returns normally.
                test = condition() ? new DiagnosticTest(DiagnosticTestStatus.Healthy, success(), new Detail(information())) : new DiagnosticTest(DiagnosticTestStatus.Error, failed(), new Detail(information()));
            }
            catch (Exception exception)
            {
                // An exception from the condition yields an Error test whose Detail holds both the
                // information message and the exception.
                test = new DiagnosticTest(DiagnosticTestStatus.Error, failed(), new Detail(information(), exception));
            }

            Add(test);
        }

        public static void Warning(DiagMessage description, DiagMessage information)
        {
            Warning(description, information, string.Empty);
        }

        public static void Warning(DiagMessage description, DiagMessage information, string helpCode)
        {
            Add(new DiagnosticTest(DiagnosticTestStatus.Warning, description, new Detail(information), helpCode));
        }

        public static void Information(DiagMessage description)
        {
            Information(description, null);
        }

        public static void Information(DiagMessage description, DiagMessage information)
        {
            Information(description, information, string.Empty);
        }

        public static void Information(DiagMessage description, DiagMessage information, string helpCode)
        {
            Add(new DiagnosticTest(DiagnosticTestStatus.Information, description, new Detail(information), helpCode));
        }

        public static void Report(DiagMessage description, DiagMessage information)
        {
            Add(new DiagnosticTest(DiagnosticTestStatus.Report, description, new Detail(information)));
        }

        public static void Populate(IEnumerable<DiagnosticItem> items)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }

        /// <summary>
        /// Hands over the list and resets it, so a second call returns null until more results are
        /// added.
        /// </summary>
        internal static IEnumerable<DiagnosticItem> GetRecords()
        {
            var result = Items;
            Items = null;
            return result;
        }

        /// <summary>
        /// Runs from Recorder.Dispose: adds the scope's test, then detaches and clears the scope so
        /// the thread may open another.
        /// </summary>
        private static void OnRecordComplete(DiagnosticTest test)
        {
            Add(test);

            RecorderInstance.RecordComplete -= OnRecordComplete;
            RecorderInstance = null;
        }

        private static void Add(DiagnosticItem test)
        {
            if (Items == null) Items = new List<DiagnosticItem>();

            Items.Add(test);
        }

        private class Recorder : IDisposable
        {
            private readonly Func<DiagMessage> _descriptor;
            private readonly DiagMessage _information;

            public Recorder(Func<DiagMessage> descriptor, DiagMessage information)
            {
                _descriptor = descriptor;
                _information = information;
            }

            public void Dispose()
            {
                // No RecordThat failed inside the scope, so the block is reported Healthy; if the
                // descriptor delegate throws, the information message is used as the description
                // instead.
                if (Assertion == null)
                {
                    DiagMessage description;
                    try
                    {
                        description = _descriptor();
                    }
                    catch
                    {
                        description = _information;
                    }

                    RecordComplete(new DiagnosticTest(DiagnosticTestStatus.Healthy, description, new Detail(_information)));
                }
                else
                {
                    // Example: Record(d, i) followed by a failing RecordThat(false, d2, i2) yields
                    // one Error test described by d2 whose Detail holds [i, i2].
                    RecordComplete(Assertion.ToTest(_information));
                }
            }

            public Action<DiagnosticTest> RecordComplete;

            public Assertion Assertion;
        }

        private class Assertion
        {
            public DiagMessage Description;
            public DiagMessage Information;
            public Exception Exception;
            public string HelpCode;

            public DiagnosticTest ToTest(DiagMessage additionalInformation)
            {
                return ToTest(additionalInformation, Information);
            }

            public DiagnosticTest ToTest()
            {
                // Used outside a scope: the Detail gets only the assertion's own information
                // message, which may be null.
                return ToTest(new[] { Information });
            }

            /// <summary>
            /// Uses the Detail overload that also wraps the exception when the assertion came from
            /// a thrown exception.
            /// </summary>
            private DiagnosticTest ToTest(params DiagMessage[] information)
            {
                return Exception == null ? 
                    new DiagnosticTest(DiagnosticTestStatus.Error, Description, new Detail(information), HelpCode) : 
                    new DiagnosticTest(DiagnosticTestStatus.Error, Description, new Detail(information, Exception), HelpCode);
            }
        }
    }
}
