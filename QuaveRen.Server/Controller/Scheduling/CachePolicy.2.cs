/*
 * Presents a cache policy backed either by a stored Data.CachePolicy row or by a replacement
 * ICachePolicy assigned through Value, and writes the chosen state back to the data context. While
 * no replacement is set, Priority reads and writes go to the row, and Expiration goes to an
 * ExpirationRule built from it. Once Value is assigned, both properties delegate to the
 * replacement. Save then updates, deletes or creates the row to match.
 */
using QuaveRen.Server.Caching;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Controller.Scheduling
{
    internal class CachePolicy: ICachePolicy
    {
        private Data.CachePolicy _storage;
        private ICachePolicy _value;
        /// <summary>
        /// Set to true when a row is supplied, and set back to false for good once Value is
        /// assigned.
        /// </summary>
        private bool _useStorage;
        private ExpirationRule _epiration;

        public CachePolicy(Data.CachePolicy storage)
        {
            _storage = storage;
            UseStorage = _storage != null;
        }

        /// <summary>
        /// Reading returns the replacement if one is set, otherwise this object when it is backed
        /// by storage, otherwise null. Assigning any value, including null, detaches the object
        /// from storage, and Save treats a null assignment as a request to delete the row.
        /// </summary>
        public ICachePolicy Value
        {
            get => _value ?? (UseStorage ? this : null as ICachePolicy);
            set
            {
                UseStorage = false;
                _value = value;
            }
        }

        private bool UseStorage
        {
            get => _useStorage;
            set
            {
                _useStorage = value;
                // Turning storage on builds the expiration from the row's stored values, and
                // turning it off drops that expiration.
                _epiration = _useStorage ? new ExpirationRule(_storage.AbsoluteExpirationAppendage,
                                            _storage.SlidingExpiration) : null;
            }
        }

        public CacheItemPriority Priority
        {
            get => _value == null ? (UseStorage ? _storage.Priority : default(CacheItemPriority)) : _value.Priority;
            set
            {
                if (_value != null)
                    _value.Priority = value;
                else if (UseStorage)
                    _storage.Priority = value;
            }
        }

        public IExpirationRule Expiration
        {
            get => _value == null ? _epiration : _value.Expiration;
            set
            {
                if (_value != null)
                    _value.Expiration = value;
                else if(UseStorage)
                    _epiration = value as ExpirationRule;
            }
        }

        public void Save(ScheduleDataContext dc, Data.Policy policy)
        {
            if (_storage != null)
            {
                // If the context cannot find the existing row by its key, nothing is saved.
                if(!dc.TryGetObjectByKey(_storage.EntityKey, out object cp))
                    return;

                if (UseStorage)
                {
                    // In storage mode, the possibly edited expiration is written back to the row
                    // before the row's changes are applied.
                    CopyExpiration(_epiration);
                    dc.ApplyCachePolicyChanges(_storage);
                }
                else
                {
                    if (_value != null)
                    {
                        CopyValue();
                        dc.ApplyCachePolicyChanges(_storage);
                    }
                    else
                    {
                        policy.CachePolicy = null;
                        dc.DeleteObject(cp);
                    }
                }
            }
            else if (_value != null)
            {
                // With no existing row, a replacement value causes a new row to be created,
                // filled, added to the context and linked to the data policy.
                _storage = new Data.CachePolicy();
                CopyValue();
                dc.AddToCachePolicies(_storage);
                policy.CachePolicy = _storage;
            }
        }

        private void CopyValue()
        {
            _storage.Priority = _value.Priority;
            CopyExpiration(_value.Expiration as ExpirationRule);
        }

        private void CopyExpiration(ExpirationRule rule)
        {
            // A null rule leaves the row's expiration columns untouched.
            if (rule == null)
                return;
            // Spans are stored as tick counts, and a null span stays null.
            _storage.AbsoluteExpirationAppendage = rule.AbsoluteExpirationAppendage?.Ticks;
            _storage.SlidingExpiration = rule.SlidingExpiration?.Ticks;
        }
    }
}
