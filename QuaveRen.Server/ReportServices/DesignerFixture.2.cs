/*
 * Checks storage in two steps, each run through DiagAssert.RecordThat with its own messages: it
 * opens a document session for "storage" with the token, then, if a session was obtained, reads
 * the Report collection count through it.
 */
using QuaveRen.Server.Documents;
using QuaveRen.Server.Remoting.Diagnostics;
using Newtonsoft.Json.Linq;
using TeslaDb.Client;

namespace QuaveRen.Server.ReportServices
{
    /// <summary>
    /// Defines diagnostic fixture for the designer.
    /// </summary>
    public class DesignerFixture
    {
        /// <summary>
        /// Verifies whether the storage is properly configured.
        /// </summary>
        /// <param name="authToken">The authentication key.</param>
        [DiagnosticTest(Category = Categories.WebServices, AreParametersRequired = true)]
        public void DiagnoseStorage(string authToken)
        {
            // Declared outside the delegate so that the session opened inside it stays visible to
            // the later check.
            DocumentSession session = null;

            DiagAssert.RecordThat(delegate
            {
                session = DocumentSession.Open(RestErrorHandler.ErrorCodeHandle, authToken, "storage", null) as DocumentSession;
            },
                DiagMessage.Create("StorageClientInitializationError"),
                DiagMessage.Create("StorageClientInitializationErrorInfo"));

            // If opening failed or returned another type, session is null and the access check is
            // skipped.
            if (session != null)
                DiagAssert.RecordThat(() => { var count = session.GetCollection<Report>().Count; }, DiagMessage.Create("StorageNotAccesible", session.Endpoint), DiagMessage.Create("StorageNotAccesibleInfo"));
        }
    }
}
