/*
 * Lets an observable collection hold back its collection-changed events so that a bulk addition
 * raises a single Reset, and lets callers raise a Reset or a one-row Replace on demand.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using App.Core;

namespace ObriRa.Collections
{
    public class SemiObservableCollection<T> : ObservableCollection<T>
    {
        public bool PauseNotifications { get; set; }

        private bool isChanging = false;
        public bool IsChanging
        {
            set
            {
                this.isChanging = value;
            }
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Only collection-changed events are held back; the count and indexer property-change
            // events that ObservableCollection raises on each insert still go out.
            if (!this.PauseNotifications)
                base.OnCollectionChanged(e);
        }

        public void AddRange(IEnumerable<T> list)
        {
            this.PauseNotifications = true;
            foreach (T item in list)
                base.Add(item);
            this.PauseNotifications = false;
            // The single Reset is raised after the pause is lifted, so listeners see every added
            // item at once.
            NotifyReset();
        }

        public void NotifyReset()
        {
            this.IsChanging = true;
            // Calling the base method directly bypasses the pause check, so this method and
            // NotifyUpdate notify listeners even while PauseNotifications is true.
            base.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            this.IsChanging = false;
        }

        /// <summary>
        /// Notifies the DataGrid to re-evaluate and re-render the row at the specified index.
        /// </summary>
        /// <param name="index">The index of the item to update.</param>
        public void NotifyUpdate(int index)
        {
            // Out-of-range indexes are ignored; otherwise an IObservableItem is refreshed first,
            // then a Replace naming the same item as old and new signals that row.
            if (index < 0 || index >= this.Count) return;

            var item = this[index];

            this.IsChanging = true;
            if (item is IObservableItem e)
            {
                e.Refresh();
            }

            base.OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Replace, item, item, index));

            this.IsChanging = false;
        }
    }
}
