using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Remoting.Runner;
using QuaveRen.Server.Runner.Caching;

namespace QuaveRen.Server.ReportServices.Remoting {
  internal static class CacheExtensions {
    /// <summary>
    /// Builds a remote cache client from the metadata of the agent's runner service: the contract
    /// carries the address of its metadata endpoint (the endpoint reference the agent registered).
    /// Only the first imported endpoint is used, and First throws if there is none.
    /// </summary>
    public static ICache FromDataContract ( this Cache cache ) {
      using ( var stream = new MemoryStream( Encoding.UTF8.GetBytes( cache.MetaData ) ) ) {
        using ( var reader = XmlReader.Create( stream ) ) {
          var mex = EndpointAddress.ReadFrom( AddressingVersion.WSAddressing10, reader );
          ServiceEndpoint endpoint;
          try {
            endpoint = new WsdlImporter( new MetadataExchangeClient( mex ).GetMetadata() ).ImportAllEndpoints().First();
          } catch ( InvalidOperationException ) {
            // Mono exchanges no metadata over HTTP: the service is at the metadata address
            // without "/mex", with the plain binding of its scheme (as the controller's agent
            // clients find it).
            endpoint = new ServiceEndpoint( ContractDescription.GetContract( typeof( IRunnerService ) ),
              mex.Uri.Scheme == Uri.UriSchemeHttp ? (Binding)new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue }
                : new CustomBinding( new BinaryMessageEncodingBindingElement(), new TcpTransportBindingElement { MaxReceivedMessageSize = int.MaxValue } ),
              new EndpointAddress( Regex.Replace( mex.Uri.AbsoluteUri, "/mex$", string.Empty ) ) );
          }
          // Raised before RemoteCache is created, because RemoteCache receives this binding.
          BindingExtension.ExtendReadLimits( endpoint.Binding );
          return new RemoteCache( endpoint.Binding, endpoint.Address, cache.NonExistentKey );
        }
      }
    }

    public static Expiration ToDataContract ( this IExpiration expiration ) {
      var implementation = expiration as Implementation.Expiration;
      if ( implementation != null ) {
        // Absolute takes precedence when both are set. Neither being set, or any other IExpiration
        // type, falls through to the throw.
        if ( implementation.Absolute != Implementation.Expiration.NoAbsoluteExpiration ) {
          return new AbsoluteExpiration { Value = implementation.Absolute };
        }
        if ( implementation.Sliding != Implementation.Expiration.NoSlidingExpiration ) {
          return new SlidingExpiration { Value = implementation.Sliding };
        }
      }
      throw new ArgumentException( "you should use Implementation.Expiration class" );
    }
  }
}
