/*
 * Wraps one stored document record for a caller, exposing its metadata straight from the record
 * and the rights the session computed for it. The value is either the object passed at
 * construction, which triggers and export handlers read and may change, or it is deserialized from
 * the record's JSON on first access and then cached.
 */
using System;
using Newtonsoft.Json.Linq;
using TeslaDb.Common;

namespace TeslaDb.Engine
{
    /// <summary>A document handed out by a session: its record, its value and what the user may do.</summary>
    internal sealed class Envelope<T> : IDocumentEnvelope<T>
    {
        private readonly DocRecord _record;
        /// <summary>
        /// Set together with _hasValue. Once set, every read of Value returns this same object, so
        /// changes made to it through one reader are seen by later readers of this envelope.
        /// </summary>
        private T _value;
        private bool _hasValue;

        public Envelope(DocRecord record, Operations effectiveOps)
        {
            _record = record;
            EffectiveOps = effectiveOps;
            Id = new DocumentId(record.Id);
        }

        /// <summary>An envelope whose value is the given object (triggers see and may change it).</summary>
        public Envelope(DocRecord record, Operations effectiveOps, T value) : this(record, effectiveOps)
        {
            _value = value;
            _hasValue = true;
        }

        internal DocRecord Record => _record;

        public DocumentId Id { get; }

        public int Version => _record.Version;

        public DateTime Created => _record.Created;

        public string CreatedBy => _record.CreatedBy;

        public DateTime Modified => _record.Modified;

        public string ModifiedBy => _record.ModifiedBy;

        public string Comment => _record.Comment;

        public DocumentStatus Status => _record.Status;

        public Operations EffectiveOps { get; }

        public string CollectionName => _record.Collection;

        public T Value
        {
            get
            {
                // The record's JSON is deserialized only on the first read. Envelopes built with a
                // value skip this step and never read the record's JSON.
                if (!_hasValue)
                {
                    _value = Json.ToValue<T>(_record.Json);
                    _hasValue = true;
                }
                return _value;
            }
        }

        public T Document => Value;

        public override string ToString() => _record.Collection + "/" + _record.Id;
    }
}
