/*
 * Shows a grid of list items backed by a Unix-style file system and keeps the grid's selection in
 * step with the presenter. Starting a load keeps the loader as the file system, refresh fills the
 * view model's folders and stopping clears them. Opening an entry moves the grid selection to the
 * row whose index equals the entry's inode number; a flag stops that change from being handled as
 * a user selection. A user selection reads the block for the row's id and passes it to the
 * presenter. Each ListItem fetches its file record lazily to supply size, change time and icon.
 */
using Archive;
using Avalonia.Controls;
using ObriRa.Collections;
using App.FileDrop;
using App.Models;
using App.Views;
using FileSystems;
using Imaging;

namespace Views
{
    /// <summary>
    /// View with a folder tree above and a DataGrid of file records below.
    /// </summary>
    public partial class InodeListView : FileDropControl
    {
        private UnixFileSystemBase? _fileSystem;
        private bool _isUpdatingSelection;

        public readonly FolderListViewModel ViewModel = new();

        public InodeListView()
        {
            InitializeComponent();
            contentView = SummaryPanel;
            DataContext = ViewModel;
        }

        public override void StartLoading()
        {
            base.StartLoading();
            // Throws InvalidCastException if the loader is not a UnixFileSystemBase.
            _fileSystem = (UnixFileSystemBase)loader;
        }

        public override void Refresh()
        {
            base.Refresh();
            ViewModel.LoadFolders(_fileSystem);
        }

        public override void StopLoading()
        {
            base.StopLoading();
            ViewModel.ClearFolders();
        }

        public override void OpenEntry(EntryBase entry)
        {
            base.OpenEntry(entry);

            try
            {
                // Set before SelectedIndex changes, so the SelectionChanged event raised by that
                // change returns early; the finally block clears it even if the cast below throws.
                _isUpdatingSelection = true;

                // Sync DataGrid selection with the opened entry
                int selectedItem = (int)((DescribedEntry)entry).GetEntry().InodeNumber;
                // Row index is taken to equal the inode number: with 10 folders, inode 5 selects
                // row 5, while inode 12 leaves the selection unchanged.
                if (selectedItem >= 0 && ViewModel.Folders != null && selectedItem < ViewModel.Folders.Count)
                {
                    FileGrid.SelectedIndex = selectedItem;
                    DataGridExtensions.ScrollToRowIndex(FileGrid, selectedItem);
                }
            }
            catch { }
            finally
            {
                _isUpdatingSelection = false;
            }
        }

        private void DataGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingSelection) return;
            if (FileGrid.SelectedItem is not ListItem listItem || loader == null) return;
            // Id 0 has no record behind it, so nothing is read.
            if (listItem.GetId == 0) return;

            try
            {
                EntryBase entry = _fileSystem!.ReadBlock((uint)listItem.GetId);

                presenter?.SelectRecord(entry);
                presenter?.ApplyRecordChange(entry);
            }
            catch { }
        }
    }
}

namespace App.Views
{
    public class ListItem
    {
        readonly int _id;
        readonly UnixFileSystemBase fileSystem;
	    Imaging.FileEntry? _entry = null;

        public ListItem(int id, UnixFileSystemBase fileSystem)
        {
            _id = id;
            this.fileSystem = fileSystem;
        }

	    public int GetId => _id;

	    Imaging.FileEntry? Entry
	    {
		    get
		    {
			    // Id 0 never loads; after a failed read the field stays null, so the next access
			    // tries again.
			    if (_entry == null && _id != 0)
			    {
				    try
				    {
					    _entry = fileSystem.GetRecord(_id);
				    }
				    catch
				    {
				    }
			    }
			    return _entry;
		    }
	    }

        public string GetSizeText
        {
            get
            {
                Imaging.FileEntry? n = Entry;
                return n != null ? n.FileSize.ToString() : "";
            }
        }

        public string GetDetailText
        {
            get
            {
                Imaging.FileEntry? n = Entry;
                return n != null ? n.ChangeTime.ToString() : "";
            }
        }

        public Avalonia.Media.Imaging.Bitmap? Icon
        {
            get
            {
                Imaging.FileEntry? n = Entry;
                // A missing record, from id 0 or a failed read, gets the same icon as a directory.
                if (n == null) return FileSystemAnalyzer.App.LoadBitmap("node_icon_2.png");
                if (n.IsSymbolicLink()) return FileSystemAnalyzer.App.LoadBitmap("free_space_icon_32.png");
                if (n.IsDirectory()) return FileSystemAnalyzer.App.LoadBitmap("node_icon_2.png");
                return FileSystemAnalyzer.App.LoadBitmap("file_icon.png");
            }
        }
    }
}
