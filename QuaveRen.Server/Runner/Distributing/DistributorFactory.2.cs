/*
 * Chooses the distributor for a task's distributive method by its runtime type. Each distributor
 * receives the shared cache and auditing service, and the e-mail distributor also receives the
 * configuration.
 */
using QuaveRen.Server.Auditing;
using System;

using QuaveRen.Server.Caching;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;

namespace QuaveRen.Server.Runner.Distributing
{
    internal class DistributorFactory
    {
        private readonly ICache _cache;

        private readonly IConfiguration _configuration;

        private readonly IAuditingService _auditingService;

        /// <summary>
        /// The arguments are stored without null checks.
        /// </summary>
        public DistributorFactory(ICache cache, IConfiguration configuration, IAuditingService auditingService)
        {
            _cache = cache;
            _configuration = configuration;
            _auditingService = auditingService;
        }

        public IDistributor Create(ITaskDistributiveMethod distributiveMethod)
        {
            if (distributiveMethod == null)
            {
                throw new ArgumentNullException("distributiveMethod");
            }

            // Matching uses as-casts, so subclasses of either method type are matched too.
            var emailDistributor = distributiveMethod as TaskEMailDistributiveMethod;
            if (emailDistributor != null)
            {
                return new EMailDistributor(emailDistributor, _cache, _configuration, _auditingService);
            }

            var fileShareDistributor = distributiveMethod as TaskFileShareDistributiveMethod;
            if (fileShareDistributor != null)
            {
                return new FileShareDistributor(fileShareDistributor, _cache, _auditingService);
            }

            // Any other method type gives null instead of an exception, so callers get no
            // distributor for it.
            return null;
        }
    }
}
