using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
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
                    // The controller returns the metadata address the holding agent advertised
                    // (Mono's WsdlImporter imports no endpoint from a published description), read
                    // back as UTF-8. The runner service listens at that address without "/mex";
                    // its binding follows the scheme.
                    var remoteCache = client.LookupCache(key);
                    using (MemoryStream str = new MemoryStream(Encoding.UTF8.GetBytes(remoteCache.MetaData)))
                    {
                        using (var reader = XmlReader.Create(str))
                        {
                            var mex = EndpointAddress.ReadFrom(AddressingVersion.WSAddressing10, reader).Uri.AbsoluteUri;
                            var address = new EndpointAddress(mex.EndsWith("/mex") ? mex.Substring(0, mex.Length - 4) : mex);
                            var binding = address.Uri.Scheme == Uri.UriSchemeNetTcp ? (Binding)new NetTcpBinding(SecurityMode.None) : new BasicHttpBinding();
                            // The read limits are extended before RemoteCache receives the
                            // binding, so its channels are built with them.
                            binding.ExtendReadLimits();
                            return new RemoteCache(binding, address, remoteCache.NonExistentKey);
                        }
                    }
                });
        }
    }
}
