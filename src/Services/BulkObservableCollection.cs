using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace SoundFactory.Services
{
    /// <summary>
    /// ObservableCollection with bulk-update support that fires only one CollectionChanged(Reset)
    /// event instead of one event per item. Avoids freezing the UI thread with large collections.
    /// </summary>
    public class BulkObservableCollection<T> : ObservableCollection<T>
    {
        public BulkObservableCollection() { }
        public BulkObservableCollection(IEnumerable<T> items) : base(items) { }
        public BulkObservableCollection(List<T> items) : base(items) { }

        /// <summary>Replace all items and fire exactly ONE Reset notification.</summary>
        public void Replace(IEnumerable<T>? items = null)
        {
            // Throws if the collection is changed from inside a CollectionChanged handler while
            // more than one handler is attached.
            CheckReentrancy();
            // Writing to Items directly skips the per-item notifications.
            Items.Clear();
            if (items != null)
                foreach (var item in items)
                    Items.Add(item);

            // "Count" and "Item[]" are the property names that bindings listen to for collection
            // changes.
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Add items without firing a notification for each one.
        /// Fires ONE Reset event after all items are added.
        /// </summary>
        public void AddRange(IEnumerable<T> items)
        {
            CheckReentrancy();
            bool added = false;
            foreach (var item in items)
            {
                Items.Add(item);
                added = true;
            }
            // An empty input raises no events. Replace, by contrast, always raises them, even when
            // clearing.
            if (!added) return;

            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
