/*
 * Akka.NET logger actor that forwards log events to the TeslaNb diagnostic context. Debug, Info,
 * Warning and Error events become verbose, information, warning and error traces, each formatted
 * as the log source followed by the message.
 */
namespace QuaveRen.Server.Diagnostics
{
    using Akka.Actor;
    using Akka.Event;

    public class TeslaNbLogger : ReceiveActor
    {
        #region Constructors

        public TeslaNbLogger()
        {
            DiagContext diagContext = DiagContext.TeslaNb;
            Receive<InitializeLogger>(_ => HandleInitializeLogger(_));
            Receive<Debug>(e => diagContext.TraceVerbose(Format(e)));
            Receive<Info>(e => diagContext.TraceInformation(Format(e)));
            Receive<Warning>(e => diagContext.TraceWarning(Format(e)));
            Receive<Error>(e => diagContext.TraceError(Format(e)));
        }

        #endregion

        #region Methods

        private static string Format(LogEvent logEvent)
        {
            return $"{logEvent.LogSource} {logEvent.Message}";
        }

        private void HandleInitializeLogger(InitializeLogger message)
        {
            // Replying LoggerInitialized tells the logging system that this logger is ready to
            // receive events.
            Sender.Tell(new LoggerInitialized(), Self);
        }

        #endregion
    }
}
