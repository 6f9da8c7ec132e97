/*
 * Wraps installer custom actions: Execute runs a delegate on the session's CustomActionData value,
 * logging start, failure and finish and turning any exception into a Failure result, while Try
 * reduces any exception from a delegate to a false return.
 */
using System;
using Microsoft.Deployment.WindowsInstaller;

namespace Custom
{
    public class Custom
    {
        protected static ActionResult Execute(Session session, string actionName, Action<Session, string> action)
        {
            session.Log(string.Format("Action {0} started.", actionName));
            try
            {
                // The delegate gets the raw CustomActionData string and must parse its own
                // parameters from it.
                action(session, session["CustomActionData"]);
                return ActionResult.Success;
            }
            catch (Exception err)
            {
                session.Log(string.Format("Action {0} failed to execute. {1}", actionName, err));
                return ActionResult.Failure;
            }
            finally
            {
                // This runs after either return, so each call logs a finish line even when the
                // action threw.
                session.Log(string.Format("Action {0} finished.", actionName));
            }
        }

        protected static bool Try(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
