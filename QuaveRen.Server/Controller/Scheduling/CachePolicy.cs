/*
 * Wraps an optional stored cache policy row so callers can either edit that row in place or
 * replace it with another ICachePolicy, and Save writes the result. In storage mode, Priority goes
 * to the row and Expiration to a rule built from the row. Once a value is assigned, both
 * properties pass through to that value instead. Save updates the existing row, deletes it when no
 * policy remains, or adds a new row when only an assigned value exists.
 */
using QuaveRen.Server.Caching;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Controller.Data;

namespace QuaveRen.Server.Controller.Scheduling
{
    internal class CachePolicy : ICachePolicy
    {
        private QuaveRen.Server.Controller.Data.CachePolicy _storage;
        private ICachePolicy _value;

        private bool _useStorage;
        private ExpirationRule _expiration;

        /// <summary>
        /// A null row leaves storage mode off, so Value reads as null and Save does nothing until a
        /// value is assigned.
        /// </summary>
        public CachePolicy(QuaveRen.Server.Controller.Data.CachePolicy storage)
        {
            _storage = storage;
            UseStorage = _storage != null;
        }
        
        public ICachePolicy Value
        {
            get { return _value ?? (UseStorage ? this : null); }
            set
            {
                // Assigning null also ends storage mode, so Value then reads as null and a later
                // Save deletes an existing row.
                UseStorage = false;
                _value = value;
            }
        }

        private bool UseStorage
        {
            get { return _useStorage; }
            set
            {
                _useStorage = value;
                // The rule is rebuilt from the row's two fields on every switch into storage mode
                // and dropped when leaving it.
                _expiration = _useStorage ? new ExpirationRule(_storage.AbsoluteExpirationAppendage, _storage.SlidingExpiration) : null;
            }
        }

        #region Implementation of ICachePolicy

        public CacheItemPriority Priority
        {
            get { return _value != null ? _value.Priority : (UseStorage ? _storage.Priority : default(CacheItemPriority)); }
            set
            {
                if (_value != null) _value.Priority = value;
                else if (UseStorage) _storage.Priority = value;
            }
        }

        public IExpirationRule Expiration
        {
            get { return _value != null ? _value.Expiration : _expiration; }
            set
            {
                // In storage mode a rule that is not an ExpirationRule is kept as null, and Save
                // then leaves the row's expiration fields unchanged.
                if (_value != null) _value.Expiration = value;
                else if (UseStorage) _expiration = value as ExpirationRule;
            }
        }

        #endregion

        public void Save(ScheduleDataContext dc, QuaveRen.Server.Controller.Data.Policy policy)
        {
            if (_storage != null)
            {
                var storage = dc.CachePolicies.Find(_storage.Id);
                if (storage == null)
                {
                    // When the row is no longer found in this context, nothing is written and
                    // policy keeps its current reference.
                    return;
                }
                
                if (UseStorage)
                {
                    CopyExpiration(_expiration);
                    dc.ApplyCachePolicyChanges(_storage);
                    policy.CachePolicy = storage;
                }
                else if (_value != null)
                {
                    CopyValue();
                    dc.ApplyCachePolicyChanges(_storage);
                    policy.CachePolicy = storage;
                }
                else
                {
                    policy.CachePolicy = null;
                    dc.CachePolicies.Remove(storage);
                }
            }
            else if (_value != null)
            {
                _storage = new QuaveRen.Server.Controller.Data.CachePolicy();
                CopyValue();
                dc.CachePolicies.Add(_storage);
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
            if (rule == null)
            {
                return;
            }
            // Each nullable value is stored as its tick count, and a null stays null.
            _storage.AbsoluteExpirationAppendage = rule.AbsoluteExpirationAppendage != null ? rule.AbsoluteExpirationAppendage.Value.Ticks : (long?)null;
            _storage.SlidingExpiration = rule.SlidingExpiration != null ? rule.SlidingExpiration.Value.Ticks : (long?)null;
        }
    }
}
