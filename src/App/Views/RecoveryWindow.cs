using System;
using System.Globalization;
using System.Threading.Tasks;
using App.Core;
using App.Dialogs;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace App.Views;

/// <summary>
/// A small dialog for starting a scan of a disk volume at a given offset with a chosen file-system type.
/// </summary>
public partial class RecoveryWindow : Window
{
    private readonly DiskVolume volume;

    private sealed class PartitionItem
    {
        private string name;

        private readonly ObriRa.PartitionType partition;

        public override string ToString() => name;

        public PartitionItem(ObriRa.PartitionType l, string n)
        {
            name = n;
            partition = l;
        }

        public ObriRa.PartitionType GetPartition() => partition;
    }

    private sealed class ScanRequest
    {
        public long Size;

        public DiskVolume Source;

        public ObriRa.PartitionType Partition;

        public ScanRequest()
        {
        }

        internal PartitionScanner Execute() => PartitionScanner.CreateForPartition(Source, Size, Partition);
    }

    /// <summary>
    /// The scanner created by a successful scan, or null if the user cancelled.
    /// </summary>
    public PartitionScanner Result { get; private set; }

    /// <summary>
    /// Creates the dialog for the given volume.
    /// </summary>
    /// <param name="l">Volume to scan</param>
    public RecoveryWindow(DiskVolume l)
        : this()
    {
        volume = l;
    }

