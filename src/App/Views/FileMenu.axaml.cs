using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using App.Core;
using App.Models;
using Archive;
using ObriRa.Collections;

namespace App.Views
{
    /// <summary>
    /// Interaction logic for FileTreeView.xaml
    /// </summary>
    public partial class FileTreeView : UserControl
    {
        public ThumbnailHolderViewModel ViewModel;

        // Local state (not bindings)
        private List<EntryBase> _rawEntries;
        private IEntryActionHandler _fileMenuCallback;
        private SortColumn _currentOrder = SortColumn.Unsorted;
        private bool _sortReversed;
        private bool _isDragging;
        
        // Cached points to avoid repeated Position calculations
        private Point _dragStartPoint;
        
        // Cached event args for reuse without re-querying
        private PointerPressedEventArgs _cachedPressedArgs;

        public FileTreeView()
        {
            ViewModel = new ThumbnailHolderViewModel();
            _rawEntries = new List<EntryBase>();

            InitializeComponent();
            
            DataContext = ViewModel;

            if (Avalonia.Controls.Design.IsDesignMode)
            {
                for (int i = 0; i < 10; i++)
                {
                    SemiObservableCollectionWithThumbnail<EntryBase> collection = ViewModel.GetThumbnails();
                    // Design-time sample rows let the designer preview names, sizes and dates.
                    var testentry = new EntryBase { Name = "Sz.AE_spots_scan." + i.ToString(), Size = i * 0xBC614E, CreationTime = DateTime.Now, LastModifiedTime = DateTime.Now };
                    collection.Add(testentry);
                }
            }

            // In constructor after InitializeComponent();
            AddHandler(PointerPressedEvent, DataGrid1_PointerPressed, RoutingStrategies.Tunnel);
            AddHandler(PointerMovedEvent, DataGrid1_PointerMoved, RoutingStrategies.Tunnel);
            AddHandler(PointerReleasedEvent, DataGrid1_PointerReleased, RoutingStrategies.Tunnel);

        } // FileTreeView()

        // Public seam used by MainWindow
        public void SetActionHandler(IEntryActionHandler callback) => _fileMenuCallback = callback;

        public void ClearEntries()
        {
            _rawEntries.Clear();
            ViewModel.GetThumbnails().Clear();
            if (EntryGrid != null)
            {
                // Setting ItemsSource to null removes the grid's binding to DisplayedItems.
                // RebuildAndBind sets the grid's source again when new entries arrive.
                EntryGrid.ItemsSource = null;
            }
        }

        public void SetEntries(List<EntryBase> collection)
        {
            if (collection == null)
            {
                return;
            }

            // Clear existing data before adding new entries
            _rawEntries.Clear();
            _rawEntries.AddRange(collection);
            RebuildAndBind();
        }

        public void InsertEntry(EntryBase entry)
        {
            if (entry == null)
            {
                return;
            }

            // A new entry goes to the top of the list. It is not re-sorted until the user clicks a
            // column header again.
            _rawEntries.Insert(0, entry);
            RebuildAndBind();
        }

        /// <summary>
        /// Returns all currently selected EntryBase objects from the DataGrid.
        /// </summary>
        public List<EntryBase> GetSelectedEntries()
        {
            var result = new List<EntryBase>();

            if (EntryGrid?.SelectedItems != null)
            {
                foreach (var item in EntryGrid.SelectedItems)
                {
                    if (item is EntryBase entry)
                    {
                        result.Add(entry);
                    }
                }
            }

            return result;
        }

        // -------- Rebind & Ordering --------

        private void RebuildAndBind()
        {
            var uiCollection = ViewModel.GetThumbnails();
            
            // Clear collection and pause notifications during bulk add
            uiCollection.PauseNotifications = true;
            uiCollection.Clear();
            
            AddHierarchicalList(_rawEntries, 0);
            
            // Resume and notify once
            uiCollection.PauseNotifications = false;
            uiCollection.NotifyReset();

            if (EntryGrid != null && EntryGrid.ItemsSource == null)
            {
                EntryGrid.ItemsSource = uiCollection;
            }
        }

