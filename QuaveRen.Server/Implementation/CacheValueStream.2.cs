/*
 * Holds a cached value as a byte array plus string metadata, with custom serialization through
 * GetObjectData and a matching protected constructor. The public constructor requires a MIME type
 * and seeds it into the metadata. GetObjectData writes every metadata pair as its own entry, plus
 * the bytes under Value when present. The protected constructor reads the entries back by name.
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
            // Putting the MIME type in the dictionary lets GetObjectData emit it as an ordinary
            // metadata entry, which the deserializing constructor recognises by its name.
            _metaData = new Dictionary<string, string>(1) { { "MimeType", _mimeType } };
            _value = value;
        }

        protected CacheValueStream(SerializationInfo info, StreamingContext context)
        {
            _metaData = new Dictionary<string, string>(1);

            var en = info.GetEnumerator();
            while (en.MoveNext())
            {
                var entry = en.Current;
                if (entry.Name == "Value")
                {
                    // Value is written only when non-null, so a missing entry leaves _value null
                    // and the Value property then yields Stream.Null.
                    _value = (byte[])entry.Value;
                }
                else if (entry.Name == "MimeType")
                {
                    _mimeType = entry.Value.ToString();
                    _metaData["MimeType"] = _mimeType;
                }
                else
                {
                    // Every other entry becomes metadata through ToString, so metadata round-trips
                    // as strings.
                    _metaData[entry.Name] = entry.Value.ToString();
                }
            }
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            foreach (var item in _metaData)
            {
                info.AddValue(item.Key, item.Value);
            }

            if (_value != null)
            {
                info.AddValue("Value", _value);
            }
        }

        public string MimeType
        {
            get { return _mimeType; }
        }

        public Stream Value
        {
            // Each read wraps the same byte array in a fresh MemoryStream, so every caller gets
            // its own position starting at zero.
            get { return _value == null ? Stream.Null : new MemoryStream(_value); }
        }

        public IDictionary<string, string> MetaData
        {
            // The dictionary itself is returned, so entries callers add or change are what
            // GetObjectData later writes.
            get { return _metaData; }
        }
    }
}
