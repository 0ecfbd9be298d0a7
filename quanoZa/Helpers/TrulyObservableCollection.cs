/*
 * ObservableCollection that also raises CollectionChanged when a property of a held item changes.
 * It hooks each item's PropertyChanged when the item is added and unhooks it when the item is
 * removed. Each item notification becomes a Replace event at that item's index.
 */
namespace quanoZa.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.ComponentModel;

    public sealed class TrulyObservableCollection<T> : ObservableCollection<T>

        where T : INotifyPropertyChanged
    {
        #region Constructors and Destructors

        public TrulyObservableCollection()
        {
            this.CollectionChanged += this.FullObservableCollectionCollectionChanged;
        }

        /// <summary>
        /// Calls the parameterless constructor first so the hooking handler is in place before each
        /// Add. Without that, the seeded items would not be watched.
        /// </summary>
        public TrulyObservableCollection(IEnumerable<T> pItems)
            : this()
        {
            foreach (var item in pItems)
            {
                this.Add(item);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Clear raises Reset without OldItems, so the handler cannot unhook items at that point.
        /// Detaching them here first stops cleared items from still raising events.
        /// </summary>
        protected override void ClearItems()
        {
            foreach (var item in this)
            {
                item.PropertyChanged -= this.ItemPropertyChanged;
            }

            base.ClearItems();
        }

        private void FullObservableCollectionCollectionChanged(
            object sender, 
            NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (Object item in e.NewItems)
                {
                    ((INotifyPropertyChanged)item).PropertyChanged += this.ItemPropertyChanged;
                }
            }

            if (e.OldItems != null)
            {
                foreach (Object item in e.OldItems)
                {
                    ((INotifyPropertyChanged)item).PropertyChanged -= this.ItemPropertyChanged;
                }
            }
        }

        private void ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // This Replace event reaches the handler above with the sender in both NewItems and
            // OldItems. The handler adds one subscription and then removes one, so the count is
            // unchanged.
            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, sender, sender, this.IndexOf((T)sender)));
        }

        #endregion
    }
}
