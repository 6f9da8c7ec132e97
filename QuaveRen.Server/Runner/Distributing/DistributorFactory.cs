/*
 * Picks the distributor for a task's distribution method: email methods get an EMailDistributor,
 * file-share methods a FileShareDistributor, and the shared cache and auditing service are passed
 * through.
 */
using System;
using QuaveRen.Server.Implementation;

namespace QuaveRen.Server.Runner.Distributing
{
	internal class DistributorFactory
	{
		private readonly QuaveRen.Server.Caching.ICache _cache;
		private readonly Configuration.IConfiguration _configuration;
		private readonly Auditing.IAuditingService _auditingService;

		public DistributorFactory(QuaveRen.Server.Caching.ICache cache, Configuration.IConfiguration configuration, Auditing.IAuditingService auditingService)
		{
			_cache = cache;
			_configuration = configuration;
			_auditingService = auditingService;
		}

		public IDistributor Create(Execution.ITaskDistributiveMethod distributiveMethod)
		{
			if (distributiveMethod == null)
			{
				throw new ArgumentNullException(nameof(distributiveMethod));
			}

			if (distributiveMethod is TaskEMailDistributiveMethod email)
			{
				return new EMailDistributor(email, _cache, _configuration, _auditingService);
			}

			if (distributiveMethod is TaskFileShareDistributiveMethod fileShare)
			{
				return new FileShareDistributor(fileShare, _cache, _auditingService);
			}

			// Any other method type yields null, so callers must handle a method with no
			// distributor.
			return null;
		}
	}
}