        /// <summary>
        /// Recursively adds entries to the UI collection with proper depth and index tracking.
        /// For expanded folders with children, adds the folder entry itself followed immediately
        /// by its children (recursively), preserving the hierarchical structure. This ensures
        /// the flattened list reflects the tree: parent → its children → sibling parent → its children, etc.
        /// </summary>
        private void AddHierarchicalList(List<EntryBase> entries, int currentDepth)
        {
            // Safety check: prevent infinite recursion from circular references or other errors
            if (currentDepth > 256 || entries == null)
            {
                return;
            }

            var uiCollection = ViewModel.GetThumbnails();
            
            // Add all entries in this level
            foreach (var entry in entries)
            {
                entry.DepthLevel = currentDepth;
                // IndexID is the row position in the flattened list. OnPointerPressed passes it to
                // NotifyUpdate, so it is valid only until the next rebuild.
                entry.IndexID = uiCollection.Count;
                uiCollection.Add(entry);

                // If this is an expanded folder with children, add them immediately after the folder
                if (entry.Childs != null && entry.Childs.Count > 0 && entry.Expanded())
                {
                    AddHierarchicalList(entry.Childs, currentDepth + 1);
                }
            }
        }

        private void OnDataGridSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A single selection change calls OpenEntry on every change, including keyboard moves.
            var selectedEntry = EntryGrid?.SelectedItem as EntryBase;
            if (selectedEntry != null)
            {
                _fileMenuCallback?.OpenEntry(selectedEntry);
            }
        }

        private void OnDataGridDoubleTapped(object sender, RoutedEventArgs e)
        {
            List<EntryBase> selectedEntries = GetSelectedEntries();
            if (selectedEntries.Count > 0)
            {
                _fileMenuCallback?.OpenEntries(selectedEntries);
            }
        }

