/*
 * Checks that ObservableDictionary, ObservableList and ObservableHashSet raise CollectionChanged
 * and PropertyChanged in an exact order. It also checks that an element's own PropertyChanged is
 * forwarded as Row.Name only while that element is in the collection. Watch subscribes before any
 * change and records each action and property name, so each test compares the complete event
 * sequence.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using CommonUtils.Wpf;
using Xunit;

namespace CommonUtils.Tests
{
    public class ObservableCollectionTests
    {
        /// <summary>
        /// Row raises PropertyChanged on request, which lets tests simulate an element changing
        /// after it was added, replaced or removed.
        /// </summary>
        private class Row : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            public void Change(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private static (List<NotifyCollectionChangedAction>, List<string>) Watch(INotifyCollectionChanged collection)
        {
            var actions = new List<NotifyCollectionChangedAction>();
            var properties = new List<string>();
            collection.CollectionChanged += (_, e) => actions.Add(e.Action);
            ((INotifyPropertyChanged)collection).PropertyChanged += (_, e) => properties.Add(e.PropertyName);
            return (actions, properties);
        }

        [Fact]
        public void Dictionary_RaisesEventsAndPropagatesValueChanges()
        {
            var dictionary = new ObservableDictionary<string, Row>();
            var (actions, properties) = Watch(dictionary);
            var first = new Row();
            var second = new Row();

            // Add raises Add followed by Count, Keys and Values. Assigning to an existing key
            // raises Replace and only Values. Assigning to a new key behaves like Add.
            dictionary.Add("a", first);
            dictionary["a"] = second;
            dictionary["b"] = new Row();
            // first was replaced by second, so its change must not be forwarded, while second's
            // change arrives as Row.Name.
            first.Change("Ignored");
            second.Change("Name");
            Assert.True(dictionary.Remove("b"));
            // Removing an absent key returns false and raises nothing. The Remove that succeeded
            // raised Remove plus Count, Keys and Values.
            Assert.False(dictionary.Remove("b"));
            dictionary.Clear();
            // Clear raises Reset with Count, Keys and Values and detaches second, so this change
            // is dropped.
            second.Change("Ignored");

            Assert.Equal(new[] { NotifyCollectionChangedAction.Add, NotifyCollectionChangedAction.Replace, NotifyCollectionChangedAction.Add,
                NotifyCollectionChangedAction.Remove, NotifyCollectionChangedAction.Reset }, actions);
            Assert.Equal(new[] { "Count", "Keys", "Values", "Values", "Count", "Keys", "Values", "Row.Name",
                "Count", "Keys", "Values", "Count", "Keys", "Values" }, properties);
            Assert.Empty(dictionary);
        }

        [Fact]
        public void List_RaisesEventsAndStopsPropagatingRemovedItems()
        {
            var list = new ObservableList<Row>();
            var (actions, properties) = Watch(list);
            NotifyCollectionChangedEventArgs removed = null;
            // Keeps the last Remove event so the test can check its old item and index.
            list.CollectionChanged += (_, e) => removed = e.Action == NotifyCollectionChangedAction.Remove ? e : removed;
            var first = new Row();
            var second = new Row();
            var third = new Row();

            list.Add(first);
            // Each insert raises Add and Count. Setting index 1 then replaces first with third,
            // raising Replace and a property named T.
            list.Insert(0, second);
            list[1] = third;
            // Index 7 is past the end of a two-item list. The expected events show it appends,
            // raising Add and Count, instead of throwing.
            list[7] = new Row();
            first.Change("Ignored");
            third.Change("Name");
            // RemoveAt(0) removes second, which Insert had put at the front. That is why the
            // checks below expect second at OldStartingIndex 0.
            list.RemoveAt(0);
            second.Change("Ignored");
            // first left the list when it was replaced, so Remove returns false and raises
            // nothing.
            Assert.False(list.Remove(first));
            list.Clear();
            third.Change("Ignored");

            Assert.Equal(new[] { NotifyCollectionChangedAction.Add, NotifyCollectionChangedAction.Add, NotifyCollectionChangedAction.Replace,
                NotifyCollectionChangedAction.Add, NotifyCollectionChangedAction.Remove, NotifyCollectionChangedAction.Reset }, actions);
            Assert.Equal(new[] { "Count", "Count", "T", "Count", "Row.Name", "Count", "Count" }, properties);
            Assert.Same(second, removed.OldItems[0]);
            Assert.Equal(0, removed.OldStartingIndex);
            Assert.Empty(list);
        }

        [Fact]
        public void HashSet_RaisesEventsOnlyForRealChanges()
        {
            var set = new ObservableHashSet<int>();
            var (actions, properties) = Watch(set);

            set.Add(5);
            // A duplicate Add changes nothing and raises no events. The call through ISet<int>
            // confirms the interface path also returns false.
            set.Add(5);
            Assert.False(((ISet<int>)set).Add(5));
            Assert.True(set.Remove(5));
            // Only the successful Remove raises Remove and Count; the second Remove returns false
            // silently.
            Assert.False(set.Remove(5));
            set.UnionWith(new[] { 1, 2 });
            set.Clear();

            Assert.Equal(new[] { NotifyCollectionChangedAction.Add, NotifyCollectionChangedAction.Remove, NotifyCollectionChangedAction.Reset }, actions);
            Assert.Equal(new[] { "Count", "Count", "Count" }, properties);
            Assert.Equal(0, set.Count);
        }
    }
}
