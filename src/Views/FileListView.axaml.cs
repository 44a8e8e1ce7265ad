/*
 * Shows the entries of an archive reader as rows in a grid and keeps another view in step with the
 * grid's selection. StartLoading stores the loader as the reader that Refresh, OpenEntry, the
 * selection handler and the click handler all use, so it must run before them. Each FileEntry row
 * holds its ordinal and the shared reader, and reads its offset only when its text is first shown.
 */
using System;
using App.Core;
using App.FileDrop;
using App.Models;
using App.Views;
using Archive;
using ObriRa.Collections;
using FileSystems;

namespace Views
{
    public partial class FileListView : FileDropControl
    {
        private ZipReaderBase reader;
        private readonly VolumeListViewModel _vm;

        public FileListView()
        {
            InitializeComponent();
            contentView = HeaderPanel;
            DataContext = _vm = new();
        }

        public override void StartLoading()
        {
            base.StartLoading();
            // The cast throws InvalidCastException if the loader is not a ZipReaderBase; until
            // this line runs, reader is null.
            reader = (ZipReaderBase)loader;
        }

        public override void Refresh()
        {
            base.Refresh();
            _vm.LoadVolumes(reader);
        }

        public override void StopLoading()
        {
            _vm.ClearVolumes();
        }

        public override void OpenEntry(EntryBase entry)
        {
            base.OpenEntry(entry);
            try
            {
                // The bounds check keeps a negative index, or one past the loaded rows, away from
                // the grid; any exception in this block is swallowed.
                int idx = reader.IndexOf(entry);
                if (idx >= 0 && _vm.Volumes != null && idx < _vm.Volumes.Count)
                {
                    FileGrid.SelectedIndex = idx;
                    // ensure the selected row is visible in the grid
                    FileGrid.ScrollToRowIndex(idx);
                }
            }
            catch
            {
            }
        }

        private void FileGrid_SelectionChanged(object sender, Avalonia.Controls.SelectionChangedEventArgs e)
        {
            var clickedRow = FileGrid.SelectedItem as FileEntry;
            if (clickedRow != null)
            {
                // Index is the row's ordinal in the reader, so the other view scrolls to that
                // entry's cluster offset.
                long offset = reader.GetClusterOffset(clickedRow.Index);
                // update the other view on selection change
                presenter?.ScrollToRow(offset);
            }
        }

        private void viewControl_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            var clickedRow = FileGrid.SelectedItem as FileEntry;
            if (clickedRow == null) return;

            try
            {
                EntryBase clonedEntry = reader.ReadEntry(clickedRow.Index, true);
                // For Index 3 the label becomes strImageAtOffset3strImageAtOffset_2.
                clonedEntry.overrideLabel = "strImageAtOffset" + clickedRow.Index.ToString() + "strImageAtOffset_2";
                contentView.InsertEntry(clonedEntry);
            }
            catch (Exception ex)
            {
                CoreHelpers.Log("strErrorGeneral" + ex.Message);
            }
        }
    }
}

namespace App.Views
{
    public class FileEntry
    {
        public FileEntry(int ordinal, ZipReaderBase reader)
        {
            mOrdinal = ordinal;
            mReader = reader;
        }

        public int Index
        {
            get { return mOrdinal; }
        }

        public string DisplayText
        {
            get
            {
                // The offset is read from the reader once per row and then cached, so later
                // redraws skip the read; an offset of 4096 is shown as 0x1000.
                if (mOffset == null)
                {
                    mOffset = mReader.GetNextCluster(mOrdinal);
                }
                return "0x" + mOffset.Value.ToString("X");
            }
        }

        private readonly int mOrdinal;
        private readonly ZipReaderBase mReader;
        private long? mOffset;
    }
}
