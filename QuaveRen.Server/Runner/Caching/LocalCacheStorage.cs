/*
 * Stores cache content as files with random names in the configured cache directory.
 * RequestCacheValue hands out a writable value whose file is created on first access to its
 * stream. EnsureLocalValue turns that value, or any other, into a read-only value that loads the
 * file on every read, and RemoveCacheValue deletes the file. Initialize deletes the files left in
 * the directory, so it has to run before values are created. Errors while deleting or reading
 * files are swallowed, so a missing or locked file shows up as null content rather than an
 * exception.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Security.Permissions;

using QuaveRen.Server.Caching;
using QuaveRen.Server.Runner.Resources;

namespace QuaveRen.Server.Runner.Caching
{
    /// <summary>
    /// The assert lets callers with narrower file permissions still trigger these file operations.
    /// </summary>
    [FileIOPermission(SecurityAction.Assert, Unrestricted = true)]
    internal class LocalCacheStorage : ILocalCacheStorage
    {
        #region ILocalCacheStorage Members

        /// <summary>
        /// Files are deleted in parallel, a file that cannot be deleted is left silently, and
        /// subdirectories are untouched.
        /// </summary>
        public void Initialize()
        {
            // clean up after previous run
            Parallel.ForEach(Directory.GetFiles(Settings.CacheDirectory.FullName), cacheFile =>
            {
                try
                {
                    File.Delete(cacheFile);
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Requests cache value.
        /// </summary>
        /// <param name="mimeType">The resource mime type.</param>
        public ICacheValue RequestCacheValue(string mimeType)
        {
            // The mime type is kept as the MimeType metadata entry, which LocalCache's ranged Get
            // reads back.
            var metaData = new Dictionary<string, string> { { "MimeType", mimeType } };
            return new WritableCacheValue(CreateUniqueFilePath(), metaData);
        }

        public void RemoveCacheValue(ICacheValue cacheValue)
        {
            // Only values of this storage's own type are handled; any other value is ignored.
            var localCacheValue = cacheValue as LocalCacheValue;
            if (localCacheValue == null)
            {
                return;
            }

            string filePath = localCacheValue.FilePath;
            try
            {
                // A file that is already gone needs nothing further.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Three cases: a writable value is re-wrapped over the same file with its metadata, a
        /// local value is returned unchanged, and anything else has its content copied into a new
        /// file.
        /// </summary>
        public ICacheValue EnsureLocalValue(ICacheValue value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            var writableCacheValue = value as WritableCacheValue;
            if (writableCacheValue != null)
            {
                // The writable value's stream stays open. The new value opens the file separately
                // on each read, which both sides' read/write/delete sharing permits.
                return new LocalCacheValue(writableCacheValue.FilePath, value.MetaData);
            }

            if (value is LocalCacheValue)
            {
                return value;
            }

            return new LocalCacheValue(CreateUniqueFilePath(), value);
        }

        #endregion

        [Serializable]
        [FileIOPermission(SecurityAction.Assert, Unrestricted = true)]
        private class LocalCacheValue : ICacheValue
        {
            private readonly IDictionary<string, string> _metaData;

            private readonly string _filePath;

            public LocalCacheValue(string filePath, IDictionary<string, string> metaData)
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    throw new ArgumentNullException("filePath");
                }

                if (metaData == null)
                {
                    throw new ArgumentNullException("metaData");
                }

                _filePath = filePath;
                // The metadata is copied, so later changes to the caller's dictionary do not reach
                // this value.
                _metaData = new Dictionary<string, string>(metaData);
            }

            /// <summary>
            /// Copies the source's content into filePath. When the source has no content, no file
            /// is created and later reads of Value return null.
            /// </summary>
            public LocalCacheValue(string filePath, ICacheValue cacheValue)
                : this(filePath, cacheValue.MetaData)
            {
                var dataStream = cacheValue.Value;
                if (dataStream == null)
                {
                    return;
                }

                // The source stream is copied from its current position.
                using (FileStream fs = new FileInfo(filePath).OpenWrite())
                {
                    dataStream.CopyTo(fs);
                }
            }

            public string FilePath
            {
                get
                {
                    return _filePath;
                }
            }

            public IDictionary<string, string> MetaData
            {
                get
                {
                    return _metaData;
                }
            }

            public virtual Stream Value
            {
                get
                {
                    // Each read loads the whole file into a new MemoryStream, giving the caller
                    // its own seekable copy without keeping the file open; any error gives null.
                    if (!File.Exists(_filePath))
                    {
                        return null;
                    }

                    try
                    {
                        using (var fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        {
                            // A 0-byte file gives an empty stream rather than null.
                            var buffer = new byte[fs.Length];
                            fs.Read(buffer, 0, buffer.Length);
                            return new MemoryStream(buffer);
                        }
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
            }
        }

        [Serializable]
        [FileIOPermission(SecurityAction.Assert, Unrestricted = true)]
        private class WritableCacheValue : LocalCacheValue
        {
            private FileStream _fileStream;

            public WritableCacheValue(string filePath, IDictionary<string, string> metaData)
                : base(filePath, metaData)
            {
            }

            public override Stream Value
            {
                get
                {
                    // On first access the file is created, replacing any existing file, and the
                    // same open stream is returned on every later access; it stays open until a
                    // caller closes it, as CacheStreamProvider.Dispose does.
                    return _fileStream ??
                        (_fileStream = new FileStream(FilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete));
                }
            }
        }

        /// <summary>
        /// The N format gives a 32-digit hexadecimal name with no dashes.
        /// </summary>
        private static string CreateUniqueFilePath()
        {
            return Path.Combine(Settings.CacheDirectory.FullName, Guid.NewGuid().ToString("N"));
        }
    }
}
