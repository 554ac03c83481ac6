/*
 * Thread-safe List wrapper built like NetlibSafedict: operations lock the inner list, LockObject
 * exposes that lock, and OnAddItem and OnRemoveItem report changes.
 */
using System;
using System.Collections.Generic;

namespace Netlib2.Basis
{
    [Serializable]
    public class NetlibSafelist<T>
    {
        private readonly List<T> _container = new List<T>();

        public delegate void DelegateOnAddItem(object sender, T item);
        public delegate void DelegateOnRemoveItem(object sender, T item);

        public DelegateOnAddItem OnAddItem = null;
        public DelegateOnRemoveItem OnRemoveItem = null;

        public void Add(T item)
        {
            lock (_container)
            {
                _container.Add(item);
            }
            OnAddItem?.Invoke(this, item);
        }

        public bool Remove(T item)
        {
            // Fires before the removal and even when the item is not in the list; only the first
            // equal item is removed.
            OnRemoveItem?.Invoke(this, item);
            lock (_container)
            {
                return _container.Remove(item);
            }
        }

        public void RemoveAt(int index)
        {
            lock (_container)
            {
                // For a bad index the indexer throws before the callback runs; the callback runs
                // inside the lock.
                OnRemoveItem?.Invoke(this, _container[index]);
                _container.RemoveAt(index);
            }
        }

        public void Clear()
        {
            lock (_container)
            {
                // Clears without invoking OnRemoveItem.
                _container.Clear();
            }
        }

        public bool Contains(T item)
        {
            lock (_container)
            {
                return _container.Contains(item);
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

        public T GetAt(int index)
        {
            lock (_container)
            {
                // Unlike NetlibSafedict.GetValueAt, a bad index throws instead of returning
                // default.
                return _container[index];
            }
        }
    }
}