        private void OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Handle toggle button clicks in the hierarchical view
            if (sender is Control control && control.DataContext is EntryBase entry)
            {
                if (entry.IsContainer())
                {
                    e.Handled = true;
                    ToggleNodeExpanded(entry);
                    // ToggleNodeExpanded may already have rebuilt the whole list. This refresh
                    // also updates the glyph when no rebuild happened.
                    ViewModel.GetThumbnails().NotifyUpdate(entry.IndexID);
                }
            }
        }

        private void OnPointerTapped(object sender, TappedEventArgs e)
        {
            // Walk up the visual tree to check if tap came from column header
            // Column headers have priority - don't trigger file opening if tapped on header
            Control? source = e.Source as Control;
            // Double-taps that land on a column header are ignored, so header clicks used for
            // sorting do not also toggle the selected folder.
            while (source != null)
            {
                if (source is DataGridColumnHeader)
                {
                    return; // Allow column header interactions to proceed
                }
                source = source.Parent as Control;
            }
            
            // Handle file/folder double-tap action
            var selectedEntry = EntryGrid?.SelectedItem as EntryBase;
            if (selectedEntry != null)
            {
                ToggleNodeExpanded(selectedEntry);
            }
        }

        private void ToggleNodeExpanded(EntryBase entry)
        {
            if (entry.ArchiveProvider?.IsContainer(entry) != true)
            {
                return;
            }

            // Lazy-load children when a folder is first expanded.
            // Children are not loaded during scan to avoid saturating the CPU queue.
            if (entry.Childs == null || entry.Childs.Count == 0)
            {
                var provider = entry.ArchiveProvider;
                if (entry.Childs == null)
                    entry.Childs = new List<EntryBase>();

                Cursor = new Cursor(StandardCursorType.Wait);
                bool loaded = false;
                try
                {
                    // The null-forgiving operator is justified because the IsContainer check above
                    // returns early when ArchiveProvider is null.
                    provider!.LoadChildren(entry);
                    loaded = true;
                }
                catch (Exception ex)
                {
                    // A failed load is logged and the toggle still runs. The folder flips its
                    // expanded flag but shows no children, because the rebuild below needs at
                    // least one child.
                    CoreHelpers.Log(ex.Message);
                }
                finally
                {
                    Cursor = Cursor.Default;
                }

                if (loaded)
                {
                    // Propagate full path down to all descendants (they were loaded with relative paths by the provider).
                    foreach (EntryBase child in entry.Childs)
                    {
                        // Only direct children receive the root path here. How it reaches deeper
                        // levels depends on SetRootPath.
                        child.SetRootPath(entry.RootPath());
                    }
                }
            }

            bool isExpanded = !entry.Expanded();
            entry.Expand(isExpanded);

            // Rebuild to reflect expansion state.
            if (entry.Childs.Count > 0)
            {
                RebuildAndBind();
            }
        }

        private void DataGrid1_ColumnSorting(object sender, DataGridColumnEventArgs e)
        {
            if (e.Column == null)
            {
                return;
            }

            e.Handled = true;

            // Tags and headers do not line up one to one: the "Modified" tag sits on the Size
            // column and maps to Size, "LastAccess" sits on Date modified and maps to Modified, and
            // "LastWrite" sits on Date created and maps to Created. This switch reads only the
            // Tag, so a retagged column changes which key it sorts by.
            var selectedOrder = (e.Column.Tag as string) switch
            {
                "Name" => SortColumn.Name,
                "Modified" => SortColumn.Size,
                "LastAccess" => SortColumn.Modified,
                "LastWrite" => SortColumn.Created,
                _ => SortColumn.Unsorted
            };

            // Clicking the column that is already active flips the direction. Clicking a different
            // column starts ascending. An unknown tag becomes Unsorted, and SortListRecursively
            // then leaves the order unchanged.
            if (_currentOrder == selectedOrder)
            {
                _sortReversed = !_sortReversed;
            }
            else
            {
                _sortReversed = false;
                _currentOrder = selectedOrder;
            }

            // Sort the raw list and keep hierarchy intact (one level at a time); folders stay with their children
            SortListRecursively(_rawEntries);
            RebuildAndBind();
        }

        private void SortListRecursively(List<EntryBase> list)
        {
            if (_currentOrder == SortColumn.Unsorted)
            {
                return;
            }

            list.Sort(SortSearch);

            // Recursively sort child lists (deeper levels stay grouped under their parents)
            foreach (var entry in list)
            {
                if (entry.Childs != null && entry.Childs.Count > 0)
                {
                    SortListRecursively(entry.Childs);
                }
            }
        }

        private void DataGrid1_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Guard: only proceed if we have valid selection
            if (EntryGrid?.SelectedItems == null || EntryGrid.SelectedItems.Count == 0)
            {
                return;
            }

            // Guard: only allow drag with left button
            var props = e.GetCurrentPoint(this).Properties;
            if (!props.IsLeftButtonPressed)
            {
                return;
            }

            // Check if click is on a scrollbar or related scrollbar controls - if so, let them work normally
            var isScrollBar = IsClickOnScrollBar(e);
            
            if (isScrollBar)
            {
                // Allow scrollbar interactions to proceed normally without drag tracking
                _isDragging = false;
                _dragStartPoint = default;
                return;
            }

            // Mark that pointer is pressed but NOT dragging yet - wait for movement
            _isDragging = false; // Will be set to true only after actual drag starts
            _cachedPressedArgs = e; // Cache for drag operation start
            _dragStartPoint = e.GetPosition(this); // Cache start point
        }

        private void DataGrid1_PointerMoved(object sender, PointerEventArgs e)
        {
            // Guard: only proceed if pointer was pressed on valid selection
            if (_dragStartPoint == default)
            {
                return;
            }

            // Only initiate drag if:
            // 1. We have selected items
            // 2. Not already dragging
            // 3. Left button is still pressed
            // 4. If not scrollbar, implement manual mouse threshold detection
            
            if (!_isDragging)
            {
                var props = e.GetCurrentPoint(this).Properties;
                
                if (props.IsLeftButtonPressed)
                {
                    // For non-scrollbar clicks, check mouse movement threshold manually
                    Point currentPoint = e.GetPosition(this);
                    Point delta = _dragStartPoint - currentPoint;
                    
                    // The threshold is 5 device-independent pixels on either axis. For example, a
                    // start at (10,10) and a move to (16,11) gives a delta of (-6,-1), which
                    // starts the drag.
                    if (Math.Abs(delta.X) > 5 || Math.Abs(delta.Y) > 5)
                    {
                        // Threshold exceeded - now it's a real drag
                        if (EntryGrid?.SelectedItems?.Count > 0 && _cachedPressedArgs != null)
                        {
                            // The handler may check that a drag is in progress during this call,
                            // so the flag must be true before the call and cleared after it. The
                            // cached press args are dropped so one press starts at most one drag.
                            _isDragging = true; // ← SET FIRST!
                            _fileMenuCallback?.HandlePointerPressed(_cachedPressedArgs); // ← CALL AFTER _isDragging is set
                            _isDragging = false;
                            _cachedPressedArgs = null;
                        }
                    }
                }
            }
        }

        private void DataGrid1_PointerReleased(object sender, PointerReleasedEventArgs e)
        {
            // Reset drag state on release
            _isDragging = false;
            _dragStartPoint = default;
        }

        private bool IsClickOnScrollBar(PointerEventArgs e)
        {
            // Walk the visual tree from the event source to find any scrollbar-related controls
            // This includes: ScrollBar, RepeatButton (scroll buttons), and Thumb
            Visual? source = e.Source as Visual;
            if (source != null)
            {
                Visual? current = source;
                while (current != null)
                {
                    // Check for ScrollBar
                    if (current is ScrollBar)
                    {
                        return true;
                    }
                    
                    // Check for column headers
                    if (current is DataGridColumnHeader)
                    {
                        return true;
                    }
                    
                    if (current is Thumb) // Generic Thumb
                    {
                        return true;
                    }
                    
                    if (current is DataGridColumnHeadersPresenter) // Generic column presenter
                    {
                        return true;
                    }
                    
                    // Also check if this is a RepeatButton that's part of a ScrollBar
                    if (current is RepeatButton repeatButton)
                    {
                        // RepeatButtons in ScrollBar are children of ScrollBar, but we can check
                        // if any ancestor is a ScrollBar
                        StyledElement? checkParent = repeatButton.Parent;
                        while (checkParent != null)
                        {
                            if (checkParent is ScrollBar)
                            {
                                return true;
                            }
                            // The walk climbs through Control parents only, so it stops at the
                            // first parent that is not a Control.
                            checkParent = (checkParent as Visual)?.Parent as Control;
                        }
                    }

                    current = current.Parent as Visual;
                }
            }
            return false;
        }
        #region Utilities

        private int SortSearch(EntryBase a, EntryBase b)
        {
            // The fallback arm sorts by name, but it is unreachable in practice because Unsorted
            // returns before any Sort call. Name comparison uses string.CompareTo, which is
            // culture-sensitive. A null Name on the left side throws.
            return _currentOrder switch
            {
                SortColumn.Name => _sortReversed ? b.Name.CompareTo(a.Name) : a.Name.CompareTo(b.Name),
                SortColumn.Size => _sortReversed ? b.Size.CompareTo(a.Size) : a.Size.CompareTo(b.Size),
                SortColumn.Created => _sortReversed ? b.CreationTime.CompareTo(a.CreationTime) : a.CreationTime.CompareTo(b.CreationTime),
                SortColumn.Modified => _sortReversed ? b.LastModifiedTime.CompareTo(a.LastModifiedTime) : a.LastModifiedTime.CompareTo(b.LastModifiedTime),
                _ => _sortReversed ? b.Name.CompareTo(a.Name) : a.Name.CompareTo(b.Name)
            };
        }
        #endregion

        public interface IEntryActionHandler
        {
            void OpenEntry(EntryBase entry);

            void HandlePointerPressed(PointerPressedEventArgs e);

            void OpenEntries(List<EntryBase> entries);
        }

        public enum SortColumn
        {
            Unsorted = -1,
            Name = 0,
            Size = 1,
            Created = 2,
            Modified = 3,
        }
    }
}