    /// <summary>
    /// Populates the form controls with the supported partition types and offset units.
    /// </summary>
    public RecoveryWindow()
    {
        InitializeComponent();
        Title = AppResources.Strings.iT();
        IntroText.Text = AppResources.Strings.it();
        PartitionLabel.Text = AppResources.Strings.iU();
        OffsetLabel.Text = AppResources.Strings.iu();
        OffsetTextBox.Watermark = AppResources.Strings.iV();
        OkButton.Content = AppResources.Strings.iv();
        CancelButton.Content = AppResources.Strings.ho();
        foreach (ObriRa.PartitionType item in PartitionScanner.SupportedTypes)
        {
            // Each item keeps its type and shows its display label through ToString.
            PartitionCombo.Items.Add(new PartitionItem(item, GetPartitionName(item)));
        }
        // An empty supported-types list leaves no selection, and the OK handler then does nothing.
        if (PartitionCombo.Items.Count > 0)
        {
            PartitionCombo.SelectedIndex = 0;
        }
        UnitCombo.Items.Add(AppResources.Strings.@in());
        UnitCombo.Items.Add(AppResources.Strings.iO());
        // Index 0 is bytes and index 1 is sectors. The OK handler compares against index 1, so
        // this order must match it.
        UnitCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns a display label for each partition type.
    /// </summary>
    /// <param name="l">Partition type</param>
    /// <returns>Display name</returns>
    private static string GetPartitionName(ObriRa.PartitionType l)
    {
        ObriRa.PartitionType partition = l;
        string result = partition switch
        {
            ObriRa.PartitionType.FAT32 => AppResources.Strings.io(),
            ObriRa.PartitionType.HFSPlus => AppResources.Strings.iP(),
            ObriRa.PartitionType.BitLockerContainer => AppResources.Strings.ip(),
            ObriRa.PartitionType.CommodoreD64 => AppResources.Strings.iQ(),
            _ => l.ToString(),
        };
        return result;
    }

    /// <summary>
    /// Focuses the offset field and removes the minimize and maximize buttons.
    /// </summary>
    /// <param name="l">Event data</param>
    protected override void OnLoaded(RoutedEventArgs l)
    {
        base.OnLoaded(l);
        OffsetTextBox.Focus();
        // The handle is only available once the window is loaded, so this call cannot be made in
        // the constructor.
        WindowStyler.RemoveMinMaxButtons(TryGetPlatformHandle()?.Handle);
    }

    /// <summary>
    /// Parses a decimal or hexadecimal number.
    /// </summary>
    /// <param name="l">Text to parse</param>
    /// <param name="n">Parsed value</param>
    /// <returns>True if the value is parsed as a signed 64-bit integer</returns>
    private static bool TryParseNumber(string l, out long n)
    {
        n = 0L;
        // The two substitutions are applied after trimming, so only edges are trimmed and
        // separators inside the text are handled here. Whitespace-only input ends up empty and is
        // rejected.
        l = l.Trim().Replace(AppResources.Strings.K(), AppResources.Strings.l()).Replace(AppResources.Strings.Cd(), AppResources.Strings.l());
        if (l.Length == 0)
        {
            return false;
        }
        if (l.StartsWith(AppResources.Strings.bY(), StringComparison.OrdinalIgnoreCase))
        {
            // The two-character prefix is dropped before parsing, because NumberStyles.HexNumber
            // accepts only the hex digits. A leading minus sign is not accepted in this form.
            return long.TryParse(l.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out n);
        }
        return long.TryParse(l, NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
    }

    /// <summary>
    /// Validates the fields, runs the scan on a worker thread and closes the dialog with the result.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="l">Event data</param>
    private async void OnOkClick(object sender, RoutedEventArgs l)
    {
        ScanRequest request = new ScanRequest();
        // Nothing happens when no volume was given or nothing is selected. This happens with the
        // parameterless constructor, and no warning is shown in that case.
        if (volume != null && PartitionCombo.SelectedItem is PartitionItem item)
        {
            // A null text box value is treated as the replacement string used during parsing.
            // Negative offsets are rejected before any unit conversion is applied.
            if (!TryParseNumber(OffsetTextBox.Text ?? AppResources.Strings.l(), out request.Size) || request.Size < 0L)
            {
                await ShowWarning(AppResources.Strings.zu());
            }
            else
            {
                if (UnitCombo.SelectedIndex == 1)
                {
                    // Sector units multiply the entered number by the volume's sector size, so
                    // 2048 sectors at 512 bytes gives an offset of 1048576 bytes. The product is
                    // not overflow-checked, and a very large sector count can wrap around.
                    request.Size = request.Size * volume.GetSectorSize();
                }
                // Both buttons are disabled while the scan runs, so it cannot be started twice or
                // the dialog closed mid-scan. The catch block re-enables them before showing the
                // warning.
                OkButton.IsEnabled = false;
                CancelButton.IsEnabled = false;
                try
                {
                    request.Source = volume;
                    request.Partition = item.GetPartition();
                    // The scan runs on a thread-pool thread so the dialog stays responsive. The
                    // continuation resumes on the UI thread, which is required before setting
                    // Result and calling Close.
                    PartitionScanner scanner = await Task.Run(request.Execute);
                    Result = scanner;
                    Close(PromptWindow.DialogResult.Ok);
                }
                catch (Exception ex)
                {
                    Exception error = ex;
                    CoreHelpers.LogException(error);
                    OkButton.IsEnabled = true;
                    CancelButton.IsEnabled = true;
                    // The warning names the chosen type and includes the exception message.
                    await ShowWarning(AppResources.Strings.zV() + GetPartitionName(item.GetPartition()) + AppResources.Strings.zv() + error.Message);
                }
            }
        }
    }

    /// <summary>
    /// Closes the dialog without starting a scan.
    /// </summary>
    /// <param name="l">Event data</param>
    private void OnCancelClick(object sender, RoutedEventArgs l)
    {
        Close(PromptWindow.DialogResult.Cancel);
    }

    /// <summary>
    /// Shows a warning message with an OK button.
    /// </summary>
    /// <param name="l">Message to show</param>
    /// <returns>Asynchronous task</returns>
    private Task ShowWarning(string l)
    {
        return new PromptWindow(l, ScanSettings.DefaultLabel, PromptWindow.IconKind.Warning, PromptWindow.ButtonSet.Ok).ShowDialog(this);
    }
}
