/*
 * Caches user data per token in memory, with an age limit and an estimated byte budget. Each token
 * maps to a Slot stamped with its insertion time. A second dictionary keyed by user name keeps a
 * reference count and one UserData, so tokens of the same user with equal data share a single
 * object. Add and Remove keep the estimated size in step, and Add runs Cleanup when the budget is
 * exceeded. Expiry counts from insertion, because Get never refreshes a slot's time.
 */
using System;
using System.Collections.Generic;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Provider
{
    internal sealed class UserDataCache
    {
        private readonly TimeSpan _expiration;
        private readonly int _maxSize;
        private readonly Dictionary<string, Slot> _byToken = new Dictionary<string, Slot>();
        /// <summary>
        /// For each user name, the number of token slots that refer to the user and the UserData
        /// those slots share.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<int, UserData>> _recentData = new Dictionary<string, KeyValuePair<int, UserData>>();
        private int _currentSize;

        public UserDataCache(TimeSpan expiration, int maxSize)
        {
            _expiration = expiration;
            _maxSize = maxSize;
        }

        /// <summary>
        /// Defaults: entries expire after one day, and the size budget is 50 * 1024 * 1024 =
        /// 52,428,800 estimated bytes.
        /// </summary>
        public UserDataCache()
            : this(TimeSpan.FromDays(1), 50 * 1024 * 1024)
        {
        }

        public int Count { get { return _byToken.Count; } }

        public int Size { get { return _currentSize; } }

        public UserData Get(string token)
        {
            if (string.IsNullOrEmpty(token))
                return null;

            Slot slot;
            if (!_byToken.TryGetValue(token, out slot))
                return null;
            // An expired slot is evicted on read, so Get can shrink Count and Size.
            if (slot.IsExpired(_expiration))
            {
                Remove(token);
                return null;
            }
            return slot.Data;
        }

        /// <summary>
        /// Rejects an empty token, null data, or data with no user name. A token that is already
        /// present is left as it is and keeps its first data.
        /// </summary>
        public void Add(string token, UserData data)
        {
            if (string.IsNullOrEmpty(token))
                throw new ArgumentNullException("token");

            if (data == null)
                throw new ArgumentNullException("data");

            if (string.IsNullOrEmpty(data.User))
                throw new ArgumentException("User name is not specified.", "data");

            // Try to find slot with same token.
            if (_byToken.ContainsKey(token))
                return;

            // Update size.
            var sizeChange = (token.Length * sizeof(char));

            // Add or replace data from recent cache.
            KeyValuePair<int, UserData> tuple;
            // Size example: token "abc" for new user "bob" with a data Size of 40 adds 6 + 6 + 40
            // + 4 + 8 = 64. A second token "abd" with equal data adds 6 + IntPtr.Size + 8, which
            // is 22 in a 64-bit process, and reuses the stored object. Unequal data adds its full
            // Size and replaces the shared entry, and the count still goes up.
            if (_recentData.TryGetValue(data.User, out tuple))
            {
                // If data are same, link tuple to cached data.
                if (Equals(data, tuple.Value))
                {
                    data = tuple.Value;
                    sizeChange += IntPtr.Size;
                }
                else
                {
                    sizeChange += data.Size;
                }
                _recentData[data.User] = new KeyValuePair<int, UserData>(tuple.Key + 1, data);
            }
            else
            {
                sizeChange += data.User.Length * sizeof(char);
                sizeChange += data.Size;
                sizeChange += (sizeof(int) * 1);
                _recentData[data.User] = new KeyValuePair<int, UserData>(1, data);
            }

            // Define size of the object
            sizeChange += 8;

            // Update size.
            _currentSize += sizeChange;

            // Create a new slot.
            var slot = new Slot(data);

            // Add slot.
            _byToken.Add(token, slot);

            // Cleanup if necessary.
            if (_currentSize > _maxSize)
                Cleanup();
        }

        /// <summary>
        /// Reverses Add's estimate: the token's characters plus 8 always. It also takes IntPtr.Size
        /// while other slots still reference the user, or the user's data, name and counter once
        /// the count reaches zero. Returns false for an empty or unknown token.
        /// </summary>
        public bool Remove(string token)
        {
            if (string.IsNullOrEmpty(token))
                return false;

            // Get slot.
            Slot slot;
            if (!_byToken.TryGetValue(token, out slot))
                return false;

            // Update size.
            var sizeChange = token.Length * sizeof(char);

            // Remove and update recent cache.
            _byToken.Remove(token);
            KeyValuePair<int, UserData> dataRef;
            var userName = slot.Data.User;
            if (_recentData.TryGetValue(userName, out dataRef))
            {
                if ((dataRef.Key - 1) == 0)
                {
                    _recentData.Remove(userName);
                    sizeChange += dataRef.Value.Size;
                    sizeChange += userName.Length * sizeof(char);
                    sizeChange += (sizeof(int) * 1);
                }
                else
                {
                    _recentData[userName] = new KeyValuePair<int, UserData>(dataRef.Key - 1, dataRef.Value);
                    sizeChange += IntPtr.Size;
                }
            }
            
            // Define size of the object
            sizeChange += 8;

            // Update size.
            _currentSize -= sizeChange;

            return true;
        }

        /// <summary>
        /// Evicts slots until the estimated size fits the budget or no slots remain. Each pass
        /// scans the tokens and removes the first expired slot it meets, then stops at once,
        /// because the dictionary cannot change while it is being enumerated. If the size is still
        /// over the budget, the oldest slot seen in that pass is removed as well.
        /// </summary>
        private void Cleanup()
        {
            while (_byToken.Count > 0 && _currentSize > _maxSize)
            {
                KeyValuePair<string, Slot> min = new KeyValuePair<string, Slot>(null,null);
                foreach (var kvp in _byToken)
                {
                    if (kvp.Value.IsExpired(_expiration))
                    {
                        Remove(kvp.Key);
                        break;
                    }

                    if (min.Value == null || kvp.Value.Time < min.Value.Time)
                        min = kvp;
                }
                if (_currentSize > _maxSize && min.Value!=null)
                    Remove(min.Key);
            }
        }

        private sealed class Slot
        {
            public readonly DateTime Time;
            public readonly UserData Data;

            public Slot(UserData data)
            {
                Data = data;
                Time = DateTime.Now;
            }

            public bool IsExpired(TimeSpan expiration)
            {
                return (DateTime.Now >= (Time + expiration));
            }
        }
    }
}
