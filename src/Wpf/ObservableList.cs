/*
 * Wraps a list so that adds, inserts, removals, replacements and clears raise CollectionChanged
 * and then PropertyChanged. Items must notify on their own. Each item added or inserted is
 * subscribed so the inherited handler re-raises its property changes, and removal unsubscribes it.
 * The collection constructor copies its input into a new List, so later changes to the source are
 * not seen.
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
    public class ObservableList<T> : PropogatedPropertyBase, 
        IList<T>, 
        INotifyCollectionChanged 
        where T : INotifyPropertyChanged
    {
        /// <summary>
        /// Always a List&lt;T&gt;, either built empty or copied from the constructor's collection.
        /// </summary>
        private readonly IList<T> _list;

        /// <summary>
        /// Setting an index inside the list replaces the item there. Any other index, including
        /// Count or a negative one, appends the item instead of throwing. Example: on a two-item
        /// list, setting index 5 adds the item at index 2.
        /// </summary>
        public virtual T this[int index]
        {
            get
            {
                return _list[index];
            }

            set
            {
                UpdateWithNotification(index, value);
            }
        }


        public virtual int Count
        {
            get
            {
                return _list.Count;
            }
        }


        public virtual bool IsReadOnly
        {
            get
            {
                return _list.IsReadOnly;
            }
        }


        public event NotifyCollectionChangedEventHandler CollectionChanged;



        public ObservableList()
        {
            _list = new List<T>();
        }


        public ObservableList(ICollection<T> list)
        {
            _list = list.ToList();
        }



        public virtual void Add(T item)
        {
            AddWithNotification(item);
        }


        public virtual void Clear()
        {
            foreach (var item in _list)
            {
                item.PropertyChanged -= OnPropogatedPropertyChangedEvent;
            }

            _list.Clear();

            var e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
            OnCollectionChange(e);
        }


        public virtual bool Contains(T item)
        {
            return _list.Contains(item);
        }


        public virtual void CopyTo(T[] array, int arrayIndex)
        {
            _list.CopyTo(array, arrayIndex);
        }


        public virtual IEnumerator<T> GetEnumerator()
        {
            return _list.GetEnumerator();
        }


        public virtual int IndexOf(T item)
        {
            return _list.IndexOf(item);
        }


        public virtual void Insert(int index, T item)
        {
            AddWithNotification(index, item);
        }


        public virtual bool Remove(T item)
        {
            return RemoveWithNotification(item);
        }


        public virtual void RemoveAt(int index)
        {
            RemoveWithNotificationAt(index);
        }


        IEnumerator IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }


        protected virtual void AddWithNotification(T item)
        {
            item.PropertyChanged += OnPropogatedPropertyChangedEvent;

            _list.Add(item);

            var e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item);
            OnCollectionChange(e);
        }


        /// <summary>
        /// Inserts at the given index first, so an index out of range throws before anything is
        /// subscribed, then subscribes to the item and raises Add with the item at that index.
        /// </summary>
        protected virtual void AddWithNotification(int index, T item)
        {
            _list.Insert(index, item);

            item.PropertyChanged += OnPropogatedPropertyChangedEvent;

            var e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index);
            OnCollectionChange(e);
        }


        /// <summary>
        /// Unsubscribes only after a successful removal; removing an item that is not in the list
        /// returns false and raises nothing.
        /// </summary>
        protected virtual bool RemoveWithNotification(T item)
        {
            var result = _list.Remove(item);
            if (!result)
            {
                return result;
            }

            item.PropertyChanged -= OnPropogatedPropertyChangedEvent;

            var e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item);
            OnCollectionChange(e);

            return result;
        }


        /// <summary>
        /// An out-of-range index throws from the indexer before anything changes. The Remove event
        /// carries the removed item at its index.
        /// </summary>
        protected virtual void RemoveWithNotificationAt(int index)
        {
            var item = _list[index];
            item.PropertyChanged -= OnPropogatedPropertyChangedEvent;

            _list.RemoveAt(index);

            var e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index);
            OnCollectionChange(e);
        }


        /// <summary>
        /// Replace reports the new item together with the item it displaced.
        /// </summary>
        protected virtual void UpdateWithNotification(int index, T item)
        {
            if (index >= 0 && index < _list.Count)
            {
                var existItem = _list[index];
                existItem.PropertyChanged -= OnPropogatedPropertyChangedEvent;
                item.PropertyChanged += OnPropogatedPropertyChangedEvent;
                _list[index] = item;

                var e = new NotifyCollectionChangedEventArgs(
                    NotifyCollectionChangedAction.Replace,
                    item,
                    existItem);

                OnCollectionChange(e);
            }
            else
            {
                AddWithNotification(item);
            }
        }


        /// <summary>
        /// Add, Remove and Reset raise Count. Replace raises PropertyChanged with the name "T",
        /// since nameof applied to a type parameter yields that parameter's name.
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
                    break;

                case NotifyCollectionChangedAction.Replace:
                    OnPropertyChanged(nameof(T));
                    break;

                default:
                    throw new ArgumentException($"Invalid action: {notifyCollectionChangedEventArgs.Action}");
            }
        }
    }
}
