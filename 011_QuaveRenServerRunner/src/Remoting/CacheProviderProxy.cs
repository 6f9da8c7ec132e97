using System.IO;
using System.Linq;
using System.ServiceModel.Description;
using System.Text;
using System.Xml;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Runner.Caching;

namespace QuaveRen.Server.Runner.Remoting
{
    internal class CacheProviderProxy : ICacheProvider
    {
        private readonly IControllerFactory _clientFactory;

        public CacheProviderProxy(IControllerFactory clientFactory)
        {
            if (clientFactory == null)
            {
                // ReSharper disable once NotResolvedInText
                throw new System.ArgumentNullException("clientFactory");
            }
            _clientFactory = clientFactory;
        }

        public ICache Lookup(string key)
        {
            return _clientFactory.UsingRetries(
                client =>
                {
                    // The controller returns WSDL metadata as a string, which is read back as
                    // UTF-8. The first endpoint it describes supplies the binding and address. If
                    // the metadata describes no endpoint, First throws.
                    var remoteCache = client.LookupCache(key);
                    using (MemoryStream str = new MemoryStream(Encoding.UTF8.GetBytes(remoteCache.MetaData)))
                    {
                        using (var reader = XmlReader.Create(str))
                        {
                            var endPoint = new WsdlImporter(MetadataSet.ReadFrom(reader)).ImportAllEndpoints().First();
                            // The read limits are extended before RemoteCache receives the
                            // binding, so its channels are built with them.
                            endPoint.Binding.ExtendReadLimits();
                            return new RemoteCache(endPoint.Binding, endPoint.Address, remoteCache.NonExistentKey);
                        }
                    }
                });
        }
    }
}
