using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;

namespace Views
{
    public partial class BrowserView : App.FileDrop.FileDropControl
    {
        /// <summary>
        /// Set by StartLoading from the base class's loader, then read by Refresh and
        /// OnNodeSelectionChanged to load rows and look up partitions.
        /// </summary>
        private FileSystems.PartitionTableBase partitionTable;

        public readonly App.Models.ResultListViewModel ViewModel = new App.Models.ResultListViewModel();

        public BrowserView()
        {
            InitializeComponent();
            contentView = treeView;
            DataContext = ViewModel;
        }

        public override void StartLoading()
        {
            base.StartLoading();
            // The explicit cast throws if loader holds some other type; a null loader leaves this
            // field null.
            partitionTable = (FileSystems.PartitionTableBase)loader;
        }

        public override void Refresh()
        {
            base.Refresh();
            // Runs after the base refresh, so the row list is rebuilt from the current partition
            // table each time.
            ViewModel.LoadResults(partitionTable);
        }

        public override void StopLoading()
        {
            base.StopLoading();
            ViewModel.ClearResults();
        }

        public override void OpenEntry(Archive.EntryBase entry)
        {
            base.OpenEntry(entry);
            try
            {
                // Going through object with as gives null for any entry that is not a
                // PartitionEntry, so other entries only get the base handling.
                FileSystems.PartitionTableBase.PartitionEntry partitionEntry = (object)entry as FileSystems.PartitionTableBase.PartitionEntry;
                if (partitionEntry != null && ViewModel.Results != null)
                {
                    int index = partitionEntry.Number;
                    // The entry's Number is used directly as a row index; for example, Number 3
                    // with three results fails this check and selects nothing.
                    if (index >= 0 && index < ViewModel.Results.Count)
                    {
                        nodeGrid.SelectedIndex = index;
                        ObriRa.Collections.DataGridExtensions.ScrollToRowIndex(nodeGrid, index);
                    }
                }
            }
            catch
            {
            }
        }

        private void OnNodeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null when the selection is cleared, and the method then does
            // nothing.
            App.Views.ItemRowModel row = nodeGrid.SelectedItem as App.Views.ItemRowModel;
            if (row == null || loader == null)
            {
                return;
            }
            try
            {
                // The wait cursor is reset in the finally block, so it is restored even when the
                // lookup or ShowExtents throws.
                base.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Wait);
                FileSystems.PartitionTableBase.PartitionInfoBase partition = partitionTable.GetPartition(row.EntryIndex());
                ShowExtents(partition);
            }
            catch
            {
            }
            finally
            {
                base.Cursor = Avalonia.Input.Cursor.Default;
            }
        }

        private void ShowExtents(FileSystems.PartitionTableBase.PartitionInfoBase partition)
        {
            // Clearing first means extents from the previously selected partition do not stay in
            // the detail list.
            ViewModel.GetEntries().Clear();
            // The whole list is built first and added in one AddRange call, with capacity set to
            // the extent count.
            List<App.Views.ItemPropertiesViewModel> list = new List<App.Views.ItemPropertiesViewModel>(partition.Extents.Length);
            for (int i = 0; i < partition.Extents.Length; i++)
            {
                list.Add(new App.Views.ItemPropertiesViewModel(partition.Extents[i]));
            }
            ViewModel.GetEntries().AddRange(list);
        }

        private void OnDetailSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            App.Views.ItemPropertiesViewModel item = detailGrid.SelectedItem as App.Views.ItemPropertiesViewModel;
            if (item == null)
            {
                return;
            }
            try
            {
                base.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Wait);
                FileSystems.PartitionTableBase.PartitionNode node = item.Item();
                // A left child is selected and applied; a right child is only applied, and only
                // when there is no left child.
                if (node.LeftChild != null)
                {
                    // With no presenter, both calls are skipped and nothing happens.
                    presenter?.SelectRecord((Archive.EntryBase)node.LeftChild);
                    presenter?.ApplyRecordChange((Archive.EntryBase)node.LeftChild);
                }
                else if (node.RightChild != null)
                {
                    presenter?.ApplyRecordChange((Archive.EntryBase)node.RightChild);
                }
            }
            catch
            {
            }
            finally
            {
                base.Cursor = Avalonia.Input.Cursor.Default;
            }
        }
    }
}
