using System.Linq;
using GrapeCity.QuaveRen.Extensibility;
using TeslaDb.Common;

namespace QuaveRen.Server.Validation
{
    /// <summary>
    /// Finds the master report a page report names in the storage; any other resource, and any
    /// master report when there is no session, comes from the wrapped locator.
    /// </summary>
    internal sealed class MasterReportLocator : ResourceLocator
    {
        private readonly ResourceLocator _baseLocator;
        private readonly IDocumentSession _session;

        public MasterReportLocator(ResourceLocator baseLocator, IDocumentSession session)
        {
            _baseLocator = baseLocator;
            _session = session;
            BaseUri = baseLocator.BaseUri;
            ServiceProvider = baseLocator.ServiceProvider;
        }

        public override Resource GetResource(ResourceInfo resourceInfo)
        {
            if (_session != null)
            {
                // A storage link names the report by id; a plain name is looked up among the
                // reports.
                var link = ResourceLink.Resolve(resourceInfo.Name);
                var envelope = link.IsValid
                    ? _session.Get<Documents.Report>(link.Id)
                    : _session.GetCollection<Documents.Report>().Find(r => r.Name == resourceInfo.Name).FirstOrDefault();
                if (envelope != null)
                {
                    return new Resource(_session.GetContent(envelope));
                }
            }

            return _baseLocator.GetResource(resourceInfo);
        }
    }
}
