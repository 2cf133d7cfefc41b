/*
 * Wraps a dictionary so that each add, remove, replace and clear raises CollectionChanged and then
 * PropertyChanged for the properties the change affects. Values must notify on their own. The
 * wrapper subscribes to each value's PropertyChanged when it is added and unsubscribes on removal,
 * and the inherited handler re-raises those changes under a name prefixed with the value's type.
 * All mutating members pass through AddWithNotification, RemoveWithNotification and
 * UpdateWithNotification, so notification behaviour is changed there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace CommonUtils.Wpf
{
    // https://stackoverflow.com/questions/10242365/expose-inotifycollectionchanged-from-a-dictionary
    public class ObservableDictionary<TKey, TValue> : PropogatedPropertyBase, 
        IDictionary<TKey, TValue>, 
        INotifyCollectionChanged
        where TValue : INotifyPropertyChanged
    {
        /// <summary>
        /// Holds either a new Dictionary or the instance passed to the constructor, which is kept
        /// itself and not copied.
        /// </summary>
        private readonly IDictionary<TKey, TValue> _dictionary;

        /// <summary>
        /// Setting an existing key raises Replace, and setting a new key adds it with Add
        /// notifications.
        /// </summary>
        public virtual TValue this[TKey key]
        {
            get
            {
                return _dictionary[key];
            }

            set
            {
                UpdateWithNotification(key, value);
            }
        }


        public virtual ICollection<TKey> Keys
        {
            get
            {
                return _dictionary.Keys;
            }
        }


        public virtual ICollection<TValue> Values
        {
            get
            {
                return _dictionary.Values;
            }
        }


        public virtual int Count
        {
            get
            {
                return _dictionary.Count;
            }
        }


        public virtual bool IsReadOnly
        {
            get
            {
                return _dictionary.IsReadOnly;
            }
        }



        public event NotifyCollectionChangedEventHandler CollectionChanged;



        public ObservableDictionary()
        {
            _dictionary = new Dictionary<TKey, TValue>();
        }


        /// <summary>
        /// Values already in the given dictionary are not subscribed to, and changes made to that
        /// dictionary directly raise no events.
        /// </summary>
        public ObservableDictionary(IDictionary<TKey, TValue> dictionary)
        {
            _dictionary = dictionary;
        }



        public virtual void Add(TKey key, TValue value)
        {
            AddWithNotification(key, value);
        }


        public virtual void Add(KeyValuePair<TKey, TValue> item)
        {
            AddWithNotification(item.Key, item.Value);
        }


        /// <summary>
        /// Clearing raises one Reset event rather than a Remove for each entry.
        /// </summary>
        public virtual void Clear()
        {
            foreach (var value in _dictionary.Values)
            {
                value.PropertyChanged -= OnPropogatedPropertyChangedEvent;
            }

            _dictionary.Clear();

            var e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
            OnCollectionChange(e);
        }


        public virtual bool Contains(KeyValuePair<TKey, TValue> item)
        {
            return _dictionary.Contains(item);
        }


        public virtual bool ContainsKey(TKey key)
        {
            return _dictionary.ContainsKey(key);
        }


        public virtual void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            _dictionary.CopyTo(array, arrayIndex);
        }


        public virtual IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return _dictionary.GetEnumerator();
        }


        public virtual bool Remove(TKey key)
        {
            return RemoveWithNotification(key);
        }


        public virtual bool Remove(KeyValuePair<TKey, TValue> item)
        {
            // Removes by key alone; the pair's value is not compared.
            return RemoveWithNotification(item.Key);
        }


        public virtual bool TryGetValue(TKey key, out TValue value)
        {
            return _dictionary.TryGetValue(key, out value);
        }



        /// <summary>
        /// Stores the value first, so a key already present throws before anything is subscribed,
        /// then subscribes to its changes and raises Add with the key/value pair as the changed item.
        /// </summary>
        protected virtual void AddWithNotification(TKey key, TValue value)
        {
            _dictionary.Add(key, value);

            value.PropertyChanged += OnPropogatedPropertyChangedEvent;

            var e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, new KeyValuePair<TKey, TValue>(key, value));
            OnCollectionChange(e);
        }


        /// <summary>
        /// Looks the value up first so that it can be unsubscribed and reported in the Remove
        /// event; a missing key returns false and raises no event.
        /// </summary>
        protected virtual bool RemoveWithNotification(TKey key)
        {
            if (!_dictionary.TryGetValue(key, out var value))
            {
                return false;
            }

            value.PropertyChanged -= OnPropogatedPropertyChangedEvent;

            var result = _dictionary.Remove(key);
            if (!result)
            {
                return result;
            }

            var e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, new KeyValuePair<TKey, TValue>(key, value));
            OnCollectionChange(e);

            return result;
        }


        /// <summary>
        /// An existing key is overwritten and reported as Replace, with the new pair as the new
        /// item and the previous pair as the old item. A missing key goes through
        /// AddWithNotification instead.
        /// </summary>
        protected virtual void UpdateWithNotification(TKey key, TValue value)
        {
            if (_dictionary.TryGetValue(key, out var existTValue))
            {
                existTValue.PropertyChanged -= OnPropogatedPropertyChangedEvent;
                value.PropertyChanged += OnPropogatedPropertyChangedEvent;
                _dictionary[key] = value;

                var e = new NotifyCollectionChangedEventArgs(
                    NotifyCollectionChangedAction.Replace,
                    new KeyValuePair<TKey, TValue>(key, value),
                    new KeyValuePair<TKey, TValue>(key, existTValue));

                OnCollectionChange(e);
            }
            else
            {
                AddWithNotification(key, value);
            }
        }


        /// <summary>
        /// Collection listeners are notified before property listeners. Add, Remove and Reset
        /// change Count, Keys and Values, while Replace changes only Values. No method here raises
        /// any other action, so the default branch throws only for actions a subclass passes in.
        /// </summary>
        protected virtual void OnCollectionChange(NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            CollectionChanged?.Invoke(this, notifyCollectionChangedEventArgs);

            switch (notifyCollectionChangedEventArgs.Action)
            {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Reset:
                    OnPropertyChanged(nameof(Count));
                    OnPropertyChanged(nameof(Keys));
                    OnPropertyChanged(nameof(Values));
                    break;

                case NotifyCollectionChangedAction.Replace:
                    OnPropertyChanged(nameof(Values));
                    break;

                default:
                    throw new ArgumentException($"Invalid action: {notifyCollectionChangedEventArgs.Action}");
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _dictionary.GetEnumerator();
        }
    }
}
