/*
 * Generates a semantic model as a background task. A pooled ModelGenerator receives only the auth
 * token and builds the model from the GenerateModelTask. The creation is then audited, and the new
 * model id is returned as the primary URL. The generator's token is cleared before it goes back to
 * the pool.
 */
using System;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Executing;
using QuaveRen.Server.Runner.Executing.SemanticModeling;
using QuaveRen.Server.Servicing;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Runner.Runners
{
    internal class GenerateModelTaskRunner : BackgroundRunner
    {
        public GenerateModelTaskRunner(
            IServiceProvider site,
            string cacheSalt, 
            ITask task) : base(site, cacheSalt, task)
        {
        }

        protected override ITaskResult DoWork()
        {
            var generator = ExecutorPool.FetchExecutor<ModelGenerator>();
            try
            {
                generator.AuthToken = AuthToken;
                var task = (GenerateModelTask) Task;
                string modelId = generator.Generate(task);
                // Auditing happens before the result is returned, so an exception from Log makes
                // the whole task report failure.
                Audit(task, modelId);
                return new TaskResult
                {
                    PrimaryUrl = modelId
                };
            }
            finally
            {
                generator.AuthToken = null;
                ExecutorPool.ReleaseExecutor(generator);
            }
        }

        /// <summary>
        /// Logs a Create action keyed by the accession code, describing the model by the task name
        /// and the new id. The model version is fixed at "1".
        /// </summary>
        private void Audit(GenerateModelTask task, string modelId)
        {
            var auditingService = Site.Get<IAuditingService>();
            auditingService.Log(new AuditRecord
            {
                Id = AccessionCode,
                OperationContext = new UserOperationContext
                {
                    ActionType = AuditActionType.Create,
                    ResourceInfo = new ModelResourceInfo
                    {
                        ResourceName = task.Name,
                        ResourceId = modelId,
                        ModelVersion = "1"
                    }
                }
            });
        }

    }
}
