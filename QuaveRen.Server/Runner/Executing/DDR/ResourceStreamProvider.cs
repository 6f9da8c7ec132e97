using System;
using System.Collections.Generic;
using System.IO;
using GrapeCity.QuaveRen.Extensibility.Rendering.IO;
using QuaveRen.Server.Runner.Caching;

namespace QuaveRen.Server.Runner.Executing.DDR
{
	/// <summary>
	/// Implementation of disposable stream provider that can containt multiple resources
	/// </summary>
	internal class ResourceStreamProvider : StreamProvider
	{
		private readonly ICacheStreamProvider _streamProvider;
		private readonly string _urlTemplate;
		private readonly string _cacheSalt;
		private readonly string _name;

		/// <summary>
		/// Keys include the leading dot; extensions not listed keep the MIME type the renderer
		/// passed.
		/// </summary>
		private static readonly Dictionary<string, string> ExtensionsMimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ ".rdf",   "application/rdf"},
			{ ".doc",   "application/msword"},
			{ ".xls",   "application/vnd.ms-excel"},
			{ ".mht",   "application/octet-stream"},
			{ ".pdf",   "application/pdf" },
			{ ".jpg",   "image/jpeg" },
			{ ".xml",   "text/xml"},
			{ ".csv",   "text/csv" }
		};

		private ResourceStreamInfo _primaryStream;
		private readonly List<ResourceStreamInfo> _secondaryStreams;

		/// <summary>
		/// Initializes a new instance of the <see cref="ResourceStreamProvider"/> class
		/// </summary>
		/// <param name="cacheSalt">Identifier that is common prefix for all report resources</param>
		/// <param name="name">Primary document name</param>
		/// <param name="urlTemplate">Template for resource url</param>
		/// <param name="streamProvider">Stream provider</param>
		public ResourceStreamProvider(string cacheSalt, string name, string urlTemplate, ICacheStreamProvider streamProvider)
		{
			// An empty template is rejected as well, with ArgumentNullException.
			if (string.IsNullOrEmpty(urlTemplate))
				throw new ArgumentNullException(nameof(urlTemplate));

			_cacheSalt = cacheSalt;
			// An empty name falls back to the cache salt, so the primary resource is named after
			// the salt plus its extension.
			_name = string.IsNullOrEmpty(name) ? cacheSalt : name;
			_urlTemplate = urlTemplate;
			_streamProvider = streamProvider;

			_secondaryStreams = new List<ResourceStreamInfo>();
		}

		/// <summary>
		/// Advanced stream description that contains additional information for report server needs
		/// </summary>
		public class ResourceStreamInfo : StreamInfo
		{
			private readonly string _cacheId;
			private readonly string _name;
			private readonly Stream _stream;

			/// <summary>
			/// Initializes a new instance of the <see cref="ResourceStreamInfo"/> class
			/// </summary>
			/// <param name="uri">URI of the resource</param>
			/// <param name="cacheId">Identifier for the storage in cache</param>
			/// <param name="name">Full name of the resource (includes extension)</param>
			/// <param name="mimeType">MIME type of the resource</param>
			/// <param name="stream">Contents of the resource</param>
			public ResourceStreamInfo(Uri uri, string cacheId, string name, string mimeType, Stream stream)
				: base(uri, mimeType)
			{
				_cacheId = cacheId;
				_name = name;
				// OpenStream returns this same wrapper every time, so once any reader closes it,
				// the cached stream is closed for all later readers while Length stays readable.
				_stream = new StreamWrapper(stream);
			}

			/// <summary>
			/// Identifier for the storage in cache.
			/// </summary>
			public string CacheId => _cacheId;

			/// <summary>
			/// Full name of the resource (includes extension).
			/// </summary>
			public string Name => _name;

			/// <summary>
			/// When overridden in a derived class, returns the data stream associated with the resource.
			/// </summary>
			/// <returns>A stream representation of the data stored in the resource</returns>
			public override Stream OpenStream()
			{
				return _stream;
			}
		}

		/// <summary>
		/// Proxy in memory stream with known length
		/// </summary>
		public class StreamWrapper : Stream
		{
			/// <summary>
			/// While open, Length reads the inner stream; the stored length is used only after
			/// Close.
			/// </summary>
			private Stream _stream;
			private long _length;
			private bool _isClosed;

			/// <summary>
			/// Initializes a new instance of the <see cref="ResourceStreamProvider.StreamWrapper"/> class
			/// </summary>
			/// <param name="stream">Source stream</param>
			public StreamWrapper(Stream stream)
			{
				_stream = stream;
				_length = 0;
				_isClosed = false;
			}

			/// <summary>
			/// When overridden in a derived class, closes the current stream and releases any
			/// resources (such as sockets and file handles) associated with the current stream. Instead of calling this
			/// method, ensure that the stream is properly disposed
			/// </summary>
			public override void Close()
			{
				if (!_isClosed)
				{
					// Length is captured before the inner stream closes, since a closed
					// MemoryStream or FileStream throws on Length. Dispose also ends up here, and
					// the flag makes repeated calls do nothing.
					_length = _stream.Length;
					_isClosed = true;
					base.Close();
					_stream.Close();
				}
			}

			/// <summary>
			/// When overridden in a derived class, gets the length in bytes of the stream
			/// </summary>
			public override long Length => _isClosed ? _length : _stream.Length;

			/// <summary>
			/// When overridden in a derived class, clears all buffers for this stream and causes any buffered
			/// data to be written to the underlying device
			/// </summary>
			public override void Flush()
			{
				_stream.Flush();
			}

			/// <summary>
			/// When overridden in a derived class, sets the position within the current stream
			/// </summary>
			/// <param name="offset">A byte offset relative to the <i>origin</i> parameter</param>
			/// <param name="origin">A value of type <see cref="T:System.IO.SeekOrigin" /> indicating the reference point used to obtain the new position</param>
			/// <returns>The new position within the current stream</returns>
			public override long Seek(long offset, SeekOrigin origin)
			{
				return _stream.Seek(offset, origin);
			}

			/// <summary>
			/// When overridden in a derived class, sets the length of the current stream
			/// </summary>
			/// <param name="value">The desired length of the current stream in bytes</param>
			public override void SetLength(long value)
			{
				_stream.SetLength(value);
			}

			/// <summary>
			/// When overridden in a derived class, reads a sequence of bytes from the current stream and advances
			/// the position within the stream by the number of bytes read
			/// </summary>
			/// <param name="buffer">An array of bytes</param>
			/// <param name="offset">The zero-based byte offset in <i>buffer</i> at which to begin storing the data read from the current stream</param>
			/// <param name="count">The maximum number of bytes to be read from the current stream</param>
			/// <returns>The total number of bytes read into the buffer</returns>
			public override int Read(byte[] buffer, int offset, int count)
			{
				return _stream.Read(buffer, offset, count);
			}

			/// <summary>
			/// When overridden in a derived class, writes a sequence of bytes to the current stream and advances
			/// the current position within this stream by the number of bytes written
			/// </summary>
			/// <param name="buffer">An array of bytes</param>
			/// <param name="offset">The zero-based byte offset in <i>buffer</i> at which to begin copying bytes to the current stream</param>
			/// <param name="count">The number of bytes to be written to the current stream</param>
			public override void Write(byte[] buffer, int offset, int count)
			{
				_stream.Write(buffer, offset, count);
			}

			/// <summary>
			/// When overridden in a derived class, gets a value indicating whether the current stream supports
			/// reading
			/// </summary>
			public override bool CanRead => _stream.CanRead;

			/// <summary>
			/// When overridden in a derived class, gets a value indicating whether the current stream supports
			/// seeking
			/// </summary>
			public override bool CanSeek => _stream.CanSeek;

			/// <summary>
			/// When overridden in a derived class, gets a value indicating whether the current stream supports
			/// writing
			/// </summary>
			public override bool CanWrite => _stream.CanWrite;

			/// <summary>
			/// When overridden in a derived class, gets or sets the position within the current stream
			/// </summary>
			public override long Position
			{
				get => _stream.Position;
				set => _stream.Position = value;
			}
		}

		private ResourceStreamInfo CreateStreamInfo(string name, string extension, string mimeType)
		{
			// The cache id uses the name without its extension: salt "abc", name "page1" and
			// extension "png" give cache id "abc\page1" and resource name "page1.png".
			var cacheId = $"{_cacheSalt}\\{name}";

			// A suggested extension without a leading dot, such as "pdf", becomes ".pdf" before
			// the lookup.
			if (!extension.StartsWith("."))
				extension = "." + extension;

			// A listed extension overrides the renderer's MIME type; the lookup ignores case, so
			// ".PDF" also maps to "application/pdf".
			if (ExtensionsMimeTypes.ContainsKey(extension))
				mimeType = ExtensionsMimeTypes[extension];

			name += extension;

			// The cache entry is created with the same resolved MIME type as the stream info.
			return new ResourceStreamInfo(ResourceUriProvider.Create(_urlTemplate, name), cacheId, name, mimeType, _streamProvider.Create(cacheId, mimeType));
		}

		/// <summary>
		/// Creates the primary stream used by the renderer.
		/// </summary>
		/// <param name="mimeType">MIME type of the stream.</param>
		/// <param name="suggestedFileExtension">Suggested file extension for the primary stream.</param>
		/// <returns>Instance of implementation-specific <see cref="T:GrapeCity.QuaveRen.Extensibility.Rendering.IO.StreamInfo" /> class</returns>
		public override GrapeCity.QuaveRen.Extensibility.Rendering.IO.StreamInfo CreatePrimaryStream(string mimeType, string suggestedFileExtension)
		{
			// Calling this again replaces the primary stream; the earlier one no longer appears in
			// Resources.
			return _primaryStream = CreateStreamInfo(_name, suggestedFileExtension, mimeType);
		}

		/// <summary>
		/// Creates any secondary stream used by the renderer.
		/// </summary>
		/// <param name="relativeName">Name of the stream relative to its owner.</param>
		/// <param name="mimeType">MIME type of the stream.</param>
		/// <param name="suggestedFileExtension">Suggested file extension for the stream.</param>
		/// <returns>Instance of implementation-specific <see cref="T:GrapeCity.QuaveRen.Extensibility.Rendering.IO.StreamInfo" /> class</returns>
		public override GrapeCity.QuaveRen.Extensibility.Rendering.IO.StreamInfo CreateSecondaryStream(string relativeName, string mimeType, string suggestedFileExtension)
		{
			var stream = CreateStreamInfo(relativeName, suggestedFileExtension, mimeType);

			// Secondary streams are kept in creation order.
			_secondaryStreams.Add(stream);

			return stream;
		}

		/// <summary>
		/// Gets information for the primary stream.
		/// </summary>
		/// <returns>Instance of implementation-specific <see cref="T:GrapeCity.QuaveRen.Extensibility.Rendering.IO.StreamInfo" /> class</returns>
		public override GrapeCity.QuaveRen.Extensibility.Rendering.IO.StreamInfo GetPrimaryStream()
		{
			return _primaryStream;
		}

		/// <summary>
		/// Gets information for all secondary streams.
		/// </summary>
		/// <returns>An array from which the secondary stream information can be obtained.</returns>
		public override GrapeCity.QuaveRen.Extensibility.Rendering.IO.StreamInfo[] GetSecondaryStreams()
		{
			// A copy is returned, so callers cannot change the stored list.
			return _secondaryStreams.ToArray();
		}

		/// <summary>
		/// Enumeration of stored resources
		/// </summary>
		public IEnumerable<ResourceStreamInfo> Resources
		{
			get
			{
				// The primary stream comes first, then the secondaries in creation order.
				if (_primaryStream != null)
					yield return _primaryStream;

				foreach (var stream in _secondaryStreams)
					yield return stream;
			}
		}
	}
}
