namespace Views;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ObriRa.Collections;
using App.Core;
using App.Dialogs;
using App.FileDrop;
using App.Models;
using App.Views;
using Archive;
using FileSystems;

/// <summary>
///     Explorer view listing the MFT entries of a volume, with a row jumper,
///     selection sync and a context menu for ad-hoc copy and stream recovery.
/// </summary>
public partial class ResultsView : FileDropControl
{
    /// <summary>
    ///     View model providing the MFT entries for binding.
    /// </summary>
    public readonly TreeListViewModel ViewModel = new();

    /// <summary>
    ///     Volume whose entries are listed.
    /// </summary>
    private NtfsVolume volume = null!;

    /// <summary>
    ///     Guard flag to prevent re-entrant row selection handling.
    /// </summary>
    private bool syncingSelection;

    /// <summary>
    ///     Guard flag to prevent re-entrant spinner value changed handling.
    /// </summary>
    private bool syncingSpinner;

    /// <summary>
    ///     Initializes the view and loads the Avalonia XAML layout.
    /// </summary>
    public ResultsView()
    {
        InitializeComponent(true);
        contentView = Preview;
        DataContext = ViewModel;
    }

    /// <summary>
    ///     Reads the volume from the loader before display.
    /// </summary>
    public override void StartLoading()
    {
        base.StartLoading();

        // The cast through object compiles whatever the declared type of loader is; the actual
        // object must be an NtfsVolume or this throws InvalidCastException.
        volume = (NtfsVolume)(object)loader;
    }

    /// <summary>
    ///     Populates the list with MFT entries.
    /// </summary>
    public override void Refresh()
    {
        base.Refresh();

        // Record numbers run from 0 to GetRecordCount() - 1; for 1024 records the spinner allows
        // 0..1023, and an empty volume clamps it to 0 instead of -1.
        ValueSpinner.Maximum = Math.Max(0L, volume.GetRecordCount() - 1L);
        ViewModel.LoadNodes(volume);
    }

    /// <summary>
    ///     Releases the loaded MFT entries.
    /// </summary>
    public override void StopLoading()
    {
        base.StopLoading();

        ViewModel.ClearNodes();
    }

    /// <summary>
    ///     Follows an entry opened elsewhere — scrolls to and highlights its row.
    /// </summary>
    public override void OpenEntry(EntryBase entry)
    {
        base.OpenEntry(entry);

        if (entry is NtfsEntry ntfsEntry && ViewModel.Nodes != null)
        {
            // The row index is the record number, mftIndex; values outside the loaded rows are
            // ignored.
            long index = ntfsEntry.mftIndex;
            if (index >= 0 && index < ViewModel.Nodes.LongCount)
            {
                // Changing SelectedIndex raises OnItemSelectionChanged synchronously; the flag
                // lets that handler update the spinner without passing the entry back to the
                // presenter.
                syncingSelection = true;
                ItemsGrid.SelectedIndex = (int)index;
                DataGridExtensions.ScrollToRowIndex(ItemsGrid, index);
                syncingSelection = false;
            }
        }
    }

    /// <summary>
    ///     Handles row selection — updates the MFT# spinner and notifies the results panel.
    /// </summary>
    private void OnItemSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        EntryViewModel? lv = ItemsGrid.SelectedItem as EntryViewModel;
        if (lv == null) return;

        // Setting the spinner fires OnSpinnerValueChanged; the flag stops it from writing
        // SelectedIndex back while this selection is still being handled.
        syncingSpinner = true;
        ValueSpinner.Value = lv.Key;
        syncingSpinner = false;

        // When OpenEntry drives the selection, only the spinner is updated; the record came from
        // the presenter, so reloading it and notifying the presenter again is skipped.
        if (syncingSelection) return;

        NtfsEntry node = volume.LoadRecord(lv.Key, 0, false);

