using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using App.Core;
using App.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace App.Views
{
    /// <summary>
    /// The first screen: the drives and disk images that can be opened, the four global options,
    /// and the controls that add an image file and go on with the selected item.
    /// </summary>
    public class MainView : UserControl
    {
        public readonly DiskSelectionViewModel ViewModel = new DiskSelectionViewModel();

        internal ListBox DiskList;
        internal ComboBox SectorSizeBox;
        internal Button OpenButton;

        /// <summary>The images added by the user, kept across a refresh of the drive list and across instances.</summary>
        private static readonly List<DiskItem> images = new List<DiskItem>();

        private static readonly int[] SectorSizes = { 512, 1024, 2048, 4096 };

        public MainView()
        {
            DataContext = ViewModel;
            ViewModel.ApplyDefaults();
            BuildLayout();
            if (!Design.IsDesignMode)
            {
                RefreshDisks();
            }
        }

        private void BuildLayout()
        {
            Button refreshButton = new Button { Content = "Refresh" };
            refreshButton.Click += (sender, e) => RefreshDisks();
            Button addButton = new Button { Content = "Add image…" };
            addButton.Click += AddButton_Click;
            SectorSizeBox = new ComboBox { ItemsSource = SectorSizes, SelectedIndex = 0, MinWidth = 80 };
            ToolTip.SetTip(SectorSizeBox, "Sector size of an added image");
            OpenButton = new Button { Content = "Open", FontWeight = FontWeight.Bold, IsEnabled = false };
            OpenButton.Click += (sender, e) => GoOn();
            StackPanel toolbar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(8),
                Children = { refreshButton, addButton, SectorSizeBox, OpenButton }
            };
            DockPanel.SetDock(toolbar, Dock.Top);

            StackPanel options = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Margin = new Thickness(8) };
            AddOption(options, "Log to file", nameof(DiskSelectionViewModel.UseAlternateScan));
            AddOption(options, "Probe device size", nameof(DiskSelectionViewModel.SkipEmptyVolumes));
            AddOption(options, "Deep scan", nameof(DiskSelectionViewModel.ConfirmBeforeDelete));
            AddOption(options, "Expand subvolumes", nameof(DiskSelectionViewModel.EnableLogging));
            DockPanel.SetDock(options, Dock.Bottom);

            TextBlock summary = new TextBlock { Margin = new Thickness(8, 0) };
            summary.Bind(TextBlock.TextProperty, new Binding(nameof(DiskSelectionViewModel.Summary)));
            DockPanel.SetDock(summary, Dock.Bottom);

            DiskList = new ListBox
            {
                ItemsSource = ViewModel.GetDisks(),
                ItemTemplate = new FuncDataTemplate<DiskItem>((item, scope) => item == null ? null : new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    [ToolTip.TipProperty] = item.GetInfo(),
                    Children =
                    {
                        new Image { Source = item.Icon, Width = 24, Height = 24 },
                        new TextBlock { Text = item.GetLabel(), VerticalAlignment = VerticalAlignment.Center },
                        new TextBlock { Text = item.GetSizeText(), Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center }
                    }
                })
            };
            DiskList.SelectionChanged += (sender, e) => OpenButton.IsEnabled = (DiskList.SelectedItem as DiskItem)?.Disk != null;
            DiskList.DoubleTapped += (sender, e) => GoOn();

            Content = new DockPanel { Children = { toolbar, options, summary, DiskList } };
        }

        private static void AddOption(Panel panel, string text, string property)
        {
            CheckBox box = new CheckBox { Content = text };
            box.Bind(CheckBox.IsCheckedProperty, new Binding(property, BindingMode.TwoWay));
            panel.Children.Add(box);
        }

        /// <summary>
        /// Lists the drives again on a worker thread, since opening them can wait for the helper
        /// daemon; the images added so far stay in the list.
        /// </summary>
        public void RefreshDisks()
        {
            ViewModel.Summary = "Scanning…";
            new Thread(() =>
            {
                DiskSelectionViewModel scan = new DiskSelectionViewModel();
                scan.ScanDisks();
                Dispatcher.UIThread.Post(() =>
                {
                    ViewModel.GetDisks().Clear();
                    foreach (DiskItem item in scan.GetDisks())
                    {
                        ViewModel.GetDisks().Add(item);
                    }
                    foreach (DiskItem item in images)
                    {
                        ViewModel.GetDisks().Add(item);
                    }
                    ViewModel.Summary = ViewModel.GetDisks().Count + " items";
                });
            }) { IsBackground = true }.Start();
        }

        private async void AddButton_Click(object sender, RoutedEventArgs e)
        {
            IStorageProvider storage = TopLevel.GetTopLevel(this)?.StorageProvider;
            if (storage == null)
            {
                return;
            }
            IReadOnlyList<IStorageFile> files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = false });
            string path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
            if (path != null)
            {
                AddImage(path);
            }
        }

        /// <summary>
        /// Opens a disk image file with the chosen sector size, adds it to the list and selects
        /// it. A file that no reader accepts is logged and left out.
        /// </summary>
        public void AddImage(string path)
        {
            try
            {
                DiskVolume volume = DiskVolume.Create(path, (int)SectorSizeBox.SelectedItem, true);
                if (volume == null)
                {
                    return;
                }
                DiskItem item = new DiskItem(volume, path, CoreHelpers.FormatByteCount(volume.GetSize()), false, false);
                images.Add(item);
                ViewModel.GetDisks().Add(item);
                DiskList.SelectedItem = item;
                ViewModel.Summary = ViewModel.GetDisks().Count + " items";
            }
            catch (Exception ex)
            {
                CoreHelpers.Log(ex.Message);
                ViewModel.Summary = ex.Message;
            }
        }

        private void GoOn()
        {
            if ((DiskList.SelectedItem as DiskItem)?.Disk != null)
            {
                (TopLevel.GetTopLevel(this) as MainWindow2)?.LoadDocumentAsync();
            }
        }

        /// <summary>
        /// Opens the volume of the selected row for reading and gives it; null where none is
        /// selected, the row has no disk, or the volume does not open.
        /// </summary>
        public async Task<DiskVolume> GetSelectedItemAsync()
        {
            DiskVolume volume = (DiskList.SelectedItem as DiskItem)?.Disk;
            if (volume == null)
            {
                return null;
            }
            try
            {
                await Task.Run(volume.Open);
                return volume;
            }
            catch (Exception ex)
            {
                CoreHelpers.Log(ex.Message);
                ViewModel.Summary = ex.Message;
                return null;
            }
        }
    }
}
