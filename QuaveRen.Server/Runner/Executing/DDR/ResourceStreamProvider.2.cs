/*
 * Creates cache-backed output streams for a rendered report and records them as one primary stream
 * and any number of secondary ones. Each stream gets a cache id prefixed with the cache salt, a
 * file name whose extension can override the requested MIME type, and a URI built from the URL
 * template. The cache provider supplies the underlying stream, which is wrapped so its length
 * stays readable after close. Resources then lists everything created, primary first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Runner.Executing.Events;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.Document;
using GrapeCity.QuaveRen.Export.Html.v1;
using GrapeCity.QuaveRen.Export.Html.v1.Extensibility;
using GrapeCity.QuaveRen.Extensibility.Rendering.Components;
using GrapeCity.QuaveRen.Extensibility.Rendering.Extensibility;
using GrapeCity.QuaveRen.Extensibility.Rendering.IO;
using System.Web;

namespace QuaveRen.Server.Runner.Executing.DDR
{
  internal class ResourceStreamProvider : StreamProvider
  {
    /// <summary>
    /// Case-insensitive map; when the extension is found, its entry replaces whatever MIME type the
    /// renderer asked for.
    /// </summary>
    private static readonly Dictionary<string, string> ExtensionsMimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { ".rdf", "application/rdf" },
        { ".doc", "application/msword" },
        { ".xls", "application/vnd.ms-excel" },
        { ".mht", "application/octet-stream" },
        { ".pdf", "application/pdf" },
        { ".jpg", "image/jpeg" },
        { ".xml", "text/xml" },
        { ".csv", "text/csv" }
    };

    private readonly ICacheStreamProvider _streamProvider;
    private readonly string _urlTemplate;
    /// <summary>
    /// Prefix of every cache id this provider creates.
    /// </summary>
    private readonly string _cacheSalt;
    private readonly string _name;
    /// <summary>
    /// Only the latest primary stream is kept; a second CreatePrimaryStream call replaces it.
    /// </summary>
    private ResourceStreamInfo _primaryStream;
    private readonly List<ResourceStreamInfo> _secondaryStreams;

    /// <summary>
    /// Stream descriptor that also carries the cache id and the file name it was created under.
    /// </summary>
    public class ResourceStreamInfo : StreamInfo
    {
      private readonly string _cacheId;
      private readonly string _name;
      private readonly Stream _stream;

      public ResourceStreamInfo(Uri uri, string cacheId, string name, string mimeType, Stream stream) : base(uri, mimeType)
      {
        _cacheId = cacheId;
        _name = name;
        _stream = new StreamWrapper(stream);
      }

      public string CacheId
      {
        get { return _cacheId; }
      }

      public string Name
      {
        get { return _name; }
      }

      /// <summary>
      /// Returns the same wrapper on every call, so all callers share one stream and its position.
      /// </summary>
      public override Stream OpenStream()
      {
        return _stream;
      }
    }

    /// <summary>
    /// Pass-through stream whose only change is Close: it records the inner length first, so Length
    /// still answers after the inner stream is closed.
    /// </summary>
    public class StreamWrapper : Stream
    {
      private Stream _stream;
      private long _length;
      private bool _isClosed;

      public StreamWrapper(Stream stream)
      {
        _stream = stream;
        _length = 0;
        _isClosed = false;
      }

      /// <summary>
      /// The flag makes repeated Close calls do nothing, and the length is read before the inner
      /// stream closes because a closed stream generally cannot report it.
      /// </summary>
      public override void Close()
      {
        if(!_isClosed)
        {
          _length = _stream.Length;
          _isClosed = true;
          base.Close();
          _stream.Close();
        }
      }

      public override long Length
      {
        get { return _isClosed ? _length : _stream.Length; }
      }

      public override void Flush()
      {
        _stream.Flush();
      }

      public override long Seek(long offset, SeekOrigin origin)
      {
        return _stream.Seek(offset, origin);
      }

      public override void SetLength(long value)
      {
        _stream.SetLength(value);
      }

      public override int Read(byte[] buffer, int offset, int count)
      {
        return _stream.Read(buffer, offset, count);
      }

      public override void Write(byte[] buffer, int offset, int count)
      {
        _stream.Write(buffer, offset, count);
      }

      public override bool CanRead
      {
        get { return _stream.CanRead; }
      }

      public override bool CanSeek
      {
        get { return _stream.CanSeek; }
      }

      public override bool CanWrite
      {
        get { return _stream.CanWrite; }
      }

      public override long Position
      {
        get { return _stream.Position; }
        set { _stream.Position = value; }
      }
    }

    public ResourceStreamProvider(string cacheSalt, string name, string urlTemplate, ICacheStreamProvider streamProvider)
    {
      if (string.IsNullOrEmpty(urlTemplate))
      {
        throw new ArgumentNullException("urlTemplate");
      }

      _cacheSalt = cacheSalt;
      // A null or empty name falls back to the cache salt for the primary stream.
      _name = string.IsNullOrEmpty(name) ? cacheSalt : name;
      _urlTemplate = urlTemplate;
      _streamProvider = streamProvider;

      _secondaryStreams = new List<ResourceStreamInfo>();
    }
    /// <summary>
    /// Example: salt "s1", name "report", extension "pdf" and type "text/plain" give cache id
    /// "s1\report", type "application/pdf" from the table and file name "report.pdf" for the URI;
    /// the cache id leaves out the extension while the file name includes it.
    /// </summary>
    private ResourceStreamInfo CreateStreamInfo(string name, string extension, string mimeType)
    {
      string uniqueName = _cacheSalt + "\\" + name;

      // A missing leading dot is added so the table lookup and the file name both see ".pdf".
      if (!extension.StartsWith(".", StringComparison.Ordinal))
        extension = "." + extension;

      if (ExtensionsMimeTypes.ContainsKey(extension))
      {
        var extMimeType = ExtensionsMimeTypes[extension];
        mimeType = extMimeType;
      }

      name += extension;

      return new ResourceStreamInfo(ResourceUriProvider.Create(_urlTemplate, name), uniqueName, name, mimeType,
        _streamProvider.Create(uniqueName, mimeType));
    }

    /// <summary>
    /// Uses the provider's own name, not a renderer-supplied one, for the primary stream's cache id
    /// and file name.
    /// </summary>
    public override StreamInfo CreatePrimaryStream(string mimeType, string suggestedFileExtension)
    {
      return _primaryStream = CreateStreamInfo(_name, suggestedFileExtension, mimeType);
    }

    /// <summary>
    /// Each secondary stream is kept in creation order and later returned by GetSecondaryStreams
    /// and Resources.
    /// </summary>
    public override StreamInfo CreateSecondaryStream(string relativeName, string mimeType, string suggestedFileExtension)
    {
      var result = CreateStreamInfo(relativeName, suggestedFileExtension, mimeType);
      _secondaryStreams.Add(result);
      return result;
    }

    public override StreamInfo GetPrimaryStream()
    {
      return _primaryStream;
    }

    /// <summary>
    /// Returns a copy, so callers cannot change the recorded list.
    /// </summary>
    public override StreamInfo[] GetSecondaryStreams()
    {
      return _secondaryStreams.ToArray();
    }

    /// <summary>
    /// Lazily yields the primary stream when one exists, then the secondaries in creation order.
    /// </summary>
    public IEnumerable<ResourceStreamInfo> Resources
    {
      get
      {
        if (null != _primaryStream)
        {
          yield return _primaryStream;
        }

        foreach (var secondaryStream in _secondaryStreams)
        {
          yield return secondaryStream;
        }
      }
    }
  }
}
