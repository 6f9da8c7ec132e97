using System;
using System.IO;
using System.Linq;
using System.ServiceModel.Description;
using System.Text;
using System.Xml;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Remoting.Runner;
using QuaveRen.Server.Runner.Caching;

namespace QuaveRen.Server.ReportServices.Remoting {
  internal static class CacheExtensions {
    /// <summary>
    /// Builds a remote cache client from the WSDL metadata carried in the contract. Only the first
    /// imported endpoint is used, and First throws if there is none.
    /// </summary>
    public static ICache FromDataContract ( this Cache cache ) {
      using ( var stream = new MemoryStream( Encoding.UTF8.GetBytes( cache.MetaData ) ) ) {
        using ( var reader = XmlReader.Create( stream ) ) {
          var endpoint = new WsdlImporter( MetadataSet.ReadFrom( reader ) ).ImportAllEndpoints().First();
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
