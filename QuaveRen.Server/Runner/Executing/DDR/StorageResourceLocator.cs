/*
 * Resolves the resource names requested during rendering. Names that resolve as resource links are
 * loaded from storage with the auth token, according to their link type, and any other name is
 * passed to the wrapped locator. A missing theme falls back to the default theme, a missing data
 * source or data set fails the request, and a missing style sheet or image only logs a warning.
 */
using System;
using System.IO;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Runner.Resources;
using QuaveRen.Server.Serialization;
using GrapeCity.QuaveRen.Extensibility;
using Resource = GrapeCity.QuaveRen.Extensibility.Resource;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal class StorageResourceLocator : ResourceLocator
    {
        private readonly ResourceLocator _locator;
        private readonly string _authToken;

        public StorageResourceLocator( ResourceLocator baseLocator, string authToken )
        {
            if( baseLocator == null )
            {
                throw new ArgumentNullException( "baseLocator" );
            }
            _locator = baseLocator;
            // A null token is stored as an empty string, so storage calls always receive a string.
            _authToken = authToken ?? "";

            // Resources from this locator are rooted at a server scheme URI, while the service
            // provider is shared with the wrapped locator.
            BaseUri = new Uri( "server:///" );
            ServiceProvider = baseLocator.ServiceProvider;
        }

        public override Resource GetResource (GrapeCity.QuaveRen.Extensibility.ResourceInfo resourceInfo)
        {
            var path = resourceInfo.Name;
            DiagContext.Runner.TraceVerbose( "Requesting resource: " + path );
            
            if( string.IsNullOrEmpty( path ) )
            {
                throw new ArgumentException( "ResourceInfo name is null or empty." );
            }

            // An unresolvable name is logged as an error but is not fatal, because the wrapped
            // locator still gets a chance to supply it.
            var link = ResourceLink.Resolve( path );
            if( link.IsValid == false )
            {
                DiagContext.Runner.TraceError( "Failed to create resource URI: " + path );
                return _locator.GetResource( resourceInfo );
            }
            return LoadStorageResource( link.Type, link.Id );
        }

        private Resource LoadStorageResource(ResourceLinkType type, string id)
        {
            // Link types not handled below leave stream null, which yields a Resource with no
            // content.
            Stream stream = null;
            switch (type)
            {
                case ResourceLinkType.Report:
                    stream = Storage.Download<Report>(_authToken, id);
                    break;
                case ResourceLinkType.Theme:
                    stream = Storage.Download<Theme>(_authToken, id);
                    // A missing theme falls back to the default theme; when there is no default at
                    // all, the exception fails the whole render.
                    if ( stream == null )
                    {
                        var defaultTheme = Storage.FindDefaultTheme( _authToken );
                        if( defaultTheme != null )
                        {
                            stream = Storage.Download<Theme>( _authToken, (string)defaultTheme );
                        }
                        else
                        {
                            // This exception is basically considered as a fatal error since it simply
                            // means that there are no themes available at all so the renderer task is going to fail
                            throw new InvalidOperationException( SR.DefaultThemeNotFound );
                        }
                    }
                    break;
                case ResourceLinkType.DataSource:
                    DataSource shared = Storage.Get<DataSource>(_authToken, id);
                    if (shared == null)
                    {
                        throw new InvalidOperationException(SR.SharedDataSourceNotFound);
                    }
                    // Shared data sources are fetched as objects, so they are serialized into
                    // memory and rewound to give the renderer a readable stream.
                    stream = new MemoryStream();
                    SharedDataSourceSerializer.Serialize(shared, stream);
                    stream.Position = 0; // Prepare for reading from the beginning.
                    break;
                case ResourceLinkType.DataSet:
                    stream = Storage.Download<DataSet>(_authToken, id);
                    if (stream == null)
                    {
                        throw new InvalidOperationException(SR.SharedDataSetNotFound);
                    }
                    break;
                case ResourceLinkType.StyleSheet:
                    stream = Storage.Download<StyleSheet>(_authToken, id);
                    // A missing style sheet or image is not fatal; the Resource is returned with a
                    // null stream.
                    if (stream == null)
                    {
                        DiagContext.Runner.TraceWarning("Failed to download stylesheet with id " + id);
                    }
                    break;
                case ResourceLinkType.Image:
                    stream = Storage.Download<Image>(_authToken, id);
                    if (stream == null)
                    {
                        DiagContext.Runner.TraceWarning("Failed to download image with id " + id);
                    }
                    break;
            }

            return new Resource( stream );
        }
    }
}
