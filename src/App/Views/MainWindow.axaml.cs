/*
 * Connects one PartitionScanner to this panel's views: a FileViewer hosted in listHost, an entry
 * view chosen by scanner type hosted in presenterHost, and a details grid bound to ItemsStore.
 * SetContext has to run first, because the selection, detail and save methods return without
 * acting while their fields are still null. Scan progress is sent to the top-level MainWindow2 and
 * moved onto the UI thread when it arrives from another thread. Shutdown sets a flag that stops
 * later progress updates and drops the references to the views and the scanner. The context menu
 * handlers copy grid rows to the clipboard as tab-separated text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using App.Core;
using App.Dialogs;
using App.FileDrop;
using App.Models;
using Archive;
using FileSystems;
using Imaging;
using Views;

namespace App.Views
{
    public partial class ResultsPanel : UserControl
    {
        /// <summary>
        /// Set by SetContext and cleared by Shutdown. ApplyRecordChange does nothing while it is
        /// null.
        /// </summary>
        private PartitionScanner? engine;
        private FileDropControl? rootView;
        private FileViewer? chartView;
        /// <summary>
        /// Set only by Shutdown. TryUpdateProgress checks it before dispatching and again inside
        /// the queued callback, because an update can be queued before Shutdown and run after it.
        /// </summary>
        private bool disposed;

        public readonly ShortcutsViewModel ItemsStore = new ShortcutsViewModel();

        public ResultsPanel()
        {
            InitializeComponent();
            // Bindings in the markup resolve against ItemsStore, so the details grid shows
            // whatever LoadItems puts into it.
            DataContext = ItemsStore;
        }

        /// <summary>
        /// Binds this view to a scanner, showing its volume in the viewer and its entries in the matching view.
        /// </summary>
        public void SetContext(PartitionScanner engine)
        {
            this.engine = engine;

            // Report scan progress to the main window
            engine.SetProgressHandler(TryUpdateProgress);

            // Enable every registered format signature
            foreach (var handler in FormatRegistry.Handlers())
            {
                // Every handler from FormatRegistry is enabled, not only the handlers that match
                // this scanner.
                foreach (var signature in handler.Signatures())
                {
                    signature.Enabled = true;
                }
            }

            // Initialize viewer
            chartView = new FileViewer(engine.GetVolume());
            // The host is cleared first so that calling SetContext again replaces the old viewer
            // instead of stacking a second one.
            listHost.Children.Clear();
            listHost.Children.Add(chartView);
            ItemsStore.SetSource(chartView.ViewModel);

            // Create entry view based on scanner type
            rootView?.StopLoading();
            // The old entry view is stopped above before it is replaced. CreateRootView always
            // builds a view, falling back to a plain FileDropControl.
            rootView = CreateRootView(engine);
            if (rootView != null)
            {
                presenterHost.Children.Clear();
                presenterHost.Children.Add(rootView);
                rootView.StartLoading();
            }
        }

        /// <summary>
        /// Returns true so the scanner can keep reporting, and false once the panel is shut down.
        /// The fraction is truncated by the int cast, so 42.9 becomes page index 42.
        /// </summary>
        private bool TryUpdateProgress(string path, double fraction, Priority priority)
        {
            if (disposed) return false;

            if (Dispatcher.UIThread.CheckAccess())
            {
                GetMainWindow()?.SetDisplayText(path);
                GetMainWindow()?.SetPageIndex((int)fraction);
            }
            else
            {
                // The update is queued and not awaited, so this method returns true before the
                // window is updated.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (disposed) return;
                    GetMainWindow()?.SetDisplayText(path);
                    GetMainWindow()?.SetPageIndex((int)fraction);
                });
            }
            return true;
        }

        /// <summary>
        /// Resets the main window's settings and clears its flag.
        /// </summary>
        public void UpdateWindowState()
        {
            GetMainWindow()?.ResetSettings();
            GetMainWindow()?.SetFlag(false);
        }

        private FileDropControl? CreateRootView(PartitionScanner engine)
        {
            FileDropControl view;

            // The cases are tested in order and the first matching type wins, so a scanner type
            // that derives from two listed types gets the earlier view.
            switch (engine)
            {
                case NtfsVolume:
                    view = new ResultsView();
                    break;
                case ZipReaderBase:
                    view = new FileListView();
                    break;
                case ZfsVolume:
                    view = new ObjectBrowserView();
                    break;
                case PartitionTableBase:
                    view = new BrowserView();
                    break;
                case UnixFileSystemBase:
                    view = new InodeListView();
                    break;
                case ArchiveVolume:
                    view = new ResultsView2();
                    break;
                case ApfsScanner:
                    view = new global::Views.MainView();
                    break;
                default:
                    view = new FileDropControl();
                    break;
            }

            // Each view receives this panel and the scanner before it is returned and loaded.
            view.Attach(this, engine);
            return view;
        }

        /// <summary>
        /// Shows an entry in the viewer.
        /// </summary>
        public void SelectRecord(EntryBase entry)
        {
            chartView?.LoadEntry((EntryFlags)entry);
        }

        /// <summary>
        /// Moves the viewer to the given position.
        /// </summary>
        public void ScrollToRow(long value)
        {
            try
            {
                // Any exception thrown while moving the viewer is discarded, so a failed move
                // never reaches the caller.
                chartView?.SetSpinnerValue(value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lists the details of an entry in the data grid.
        /// </summary>
        public void ApplyRecordChange(EntryBase entry)
        {
            if (engine == null) return;

            // The report starts with the Offset and Size rows, then the scanner adds its own rows
            // for the entry.
            var report = new InfoReport();
            report.AddItem("Offset", engine.GetDataOffset(entry), true);
            report.AddItem("Size", entry.Size, true);
            engine.WriteDetails(entry, report);
            ItemsStore.LoadItems(report);
        }

        /// <summary>
        /// Saves the given entries through the entry view.
        /// </summary>
        public void ProcessRecords(List<EntryBase> entries)
        {
            // A null or empty list is ignored, as is a call made before an entry view exists.
            if (rootView == null || entries == null || entries.Count == 0) return;
            rootView.SaveItems(entries, "Recovered", false);
        }

        /// <summary>
        /// Stops the entry view, clears the UI tree, and releases all references.
        /// </summary>
        public void Shutdown()
        {
            // The flag is set first so that progress updates arriving during or after teardown are
            // ignored.
            disposed = true;

            if (rootView != null)
            {
                rootView.StopLoading();
                presenterHost.Children.Clear();
                rootView = null;
            }

            if (chartView != null)
            {
                listHost.Children.Clear();
                chartView = null;
            }

            engine = null;
        }

        private MainWindow2? GetMainWindow()
        {
            return TopLevel.GetTopLevel(this) as MainWindow2;
        }

        private void OnNewRootWindowClick(object sender, RoutedEventArgs e)
        {
            GetMainWindow().RequestRefresh();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            // The panel is torn down before the window is asked to refresh its view.
            Shutdown();
            GetMainWindow()?.RefreshView();
        }

        private async void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            // The export is started but not awaited, so the handler returns at once.
            rootView?.ExportCurrentAsync("Recovered", false);
        }

        private void OnContextMenuOpening(object sender, CancelEventArgs e)
        {
            // Both items are re-evaluated each time the menu opens, based on the current selection
            // and row count.
            copySelectedMenuItem.IsEnabled = itemGrid.SelectedItem != null;
            copyAllMenuItem.IsEnabled = ItemsStore.Items.Count > 0;
        }

        private async void OnCopySelectedClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (itemGrid.SelectedItem is LabeledValue row)
                {
                    var topLevel = TopLevel.GetTopLevel(this);
                    // The pattern match skips copying when there is no top level or no clipboard.
                    if (topLevel?.Clipboard is { } clipboard)
                    {
                        await clipboard.SetTextAsync(row.Value());
                    }
                }
            }
            catch (Exception ex)
            {
                // Clipboard failures are logged and not shown to the user.
                CoreHelpers.Log("Clipboard error: " + ex.Message);
            }
        }

        private async void OnCopyAllClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var sb = new System.Text.StringBuilder();

                foreach (var dataRow in ItemsStore.Items)
                {
                    // Each row becomes its label, a tab, then its value on its own line, so a row
                    // labelled Offset with value 512 produces "Offset\t512".
                    sb.AppendLine($"{dataRow.Label()}\t{dataRow.Value()}");
                }

                var topLevel = TopLevel.GetTopLevel(this);
                if (topLevel?.Clipboard is { } clipboard)
                {
                    await clipboard.SetTextAsync(sb.ToString());
                }
            }
            catch (Exception ex)
            {
                CoreHelpers.Log("Clipboard error: " + ex.Message);
            }
        }
    }
}
