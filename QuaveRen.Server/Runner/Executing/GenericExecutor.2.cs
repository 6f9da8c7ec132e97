/*
 * Typed executor that exposes the work definition's task as TTask and runs ExecuteImpl. Exceptions
 * are converted into forms that can leave this app domain. It also builds results that carry a
 * URI.
 */
using System;
using System.IO;
using System.ServiceModel;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Runner.Remoting;
using TeslaDb.Common;
using GrapeCity.QuaveRen;

namespace QuaveRen.Server.Runner.Executing
{
    abstract class GenericExecutor<TTask> : Executor
        where TTask : ITaskDefinition
    {
        /// <summary>
        /// The task definition must be a TTask; any other type makes this cast throw.
        /// </summary>
        public TTask Task { get { return (TTask)WorkDefinition.TaskDefinition; } }
        public string AccessionCode { get { return WorkDefinition.AccessionCode; } }

        protected abstract ExecutorResult ExecuteImpl();

        /// <summary>
        /// Faults are rewrapped and access denial is reported with its document id. A report
        /// without datasets gets its own error code. Other report-definition errors are wrapped.
        /// Remaining exceptions are rethrown unchanged only in a fully trusted domain and are
        /// wrapped otherwise.
        /// </summary>
        public ExecutorResult Execute()
        {
            try
            {
                return ExecuteImpl();
            }
            catch (FaultException<ExceptionDetail> fe)
            {
                throw new FaultException<CrossAppDomainExceptionDetail>(new CrossAppDomainExceptionDetail(fe.Detail));
            }
            catch (AccessDeniedException e)
            {
                throw new ArsException("AccessDenied", e.Message, new[] { e.DocumentId });
            }
            catch (GrapeCity.QuaveRen.InvalidReportDefinitionException ex)
            {
                if (ex.ErrorCode == ReportProcessingError.InvalidReportDefinitionReportHasNoDatasets)
                {
                    throw new ArsException("ReportError.NoDataSets", ex.Message);
                }
                throw new CrossAppDomainExceptionWrapper(ex);
            }
            catch (Exception ex)
            {
                if (AppDomain.CurrentDomain.IsFullyTrusted)
                {
                    throw;
                }
                throw new CrossAppDomainExceptionWrapper(ex);
            }
        }
        
        protected ExecutorResult UriResult(string uri)
        {
            return new ExecutorResult { Uri = uri };
        }

        /// <summary>
        /// The template receives {0} the name without extension, {1} CacheSalt and {2} the full
        /// name. For example, "Sales.pdf" with "/c/{1}/{2}" gives "/c/&lt;salt&gt;/Sales.pdf". An
        /// empty name gives "" for {0}.
        /// </summary>
        protected ExecutorResult UriResult(string name, string uriTemplate)
        {
            var uriString = new Uri(
                string.Format(
                    uriTemplate,
                    string.IsNullOrEmpty(name) ? "" : System.IO.Path.GetFileNameWithoutExtension(name),
                    CacheSalt,
                    name),
                UriKind.RelativeOrAbsolute);
            return new ExecutorResult { Uri = uriString.ToString() };
        }
    }
}
