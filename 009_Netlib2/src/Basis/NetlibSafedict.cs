/*
 * Thread-safe dictionary wrapper: every operation locks the inner Dictionary, which LockObject
 * also exposes so callers can hold it across several calls. Optional delegates report adds,
 * updates and removals. Positional accessors index into the dictionary's enumeration order, which
 * Dictionary does not define.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Netlib2.Basis
{
    [Serializable]
    public class NetlibSafedict<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> _container = new Dictionary<TKey, TValue>();

        public delegate void DelegateOnAddItem(object sender, TKey key, TValue value);
        public delegate void DelegateOnRemoveItem(object sender, TKey key);
        public delegate void DelegateOnUpdateItem(object sender, TKey key, TValue value);

        public DelegateOnAddItem OnAddItem = null;
        public DelegateOnUpdateItem OnUpdateItem = null;
        public DelegateOnRemoveItem OnRemoveItem = null;

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so OnAddItem fires only after a successful
        /// insert, and outside the lock.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            lock (_container)
            {
                _container.Add(key, value);
            }
            OnAddItem?.Invoke(this, key, value);
        }

        /// <summary>
        /// Inserts or overwrites; OnUpdateItem fires in both cases.
        /// </summary>
        public void Update(TKey key, TValue value)
        {
            lock (_container)
            {
                _container[key] = value;
            }

            OnUpdateItem?.Invoke(this, key, value);
        }

        public bool Remove(TKey key)
        {
            // Fires before the removal and even when the key is absent, so handlers can still read
            // the old value.
            OnRemoveItem?.Invoke(this, key);
            lock (_container)
            {
                return _container.Remove(key);
            }
        }

        public bool RemoveAt(int index)
        {
            lock (_container)
            {
                // ElementAt throws ArgumentOutOfRangeException for a bad index. Unlike in Remove,
                // the callback here runs while the lock is held.
                var key = _container.Keys.ElementAt(index);
                OnRemoveItem?.Invoke(this, key);
                return _container.Remove(key);
            }
        }

        public void Clear()
        {
            // Clears without invoking OnRemoveItem.
            lock (_container)
            {
                _container.Clear();
            }
        }

        public bool ContainsKey(TKey key)
        {
            lock (_container)
            {
                return _container.ContainsKey(key);
            }
        }

        public int Count
        {
            get
            {
                lock (_container)
                {
                    return _container.Count;
                }
            }
        }

        public object LockObject => _container;

        public TValue GetAtKey(TKey key)
        {
            lock (_container)
            {
                // Returns default for a missing key; for value types this cannot be told apart
                // from a stored default.
                return _container.ContainsKey(key) ? _container[key] : default(TValue);
            }
        }

        public TValue GetValueAt(int idx)
        {
            lock (_container)
            {
                // Out-of-range indexes give default. ElementAt walks the entries, so each call
                // costs time linear in idx.
                return idx < 0 || idx >= _container.Count ? default(TValue) : _container.ElementAt(idx).Value;
            }
        }

        public TKey GetKeyAt(int idx)
        {
            lock (_container)
            {
                return idx < 0 || idx >= _container.Count ? default(TKey) : _container.ElementAt(idx).Key;
            }
        }

        public TValue[] ValuesToArray()
        {
            lock (_container)
            {
                return _container.Values.ToArray();
            }
        }

        public TKey[] KeysToArray()
        {
            lock (_container)
            {
                return _container.Keys.ToArray();
            }
        }

        public Dictionary<TKey, TValue> CloneDictionary()
        {
            lock (_container)
            {
                // The copy is taken under the lock, so later changes to this wrapper do not affect
                // it; the values themselves are not copied.
                return new Dictionary<TKey, TValue>(_container);
            }
        }
    }
}
