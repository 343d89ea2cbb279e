using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace System.Collections.ObjectModel
{
    /// <summary>
    /// An Observable that allows AddRange and RemoveRange without calling CollectionChanged each time.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ObservableRangeCollection<T> : ObservableCollection<T>
    {
        #region Constants

        /// <summary>
        /// "Item[]" is the property name bindings watch for indexer changes.
        /// </summary>
        private const string CountName = "Count";
        private const string IndexerName = "Item[]";

        #endregion
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the ObservableRangeCollection class.
        /// </summary>
        public ObservableRangeCollection() : base() { }

        /// <summary>
        /// Initializes a new instance of the ObservableRangeCollection class that contains elements copied from the specified collection.
        /// </summary>
        /// <param name="collection">collection: The collection from which the elements are copied.</param>
		/// <exception cref="System.ArgumentNullException">The collection parameter cannot be null.</exception>
        public ObservableRangeCollection(IEnumerable<T> collection) : base(collection) { }

        #endregion
        #region Range methods

        /// <summary>
        /// Adds the elements of the specified collection to the end of the ObservableCollection(Of T).
        /// </summary>
        public void AddRange(IEnumerable<T> collection, NotifyCollectionChangedAction notificationMode = NotifyCollectionChangedAction.Add)
        {
            // Only Add and Reset describe an append, so other modes are rejected.
            if (notificationMode != NotifyCollectionChangedAction.Add && notificationMode != NotifyCollectionChangedAction.Reset)
                throw new ArgumentException("Mode must be either Add or Reset for AddRange.", "notificationMode");
            
            if (collection == null)
                throw new ArgumentNullException("collection");
            var coll = collection as ICollection<T>;
            ICollection<T> target;
            if (coll != null)
            {
                // An empty input raises no events.
                if (coll.Count == 0)
                    return;
                target = new List<T>(coll);
            }
            else
            {
                if (!collection.Any())
                    return;
                target = new List<T>(collection);
            }

            // Throws if a CollectionChanged handler is modifying the collection, before any item
            // is added.
            CheckReentrancy();
            // The first new item's index, reported as the event's starting index.
            var startIndex = Count;
            foreach (var item in target)
                Items.Add(item);
            
            NotifyProperties(true);

            if (notificationMode == NotifyCollectionChangedAction.Reset)
            {
                OnCollectionReset();
                return;
            }

            // Event args need a non-generic IList, so target is converted when it is not one.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, target as IList ?? target.ToList(), startIndex));
        }

        protected override void ClearItems()
        {
            // Clearing an empty collection raises no Reset event.
            if (Count > 0)
                base.ClearItems();
        }

        /// <summary>
        /// Removes the first occurence of each item in the specified collection from the ObservableCollection(Of T).
        /// </summary>
        public virtual void RemoveRange(IEnumerable<T> collection, NotifyCollectionChangedAction notificationMode = NotifyCollectionChangedAction.Remove)
        {
            if (notificationMode != NotifyCollectionChangedAction.Remove && notificationMode != NotifyCollectionChangedAction.Reset)
                throw new ArgumentException("Mode must be either Remove or Reset for RemoveRange.", "notificationMode");

            if (collection == null)
                throw new ArgumentNullException("collection");
            // Materialized once so the input is enumerated only a single time below.
            var enumerable = collection as T[] ?? collection.ToArray();
            if(notificationMode == NotifyCollectionChangedAction.Reset && (Count == 0 || enumerable.Length == 0))
                return;
            
            CheckReentrancy();

            
            if (notificationMode == NotifyCollectionChangedAction.Reset)
            {
                // Remove drops only the first occurrence of each item. Items not present are
                // skipped.
                foreach (var item in enumerable)
                    Items.Remove(item);

                OnCollectionReset();
                NotifyProperties(true);
                return;
            }

            // Groups removals by the index they were removed from, to send one Remove event per
            // run. Items removed in ascending adjacent order all leave from the same index.
            // Example: removing the items at 3 and 4 removes index 3 twice, giving one event with
            // both items at 3.
            var clusters = new Dictionary<int, List<T>>();
            foreach (var item in enumerable)
            {
                var index = IndexOf(item);
                if (index < 0) continue;
                Items.RemoveAt(index);

                List<T> cluster;
                if (!clusters.TryGetValue(index, out cluster))
                    clusters[index] = new List<T> { item };
                else
                    cluster.Add(item);
            }
            
            
            // When the collection ends up empty, a single Reset is raised instead of per-cluster
            // events.
            if (Count == 0)
                OnCollectionReset();
            else
                foreach (var cluster in clusters)
                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, cluster.Value, cluster.Key));

            NotifyProperties(true);
        }

        /// <summary>
        /// Replaces the contents of the collection with the specified item.
        /// </summary>
        /// <param name="item">The item to replace.</param>
        public void Replace(T item)
        {
            // Replaces everything with a one-item collection.
            ReplaceRange(new T[] { item });
        }

        /// <summary>
        /// Replaces the contents of the collection with the specified items, raising notifications only for the positions that changed.
        /// </summary>
        /// <param name="collection">The items to replace.</param>
        /// <param name="reset">If true, emits collection reset notification. SHOULD NOT BE USED FOR VIEW-BINDED COLLECTIONS!</param>
        /// <exception cref="System.ArgumentNullException">collection</exception>
        public void ReplaceRange(IEnumerable<T> collection, Boolean reset = false)
        {
            if (collection == null)
                throw new ArgumentNullException("collection");

            IList<T> target;
            if ((target = collection as IList<T>) != null)
            {
                // An empty input clears the collection.
                if (target.Count == 0)
                {
                    Clear();
                    return;
                }
            }
            else
            {
                if (!collection.Any())
                {
                    Clear();
                    return;
                }
                target = new List<T>(collection);
            }

            CheckReentrancy();

            // Reset mode rebuilds the list and raises a single Reset instead of per-position
            // events.
            if (reset)
            {
                Items.Clear();
                AddRange(collection, NotifyCollectionChangedAction.Reset);
            }
            else
            {
                var startCount = Count;
                // Walks the longer of the two lists so the extra tail is handled in one step.
                var max = Math.Max(Count, target.Count);   // Max size of old / new list

                for (int i = 0; i < max; i++)
                {
                    if (i < Count && i < target.Count)
                    {
                        // Still have items in both lists, replace
                        var oldItem = this[i];
                        var newItem = target[i];
                        // Positions whose items are Equal raise no event.
                        if (!Equals(oldItem, newItem))
                        {
                            Items[i] = newItem;
                            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, newItem, oldItem, i));
                        }
                    }
                    else
                    {
                        if (Count > target.Count)
                        {
                            // If old list has more items than new list, remove them
                            var removed = new Stack<T>();
                            // Removes from the end backward. The stack then yields the removed
                            // items in their original order, starting at i. Example: old [a,b,c,d]
                            // and new [a,x] give a Replace at 1, then Remove [c,d] at 2.
                            for (var j = Count - 1; j >= i; j--)
                            {
                                removed.Push(this[j]);
                                Items.RemoveAt(j);
                            }

                            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removed.ToList(), i));
                            break;
                        }

                        // If new list has more items than old list, add additional items in a single operation.
                        var added = new List<T>();
                        for (var j = i; j < target.Count; j++)
                        {
                            var newItem = target[j];
                            Items.Add(newItem);
                            added.Add(newItem);
                        }
                        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, added, i));
                        break;
                    }
                }
                // Count is only announced when the size changed. The indexer is always announced.
                NotifyProperties(Count != startCount);
            }
        }

        /// <summary>
        /// Fires a collection reset event.
        /// </summary>
        private void OnCollectionReset()
        {
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        #endregion
        #region Private helpers

        /// <summary>
        /// Helper to raise a PropertyChanged event
        /// </summary>
        private void NotifyProperties(bool count = true)
        {
            if (count)
                OnPropertyChanged(new PropertyChangedEventArgs(CountName));
            OnPropertyChanged(new PropertyChangedEventArgs(IndexerName));
        }

        #endregion
    }
}
