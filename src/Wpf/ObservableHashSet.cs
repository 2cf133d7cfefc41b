/*
 * Wraps a HashSet so that Add, Remove and Clear raise CollectionChanged and then a PropertyChanged
 * for Count. The set-algebra members such as UnionWith and ExceptWith pass straight to the backing
 * set and raise no events. Unlike the dictionary and list wrappers, this one places no constraint
 * on items and subscribes to none of them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace CommonUtils.Wpf
{
    // https://stackoverflow.com/questions/10242365/expose-inotifycollectionchanged-from-a-dictionary
    public class ObservableHashSet<T> : PropogatedPropertyBase, ISet<T>, INotifyCollectionChanged
    {
        /// <summary>
        /// Holds either a new set or the caller's own instance; a caller's set keeps its comparer
        /// and existing items, and edits made to it directly raise no events.
        /// </summary>
        private HashSet<T> _hashSet;


        public virtual int Count
        {
            get
            {
                return _hashSet.Count;
            }
        }


        public virtual bool IsReadOnly
        {
            get
            {
                return false;
            }
        }


        public event NotifyCollectionChangedEventHandler CollectionChanged;



        public ObservableHashSet()
        {
            _hashSet = new HashSet<T>();
        }


        public ObservableHashSet(HashSet<T> hashSet)
        {
            _hashSet = hashSet;
        }



        /// <summary>
        /// A duplicate item is ignored without an event, because AddWithNotification only notifies
        /// when the backing Add returns true.
        /// </summary>
        public virtual void Add(T item)
        {
            AddWithNotification(item);
        }


        /// <summary>
        /// Clearing raises one Reset event rather than a Remove for each item.
        /// </summary>
        public virtual void Clear()
        {
            _hashSet.Clear();

            var e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
            OnCollectionChange(e);
        }


        public virtual bool Contains(T item)
        {
            return _hashSet.Contains(item);
        }


        public virtual void CopyTo(T[] array, int arrayIndex)
        {
            _hashSet.CopyTo(array, arrayIndex);
        }


        public virtual void ExceptWith(IEnumerable<T> other)
        {
            _hashSet.ExceptWith(other);
        }


        public virtual IEnumerator<T> GetEnumerator()
        {
            return _hashSet.GetEnumerator();
        }


        public virtual void IntersectWith(IEnumerable<T> other)
        {
            _hashSet.IntersectWith(other);
        }


        public virtual bool IsProperSubsetOf(IEnumerable<T> other)
        {
            return _hashSet.IsProperSubsetOf(other);
        }


        public virtual bool IsProperSupersetOf(IEnumerable<T> other)
        {
            return _hashSet.IsProperSupersetOf(other);
        }


        public virtual bool IsSubsetOf(IEnumerable<T> other)
        {
            return _hashSet.IsSubsetOf(other);
        }


        public virtual bool IsSupersetOf(IEnumerable<T> other)
        {
            return _hashSet.IsSupersetOf(other);
        }


        public virtual bool Overlaps(IEnumerable<T> other)
        {
            return _hashSet.Overlaps(other);
        }


        public virtual bool Remove(T item)
        {
            return RemoveWithNotification(item);
        }


        public virtual bool SetEquals(IEnumerable<T> other)
        {
            return _hashSet.SetEquals(other);
        }


        public virtual void SymmetricExceptWith(IEnumerable<T> other)
        {
            _hashSet.SymmetricExceptWith(other);
        }


        public virtual void UnionWith(IEnumerable<T> other)
        {
            _hashSet.UnionWith(other);
        }



        /// <summary>
        /// Returns the backing set's result so that ISet&lt;T&gt;.Add can report whether the item
        /// was new. Example: adding 5 twice raises one Add event and returns true, then false.
        /// </summary>
        protected virtual bool AddWithNotification(T item)
        {
            var result = _hashSet.Add(item);

            if (!result)
            {
                return result;
            }

            var e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item);
            OnCollectionChange(e);

            return result;
        }


        /// <summary>
        /// Only a removal that actually happened is reported; removing an absent item returns false
        /// and raises nothing.
        /// </summary>
        protected virtual bool RemoveWithNotification(T item)
        {
            var result = _hashSet.Remove(item);
            if (!result)
            {
                return result;
            }

            var e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item);
            OnCollectionChange(e);

            return result;
        }


        /// <summary>
        /// Only Count is raised because nothing else here changes with membership. Replace and Move
        /// are never produced by this class and fall to the throwing default.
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

                default:
                    throw new ArgumentException($"Invalid action: {notifyCollectionChangedEventArgs.Action}");
            }
        }

        /// <summary>
        /// The explicit ISet&lt;T&gt;.Add exposes the bool result that the public void Add
        /// discards.
        /// </summary>
        bool ISet<T>.Add(T item)
        {
            return AddWithNotification(item);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _hashSet.GetEnumerator();
        }
    }
}
