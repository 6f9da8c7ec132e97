using System;
using System.Collections.Generic;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    /// <summary>
    /// Class for recording tests.
    /// </summary>
    public static class DiagAssert
    {
        /// <summary>
        /// Each thread has its own recorder and its own item list, so fixtures that run on
        /// different threads do not mix their results.
        /// </summary>
        [ThreadStatic]
        private static Recorder RecorderInstance;

        [ThreadStatic]
        private static List<DiagnosticItem> Items;

        /// <summary>
        /// Record describes the test that needs recording.
        /// </summary>
        /// <param name="description">Description of the test</param>
        /// <param name="information">Information about the test</param>
        public static IDisposable Record(DiagMessage description, DiagMessage information)
        {
            return Record(() => description, information);
        }

        /// <summary>
        /// Recording indicates that the test needs recording. After the stop of recording the status of the test
        /// is <see cref="DiagnosticTestStatus.Healthy"/> if <see cref="RecordThat"/> isn't called. If the test is failed,
        /// <see cref="RecordThat"/> must be called. The <paramref name="descriptor"/> should be called at the start of
        /// recording to initialize the test description, and also, optionally, to change its at the end of recording.
        /// </summary>
        /// <param name="descriptor">Description descriptor before and after recording</param>
        /// <param name="information">Information about the test</param>
        public static IDisposable Record(Func<DiagMessage> descriptor, DiagMessage information)
        {
            // Recordings cannot be nested on one thread; a second Record before the first one is
            // disposed throws.
            if (RecorderInstance != null)
            {
                throw new InvalidOperationException("Only one instance of Recorder is allowed.");
            }

            // The recorder clears this slot when it completes, which lets the next Record call on
            // this thread go ahead.
            RecorderInstance = new Recorder(descriptor, information);
            RecorderInstance.RecordComplete += OnRecordComplete;
            return RecorderInstance;
        }

        /// <summary>
        /// Recording ends.
        /// </summary>
        /// <param name="condition">Is the status of the test healthy</param>
        /// <param name="description">Description of the test</param>
        /// <param name="information">Information about the test</param>
        /// <exception cref="AssertionException">Assertion (<paramref name="condition"/> is false)</exception>
        public static void RecordThat(bool condition, DiagMessage description, DiagMessage information)
        {
            RecordThat(() => condition, description, information);
        }

        /// <summary>
        /// Recording ends.
        /// </summary>
        /// <param name="action">Check the test</param>
        /// <param name="description">Description of the test</param>
        /// <param name="information">Information about the test</param>
        /// <exception cref="AssertionException">Assertion (<paramref name="action"/> throws an exception)</exception>
        public static void RecordThat(Action action, DiagMessage description, DiagMessage information)
        {
            RecordThat(action, description, information, string.Empty);
        }

        /// <summary>
        /// Recording ends.
        /// </summary>
        /// <param name="action">Check the test</param>
        /// <param name="description">Description of the test</param>
        /// <param name="information">Information about the test</param>
        /// <param name="helpCode">Help topic code</param>
        /// <exception cref="AssertionException">Assertion (<paramref name="action"/> throws an exception)</exception>
        public static void RecordThat(Action action, DiagMessage description, DiagMessage information, string helpCode)
        {
            RecordThat(() =>
            {
                action();
                return true;
            }, description, information, helpCode);
        }

        /// <summary>
        /// Recording ends.
        /// </summary>
        /// <param name="condition">Is the status of the test healthy</param>
        /// <param name="description">Description of the test</param>
        /// <param name="information">Information about the test</param>
        /// <exception cref="AssertionException">Assertion (<paramref name="condition"/> is false)</exception>
        public static void RecordThat(Func<bool> condition, DiagMessage description, DiagMessage information)
        {
            RecordThat(condition, description, information, string.Empty);
        }

        /// <summary>
        /// Recording ends.
        /// </summary>
        /// <param name="condition">Is the status of the test healthy</param>
        /// <param name="description">Description of the test</param>
        /// <param name="information">Information about the test</param>
        /// <param name="helpCode">Help topic code</param>
        /// <exception cref="AssertionException">Assertion (<paramref name="condition"/> is false)</exception>
        public static void RecordThat(Func<bool> condition, DiagMessage description, DiagMessage information, string helpCode)
        {
            Assertion assertion = null;
            try
            {
                // A false result or a thrown exception both fail; in the thrown case the exception
                // is stored in the detail.
                if (!condition())
                {
                    assertion = new Assertion { Description = description, Information = information, HelpCode = helpCode };
                }
            }
            catch (System.Exception ex)
            {
                assertion = new Assertion { Description = description, Information = information, Exception = ex, HelpCode = helpCode };
            }

            if (assertion != null)
            {
                // Inside a recording the failure is stored on the recorder and written on Dispose;
                // outside one it is written at once.
                if (RecorderInstance != null)
                {
                    RecorderInstance.Assertion = assertion;
                }
                else
                {
                    Add(assertion.ToTest());
                }

                // Always thrown after a failure, to stop the rest of the check; the caller must
                // catch AssertionException, because the result has already been stored.
                throw new AssertionException();
            }
        }

        /// <summary>
        /// Class that contains everything you need for the test execution and the formation of diagnostic information. All the necessary
        /// functionality is specified in the code in the first parameter. At tests example the health of the server service is tested.
        /// The <see cref="DiagAssert.That"/> method has similarities with the <see cref="DiagAssert.RecordThat"/> and
        /// <see cref="DiagAssert.Record"/>.
        /// <code>
        /// { That(1 == 0,
        ///     success: DiagMessage.Create("Server_Name_SuccessfulTest", Dns.GetHostName()),
        ///     failed: DiagMessage.Create("Server_Name_FailedTest", Dns.GetHostName()),
        ///     information: DiagMessage.Create("Server_Name_InformationTest", Dns.GetHostName()));
        /// } // The test fails (1 != 0), and may occur exception in the condition.
        ///
        /// { RecordThat(1 == 0,
        ///     description: DiagMessage.Create("Server_Name", Dns.GetHostName()),
        ///     information: DiagMessage.Create("Server_Name_Information", Dns.GetHostName()));
        /// } // The test fails (1 != 0), and may occur exception in the condition and prematurely exit from region <code>Using(...) { ... }</code>.
        ///
        /// {
        /// using (Record(() => description, information))
        /// {
        ///     if (1 == 0)
        ///     {
        ///         RecordThat(() => 2 == 0, description, information);
        ///     }
        /// } // The test is OK, the <code>RecordThat(() => 2 == 0)</code> won't execute. The test fails if the recording process will rise
        /// to the exception, for example, the looking for the service in the operating system is failed.
        /// }
        /// </code>
        /// </summary>
        /// <param name="condition">Is the status of the test healthy</param>
        /// <param name="success">Description for healthy status</param>
        /// <param name="failed">Description for error status</param>
        /// <param name="information">Information about the test</param>
        public static void That(bool condition, DiagMessage success, DiagMessage failed, DiagMessage information)
        {
            That(() => condition, success, failed, information);
        }

        /// <summary>
        /// Class that contains everything you need for the test execution and the formation of diagnostic information. All the necessary
        /// functionality is specified in the code in the first parameter. At tests example the health of the server service is tested.
        /// The <see cref="DiagAssert.That"/> method has similarities with the <see cref="DiagAssert.RecordThat"/> and
        /// <see cref="DiagAssert.Record"/>.
        /// <code>
        /// { That(() => 1 == 0,
        ///     success: DiagMessage.Create("Server_Name_SuccessfulTest", Dns.GetHostName()),
        ///     failed: DiagMessage.Create("Server_Name_FailedTest", Dns.GetHostName()),
        ///     information: DiagMessage.Create("Server_Name_InformationTest", Dns.GetHostName()));
        /// } // The test fails (1 != 0), and may occur exception in the condition.
        ///
        /// { RecordThat(1 == 0,
        ///     description: DiagMessage.Create("Server_Name", Dns.GetHostName()),
        ///     information: DiagMessage.Create("Server_Name_Information", Dns.GetHostName()));
        /// } // The test fails (1 != 0), and may occur exception in the condition and prematurely exit from region <code>Using(...) { ... }</code>.
        ///
        /// {
        /// using (Record(() => description, information))
        /// {
        ///     if (1 == 0)
        ///     {
        ///         RecordThat(() => 2 == 0, description, information);
        ///     }
        /// } // The test is OK, the <code>RecordThat(() => 2 == 0)</code> won't execute. The test fails if the recording process will rise
        /// to the exception, for example, the looking for the service in the operating system is failed.
        /// }
        /// </code>
        /// </summary>
        /// <param name="action">Method for checking the test</param>
        /// <param name="success">Description for healthy status</param>
        /// <param name="failed">Description for error status</param>
        /// <param name="information">Information about the test</param>
        public static void That(Action action, DiagMessage success, DiagMessage failed, DiagMessage information)
        {
            That(() =>
            {
                action();
                return true;
            }, success, failed, information);
        }

        /// <summary>
        /// Class that contains everything you need for the test execution and the formation of diagnostic information. All the necessary
        /// functionality is specified in the code in the first parameter. At tests example the health of the server service is tested.
        /// The <see cref="DiagAssert.That"/> method has similarities with the <see cref="DiagAssert.RecordThat"/> and
        /// <see cref="DiagAssert.Record"/>.
        /// <code>
        /// { That(() => 1 == 0,
        ///     success: DiagMessage.Create("Server_Name_SuccessfulTest", Dns.GetHostName()),
        ///     failed: DiagMessage.Create("Server_Name_FailedTest", Dns.GetHostName()),
        ///     information: DiagMessage.Create("Server_Name_InformationTest", Dns.GetHostName()));
        /// } // The test fails (1 != 0), and may occur exception in the condition.
        ///
        /// { RecordThat(1 == 0,
        ///     description: DiagMessage.Create("Server_Name", Dns.GetHostName()),
        ///     information: DiagMessage.Create("Server_Name_Information", Dns.GetHostName()));
        /// } // The test fails (1 != 0), and may occur exception in the condition and prematurely exit from region <code>Using(...) { ... }</code>.
        ///
        /// {
        /// using (Record(() => description, information))
        /// {
        ///     if (1 == 0)
        ///     {
        ///         RecordThat(() => 2 == 0, description, information);
        ///     }
        /// } // The test is OK, the <code>RecordThat(() => 2 == 0)</code> won't execute. The test fails if the recording process will rise
        /// to the exception, for example, the looking for the service in the operating system is failed.
        /// }
        /// </code>
        /// </summary>
        /// <param name="condition">Method for checking the test</param>
        /// <param name="success">Description for healthy status</param>
        /// <param name="failed">Description for error status</param>
        /// <param name="information">Information about the test</param>
        public static void That(Func<bool> condition, DiagMessage success, DiagMessage failed, DiagMessage information)
        {
            That(condition, () => success, () => failed, () => information);
        }

        /// <summary>
        /// Class that contains everything you need for the test execution and the formation of diagnostic information. All the necessary
        /// functionality is specified in the code in the first parameter. At tests example the health of the server service is tested.
        /// The <see cref="DiagAssert.That"/> method has similarities with the <see cref="DiagAssert.RecordThat"/> and
        /// <see cref="DiagAssert.Record"/>.
        /// <code>
        /// { That(() => true,
        ///     success: () => DiagMessage.Create("Server_Name_SuccessfulTest", Dns.GetHostName()),
        ///     failed: () => DiagMessage.Create("Server_Name_FailedTest", Dns.GetHostName()),
        ///     information: () => DiagMessage.Create("Server_Name_InformationTest", Dns.GetHostName()));
        /// } // Healthy test, because here is there is a check for true, so the description probably also contains the word "checking"
        ///
        /// { That(() => 1 == 0,
        ///     success: () => DiagMessage.Create("Server_Name_SuccessfulTest", Dns.GetHostName()),
        ///     failed: () => DiagMessage.Create("Server_Name_FailedTest", Dns.GetHostName()),
        ///     information: () => DiagMessage.Create("Server_Name_InformationTest", Dns.GetHostName()));
        /// } // The test fails (1 != 0), and may occur exception in the condition.
        ///
        /// { That(() => 1 == 0,
        ///     success: () => DiagMessage.Create("Server_Name_SERVICE", Dns.GetHostName(), DataAccessor.World.Repositories.Contains("ReportRepository")),
        ///     failed: () => DiagMessage.Create("Server_Name_FailedTest", Dns.GetHostName()),
        ///     information: () => DiagMessage.Create("Server_Name_InformationTest", Dns.GetHostName()));
        /// } // The test fails and may occur exception in the condition and length of the description field.
        ///
        /// { That(() => 1 == 0,
        ///     success: () => DiagMessage.Create("Server_Name_SERVICE", Dns.GetHostName(), DataAccessor.World.Repositories.Contains("ReportRepository")),
        ///     failed: () => DiagMessage.Create("Server_Name_FailedTest", Dns.GetHostName(), GetRepositoryList()),
        ///     information: () => DiagMessage.Create("Server_Name_InformationTest", Dns.GetHostName()));
        /// } // The test fails, and may occur exception in the condition, length of the description field and parameter <code>GetRepositoryList()</code>
        /// </code>
        /// </summary>
        /// <param name="condition">Method for checking the test</param>
        /// <param name="success">Delegate description for healthy status</param>
        /// <param name="failed">Delegate description for error status</param>
        /// <param name="information">Delegate information about the test</param>
        public static void That(Func<bool> condition, Func<DiagMessage> success, Func<DiagMessage> failed, Func<DiagMessage> information)
        {
            DiagnosticTest result;
            try
            {
                // Only one of success or failed is called, so a message that is costly or may
                // throw is built only for the result that applies.
                result = condition()
                        ? new DiagnosticTest(DiagnosticTestStatus.Healthy, success(), new Detail(information()))
                        : new DiagnosticTest(DiagnosticTestStatus.Error, failed(), new Detail(information()));
            }
            catch (System.Exception ex)
            {
                // The failed and information delegates run again here; if one of them threw above,
                // it may throw again, and that exception is not caught.
                result = new DiagnosticTest(DiagnosticTestStatus.Error, failed(), new Detail(information(), ex));
            }

            Add(result);
        }

        /// <summary>
        /// The method allows you to add a virtual diagnostic item that status is a warning.
        /// </summary>
        /// <param name="description">Description of the item</param>
        /// <param name="information">Information about the item</param>
        public static void Warning(DiagMessage description, DiagMessage information)
        {
            Warning(description, information, string.Empty);
        }

        /// <summary>
        /// The method allows you to add a virtual diagnostic item that status is a warning.
        /// </summary>
        /// <param name="description">Description of the item</param>
        /// <param name="information">Information about the item</param>
        /// <param name="helpCode">Help topic code</param>
        public static void Warning(DiagMessage description, DiagMessage information, string helpCode)
        {
            Add(new DiagnosticTest(DiagnosticTestStatus.Warning, description, new Detail(information), helpCode));
        }

        /// <summary>
        /// The method allows you to add a virtual diagnostic item that status is a information.
        /// </summary>
        /// <param name="description">Description of the item</param>
        /// <param name="information">Information about the item</param>
        public static void Information(DiagMessage description, DiagMessage information)
        {
            Information(description, information, string.Empty);
        }

        /// <summary>
        /// The method allows you to add a virtual diagnostic item that status is a information.
        /// </summary>
        /// <param name="description">Description of the item</param>
        /// <param name="information">Information about the item</param>
        /// <param name="helpCode">Help topic code</param>
        public static void Information(DiagMessage description, DiagMessage information, string helpCode)
        {
            Add(new DiagnosticTest(DiagnosticTestStatus.Information, description, new Detail(information), helpCode));
        }

        /// <summary>
        /// The method allows you to add a virtual diagnostic item that status is a report.
        /// </summary>
        /// <param name="description">Description of the item</param>
        /// <param name="information">Information about the item</param>
        public static void Report(DiagMessage description, DiagMessage information)
        {
            Add(new DiagnosticTest(DiagnosticTestStatus.Report, description, new Detail(information)));
        }

        /// <summary>
        /// The method allows you to add prepared diagnostic items.
        /// </summary>
        /// <param name="items">Diagnostic items</param>
        public static void Populate(IEnumerable<DiagnosticItem> items)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }

        /// <summary>
        /// Hands over this thread's list and resets it, so each call returns only the items
        /// recorded since the last call. It returns null when nothing was recorded.
        /// </summary>
        internal static IEnumerable<DiagnosticItem> GetRecords()
        {
            var result = Items;
            Items = null;
            return result;
        }

        /// <summary>
        /// Unsubscribes and clears the slot, so a later Record on this thread does not see a
        /// finished recorder.
        /// </summary>
        private static void OnRecordComplete(DiagnosticTest test)
        {
            Add(test);
            RecorderInstance.RecordComplete -= OnRecordComplete;
            RecorderInstance = null;
        }

        private static void Add(DiagnosticItem test)
        {
            // The list is created lazily, so GetRecords returns null on a thread that recorded
            // nothing.
            if (Items == null)
            {
                Items = new List<DiagnosticItem>();
            }

            Items.Add(test);
        }

        private class Recorder : IDisposable
        {
            private readonly Func<DiagMessage> _descriptor;
            private readonly DiagMessage _information;
            public Action<DiagnosticTest> RecordComplete;
            public Assertion Assertion;

            public Recorder(Func<DiagMessage> descriptor, DiagMessage information)
            {
                _descriptor = descriptor;
                _information = information;
            }

            /// <summary>
            /// A recording with no failed RecordThat is healthy. The descriptor runs only now, so
            /// it can describe the final state.
            /// </summary>
            public void Dispose()
            {
                if (Assertion == null)
                {
                    DiagMessage description;
                    try
                    {
                        description = _descriptor();
                    }
                    catch
                    {
                        // If the descriptor throws, the information message becomes the
                        // description, so the test is still reported.
                        description = _information;
                    }

                    RecordComplete(new DiagnosticTest(DiagnosticTestStatus.Healthy, description, new Detail(_information)));
                }
                else
                {
                    // On failure, the recording's information comes first, followed by the
                    // assertion's own information.
                    RecordComplete(Assertion.ToTest(_information));
                }
            }
        }

        private class Assertion
        {
            public DiagMessage Description;
            public DiagMessage Information;
            public System.Exception Exception;
            public string HelpCode;

            public DiagnosticTest ToTest(DiagMessage additionalInformation)
            {
                return ToTest(additionalInformation, Information);
            }

            public DiagnosticTest ToTest()
            {
                return ToTest(Information);
            }

            /// <summary>
            /// Builds an error test; the exception detail is attached only when the check threw.
            /// </summary>
            private DiagnosticTest ToTest(params DiagMessage[] information)
            {
                if (Exception == null)
                {
                    return new DiagnosticTest(DiagnosticTestStatus.Error, Description, new Detail(information), HelpCode);
                }

                return new DiagnosticTest(DiagnosticTestStatus.Error, Description, new Detail(information, Exception), HelpCode);
            }
        }
    }
}
