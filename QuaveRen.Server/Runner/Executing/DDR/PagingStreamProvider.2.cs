/*
 * Splits rendering output into chunked streams. The main pages output goes into one content stream
 * plus an index stream on the wrapped provider, and so does delayed page content when it is
 * requested. Every other name is passed straight through. CreatePrimaryStream must run first,
 * because it builds the pages builder that later page-named secondary requests reuse. Each chunk
 * is a write-only view over the shared content stream; closing it appends a "position length" line
 * to the index and reports the chunk to the tracker. Complete or Stop then tells the tracker the
 * resources are finished, and tracker transport errors are rethrown as WCF faults.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Remoting;
using QuaveRen.Server.Runner.TeslaNb;
using GrapeCity.QuaveRen.Extensibility.Rendering.IO;

namespace QuaveRen.Server.Runner.Executing.DDR
{
	/// <summary>
	/// This provider is used to create new streams for rendered report pages.
	/// Pages and delayed page content are written as chunks with an index stream,
	/// and each completed chunk is reported to the chunk tracker.
	/// </summary>
	internal class PagingStreamProvider : StreamProvider
	{
		private const string IndexMimeType = "application/vnd.ars.stream-index";
		private const string DelayedContentResourceName = "delayed_content";
		private const string PagesResourceName = "pages";
		private readonly StreamProvider _baseStreamProvider;
		private readonly ChunkTrackerFacade _chunkTracker;
		private readonly Guid _taskId;
		/// <summary>
		/// Assigned in CreatePrimaryStream, which must precede any page-named secondary request.
		/// </summary>
		private ChunkStreamBuilder _pages;
		/// <summary>
		/// Created lazily on the first delayed-content name, so it stays null for reports without
		/// any; Complete and Stop check for that.
		/// </summary>
		private ChunkStreamBuilder _delayedContent;

		public PagingStreamProvider(StreamProvider baseStreamProvider, ChunkTrackerFacade chunkTracker, Guid taskId)
		{
			if (baseStreamProvider == null) throw new ArgumentNullException(nameof(baseStreamProvider));
			if (chunkTracker == null) throw new ArgumentNullException(nameof(chunkTracker));

			_baseStreamProvider = baseStreamProvider;
			_chunkTracker = chunkTracker;
			_taskId = taskId;
		}

		public override StreamInfo CreatePrimaryStream(string mimeType, string suggestedFileExtension)
		{
			// Calling this again replaces the builder and registers a new pair of base streams.
			_pages = CreateChunkedStream(PagesResourceName, mimeType, suggestedFileExtension);
			return _pages.CreateChunk();
		}

		public override StreamInfo CreateSecondaryStream(string relativeName, string mimeType, string suggestedFileExtension)
		{
			// Names containing "_page" followed by digits anywhere in the string, such as
			// "report_page3", become the next chunk of the pages stream rather than separate
			// streams.
			Match pageMatch = PagePattern.Match(relativeName);

			if (pageMatch.Success)
			{
				return _pages.CreateChunk();
			}

			// Names containing "PageDef_" plus digits go to the delayed-content stream, which is
			// always JSON whatever type and extension were requested.
			pageMatch = PageDelayedContentPattern.Match(relativeName);

			if (pageMatch.Success)
			{
				if (_delayedContent == null)
				{
					_delayedContent = CreateChunkedStream(DelayedContentResourceName, "application/json", ".json");
				}

				return _delayedContent.CreateChunk();
			}

			// Any other name reaches the base provider with its own type and extension.
			return _baseStreamProvider.CreateSecondaryStream(relativeName, mimeType, suggestedFileExtension);
		}

		public override StreamInfo GetPrimaryStream()
		{
			// Returns the first of the base provider's secondary streams; CreatePrimaryStream
			// registers the pages content stream there before its index.
			return _baseStreamProvider.GetSecondaryStreams().FirstOrDefault();
		}

		public override StreamInfo[] GetSecondaryStreams()
		{
			// Index streams are bookkeeping, so they are filtered out by their MIME type, leaving
			// content and pass-through streams.
			return _baseStreamProvider.GetSecondaryStreams()
				.Where(s => !string.Equals(s.MimeType, IndexMimeType, StringComparison.Ordinal))
				.ToArray();
		}

		public void Complete()
		{
			try
			{
				_chunkTracker.ChunkComplete(_taskId, PagesResourceName);
				if (_delayedContent != null)
				{
					_chunkTracker.ChunkComplete(_taskId, DelayedContentResourceName);
				}
			}
			catch (CrossDomainAkkaRemoteTransportException ex)
			{
				// Rewrapping as a fault with exception detail lets the error travel back over the
				// service channel.
				throw new FaultException<ExceptionDetail>(new ExceptionDetail(ex));
			}
		}

		public void Stop()
		{
			try
			{
				// Same reporting as Complete, but marks the resources as stopped rather than
				// finished.
				_chunkTracker.StoppedChunk(_taskId, PagesResourceName);
				if (_delayedContent != null)
				{
					_chunkTracker.StoppedChunk(_taskId, DelayedContentResourceName);
				}
			}
			catch (CrossDomainAkkaRemoteTransportException ex)
			{
				throw new FaultException<ExceptionDetail>(new ExceptionDetail(ex));
			}
		}

		private ChunkStreamBuilder CreateChunkedStream(string name, string mimeType, string extension)
		{
			// The content stream keeps the requested type and extension under the given name; its
			// index gets the name plus "_index", the index MIME type and no extension, e.g.
			// "pages" and "pages_index".
			StreamInfo contentStreamInfo = _baseStreamProvider.CreateSecondaryStream(name, mimeType, extension);
			StreamInfo indexStreamInfo = _baseStreamProvider.CreateSecondaryStream(name + "_index", IndexMimeType, String.Empty);

			return new ChunkStreamBuilder(contentStreamInfo, indexStreamInfo, (chunkIndex, pos, len) => ChunkUpdate(name, chunkIndex, pos, len));
		}

		private void ChunkUpdate(string resourceName, int chunkIndex, long position, long length)
		{
			try
			{
				// The chunk length is narrowed to int for ChunkInfo.
				_chunkTracker.ChunkUpdate(_taskId, resourceName, new ChunkInfo(chunkIndex, position, (int)length));
			}
			catch (CrossDomainAkkaRemoteTransportException ex)
			{
				throw new FaultException<ExceptionDetail>(new ExceptionDetail(ex));
			}
		}

		private class ChunkStreamInfo : StreamInfo
		{
			private readonly Stream _stream;

			public ChunkStreamInfo(Uri uri, string mimeType, Stream stream)
				: base(uri, mimeType)
			{
				if (stream == null)
					throw new ArgumentNullException("stream");

				_stream = stream;
			}

			/// <summary>
			/// Hands out the same chunk stream on every call instead of opening a new one.
			/// </summary>
			public override Stream OpenStream()
			{
				return _stream;
			}
		}

		/// <summary>
		/// Write-only, non-seekable window onto the shared content stream: writes pass through, and
		/// Length and Position count only bytes added since this chunk opened.
		/// </summary>
		private class ChunkStream : Stream
		{
			private readonly Stream _underlyingStream;
			private bool _closed;
			private readonly long _initialLength;
			private readonly Action<long> _onClose;

			public ChunkStream(Stream underlyingStream, Action<long> onClose)
			{
				_underlyingStream = underlyingStream;
				_initialLength = underlyingStream.Length;
				_onClose = onClose;
			}

			public override void Close()
			{
				base.Close();
				// The flag makes repeated Close or Dispose calls report the chunk only once.
				if (_closed)
				{
					return;
				}

				_closed = true;
				_underlyingStream.Flush();

				if (_onClose != null)
				{
					// Reports the chunk's own byte count, which the builder turns into an index
					// line and a tracker update.
					_onClose(Length);
				}
			}

			public override void Flush()
			{
				_underlyingStream.Flush();
			}

			public override long Seek(long offset, SeekOrigin origin)
			{
				throw new NotSupportedException();
			}

			public override void SetLength(long value)
			{
				throw new NotSupportedException();
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				throw new NotSupportedException();
			}

			public override void Write(byte[] buffer, int offset, int count)
			{
				_underlyingStream.Write(buffer, offset, count);
			}

			public override bool CanRead
			{
				get { return false; }
			}

			public override bool CanSeek
			{
				get { return false; }
			}

			public override bool CanWrite
			{
				get { return _underlyingStream.CanWrite; }
			}

			public override long Length
			{
				// If the content stream held 1000 bytes when this chunk opened and 250 were
				// written since, this returns 250.
				get { return _underlyingStream.Length - _initialLength; }
			}

			public override long Position
			{
				get { return _underlyingStream.Position - _initialLength; }
				set { throw new NotSupportedException(); }
			}
		}

		/// <summary>
		/// Owns one content stream and its index writer for a whole resource and hands out chunks
		/// over it one at a time.
		/// </summary>
		private class ChunkStreamBuilder
		{
			private readonly StreamInfo _contentStreamInfo;
			private readonly Stream _contentStream;
			private readonly StreamWriter _indexStreamWriter;
			private readonly Action<int, long, long> _chunkReady;
			private bool _opened;
			private int _chunksCount;

			public ChunkStreamBuilder(StreamInfo contentStreamInfo, StreamInfo indexStream, Action<int, long, long> chunkReady)
			{
				if (contentStreamInfo == null) throw new ArgumentNullException(nameof(contentStreamInfo));
				if (indexStream == null) throw new ArgumentNullException(nameof(indexStream));
				if (chunkReady == null) throw new ArgumentNullException(nameof(chunkReady));

				_contentStreamInfo = contentStreamInfo;
				_contentStream = _contentStreamInfo.OpenStream();
				_indexStreamWriter = new StreamWriter(indexStream.OpenStream());
				_chunkReady = chunkReady;
			}

			public ChunkStreamInfo CreateChunk()
			{
				// Chunk indexes are zero-based and rise by one per call: the first chunk is 0, the
				// next 1.
				var stream = CreateChunkStream(_chunksCount);
				_chunksCount++;
				return new ChunkStreamInfo(_contentStreamInfo.Uri, _contentStreamInfo.MimeType, stream);
			}

			private Stream CreateChunkStream(int chunkIndex)
			{
				// Only one chunk may be open at once, since all chunks write to the same stream;
				// the close callback clears the flag.
				if (_opened)
				{
					throw new InvalidOperationException("Partial stream already opened");
				}

				_opened = true;

				// The start offset is captured now so the index records where the chunk begins. A
				// chunk opened at position 1000 that receives 250 bytes gives the index line "1000
				// 250" and a tracker update for offset 1000, length 250.
				var position = _contentStream.Position;
				return new ChunkStream(_contentStream, length =>
				{
					WriteIndex(position, length);
					if (_chunkReady != null)
					{
						_chunkReady(chunkIndex, position, length);
					}

					_opened = false;
				});
			}

			private void WriteIndex(long position, long length)
			{
				// Flushing after each line makes every completed chunk's entry reach the index
				// stream at once.
				_indexStreamWriter.WriteLine("{0} {1}", position.ToString(), length.ToString());
				_indexStreamWriter.Flush();
			}
		}

		private static readonly Regex PagePattern = new Regex(@"_page(?<reportStream>\d+)");
		private static readonly Regex PageDelayedContentPattern = new Regex(@"PageDef_(?<index>\d+)");
	}
}
