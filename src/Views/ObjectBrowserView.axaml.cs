/*
 * Shows the objects of a ZFS volume in a grid and passes the selected object's file details to a
 * presenter. StartLoading casts the loader to a ZfsVolume, Refresh then fills the view model from
 * it, and StopLoading empties the view model, so StartLoading must run before Refresh or selection
 * handling. OpenEntry selects a row for an entry while a flag tells the selection handler to
 * ignore the change it causes.
 */
using App.FileDrop;
using App.Models;
using Archive;
using Avalonia.Controls;
using ObriRa.Collections;
using ObriRa.FileSystem.Zfs;
using FileSystems;
using Imaging;
using App.Views;

namespace Views
{
    public partial class ObjectBrowserView : FileDropControl
    {
        private ZfsVolume _volume;
        /// <summary>
        /// Set while OpenEntry changes the grid's selection, so the selection handler does not pass
        /// that change on to the presenter.
        /// </summary>
        protected bool _updatingSelection = false;

        public readonly ItemListModel ViewModel = new ItemListModel();

        public ObjectBrowserView()
        {
            this.InitializeComponent();

            this.contentView = this.SummaryPanel;
            this.DataContext = this.ViewModel;
        }

        public override void StartLoading()
        {
            base.StartLoading();

            // The cast throws if the loader is not a ZfsVolume.
            this._volume = (ZfsVolume)this.loader;
        }

        public override void Refresh()
        {
            base.Refresh();

            this.ViewModel.LoadItems(this._volume);
        }

        public override void StopLoading()
        {
            base.StopLoading();

            this.ViewModel.ClearItems();
        }

        public override void OpenEntry(EntryBase entry)
        {
            base.OpenEntry(entry);

            try
            {
                _updatingSelection = true;
                // The entry's node size, cast to int, is used as the row index; values outside the
                // item list leave the selection unchanged.
                int index = (int)this._volume.GetNodeSize(entry);
                if (index >= 0 && this.ViewModel.Items != null && index < this.ViewModel.Items.Count)
                {
                    this.ObjectGrid.SelectedIndex = index;
                    DataGridExtensions.ScrollToRowIndex(this.ObjectGrid, index);
                }
                // The flag is cleared in the finally block, even if anything above throws.
            }
            catch { }
            finally
            {
                _updatingSelection = false;
            }
        }

        // ── ObjectGrid selection → show the selected file's details ──

        private void ObjectGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingSelection) return;
            // Rows that are not object items are ignored, and so are all rows when no loader is
            // set.
            if (!(this.ObjectGrid.SelectedItem is ObjectListItem item) || this.loader == null)
                return;

            try
            {
                // The dnode is fetched again rather than read from the list item, and the same
                // bonus-type test decides whether a file node can be built.
                DnodeRecord dnode = this._volume.FetchDnode(item.Id);
                if (dnode != null)
                {
                    if (dnode.BonusType == ObjectType.DMU_OT_ZNODE || dnode.BonusType == ObjectType.SystemAttributes)
                    {
                        ZfsNode record = new ZfsNode(this._volume, dnode, 0L);
                        // With no presenter nothing happens; any exception while fetching or
                        // building is swallowed, and the shown details stay as they were.
                        this.presenter?.SelectRecord(record);
                        this.presenter?.ApplyRecordChange(record);
                    }
                }
            }
            catch { }
        }
    }

}
