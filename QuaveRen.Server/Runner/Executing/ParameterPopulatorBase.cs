/*
 * Abstract base for executors that fill report parameters for a task and return the result as an
 * XML resource described by ResourceInfo.
 */
using QuaveRen.Server.Documents;
using QuaveRen.Server.Implementation;
using TeslaDb.Common;

namespace QuaveRen.Server.Runner.Executing
{
    internal abstract class ParameterPopulatorBase : Executor
    {
        protected const string MimeType = "application/xml";

        public string CacheSalt { get; set; }

        public PopulateParametersTask Task { get; set; }

        public abstract ResourceInfo Populate(string requestId);
    }
}
