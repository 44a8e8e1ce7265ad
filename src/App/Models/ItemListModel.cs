using App.Dialogs;
using App.Views;
using FileSystems;
using ObriRa.Collections;

namespace App.Models
{
    public class ItemListModel : ViewModelBase
    {
        private VirtualizedList<ObjectListItem> items;

        public VirtualizedList<ObjectListItem> Items
        {
            get { return items; }
            private set { items = value; }
        }

        /// <summary>
        /// Replaces the whole list rather than refilling it, so the view is told afterwards through
        /// a property change notification.
        /// </summary>
        public void LoadItems(ZfsVolume volume)
        {
            // Rows are built lazily, one a dnode of the volume; the index is narrowed to int.
            this.Items = new VirtualizedList<ObjectListItem>(volume.GetRecordCount(), (long index) => new ObjectListItem((int)index, volume), 1024);
            base.OnPropertyChanged(AppResources.Strings.zS());
        }

        public void ClearItems()
        {
            // Does nothing when no items have been loaded yet.
            this.Items?.Clear();
        }
    }
}
