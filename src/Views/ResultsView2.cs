/*
 * Shows an archive volume's sectors in a grid bound to a view model. StartLoading must run before
 * Refresh or OpenEntry, since it sets the volume they use. Selecting a row moves the presenter to
 * that block's offset, and opening an entry selects its row.
 */
using App.FileDrop;
using App.Models;
using App.Views;
using Archive;
using Avalonia.Controls;
using ObriRa.Collections;
using FileSystems;

namespace Views;

public partial class ResultsView2 : FileDropControl
{
    private ArchiveVolume volume;
    public readonly SectorListViewModel ViewModel = new SectorListViewModel();

    public ResultsView2()
    {
        InitializeComponent();
        contentView = SummaryPanel;
        DataContext = ViewModel;
    }

    public override void StartLoading()
    {
        base.StartLoading();
        // The cast throws if the base loader is not an ArchiveVolume.
        volume = (ArchiveVolume)loader;
    }

    public override void Refresh()
    {
        base.Refresh();
        ViewModel.LoadSectors(volume);
    }

    public override void StopLoading()
    {
        base.StopLoading();
        ViewModel.ClearSectors();
    }

    public override void OpenEntry(EntryBase entry)
    {
        base.OpenEntry(entry);
        try
        {
            int index = volume.GetBlockIndex(entry);
            // A negative index, or one at or past the loaded row count, leaves the selection
            // unchanged.
            if (index >= 0 && ViewModel.Sectors != null && index < ViewModel.Sectors.Count)
            {
                ResultsGrid.SelectedIndex = index;
                DataGridExtensions.ScrollToRowIndex(ResultsGrid, index);
            }
        }
        catch
        {
        }
    }

    private void ResultsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ResultsGrid.SelectedItem is ScanRow row)
        {
            // The presenter jumps to where the row's block starts.
            long offset = volume.GetBlockOffset(row.Index);
            presenter?.ScrollToRow(offset);
        }
    }
}
