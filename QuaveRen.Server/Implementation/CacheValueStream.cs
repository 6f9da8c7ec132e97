/*
 * Holds a cached payload as a byte array, together with a MIME type and a string metadata
 * dictionary, and handles its own serialization. GetObjectData writes each metadata pair, and also
 * a "Value" entry when bytes are present. The protected constructor reads those entries back by
 * name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using QuaveRen.Server.Caching;

namespace QuaveRen.Server.Implementation
{
	[Serializable]
	public class CacheValueStream : ICacheValue
	{
		private readonly string _mimeType;
		private readonly IDictionary<string, string> _metaData;
		private readonly byte[] _value;

		public CacheValueStream(string mimeType, byte[] value)
		{
			if (mimeType == null)
				throw new ArgumentNullException("mimeType");
			_mimeType = mimeType;
			// The metadata starts with the MIME type, so it is serialized as an ordinary metadata
			// entry. Later edits made through MetaData are what GetObjectData writes.
			_metaData = new Dictionary<string, string> { { "MimeType", _mimeType } };
			_value = value;
		}

		protected CacheValueStream(SerializationInfo info, StreamingContext context)
		{
			_metaData = new Dictionary<string, string>();
			// Entries are routed by name. "Value" restores the bytes, "MimeType" restores both the
			// field and its metadata entry, and any other name becomes metadata.
			foreach (var entry in info)
			{
				if (entry.Name == "Value")
					_value = (byte[])entry.Value;
				else if (entry.Name == "MimeType")
				{
					_mimeType = entry.Value.ToString();
					_metaData["MimeType"] = _mimeType;
				}
				else
					_metaData[entry.Name] = entry.Value.ToString();
			}
		}

		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			foreach (var pair in _metaData)
				info.AddValue(pair.Key, pair.Value);
			if (_value != null)
				info.AddValue("Value", _value);
		}

		public string MimeType
		{
			get { return _mimeType; }
		}

		public Stream Value
		{
			// Each read returns a new MemoryStream over the same array. A null payload gives
			// Stream.Null instead.
			get { return _value != null ? new MemoryStream(_value) : Stream.Null; }
		}

		public IDictionary<string, string> MetaData
		{
			get { return _metaData; }
		}
	}
}
