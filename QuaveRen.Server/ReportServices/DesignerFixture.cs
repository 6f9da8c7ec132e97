/*
 * Checks that the storage service can be reached with the given auth token. It first opens a
 * document session and records an initialization error if that fails. It then reads the report
 * collection's count and records an accessibility error if that read fails. The second check runs
 * only when the session is not null.
 */
using QuaveRen.Server.Documents;
using QuaveRen.Server.Remoting.Diagnostics;
using TeslaDb.Client;

namespace QuaveRen.Server.ReportServices
{
    public class DesignerFixture
    {
        [DiagnosticTest(Category = Categories.Designer, AreParametersRequired = true)]
        public void DiagnoseStorage(string authToken)
        {
            #region Initialize client
            DocumentSession session = null;

            DiagAssert.RecordThat(
                () =>
                    {
                        // The `as` cast leaves `session` null if `Open` returns some other type.
                        // It also stays null if `Open` does not complete, and either way the
                        // collection check below is skipped.
                        session = DocumentSession.Open(RestErrorHandler.ErrorCodeHandle, authToken, "storage", null) as DocumentSession;
                    },
                DiagMessage.Create("StorageClientInitializationError"),
                DiagMessage.Create("StorageClientInitializationErrorInfo"));
            #endregion

            #region Test client API

            if (session != null)
            {
                // Only the count read is tested here; its value is thrown away.
                DiagAssert.RecordThat(() => { var count = session.GetCollection<Report>().Count; },
                    DiagMessage.Create("StorageNotAccesible", session.Endpoint), DiagMessage.Create("StorageNotAccesibleInfo"));
            }
            #endregion
        }
    }
}