        // The wait cursor stays set if either presenter call throws, since Default is only
        // restored on the normal path.
        Cursor = new Cursor(StandardCursorType.Wait);
        presenter?.SelectRecord(node);
        presenter?.ApplyRecordChange(node);
        Cursor = Cursor.Default;
    }

    /// <summary>
    ///     Handles MFT# spinner value changes — scrolls the DataGrid to the matching row.
    /// </summary>
    private void OnSpinnerValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (syncingSpinner || ViewModel.Nodes == null) return;

        long target = (long)ValueSpinner.Value.GetValueOrDefault();
        // The bound is the same value that sets the spinner maximum in Refresh, so a typed value
        // past the last record is ignored rather than selecting a missing row.
        if (target < 0 || target >= volume.GetRecordCount()) return;

        ItemsGrid.SelectedIndex = (int)target;
        DataGridExtensions.ScrollToRowIndex(ItemsGrid, target);
    }

    /// <summary>
    ///     Enables/disables "Recover All Resident" based on current selection.
    /// </summary>
    private void OnContextMenuOpening(object? sender, CancelEventArgs e)
    {
        NtfsEntry? sel = null;
        EntryViewModel? lv = ItemsGrid.SelectedItem as EntryViewModel;
        if (lv != null)
            sel = volume.LoadRecord(lv.Key, 0, false);
        // The menu item is enabled only when the record has at least one named attribute; a null
        // map or an empty selection leaves it disabled.
        ExportMenuItem.IsEnabled = sel?.attributesByName != null && sel.attributesByName.Count > 0;
    }

    /// <summary>
    ///     Handles "Copy Ad-Hoc..." — hands the selected entry to the results panel.
    /// </summary>
    private void OnRecoverMenuItemClick(object? sender, RoutedEventArgs e)
    {
        EntryViewModel? lv = ItemsGrid.SelectedItem as EntryViewModel;
        if (lv == null) return;

        NtfsEntry entry = volume.LoadRecord(lv.Key, 0, false);

        ResultsPanel? panel = presenter;
        if (panel is null) return;

        panel.ProcessRecords([entry]);
    }

    /// <summary>
    ///     Handles "Recover All Resident..." — writes each named data stream to a chosen folder.
    /// </summary>
    private async void OnExportMenuItemClick(object? sender, RoutedEventArgs e)
    {
        EntryViewModel? lv = ItemsGrid.SelectedItem as EntryViewModel;
        if (lv == null) return;

        NtfsEntry entry = volume.LoadRecord(lv.Key, 0, false);

        // The context menu may have been enabled against an earlier state, so the stream map is
        // checked again before any folder picker appears.
        if (entry.attributesByName == null || entry.attributesByName.Count == 0) return;

        TopLevel? topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is not MainWindow2 sw) return;

        string? rootDest;

        try
        {
            IReadOnlyList<IStorageFolder> folders = await sw.StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions { Title = "Select Recovery Folder", AllowMultiple = false });
            if (folders.Count == 0) return;

            // Storage folders without a local path, such as sandboxed or remote locations, yield
            // null and cannot be written with FileStream.
            rootDest = folders[0].TryGetLocalPath();

            if (rootDest == null)
            {
                await new PromptWindow("Folder must be in a file system.", ScanSettings.DefaultLabel, PromptWindow.IconKind.Error, PromptWindow.ButtonSet.Ok).ShowDialog(sw);
                return;
            }
        }
        catch (Exception ex)
        {
            CoreHelpers.Log("Error selecting recovery folder: " + ex.Message);
            return;
        }

        try
        {
            string entryName = CoreHelpers.SanitizeFileName(entry.Name);
            string entryFolder = Path.Combine(rootDest, entryName);

            // A failure on one stream stops the loop, so streams already written remain and the
            // rest are not attempted.
            foreach (string streamName in entry.attributesByName.Keys)
            {
                // The empty-named attribute is skipped, so only named streams are written.
                if (streamName.Length == 0) continue;
                // Each stream becomes a sibling file of the entry name, e.g. "report ($DATA -
                // Zone.Identifier)"; FileMode.Create overwrites an existing file of that name.
                string destPath = entryFolder + " ($DATA - " + CoreHelpers.SanitizeFileName(streamName) + ")";
                using var fs = new FileStream(destPath, FileMode.Create, FileAccess.Write);
                volume.WriteStream(entry, fs, 0UL, streamName);
            }

            await new PromptWindow("Successfully recovered.", ScanSettings.DefaultLabel, PromptWindow.IconKind.Info, PromptWindow.ButtonSet.Ok).ShowDialog(sw);
        }
        catch (Exception ex)
        {
            await new PromptWindow("Error during recovery: " + ex.Message, ScanSettings.DefaultLabel, PromptWindow.IconKind.Error, PromptWindow.ButtonSet.Ok).ShowDialog(sw);
        }
    }
}
