/*
 * Splits rendering output into chunked resources so pages can be consumed while rendering
 * continues. The primary stream, and each secondary stream whose name contains "_page" plus
 * digits, become consecutive chunks of one "pages" resource. Names containing "PageDef_" plus
 * digits become chunks of a lazily created "delayed_content" JSON resource, and every other name
 * passes through to the wrapped provider. Each chunked resource writes its bytes into one content
 * stream. When a chunk stream closes, its offset and length are appended to a companion index
 * stream and reported to the chunk tracker. Complete or Stop then tells the tracker the resources
 * are finished or abandoned.
 */
using System;
using System.Linq;
using System.IO;
using System.ServiceModel;
using System.Text.RegularExpressions;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Remoting;
using QuaveRen.Server.Runner.TeslaNb;
using GrapeCity.QuaveRen.Extensibility.Rendering.IO;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal class PagingStreamProvider : StreamProvider
    {
        /// <summary>
        /// Neither pattern is anchored, so each matches anywhere in the name; "report_page12"
        /// counts as a page.
        /// </summary>
        private static readonly Regex PagePattern = new Regex(@"_page(?<reportStream>\d+)");
        private static readonly Regex PageDelayedContentPattern = new Regex(@"PageDef_(?<index>\d+)");
        /// <summary>
        /// Index streams are tagged with this MIME type so GetSecondaryStreams can leave them out.
        /// </summary>
        private const string IndexMimeType = "application/vnd.ars.stream-index";
        private const string DelayedContentResourceName = "delayed_content";
        private const string PagesResourceName = "pages";

        private readonly StreamProvider _baseStreamProvider;
        private readonly ChunkTrackerFacade _chunkTracker;
        private readonly Guid _taskId;

        private ChunkStreamBuilder _pages;
        private ChunkStreamBuilder _delayedContent;

        public PagingStreamProvider(StreamProvider baseStreamProvider, ChunkTrackerFacade chunkTracker, Guid taskId)
        {
            if (baseStreamProvider == null)
                throw new ArgumentNullException("baseStreamProvider");

            if (chunkTracker == null)
                throw new ArgumentNullException("chunkTracker");

            _baseStreamProvider = baseStreamProvider;
            _chunkTracker = chunkTracker;
            _taskId = taskId;
        }

        public override StreamInfo CreatePrimaryStream(string mimeType, string suggestedFileExtension)
        {
            // This must run before any "_page" secondary stream is requested, because those calls
            // reuse _pages and would otherwise dereference null.
            _pages = CreateChunkedStream(PagesResourceName, mimeType, suggestedFileExtension);

            return _pages.CreateChunk();
        }

        public override StreamInfo CreateSecondaryStream(string relativeName, string mimeType, string suggestedFileExtension)
        {
            // Page names are tested first, so a name matching both patterns becomes a page chunk.
            if (PagePattern.Match(relativeName).Success)
            {
                return _pages.CreateChunk();
            }

            if (PageDelayedContentPattern.Match(relativeName).Success)
            {
                // The delayed-content resource and its index are created only on the first such
                // request, which is why Complete and Stop check it for null.
                if (_delayedContent == null)
                {
                    _delayedContent = CreateChunkedStream(DelayedContentResourceName, "application/json", ".json");
                }
                return _delayedContent.CreateChunk();
            }

            return _baseStreamProvider.CreateSecondaryStream(relativeName, mimeType, suggestedFileExtension);
        }

        public override StreamInfo GetPrimaryStream()
        {
            // Returns the wrapped provider's first secondary stream, or null when it has none.
            return _baseStreamProvider.GetSecondaryStreams().FirstOrDefault();
        }

        public override StreamInfo[] GetSecondaryStreams()
        {
            // The ordinal MIME type comparison drops every index stream, leaving the content
            // resources and the passed-through streams.
            return
                _baseStreamProvider.GetSecondaryStreams().Where(s => !string.Equals(s.MimeType, IndexMimeType, StringComparison.Ordinal)).ToArray();
        }

        public void Complete()
        {
            try
            {
                // The pages resource is always reported; delayed content is reported only if it
                // was ever created.
                _chunkTracker.ChunkComplete(_taskId, PagesResourceName);

                if (_delayedContent != null)
                {
                    _chunkTracker.ChunkComplete(_taskId, DelayedContentResourceName);
                }
            }
            catch (CrossDomainAkkaRemoteTransportException exc)
            {
                // Remote transport failures are rethrown as WCF faults carrying the exception
                // detail; Stop and ChunkUpdate do the same.
                throw new FaultException<ExceptionDetail>(new ExceptionDetail(exc));
            }
        }

        public void Stop()
        {
            try
            {
                _chunkTracker.StoppedChunk(_taskId, PagesResourceName);

                if (_delayedContent != null)
                {
                    _chunkTracker.StoppedChunk(_taskId, DelayedContentResourceName);
                }
            }
            catch (CrossDomainAkkaRemoteTransportException exc)
            {
                throw new FaultException<ExceptionDetail>(new ExceptionDetail(exc));
            }
        }

        private ChunkStreamBuilder CreateChunkedStream(string name, string mimeType, string extension)
        {
            // Each resource gets two secondary streams: content under the given name and its index
            // under name + "_index". The callback captures the name so tracker updates say which
            // resource a chunk belongs to.
            var contentStreamInfo = _baseStreamProvider.CreateSecondaryStream(name, mimeType, extension);
            var indexStream = _baseStreamProvider.CreateSecondaryStream(name + "_index", IndexMimeType, "");

            return new ChunkStreamBuilder(contentStreamInfo, indexStream,
                                          (chunkIndex, pos, len) => ChunkUpdate(name, chunkIndex, pos, len));
        }

        private void ChunkUpdate(string resourceName, int chunkIndex, long position, long length)
        {
            try
            {
                // ChunkInfo takes the length as an int, so the long length is narrowed here.
                _chunkTracker.ChunkUpdate(_taskId, resourceName, new ChunkInfo(chunkIndex, position, (int)length));
            }
            catch (CrossDomainAkkaRemoteTransportException exc)
            {
                throw new FaultException<ExceptionDetail>(new ExceptionDetail(exc));
            }
        }

        /// <summary>
        /// Lays chunks back to back in one content stream and allows only one chunk open at a time.
        /// The content and index streams are opened in the constructor and stay open for the
        /// builder's lifetime.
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
                if (contentStreamInfo == null)
                    throw new ArgumentNullException("contentStreamInfo");

                if (indexStream == null)
                    throw new ArgumentNullException("indexStream");

                if (chunkReady == null)
                    throw new ArgumentNullException("chunkReady");

                _contentStreamInfo = contentStreamInfo;
                _contentStream = _contentStreamInfo.OpenStream();
                _indexStreamWriter = new StreamWriter(indexStream.OpenStream());
                _chunkReady = chunkReady;
            }

            public ChunkStreamInfo CreateChunk()
            {
                // The index is the count before incrementing, so the first chunk is 0 and the
                // second is 1.
                var streamInfo = CreateChunkStream(_chunksCount);
                _chunksCount++;

                // Every chunk shares the content resource's URI and MIME type; only the stream
                // behind it differs.
                return new ChunkStreamInfo(_contentStreamInfo.Uri, _contentStreamInfo.MimeType, streamInfo);
            }

            private Stream CreateChunkStream(int chunkIndex)
            {
                // A chunk must be closed before the next is created; asking for a second one while
                // one is open throws.
                if (_opened)
                    throw new InvalidOperationException("Partial stream already opened");

                _opened = true;

                // The start offset is captured now, so the index entry records where the chunk's
                // bytes begin; for example, with 4096 bytes already present and 1000 written, the
                // line is "4096 1000".
                var position = _contentStream.Position;

                return new ChunkStream(_contentStream, length =>
                                                           {
                                                               WriteIndex(position, length);

                                                               if (_chunkReady != null)
                                                               {
                                                                   _chunkReady(chunkIndex, position, length);
                                                               }

                                                               // The flag is cleared last, so the next chunk can
                                                               // only open after the index and the tracker have
                                                               // been updated.
                                                               _opened = false;
                                                           });
            }

            private void WriteIndex(long position, long length)
            {
                _indexStreamWriter.WriteLine("{0} {1}", position.ToString(), length.ToString());
                // Flushing after every line makes each entry visible in the index stream as soon
                // as its chunk closes.
                _indexStreamWriter.Flush();
            }
        }

        /// <summary>
        /// Returns the same already-open chunk stream on every OpenStream call instead of opening a
        /// new one.
        /// </summary>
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

            public override Stream OpenStream()
            {
                return _stream;
            }
        }

        /// <summary>
        /// A write-only, non-seekable view over the shared content stream. It appends to that
        /// stream and measures only what was written since the view was created.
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
                // The underlying length at creation is the baseline; if it was 4096 and 1000 bytes
                // are then written, Length reports 1000.
                _initialLength = underlyingStream.Length;
                _onClose = onClose;
            }

            public override void Close()
            {
                base.Close();

                // Stream.Dispose also calls Close, so this guard keeps the flush and callback from
                // running twice when a chunk is both closed and disposed.
                if (_closed)
                    return;

                _closed = true;
                _underlyingStream.Flush();

                if (_onClose != null)
                {
                    // The callback receives the number of bytes written through this chunk.
                    _onClose(Length);
                }
            }

            public override void Flush()
            {
                _underlyingStream.Flush();
            }

            public override bool CanRead { get { return false; } }

            public override bool CanSeek { get { return false; } }

            public override bool CanWrite { get { return _underlyingStream.CanWrite; } }

            public override long Length { get { return _underlyingStream.Length - _initialLength; } }

            public override long Position
            {
                // Position is measured from the same baseline as Length.
                get { return _underlyingStream.Position - _initialLength; }
                set { throw new NotSupportedException(); }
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
                // Writes go straight to the shared stream at its current position; nothing is
                // buffered here.
                _underlyingStream.Write(buffer, offset, count);
            }
        }
    }
}
