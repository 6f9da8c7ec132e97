/*
 * Holds a value received from the remote cache: a private copy of its metadata and the content
 * stream exactly as given.
 */
using System;
using System.IO;
using System.Collections.Generic;

using QuaveRen.Server.Caching;

namespace QuaveRen.Server.Runner.Caching
{
    internal class RemoteCacheValue : ICacheValue
    {
        /// <summary>
        /// The constructor replaces this initial dictionary with a copy of the caller's metadata.
        /// </summary>
        private readonly IDictionary<string, string> _metaData = new Dictionary<string, string>();

        public RemoteCacheValue(IDictionary<string, string> metaData, Stream value)
        {
            if (metaData == null)
            {
                throw new ArgumentNullException("metaData");
            }
            
            _metaData = new Dictionary<string, string>(metaData);
            Value = value;
        }

        public string MimeType
        {
            get
            {
                // Throws KeyNotFoundException when the metadata has no MimeType entry.
                return _metaData["MimeType"];
            }
        }

        /// <summary>
        /// A null stream is accepted and returned as null.
        /// </summary>
        public Stream Value { get; private set; }

        public IDictionary<string, string> MetaData
        {
            get
            {
                return _metaData;
            }
        }
    }
}
