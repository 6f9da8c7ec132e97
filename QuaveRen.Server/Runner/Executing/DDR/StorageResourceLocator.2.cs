/*
 * Resolves report resources from server storage, falling back to a wrapped locator for names that
 * do not resolve to a valid storage link. Each resolved link is downloaded with the auth token
 * according to its type and returned as a Resource. That Resource's stream is null when a report,
 * stylesheet or image download gives null, or when the link type is not handled.
 */
using System;
using System.IO;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Runner.Resources;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.Extensibility;
using TeslaDb.Common;

namespace QuaveRen.Server.Runner.Executing.DDR
{
  internal class StorageResourceLocator : ResourceLocator
  {
    private readonly ResourceLocator _locator;
    private readonly string _authToken;


    /// <summary>
    /// A null token is stored as an empty string; the base URI is fixed and the service provider is
    /// taken from the base locator.
    /// </summary>
    public StorageResourceLocator(ResourceLocator baseLocator, string authToken)
    {
      if(baseLocator == null)
      {
        throw new ArgumentNullException("baseLocator");
      }

      _locator = baseLocator;
      _authToken = authToken ?? "";
      BaseUri = new Uri("server:///");
      ServiceProvider = baseLocator.ServiceProvider;
    }


    public override Resource GetResource(ResourceInfo resourceInfo)
    {
      // Empty names throw instead of reaching the fallback; a name that does not resolve to a
      // valid link is traced as an error and then handed to the base locator.
      var rawReference = resourceInfo.Name;
      DiagContext.Runner.TraceVerbose("Requesting resource: " + rawReference);

      if(String.IsNullOrEmpty(rawReference))
      {
        throw new ArgumentException("ResourceInfo name is null or empty.");
      }

      var sto = ResourceLink.Resolve(rawReference);
      
      if(sto.IsValid)
      {
        return LoadStorageResource(sto.Type, sto.Id);
      }

      DiagContext.Runner.TraceError("Failed to create resource URI: " + rawReference);
      return _locator.GetResource(resourceInfo);
    }


    /// <summary>
    /// A missing theme falls back to the storage's default theme and throws only if there is none;
    /// missing data sources and data sets throw; missing stylesheets and images only log a warning.
    /// </summary>
    private Resource LoadStorageResource(ResourceLinkType type, string id)
    {
      Stream s = null;

      switch (type)
      {
        case ResourceLinkType.Report:
          s = Storage.Download<Report>(_authToken, id);
          break;
        case ResourceLinkType.Theme:
          s = Storage.Download<Theme>(_authToken, id);
          if (s == null)
          {
            var defaultTheme = Storage.FindDefaultTheme(_authToken);
            if (defaultTheme != null)
            {
              s = Storage.Download<Theme>(_authToken, defaultTheme);
            }
            else
            {
              throw new InvalidOperationException(SR.DefaultThemeNotFound);
            }
          }
          break;
        case ResourceLinkType.DataSource:
          var dataSource = Storage.Get<DataSource>(_authToken, id);
          if (dataSource == null)
          {
            throw new InvalidOperationException(SR.SharedDataSourceNotFound);
          }

          // The data source is fetched as an object rather than a download, so it is serialized
          // into memory and rewound to the start so the reader gets the whole content.
          s = new MemoryStream();
          Serialization.SharedDataSourceSerializer.Serialize(dataSource, s);
          s.Position = 0;
          break;
        case ResourceLinkType.DataSet:
          s = Storage.Download<DataSet>(_authToken, id);
          if (s == null)
          {
            throw new InvalidOperationException(SR.SharedDataSetNotFound);
          }
          break;
        case ResourceLinkType.StyleSheet:
          s = Storage.Download<StyleSheet>(_authToken, id);
          if (s == null)
          {
            DiagContext.Runner.TraceWarning("Failed to download stylesheet with id " + id);
          }
          break;
        case ResourceLinkType.Image:
          s = Storage.Download<Image>(_authToken, id);
          if (s == null)
          {
            DiagContext.Runner.TraceWarning("Failed to download image with id " + id);
          }
          break;
      }

      return new Resource(s, null);
    }
  }
}
