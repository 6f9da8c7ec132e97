/*
 * Gives executors typed access to the task definition and accession code in their WorkDefinition.
 * It also provides one Execute entry point that runs the subclass's ExecuteImpl and turns anything
 * it throws into an exception that can leave the runner's app domain. Service faults are rewrapped
 * with their detail kept in serialized form. Access-denied errors and reports without data sets
 * become ArsException with a code. Other failures are wrapped unless the domain is fully trusted.
 */
namespace QuaveRen.Server.Runner.Executing
{
    using System;
    using System.IO;
    using System.Security.Permissions;
    using System.ServiceModel;
    using QuaveRen.Server.Errors;
    using QuaveRen.Server.Execution;
    using QuaveRen.Server.Runner.Remoting;
    using QuaveRen.Server.Runner.Resources;
    using TeslaDb.Common;

    /// <summary>
    /// A type-safe, and additional function filled executor.
    /// </summary>
    /// <typeparam name="TTask">The task definition type.</typeparam>
    internal abstract class GenericExecutor<TTask> : Executor where TTask : ITaskDefinition
    {
        public TTask Task
        {
            // The cast throws InvalidCastException if the work carries a task definition of
            // another type.
            get { return (TTask)WorkDefinition.TaskDefinition; }
        }

        public string AccessionCode
        {
            get { return WorkDefinition.AccessionCode; }
        }

        public ExecutorResult Execute()
        {
            try
            {
                return ExecuteImpl();
            }
            catch (FaultException<System.ServiceModel.ExceptionDetail> e)
            {
                // The detail is copied into CrossAppDomainExceptionDetail, which stores it
                // serialized so the fault can cross domains.
                throw new FaultException<CrossAppDomainExceptionDetail>(new CrossAppDomainExceptionDetail(e.Detail));
            }
            catch (AccessDeniedException e)
            {
                throw new ArsException("AccessDenied", e.Message, e.DocumentId);
            }
            catch (GrapeCity.QuaveRen.InvalidReportDefinitionException e)
            {
                if (e.ErrorCode == GrapeCity.QuaveRen.ReportProcessingError.ReportHasNoDataSets)
                {
                    throw new ArsException("ReportError.NoDataSets", e.Message);
                }
                throw new CrossAppDomainExceptionWrapper(e);
            }
            catch (Exception e)
            {
                // In a fully trusted domain the original exception is rethrown with its stack
                // intact. Otherwise it is wrapped so that it can be deserialized where trust is
                // partial.
                if (AppDomain.CurrentDomain.IsFullyTrusted)
                {
                    throw;
                }
                throw new CrossAppDomainExceptionWrapper(e);
            }
        }

        protected abstract ExecutorResult ExecuteImpl();

        protected ExecutorResult UriResult(string uri)
        {
            return new ExecutorResult { Uri = uri };
        }

        protected ExecutorResult UriResult(string name, string uriTemplate)
        {
            // Slot 0 gets the name without its extension, or empty text for a null or empty name.
            // Slot 1 gets CacheSalt and slot 2 the full name. For example, name "sales.pdf" with
            // template "r/{0}?f={2}" gives "r/sales?f=sales.pdf".
            string uriString = new Uri(string.Format(uriTemplate, String.IsNullOrEmpty(name) ? "" : Path.GetFileNameWithoutExtension(name), this.CacheSalt, name), UriKind.RelativeOrAbsolute).ToString();
            return new ExecutorResult { Uri = uriString };
        }
    }
}
