/*
 * Resolves a cache by key through the controller service, then builds a RemoteCache client from
 * the endpoint metadata that comes back, all inside the retrying call.
 */
namespace QuaveRen.Server.Runner.Remoting
{
    using System;
    using System.IO;
    using System.Linq;
    using System.ServiceModel.Description;
    using System.Text;
    using System.Xml;

    using QuaveRen.Server.Caching;
    using QuaveRen.Server.Remoting;
    using QuaveRen.Server.Runner.Caching;

    internal class CacheProviderProxy : ICacheProvider
    {
        #region Fields

        private readonly IControllerFactory _clientFactory;

        #endregion

        #region Constructors and Destructors

        public CacheProviderProxy(IControllerFactory clientFactory)
        {
            if (clientFactory == null)
            {
                throw new ArgumentNullException("clientFactory");
            }

            _clientFactory = clientFactory;
        }

        #endregion

        #region Public Methods and Operators

        public ICache Lookup(string key)
        {
            return RelyableClientHelper.UsingRetries(
                _clientFactory,
                (client) =>
                    {
                        QuaveRen.Server.Remoting.Controller.Cache cache = client.LookupCache(key);

                        // MetaData holds XML text that MetadataSet.ReadFrom can parse; it is UTF-8
                        // encoded so it can be read through an XmlReader.
                        using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(cache.MetaData)))
                        {
                            using (XmlReader xmlReader = XmlReader.Create(stream))
                            {
                                var metadataSet = MetadataSet.ReadFrom(xmlReader);
                                var wsdlImporter = new WsdlImporter(metadataSet);
                                // Only the first imported endpoint is used; First throws
                                // InvalidOperationException when the metadata describes none.
                                ServiceEndpoint serviceEndpoint = wsdlImporter.ImportAllEndpoints().First();

                                // The binding's read limits are extended before the client is
                                // built from it.
                                BindingExtension.ExtendReadLimits(serviceEndpoint.Binding);

                                // The controller's NonExistentKey value is passed along to the
                                // RemoteCache.
                                return new RemoteCache(
                                    serviceEndpoint.Binding, serviceEndpoint.Address, cache.NonExistentKey);
                            }
                        }
                    });
        }

        #endregion
    }
}
