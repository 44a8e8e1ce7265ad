/*
 * Supplies the view models behind the application's windows and content tabs, plus the small item
 * classes they hand to views. Most list view models share one shape. A Load method wraps a source
 * in a paged VirtualizedList sized by that source's own count, and raises a change notification,
 * because the list property's private setter raises nothing itself. The matching Clear method does
 * nothing before the first load. DiskSelectionViewModel builds DiskItem rows from volume
 * enumeration, Windows DriveInfo and a WMI query, and mirrors four static settings through its
 * observable booleans. FolderSelectionViewModel holds tree nodes and rebuilds a details list
 * whenever its selected FileEntryItem changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Management;
using App.Core;
using App.Dialogs;
using App.Models;
using App.Views;
using Archive;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using FileSystems;

namespace App.Models
{
    public partial class AppInfoViewModel : ViewModelBase
    {
        #region Fields

        [ObservableProperty] private string _appName;

        [ObservableProperty] private string _versionText;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor for the INFORMATION
        /// </summary>
        public AppInfoViewModel()
        {
            // The backing fields are assigned directly rather than through the generated AppName
            // and VersionText properties, so no change notifications fire while the object is
            // still being constructed. Both values are read from the name of the assembly
            // executing this code.
            _appName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
            _versionText = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        #endregion
    }

    //CONTENT TABS VIEW MODELS

    /// <summary>
    /// Files List view model
    /// </summary>
    public class FileListViewModel : ViewModelBase
    {
        #region Properties

        public ObriRa.Collections.VirtualizedList<CacheEntry> Files { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Initialize the view model.
        /// </summary>
        public void LoadFiles(ApfsScanner source)
        {
            // Every call builds a fresh list that replaces any earlier one. Its size is the
            // container's BlockCount, each CacheEntry is built from its index and the scanner, and
            // the page size is 1024.
            Files = new ObriRa.Collections.VirtualizedList<CacheEntry>(
                source.Container.BlockCount,
                index => new CacheEntry(index, source), // ← Create on-demand
                pageSize: 1024
            );
            // Files has a private auto-setter that notifies nothing, so this raise, with the
            // property name taken from AppResources.Strings, is what makes bound views read the
            // new list.
            OnPropertyChanged(AppResources.Strings.zi());
        }

        /// <summary>
        /// Clears the content of the content     
        /// </summary>
        public void ClearFiles()
        {
            // The null-conditional call means clearing before the first LoadFiles does nothing.
            // The list instance itself is kept, only its contents are cleared.
            Files?.Clear();
        }

        #endregion
    }

    /// <summary>
    /// The ContentExtensions view model.
    /// </summary>
    public class FolderListViewModel : ViewModelBase
    {
        #region Properties

        public ObriRa.Collections.VirtualizedList<ListItem> Folders { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Initialize the view model.
        /// </summary>
        public void LoadFolders(UnixFileSystemBase source)
        {
            // The item count passed here comes from GetInodeCount on the source; each ListItem is
            // made on demand with its index cast to int.
            Folders = new ObriRa.Collections.VirtualizedList<ListItem>(
                source.GetInodeCount(),
                index => new ListItem((int)index, source), // ← Create on-demand
                pageSize: 1024
            );
            // This is the same notification step as in the other list view models, raised after
            // Folders has been replaced.
            OnPropertyChanged(AppResources.Strings.zJ());
        }

        /// <summary>
        /// Clears the content of the content     
        /// </summary>
        public void ClearFolders()
        {
            // This does nothing until LoadFolders has assigned Folders.
            Folders?.Clear();
        }

        #endregion
    }

    /// <summary>
    /// The ContentDuplicates view model.
    /// </summary>
    public class VolumeListViewModel : ViewModelBase
    {
        #region Properties

        public ObriRa.Collections.VirtualizedList<FileEntry> Volumes { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Initialize the view model.
        /// </summary>
        public void LoadVolumes(ZipReaderBase source)
        {
            // The entry count comes from CountEntries on the archive reader. Each FileEntry
            // receives its index cast to int together with the reader.
            Volumes = new ObriRa.Collections.VirtualizedList<FileEntry>(
                source.CountEntries(),
                index => new FileEntry((int)index, source), // ← Create on-demand
                pageSize: 1024
            );
            // This raises the change for Volumes, because its private setter does not notify.
            OnPropertyChanged(AppResources.Strings.zj());
        }

        /// <summary>
        /// Clears the content of the content     
        /// </summary>
        public void ClearVolumes()
        {
            // This does nothing until LoadVolumes has run.
            Volumes?.Clear();
        }

        #endregion
    }

    /// <summary>
    /// The ContentMain view model.
    /// </summary>
    public class ThumbnailHolderViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// The collection is readonly and created once, so DisplayedItems and GetThumbnails always
        /// return this same instance. Callers change its contents but can never swap the reference.
        /// </summary>
        private readonly ObriRa.Collections.SemiObservableCollectionWithThumbnail<EntryBase> _thumbnails = new();

        #endregion

        #region Properties

        public ObriRa.Collections.SemiObservableCollectionWithThumbnail<EntryBase> DisplayedItems => _thumbnails;

        public ObriRa.Collections.SemiObservableCollectionWithThumbnail<EntryBase> GetThumbnails()
        {
            return _thumbnails;
        }

        #endregion
    }

    /// <summary>
    /// The ContentRoot view model.
    /// </summary>
    public class ResultListViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// This collection is separate from Results: LoadResults never rebuilds it, and in this
        /// class only ClearResults empties it.
        /// </summary>
        private readonly ObriRa.Collections.SemiObservableCollection<ItemPropertiesViewModel> _entries = new();

        #endregion

        #region Properties

        public ObriRa.Collections.VirtualizedList<ItemRowModel> Results { get; private set; }

        public ObriRa.Collections.SemiObservableCollection<ItemPropertiesViewModel> Records => _entries;

        public ObriRa.Collections.SemiObservableCollection<ItemPropertiesViewModel> GetEntries()
        {
            return _entries;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Initialize the view model.
        /// </summary>
        public void LoadResults(PartitionTableBase source)
        {
            // Rows are counted by GetPartitionCount on the partition table, and each ItemRowModel
            // gets its index as an int plus the table.
            Results = new ObriRa.Collections.VirtualizedList<ItemRowModel>(
                source.GetPartitionCount(),
                index => new ItemRowModel((int)index, source), // ← Create on-demand
                pageSize: 1024
            );
            // Results is replaced above without notification, so this raise is what bound views
            // react to.
            OnPropertyChanged(AppResources.Strings.zK());
        }

        /// <summary>
        /// Clears the content of the content     
        /// </summary>
        public void ClearResults()
        {
            // Results is cleared only if it has been loaded, while Records is always cleared
            // because its instance exists from construction.
            Results?.Clear();
            GetEntries().Clear();
        }

        #endregion
    }

    /// <summary>
    /// The MainWindow view model.
    /// </summary>
    public partial class ThemeStatusViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// The initial status text comes from a resource string, and Progress and IsActive start at
        /// their defaults.
        /// </summary>
        [ObservableProperty] private string _statusText = AppResources.Strings.iC();

        [ObservableProperty] private int _progress;

        [ObservableProperty] private bool _isActive;

        [ObservableProperty] private bool _isDarkTheme;

        #endregion

        #region Constructors

        public ThemeStatusViewModel()
        {
            // Setting IsDarkTheme here goes through the generated setter, so OnIsDarkThemeChanged
            // runs whenever the value differs from its default of false. Without an application
            // there is no theme to read, and the flag stays false.
            if (Application.Current != null) IsDarkTheme = Application.Current.ActualThemeVariant == ThemeVariant.Dark;
        }

        #endregion

        #region Methods

        /// <summary>
        /// When chaninge the theme        
        /// </summary>
        /// <param name="value"></param>
        partial void OnIsDarkThemeChanged(bool value)
        {
            // A theme is requested only when the actual variant differs from the wanted one. For
            // example, under a dark theme the constructor sets IsDarkTheme to true and this
            // handler runs. It sees Dark already active and leaves RequestedThemeVariant
            // untouched.
            if (Application.Current != null)
            {
                if (value && Application.Current.ActualThemeVariant != ThemeVariant.Dark)
                {
                    Application.Current.RequestedThemeVariant = ThemeVariant.Dark;
                }
                else if (!value && Application.Current.ActualThemeVariant != ThemeVariant.Light)
                {
                    Application.Current.RequestedThemeVariant = ThemeVariant.Light;
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// The ContentSizes view model.
    /// </summary>
    public class TreeListViewModel : ViewModelBase
    {
        #region Properties

        /// <summary>
        /// The list is rebuilt by LoadNodes and is null until then.
        /// </summary>
        public ObriRa.Collections.VirtualizedList<EntryViewModel> Nodes { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Initialize the view model.
        /// </summary>
        public void LoadNodes(NtfsVolume source)
        {
            // The count for the list is taken from GetRecordCount on the source, and each
            // EntryViewModel is built on demand from its index.
            Nodes = new ObriRa.Collections.VirtualizedList<EntryViewModel>(
                source.GetRecordCount(),
                index => new EntryViewModel(index, source), // ← Create on-demand
                pageSize: 1024
            );
            // This notifies views that Nodes now refers to a new list.
            OnPropertyChanged(AppResources.Strings.zk());
        }

        /// <summary>
        /// Clears the content of the content     
        /// </summary>
        public void ClearNodes()
        {
            // This does nothing when LoadNodes has not yet run.
            Nodes?.Clear();
        }

        #endregion
    }

    /// <summary>
    /// The SettingsWindow view model.
    /// </summary>
    public class ShortcutsViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Starts as an empty collection. Items can replace it through the setter, which raises a
        /// change under a resource property name.
        /// </summary>
        private ObservableCollection<LabeledValue> _items = [];

        private ScanViewModel _source;

        #endregion

        #region Properties

        /// <summary>
        /// Each read of Icon calls this and loads the bitmap again, because nothing is cached.
        /// </summary>
        public Bitmap GetIcon() => FileSystemAnalyzer.App.LoadBitmap(AppResources.Strings.zL());
        public Bitmap Icon => GetIcon();

        public void SetSource(ScanViewModel value)
        {
            // The scan view model is only stored here.
            _source = value;
        }

        /// <summary>
        /// Gets or sets the items.
        /// </summary>
        /// <value>The items.</value>
        public ObservableCollection<LabeledValue> Items
        {
            get => _items;
            // SetProperty raises the change notification only when the new collection is a
            // different reference.
            set => SetProperty(ref _items, value, AppResources.Strings.zM());
        }
        #endregion

        #region Methods

        /// <summary>
        /// Loads the items of a report.
        /// </summary>
        public void LoadItems(InfoReport settings)
        {
            // Items is emptied first, so a null report leaves an empty list rather than the
            // previous report's rows.
            Items.Clear();

            if (settings != null)
            {
                foreach (var item in settings.GetItems())
                {
                    // Each report item becomes one row, keeping the report's order, with its key
                    // as the label.
                    Items.Add(new LabeledValue(item.GetKey(), item.GetValue()));
                }
            }
        }

        #endregion
    }
}

namespace App.Views
{
    /// <summary>
    /// A label with its value.
    /// </summary>
    public class LabeledValue(string label, string value)
    {
        #region Fields

        private readonly string _label = label;
        private readonly string _value = value;

        #endregion

        #region Methods

        /// <summary>
        /// Gets the label.
        /// </summary>
        /// <returns>The label.</returns>
        public string Label() => _label;

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <returns>The value.</returns>
        public string Value() => _value;

        /// <summary>
        /// These properties mirror Label() and Value() so that data bindings, which read properties
        /// rather than call methods, can reach the same values.
        /// </summary>
        public string Key => _label;
        public string ValueText => _value;

        #endregion
    }
}

namespace App.Models
{
    /// <summary>
    /// The ContentTypes view model.
    /// </summary>
    public class SectorListViewModel : ViewModelBase
    {
        #region Properties

        public ObriRa.Collections.VirtualizedList<ScanRow> Sectors { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Initialize the view model.
        /// </summary>
        public void LoadSectors(ArchiveVolume source)
        {
            // GetBlockCount supplies the row count; rows are made lazily in pages of 1024.
            Sectors = new ObriRa.Collections.VirtualizedList<ScanRow>(
                source.GetBlockCount(),
                index => new ScanRow((int)index, source), // ← Create on-demand
                pageSize: 1024
            );
            OnPropertyChanged(AppResources.Strings.zm());
        }

        /// <summary>
        /// Clears the content of the content     
        /// </summary>
        public void ClearSectors()
        {
            Sectors?.Clear();
        }

        #endregion
    }

    /// <summary>
    /// The SystemWindow view model.
    /// </summary>
    public partial class DiskSelectionViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Views reach this collection through GetDisks(). ScanDisks refills it in a fixed order:
        /// enumerated volumes first, then on Windows the non-network logical drives, then the WMI
        /// items.
        /// </summary>
        private readonly ObservableCollection<DiskItem> _driveItems;

        /// <summary>
        /// Collects the device name of each volume row that ScanDisks adds in its first loop, and
        /// is cleared together with the disk list.
        /// </summary>
        private readonly List<string> _distincDriveList = [];

        [ObservableProperty] private string _summary;

        /// <summary>
        /// Each of these four booleans mirrors a static setting. ApplyDefaults reads the statics
        /// into them, and the partial change handlers further down write new values back.
        /// </summary>
        [ObservableProperty] private bool _useAlternateScan;

        [ObservableProperty] private bool _skipEmptyVolumes;

        [ObservableProperty] private bool _confirmBeforeDelete;

        [ObservableProperty] private bool _enableLogging;

        #endregion

        #region Constructors

        public DiskSelectionViewModel()
        {
            _summary = AppResources.Strings.l();
            _driveItems = new ObservableCollection<DiskItem>();
            // In the designer only, five sample rows with no volume are added so the view has
            // content to lay out. Each label and caption is built from resource strings and the
            // row number, 1 to 5.
            if (Avalonia.Controls.Design.IsDesignMode)
                for (var i = 0; i < 5; i++)
                    GetDisks().Add(new DiskItem(null, AppResources.Strings.zN()
                                                                          + (i + 1).ToString(), (i + 1).ToString()
                                                                                                              + AppResources.Strings
                                                                                                                  .bu(),
                        false, false));
        }

        #endregion

        #region Properties

        public ObservableCollection<DiskItem> GetDisks() => _driveItems;

        #endregion

        #region Methods

        /// <summary>
        /// Restores the defaults.
        /// </summary>
        public void ApplyDefaults()
        {
            // Each assignment goes through a generated setter. When the value differs, its change
            // handler writes that same value back to the static it came from, so the round trip
            // leaves the statics as they were.
            UseAlternateScan = CoreHelpers.LogToFile;
            SkipEmptyVolumes = DiskVolume.ForceRepair;
            ConfirmBeforeDelete = ScanSettings.DeepScan;
            EnableLogging = ScanSettings.ExpandSubvolumes;
        }

        /// <summary>
        /// Refreshes the drive list.
        /// </summary>
        public void ScanDisks()
        {
            try
            {
                // Both lists are emptied first, so a refresh never appends to the rows of the
                // previous scan.
                GetDisks().Clear();
                _distincDriveList.Clear();

                // DriveInfo is queried only on Windows. Elsewhere list_infos stays empty, and the
                // grouping and free-space lookups are built from that empty list.
                var list_disks = DriveEnumerator.OpenVolumes();
                var list_infos = new List<DriveInfo>();
                if (CoreHelpers.IsWindows) list_infos.AddRange(DriveInfo.GetDrives());
                var list_volumes = DriveEnumerator.GroupDriveNamesByKey(list_infos);
                var list_bytes = DriveEnumerator.GetFreeSpaceByDrive(list_infos);

                foreach (var disk in list_disks)
                {
                    // A failure on one volume is swallowed here, so the remaining volumes are
                    // still listed.
                    try
                    {
                        // tooltip starts from a resource string and grows with formatted
                        // free-space values. A separator is inserted only when tooltip already has
                        // text.
                        var tooltip = AppResources.Strings.l();
                        var text = Localization.Translate(disk.GetMediaType());
                        // Example: if this volume's GetFileSystem() key maps to two drive names
                        // and only the first has a free-space entry, the text gets both names
                        // between the opening and closing resource strings, and the tooltip gets
                        // one formatted byte count.
                        if (list_volumes.ContainsKey(disk.GetFileSystem()))
                        {
                            text = text + AppResources.Strings.aO() + string.Join(AppResources.Strings.aP(), list_volumes[disk.GetFileSystem()]) + AppResources.Strings.ag();
                            foreach (var letter in list_volumes[disk.GetFileSystem()])
                                if (list_bytes.ContainsKey(letter))
                                {
                                    if (tooltip.Length > 0) tooltip += AppResources.Strings.aP();
                                    tooltip += CoreHelpers.FormatByteCount(list_bytes[letter]);
                                }
                        }

                        // The device name is appended only when it differs from the resource
                        // string used as the empty value.
                        if (disk.GetDeviceName() != AppResources.Strings.l()) text = text + AppResources.Strings.iB() + disk.GetDeviceName();

                        // On other platforms the volume's target is also appended to the label.
                        if (!CoreHelpers.IsWindows) text = text + AppResources.Strings.iB() + disk.GetTarget();
                        // Rows from this loop are marked as neither placeholders nor WMI items, so
                        // DiskItem.Icon picks their icon from the media type.
                        GetDisks().Add(new DiskItem(disk, text, tooltip, false, false));
                        _distincDriveList.Add(disk.GetDeviceName());
                    }
                    catch
                    {
                    }
                }

                if (CoreHelpers.IsWindows)
                    foreach (var driveInfo in list_infos)
                        try
                        {
                            // Network drives are skipped and never reach the list.
                            if (driveInfo.DriveType == DriveType.Network) continue;
                            var text = AppResources.Strings.zn() + driveInfo.Name.Replace(AppResources.Strings.aW(), AppResources.Strings.l());
                            var disk_info = new DiskVolume(driveInfo, AppResources.Strings.l(), null);
                            // Drives whose volume reports size zero are skipped before any row is
                            // built.
                            if (disk_info.GetSize() == 0) continue;
                            // The drive name, with the resource substring removed, serves both as
                            // the shown label's suffix and as the key for the free-space lookup.
                            var key = driveInfo.Name.Replace(AppResources.Strings.aW(), AppResources.Strings.l());
                            // These rows are flagged as placeholders, which gives them their own
                            // icon in DiskItem.Icon. When no free-space entry matches the key, the
                            // caption falls back to a resource string.
                            GetDisks().Add(new DiskItem(disk_info, text,
                                list_bytes.ContainsKey(key) ? CoreHelpers.FormatByteCount(list_bytes[key]) : AppResources.Strings.l(), true, false));
                        }
                        catch (Exception ex)
                        {
                            CoreHelpers.Log(AppResources.Strings.zO() + ex.Message);
                        }

                // WMI items are added last, only on Windows, after every volume and logical-drive
                // row.
                if (CoreHelpers.IsWindows) GetMFTList();
            }
            catch (Exception ex)
            {
                // Any failure outside the per-item catches ends the refresh early and is logged.
                // Rows already added stay in the list.
                CoreHelpers.Log(AppResources.Strings.zo() + ex.Message);
            }
            finally
            {
                // This runs whether the scan succeeded or threw, so AllowOverwrite is always false
                // once a refresh returns.
                ScanSettings.AllowOverwrite = false;
            }
        }

        private void GetMFTList()
        {
            try
            {
                ManagementObjectCollection query_object;
                // The searcher is disposed right after Get. The returned collection is iterated
                // afterwards and disposed once the loop finishes.
                using (var searcher = new ManagementObjectSearcher(AppResources.Strings.zP()))
                {
                    query_object = searcher.Get();
                }

                foreach (var queryobj in query_object)
                {
                    var type = (string)queryobj.GetPropertyValue(AppResources.Strings.zp());
                    // An object is kept only when its type property, lower-cased, contains a
                    // resource substring. A null type is skipped.
                    if ((type != null) && type.ToLower().Contains(AppResources.Strings.zQ()))
                    {
                        var item_name = (string)queryobj.GetPropertyValue(AppResources.Strings.Fz());
                        var path = (string)queryobj.GetPropertyValue(AppResources.Strings.vI());
                        // A non-empty path is appended to the name, with a separator only if the
                        // name already has text.
                        if (path.Length > 0)
                        {
                            if (item_name.Length > 0) item_name += AppResources.Strings.iB();
                            item_name += path;
                        }

                        // WMI rows carry no volume, so GetSizeText returns the resource string,
                        // and Icon takes its branch for a null volume.
                        GetDisks().Add(new DiskItem(null, item_name, AppResources.Strings.l(), false, true));
                    }
                }

                query_object.Dispose();
            }
            catch (Exception ex)
            {
                // Errors are logged by message only. Any WMI rows added before the failure stay in
                // the list.
                CoreHelpers.Log(ex.Message);
            }
        }

        partial void OnUseAlternateScanChanged(bool value)
        {
            // These handlers run only when a generated setter sees a changed value. They push the
            // new value into the static setting with no further check.
            CoreHelpers.LogToFile = value;
        }

        partial void OnSkipEmptyVolumesChanged(bool value)
        {
            DiskVolume.ForceRepair = value;
        }

        partial void OnConfirmBeforeDeleteChanged(bool value)
        {
            ScanSettings.DeepScan = value;
        }

        partial void OnEnableLoggingChanged(bool value)
        {
            ScanSettings.ExpandSubvolumes = value;
        }

        #endregion
    }
}

namespace App.Views
{
    /// <summary>
    /// View model for drive items.
    /// </summary>
    public class DiskItem(DiskVolume disk, string name, string size, bool notPartition, bool mFT)
    {
        #region Fields

        /// <summary>
        /// _disk can be null for WMI and design-time rows. GetSizeText and Icon both test for that
        /// before using it.
        /// </summary>
        private readonly DiskVolume _disk = disk;
        private readonly string _name = name;
        private readonly string _sizeCaption = size;
        private readonly bool _isMFT = mFT;
        private readonly bool _notPartition = notPartition;

        #endregion

        #region Properties

        public DiskVolume Disk => _disk;

        #endregion

        #region Methods

        /// <summary>
        /// Gets the size in bytes.
        /// </summary>
        /// <returns>The size in bytes.</returns>
        public string GetSizeText() => _disk == null ? AppResources.Strings.l() : CoreHelpers.FormatByteCount(_disk.GetSize());

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <returns>The name.</returns>
        public string GetLabel() => _name;

        /// <summary>
        /// Gets the size caption.
        /// </summary>
        /// <returns>The size caption.</returns>
        public string GetInfo() => _sizeCaption;

        /// <summary>
        /// Gets a value indicating whether this is a WMI item.
        /// </summary>
        /// <returns>True if this is a WMI item, false otherwise.</returns>
        public bool IsWmiItem() => _isMFT;

        /// <summary>
        /// Gets a value indicating whether this is a not partition item.
        /// </summary>
        /// <returns>True if this is a not partition item, false otherwise.</returns>
        public bool IsPlaceholder() => _notPartition;

        /// <summary>
        /// Gets the image kind.
        /// </summary>
        /// <returns>The image kind.</returns>
        public Bitmap Icon
        {
            get
            {
                string uri;
                // Branches are tried in order and the first match wins: a row with no volume, then
                // a placeholder row, then the media type and caption tested against resource
                // substrings.
                if (_disk == null)
                {
                    uri = AppResources.Strings.Iv();
                }
                else if (IsPlaceholder())
                {
                    uri = AppResources.Strings.IW();
                }
                else
                {
                    var l = _disk.GetMediaType().ToLower();
                    // A null caption is replaced by a resource string before lower-casing, so this
                    // test does not throw when a volume has no caption.
                    if (l.Contains(AppResources.Strings.aY()) || (_disk.GetCaption() ?? AppResources.Strings.l()).ToLower().Contains(AppResources.Strings.Iw()))
                    {
                        uri = AppResources.Strings.IX();
                    }
                    else if (l.Contains(AppResources.Strings.aZ()))
                    {
                        uri = AppResources.Strings.Ix();
                    }
                    else if (l.Contains(AppResources.Strings.az()))
                    {
                        uri = AppResources.Strings.IY();
                    }
                    else
                    {
                        uri = AppResources.Strings.Iy();
                    }
                }

                // The bitmap is loaded anew on every read of Icon.
                return FileSystemAnalyzer.App.LoadBitmap(uri);
            }
        }
        #endregion
    }
}

namespace App.Models
{
    /// <summary>
    /// The ContentTree view model.
    /// </summary>
    public class FolderSelectionViewModel : ViewModelBase
    {
        #region Fields

        private FileEntryItem _selectedItem;
        private bool _isLoading;
        /// <summary>
        /// Both collections are created up front, so GetNodes and GetDetails return usable
        /// collections before anything is set.
        /// </summary>
        private ObservableCollection<DisplayItem> treeDisks = new ObservableCollection<DisplayItem>();
        private ObservableCollection<StringPair> treeDetails = new ObservableCollection<StringPair>();

        #endregion

        #region Properties

        /// <summary>
        /// Each read loads the bitmap from its resource path again.
        /// </summary>
        public Bitmap Icon => FileSystemAnalyzer.App.LoadBitmap(AppResources.Strings.zL());

        /// <summary>
        /// Gets the nodes.
        /// </summary>
        /// <returns>The nodes.</returns>
        public ObservableCollection<DisplayItem> Nodes => treeDisks;
        public ObservableCollection<StringPair> Details => treeDetails;

        public ObservableCollection<DisplayItem> GetNodes()
        {
            return treeDisks;
        }

        /// <summary>
        /// Sets the nodes.
        /// </summary>
        public void SetDetails(ObservableCollection<DisplayItem> Value)
        {
            // This overload, chosen by its argument type, replaces the node collection and raises
            // a change with a resource property name.
            SetProperty(ref treeDisks, Value, AppResources.Strings.zq());
        }

        /// <summary>
        /// Gets the details.
        /// </summary>
        /// <returns>The details.</returns>
        public ObservableCollection<StringPair> GetDetails()
        {
            return treeDetails;
        }

        /// <summary>
        /// Sets the details.
        /// </summary>
        public void SetDetails(ObservableCollection<StringPair> value)
        {
            // This replaces the details collection, and the change is raised only when the
            // reference actually differs.
            SetProperty(ref treeDetails, value, AppResources.Strings.zM());
        }

        /// <summary>
        /// Gets or sets the selected item.
        /// </summary>
        public FileEntryItem SelectedItem
        {
            get => _selectedItem;
            set
            {
                // RefreshDetails runs only when SetProperty reports a change, so assigning the
                // same item again does not rebuild Details.
                if (SetProperty(ref _selectedItem, value, AppResources.Strings.zR())) RefreshDetails();
            }
        }

        /// <summary>
        /// Gets whether it is loading.
        /// </summary>
        public bool GetIsLoading()
        {
            return _isLoading;
        }

        /// <summary>
        /// Sets whether it is loading.
        /// </summary>
        public void SetIsLoading(bool value)
        {
            // Views are notified only when the loading flag actually flips.
            SetProperty(ref _isLoading, value, AppResources.Strings.zr());
        }

        #endregion

        #region Methods

        /// <summary>
        /// Fills the details of the selected item.
        /// </summary>
        private void RefreshDetails()
        {
            // Details is cleared first, so a null selection, or one without a scanner, leaves the
            // list empty.
            GetDetails().Clear();
            if (SelectedItem?.GetOriginal() != null)
            {
                // The scanner fills a fresh InfoReport through AddReportFields. Each key and value
                // pair is then copied into a StringPair row, in the report's order.
                var List_extensions = new InfoReport();
                SelectedItem.GetOriginal().AddReportFields(List_extensions);
                foreach (var item in List_extensions.GetItems())
                {
                    GetDetails().Add(new StringPair(item.GetKey(), item.GetValue()));
                }
            }
        }

        /// <summary>
        /// Initialize the disks.
        /// </summary>
        /// <param name="x"></param>
        public void AddNode(PartitionScanner x)
        {
            // Each call appends one node and never checks for duplicates, so adding the same
            // scanner twice gives two nodes.
            GetNodes().Add(new FileEntryItem(x)
            );
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Reset()
        {
            // Nodes and details are emptied together, so no detail rows outlive the tree they
            // describe.
            GetNodes().Clear();
            GetDetails().Clear();
        }

        #endregion
    }

    /// <summary>
    /// View model for a disk item in the tree.
    /// </summary>
    public class FileEntryItem(PartitionScanner x) : DisplayItem
    {
        #region Fields

        /// <summary>
        /// Both fields start as the same scanner: GetOriginal returns one of them, and the display
        /// name comes from the other's ToString.
        /// </summary>
        private PartitionScanner _data = x;
        private readonly PartitionScanner _disk = x;

        #endregion

        #region Methods

        /// <summary>
        /// Gets the disk.
        /// </summary>
        /// <returns>The disk.</returns>
        public PartitionScanner GetOriginal() => _disk;

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <returns>The name.</returns>
        public override string GetDisplayName() => _data.ToString();

        #endregion
    }
}

namespace App.Views
{
    /// <summary>
    /// Base class for tree view items.
    /// </summary>
    public class DisplayItem
    {
        #region Methods

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <returns>The name.</returns>
        public virtual string GetDisplayName()
        {
            // Items that do not override this show a fixed resource string.
            return AppResources.Strings.IZ();
        }

        #endregion

        #region Properties
        /// <summary>
        /// Icon is not virtual, so each item shows this same resource bitmap, reloaded on every
        /// read. DisplayName calls the virtual GetDisplayName, so a FileEntryItem shows its
        /// scanner's text, while a plain DisplayItem shows the resource default.
        /// </summary>
        public Bitmap Icon => FileSystemAnalyzer.App.LoadBitmap(AppResources.Strings.IX());
        public string DisplayName => GetDisplayName();

        #endregion

    }
}
