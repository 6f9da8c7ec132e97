/*
 * Serializable description of one produced resource: its name, MIME type, URI, cache id and a
 * metadata dictionary keyed by ResourceInfoMetadataKey, all fixed at construction.
 */
using System;
using System.Collections.Generic;

namespace QuaveRen.Server.Runner.Executing
{
	[Serializable]
	internal class ResourceInfo
	{
		private readonly string _name;
		private readonly string _mimeType;
		private readonly string _uri;
		private readonly string _cacheId;
		private readonly IDictionary<ResourceInfoMetadataKey, object> _metadata;

		public ResourceInfo(string name, string mimeType, string uri, string cacheId)
			: this(name, mimeType, uri, cacheId, null)
		{}

		public ResourceInfo(string name, string mimeType, string uri, string cacheId, IDictionary<ResourceInfoMetadataKey, object> metadata)
		{
			// Name and uri may be empty but not null, while mimeType and cacheId must be
			// non-empty.
			if (name == null)
				throw new ArgumentNullException(nameof(name));

			if (string.IsNullOrEmpty(mimeType))
				throw new ArgumentException(nameof(mimeType));

			if (uri == null)
				throw new ArgumentNullException(nameof(uri));

			if (string.IsNullOrEmpty(cacheId))
				throw new ArgumentException(nameof(cacheId));

			_name = name;
			_mimeType = mimeType;
			_uri = uri;
			_cacheId = cacheId;
			// Missing metadata becomes an empty dictionary, so Metadata is never null. A
			// dictionary passed in is kept by reference, so later changes to it show through.
			_metadata = metadata ?? new Dictionary<ResourceInfoMetadataKey, object>();
		}

		public string Name
		{
			get { return _name; }
		}

		public string MimeType
		{
			get { return _mimeType; }
		}

		public string Uri
		{
			get { return _uri; }
		}

		public string CacheId
		{
			get { return _cacheId; }
		}

		public IDictionary<ResourceInfoMetadataKey, object> Metadata
		{
			get { return _metadata; }
		}
	}
}
