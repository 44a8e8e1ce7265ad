/*
 * Scans a disk volume for partitions on a worker thread, lists them in a grid, and shows the
 * selected entry's key/value details in a second grid. SetSource stores the volume and starts
 * ScanWorker, which posts OnScanStarted, OnScanCompleted or OnScanFailed to the UI thread;
 * OnScanCompleted rebuilds the view model's node list from disk.Extents and updates the owning
 * MainWindow2. The whole layout is built in code by BuildLayout, which registers named controls in
 * a NameScope that InitializeComponent then reads back into the fields, so building must come
 * before the lookups. The grids bind to Nodes, SelectedItem and Details on the view model set as
 * DataContext. Stop sets the static PartitionScanner.ScanCancelled flag and waits a bounded time
 * for the worker.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Threading;
using App.Core;
using App.Dialogs;
using App.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Strings = AppResources.Strings;

namespace App.Views
{
    public partial class MainView2 : UserControl
    {
        /// <summary>
        /// This field and the other control fields below are assigned in InitializeComponent by
        /// name lookup; they stay null if the control has no name scope.
        /// </summary>
        internal MenuItem FileMenuItem;

        internal TabControl MainTabs;

        internal TabItem PagesTab;

        internal Button RefreshButton;

        internal Button CloseButton;

        internal TabItem LogTab;

        internal DataGrid PagesGrid;

        internal DataGrid ItemsGrid;

        internal MenuItem CopySelectedMenuItem;

        internal MenuItem CopyAllMenuItem;

        /// <summary>
        /// Set once in the constructor and used as DataContext, so the "Nodes", "SelectedItem" and
        /// "Details" bindings created in BuildLayout resolve against it.
        /// </summary>
        public readonly FolderSelectionViewModel ViewModel;

        /// <summary>
        /// Null before SetSource and after Stop; StartScan, ScanWorker, OnScanCompleted and
        /// AddPage_Click all return early while it is null.
        /// </summary>
        private DiskVolume disk;

        /// <summary>
        /// The worker started by StartScan; Stop joins it and clears the reference.
        /// </summary>
        private Thread scanThread;

        public MainView2()
        {
            ViewModel = new FolderSelectionViewModel();
            InitializeComponent(true);
            // Bindings created during BuildLayout have no source until this assignment.
            base.DataContext = ViewModel;
            if (Design.IsDesignMode)
            {
                // Adds a blank DisplayItem so the pages grid has a row to render in the previewer;
                // it is not a FileEntryItem, so OnScanCompleted would never select such a node.
                ViewModel.GetNodes().Add(new DisplayItem());
            }
        }

        /// <summary>
        /// A null volume is stored as well, and StartScan then returns without scanning.
        /// </summary>
        public void SetSource(DiskVolume volume)
        {
            disk = volume;
            StartScan();
        }

        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
        }

        /// <summary>
        /// Runs on the UI thread: the loading state is set and the node list cleared before the
        /// worker starts, so the grid is empty while the scan runs.
        /// </summary>
        private void StartScan()
        {
            if (disk == null)
            {
                return;
            }
            ViewModel.SetIsLoading(true);
            ViewModel.Reset();
            scanThread = new Thread(ScanWorker);
            scanThread.Start();
        }

        /// <summary>
        /// Runs on the worker thread and touches no controls; every UI update is queued through
        /// Dispatcher.UIThread.Post, which keeps OnScanStarted ahead of OnScanCompleted.
        /// </summary>
        private void ScanWorker()
        {
            try
            {
                if (disk == null)
                {
                    return;
                }
                Dispatcher.UIThread.Post(OnScanStarted);
                // Only a volume with no extents is scanned; one that already has extents,
                // including partitions added through AddPage_Click, keeps its list and goes
                // straight to completion.
                if (disk.Extents.Count == 0)
                {
                    PartitionScanner.ScanDisk(disk, true);
                }
                Dispatcher.UIThread.Post(OnScanCompleted);
            }
            catch (Exception ex)
            {
                // Any exception from the scan is logged with its message and the UI is told to
                // leave the loading state; the node list stays as StartScan cleared it.
                CoreHelpers.Log(Strings.jL() + ex.Message);
                Dispatcher.UIThread.Post(OnScanFailed);
            }
        }

        /// <summary>
        /// Runs on the UI thread after a successful scan and turns disk.Extents into grid rows.
        /// </summary>
        private void OnScanCompleted()
        {
            MainWindow2 owner = GetOwnerWindow();
            owner?.SetFlag(false);
            ViewModel.SetIsLoading(false);
            // The volume can be null here if Stop ran after the worker posted this callback.
            if (disk == null)
            {
                return;
            }
            // Clearing before refilling leaves exactly one node per extent, e.g. three extents
            // give three rows.
            ViewModel.Reset();
            foreach (PartitionScanner partition in disk.Extents)
            {
                ViewModel.AddNode(partition);
            }
            // With no partitions the owner shows a translated message and ResetSettings is not
            // called.
            if (disk.Extents.Count == 0)
            {
                owner?.SetDisplayText(Localization.Translate(Strings.jl()));
                return;
            }
            if (ViewModel.GetNodes().Count > 0)
            {
                // Only a FileEntryItem can become the selection; if the first node is another
                // kind, nothing is selected.
                if (ViewModel.GetNodes()[0] is FileEntryItem selected)
                {
                    ViewModel.SelectedItem = selected;
                }
            }
            // Reached only when at least one extent exists.
            owner?.ResetSettings();
        }

        /// <summary>
        /// Returns the selected row's PartitionScanner, or null with a warning; posting the warning
        /// lets the caller receive null before the modal dialog opens.
        /// </summary>
        public PartitionScanner GetSelectedPage()
        {
            if (ViewModel.SelectedItem == null)
            {
                Dispatcher.UIThread.Post(ShowNoSelectionWarning);
                return null;
            }
            return ViewModel.SelectedItem.GetOriginal();
        }

        public void Stop()
        {
            // The flag is static, so it is seen by any running PartitionScanner scan, not just
            // this view's.
            PartitionScanner.ScanCancelled = true;
            if (scanThread != null && scanThread.IsAlive)
            {
                // Waits at most 2000 ms; the fields below are cleared whether or not the thread
                // has ended.
                scanThread.Join(2000);
            }
            scanThread = null;
            disk = null;
        }

        private MainWindow2 GetOwnerWindow()
        {
            // Null when the top level is not a MainWindow2, in which case the null-conditional
            // calls elsewhere do nothing.
            return TopLevel.GetTopLevel(this) as MainWindow2;
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Stop drops the volume, so this view does not rescan on its own; a new scan starts
            // only when SetSource is called again.
            Stop();
            GetOwnerWindow()?.RefreshView();
        }

        /// <summary>
        /// Goes on to the browse screen; the owner opens the selected partition, which is the one
        /// given here.
        /// </summary>
        private void OpenPartition(PartitionScanner partition)
        {
            GetOwnerWindow()?.LoadDocumentAsync();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's IsEnabled binding already requires a selection; this check covers a
            // click arriving while the selection is null.
            if (ViewModel.SelectedItem != null)
            {
                OpenPartition(ViewModel.SelectedItem.GetOriginal());
            }
        }

        private void FileMenuItem_Click(object sender, RoutedEventArgs e)
        {
            GetOwnerWindow().RequestRefresh();
        }

        private void PagesGrid_DoubleTapped(object sender, TappedEventArgs e)
        {
            // Walks from the tapped element up through its parents, so a double-tap on a column
            // header does not open the selected partition.
            for (Control control = e.Source as Control; control != null; control = control.Parent as Control)
            {
                if (control is DataGridColumnHeader)
                {
                    return;
                }
            }
            if (ViewModel.SelectedItem != null)
            {
                OpenPartition(ViewModel.SelectedItem.GetOriginal());
            }
        }

        /// <summary>
        /// Ignored while no volume is set or a scan is loading. On Ok with a non-null Result, the
        /// partition is added to disk.Extents as well as to the node list, so it survives
        /// OnScanCompleted rebuilding from Extents and keeps ScanWorker from rescanning.
        /// </summary>
        private async void AddPage_Click(object sender, RoutedEventArgs e)
        {
            if (disk == null || ViewModel.GetIsLoading())
            {
                return;
            }
            RecoveryWindow recoveryWindow = new RecoveryWindow(disk);
            // The dialog is modal and owned by the owner window.
            if (await recoveryWindow.ShowDialog<PromptWindow.DialogResult>(GetOwnerWindow()) == PromptWindow.DialogResult.Ok && recoveryWindow.Result != null)
            {
                PartitionScanner partition = recoveryWindow.Result;
                disk.Extents.Add(partition);
                FileEntryItem node = new FileEntryItem(partition);
                ViewModel.GetNodes().Add(node);
                ViewModel.SelectedItem = node;
            }
        }

        /// <summary>
        /// Re-evaluated each time the menu opens: copying one row needs a selected row, copying all
        /// needs at least one detail.
        /// </summary>
        private void ItemsContextMenu_Opening(object sender, CancelEventArgs e)
        {
            CopySelectedMenuItem.IsEnabled = ItemsGrid.SelectedItem != null;
            CopyAllMenuItem.IsEnabled = ViewModel.GetDetails().Count > 0;
        }

        /// <summary>
        /// Copies only the value of the selected row. Nothing happens without a clipboard, and
        /// failures are logged rather than shown, which also keeps exceptions inside this async
        /// void handler.
        /// </summary>
        private async void CopySelected_Click(object sender, RoutedEventArgs e)
        {
            if (!(ItemsGrid.SelectedItem is StringPair item))
            {
                return;
            }
            try
            {
                IClipboard clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard != null)
                {
                    await clipboard.SetTextAsync(item.GetValue());
                }
            }
            catch (Exception ex)
            {
                CoreHelpers.Log(Strings.zW() + ex.Message);
            }
        }

        private async void CopyAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StringBuilder stringBuilder = new StringBuilder();
                foreach (StringPair item in ViewModel.GetDetails())
                {
                    // Each detail becomes one "key|value" line, e.g. key Size and value 4 GB give
                    // "Size|4 GB" followed by a newline.
                    stringBuilder.AppendLine($"{item.GetKey()}|{item.GetValue()}");
                }
                IClipboard clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard != null)
                {
                    await clipboard.SetTextAsync(stringBuilder.ToString());
                }
            }
            catch (Exception ex)
            {
                CoreHelpers.Log(Strings.zW() + ex.Message);
            }
        }

        /// <summary>
        /// With loadXaml true the tree is built first; the lookups then use the same Strings keys
        /// BuildLayout registered with, so each field gets the control created there.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                BuildLayout();
            }
            INameScope nameScope = this.FindNameScope();
            FileMenuItem = nameScope?.Find<MenuItem>(Strings.JJ());
            MainTabs = nameScope?.Find<TabControl>(Strings.jM());
            PagesTab = nameScope?.Find<TabItem>(Strings.jm());
            RefreshButton = nameScope?.Find<Button>(Strings.Jj());
            CloseButton = nameScope?.Find<Button>(Strings.JX());
            LogTab = nameScope?.Find<TabItem>(Strings.JZ());
            PagesGrid = nameScope?.Find<DataGrid>(Strings.jN());
            ItemsGrid = nameScope?.Find<DataGrid>(Strings.jn());
            CopySelectedMenuItem = nameScope?.Find<MenuItem>(Strings.JL());
            CopyAllMenuItem = nameScope?.Find<MenuItem>(Strings.Jl());
        }

        private void OnScanStarted()
        {
            // Called through Post from the worker, so it runs on the UI thread before
            // OnScanCompleted or OnScanFailed.
            GetOwnerWindow()?.SetFlag(true);
            GetOwnerWindow()?.SetDisplayText(Strings.jO());
        }

        private void OnScanFailed()
        {
            // Clears the loading state and the owner's flag but leaves the owner's display text as
            // OnScanStarted set it.
            ViewModel.SetIsLoading(false);
            GetOwnerWindow()?.SetFlag(false);
        }

        private async void ShowNoSelectionWarning()
        {
            // The modal warning is owned by the owner window, with a translated message and
            // ScanSettings.DefaultLabel as its title.
            await new PromptWindow(Localization.Translate(Strings.aAM()), ScanSettings.DefaultLabel, PromptWindow.IconKind.Warning, PromptWindow.ButtonSet.Ok).ShowDialog(GetOwnerWindow());
        }

        /// <summary>
        /// Builds the entire visual tree in code and registers each named control in one NameScope,
        /// which is attached and completed only after every registration.
        /// </summary>
        private void BuildLayout()
        {
            NameScope nameScope = new NameScope();

            // Applies the brush built here as the background of every Button in this view.
            Styles.Add(new Style(x => x.OfType<Button>())
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)) }
            });
            // Buttons with the given class take their presenter background from a dynamic
            // resource, so it follows later resource changes.
            Styles.Add(new Style(x => x.OfType<Button>().Class(Strings.IO()).Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension(Strings.IH())) }
            });

            MenuFlyout fileFlyout = new MenuFlyout();
            MenuItem fileMenuItem = new MenuItem { Name = Strings.JJ(), Header = Strings.Jn() };
            nameScope.Register(Strings.JJ(), fileMenuItem);
            fileMenuItem.Click += FileMenuItem_Click;
            fileFlyout.Items.Add(fileMenuItem);
            // The flyout is stored as a resource here and read back by key when the menu button is
            // created, so it must be added first.
            Resources.Add(Strings.JN(), fileFlyout);

            DockPanel dockPanel = new DockPanel();
            Content = dockPanel;

            // ZIndex 1 draws the header and its shadow above the content grid added later to the
            // same DockPanel.
            Border header = new Border { MinHeight = 100, BoxShadow = BoxShadows.Parse(Strings.iL()), ZIndex = 1 };
            DockPanel.SetDock(header, Dock.Top);
            BindResource(header, Border.BackgroundProperty, Strings.IF());
            dockPanel.Children.Add(header);

            TabControl mainTabs = new TabControl { Name = Strings.jM(), Margin = new Thickness(0, 0, 0, 4) };
            nameScope.Register(Strings.jM(), mainTabs);
            header.Child = mainTabs;

            TabItem pagesTab = new TabItem { Header = Strings.jP(), Name = Strings.jm(), FontSize = 13, MinHeight = 32 };
            nameScope.Register(Strings.jm(), pagesTab);
            mainTabs.Items.Add(pagesTab);

            Panel pagesPanel = new Panel();
            pagesTab.Content = pagesPanel;

            StackPanel toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 4) };
            pagesPanel.Children.Add(toolbar);

            Button refreshButton = new Button { Name = Strings.Jj() };
            nameScope.Register(Strings.Jj(), refreshButton);
            refreshButton.Click += RefreshButton_Click;
            refreshButton.Content = CreateToolbarContent(Strings.JO(), Strings.Jo(), false);
            toolbar.Children.Add(refreshButton);

            Button closeButton = new Button { Name = Strings.JX() };
            nameScope.Register(Strings.JX(), closeButton);
            closeButton.Click += CloseButton_Click;
            // Enabled only while the view model's SelectedItem is non-null.
            closeButton.Bind(IsEnabledProperty, new Binding("SelectedItem") { Converter = ObjectConverters.IsNotNull });
            closeButton.Content = CreateToolbarContent(Strings.jc(), Strings.jD(), true);
            toolbar.Children.Add(closeButton);

            toolbar.Children.Add(CreateSeparator());

            // Shares the Panel with the toolbar and is aligned top-right, so it overlays the right
            // edge of the toolbar area.
            Button menuButton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(4),
                Flyout = (FlyoutBase)Resources[Strings.JN()],
                Content = new Image { Source = LoadImage(Strings.JQ()), Width = 32, Height = 32 }
            };
            pagesPanel.Children.Add(menuButton);

            TabItem logTab = new TabItem { Header = Strings.jg(), Name = Strings.JZ(), FontSize = 13, MinHeight = 32 };
            nameScope.Register(Strings.JZ(), logTab);
            mainTabs.Items.Add(logTab);

            StackPanel logPanel = new StackPanel { Orientation = Orientation.Horizontal, MinHeight = 86 };
            logTab.Content = logPanel;

            StackPanel logButtons = new StackPanel { Orientation = Orientation.Vertical };
            logPanel.Children.Add(logButtons);

            // Uses the same handler as the pages grid's context menu item.
            Button addButton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(4),
                Content = Strings.jp()
            };
            addButton.Click += AddPage_Click;
            logButtons.Children.Add(addButton);

            logPanel.Children.Add(CreateSeparator());

            // Added last to the DockPanel, so it fills the space below the header. Columns: a
            // 400-pixel pages pane (minimum 200), a 4-pixel splitter column, and a star column for
            // details (minimum 200).
            Grid grid = new Grid { Margin = new Thickness(8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(400, GridUnitType.Pixel), MinWidth = 200 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Pixel) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 200 });
            dockPanel.Children.Add(grid);

            Border pagesBorder = new Border { BorderThickness = new Thickness(1) };
            Grid.SetColumn(pagesBorder, 0);
            BindResource(pagesBorder, Border.BorderBrushProperty, Strings.hi());
            grid.Children.Add(pagesBorder);

            // Read-only with single selection; its SelectedItem binding ties the highlighted row
            // to the view model.
            DataGrid pagesGrid = new DataGrid
            {
                Name = Strings.jN(),
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserReorderColumns = false,
                CanUserResizeColumns = true,
                CanUserSortColumns = false,
                GridLinesVisibility = DataGridGridLinesVisibility.Vertical,
                RowHeight = 48,
                SelectionMode = DataGridSelectionMode.Single
            };
            nameScope.Register(Strings.jN(), pagesGrid);
            pagesGrid.Bind(DataGrid.ItemsSourceProperty, new Binding("Nodes"));
            pagesGrid.Bind(DataGrid.SelectedItemProperty, new Binding("SelectedItem"));
            pagesGrid.DoubleTapped += PagesGrid_DoubleTapped;
            ContextMenu pagesMenu = new ContextMenu();
            MenuItem addMenuItem = new MenuItem { Header = Strings.jp() };
            addMenuItem.Click += AddPage_Click;
            pagesMenu.Items.Add(addMenuItem);
            pagesGrid.ContextMenu = pagesMenu;
            // One template column showing each partition's icon and name.
            pagesGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = Strings.jQ(),
                Width = ParseLength(Strings.jq()),
                CellTemplate = new FuncDataTemplate<object>(CellTemplateFactory.CreatePartitionCell)
            });
            pagesBorder.Child = pagesGrid;

            // In column 1 it resizes the neighbouring columns, within their 200-pixel minimums.
            GridSplitter splitter = new GridSplitter { ResizeDirection = GridResizeDirection.Columns };
            Grid.SetColumn(splitter, 1);
            grid.Children.Add(splitter);

            Border itemsBorder = new Border { BorderThickness = new Thickness(1) };
            Grid.SetColumn(itemsBorder, 2);
            BindResource(itemsBorder, Border.BorderBrushProperty, Strings.hi());
            grid.Children.Add(itemsBorder);

            // Shows the view model's Details as key and value columns; unlike the pages grid, its
            // columns can be reordered.
            DataGrid itemsGrid = new DataGrid
            {
                Name = Strings.jn(),
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserReorderColumns = true,
                CanUserResizeColumns = true,
                CanUserSortColumns = false,
                GridLinesVisibility = DataGridGridLinesVisibility.Vertical,
                RowHeight = 24,
                HeadersVisibility = DataGridHeadersVisibility.Column
            };
            nameScope.Register(Strings.jn(), itemsGrid);
            itemsGrid.Bind(DataGrid.ItemsSourceProperty, new Binding("Details"));
            // The handler on Opening enables or disables the two copy items before the menu shows.
            ContextMenu itemsMenu = new ContextMenu();
            itemsMenu.Opening += ItemsContextMenu_Opening;
            MenuItem copySelectedMenuItem = new MenuItem { Name = Strings.JL(), Header = Strings.Jq() };
            nameScope.Register(Strings.JL(), copySelectedMenuItem);
            copySelectedMenuItem.Click += CopySelected_Click;
            itemsMenu.Items.Add(copySelectedMenuItem);
            MenuItem copyAllMenuItem = new MenuItem { Name = Strings.Jl(), Header = Strings.JR() };
            nameScope.Register(Strings.Jl(), copyAllMenuItem);
            copyAllMenuItem.Click += CopyAll_Click;
            itemsMenu.Items.Add(copyAllMenuItem);
            itemsGrid.ContextMenu = itemsMenu;
            itemsGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = Strings.hJ(),
                Width = ParseLength(Strings.jR()),
                CellTemplate = new FuncDataTemplate<object>(CellTemplateFactory.CreatePropertyCell)
            });
            // The value column binds its text directly to each row's Value.
            itemsGrid.Columns.Add(new DataGridTextColumn
            {
                Header = Strings.hk(),
                FontSize = 12,
                Width = ParseLength(Strings.jq()),
                Binding = new Binding("Value")
            });
            itemsBorder.Child = itemsGrid;

            // Attaching the scope here is what lets InitializeComponent's FindNameScope find these
            // registrations.
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Builds a 40x40 image above a centred label that wraps to at most three lines within 80
        /// to 120 pixels, trimming at word boundaries; only the close button passes bold as true.
        /// </summary>
        private static Control CreateToolbarContent(string imagePath, string text, bool bold)
        {
            StackPanel content = new StackPanel { Orientation = Orientation.Vertical };
            content.Children.Add(new Image
            {
                Source = LoadImage(imagePath),
                Width = 40,
                Height = 40,
                Margin = new Thickness(0, 4, 0, 0)
            });
            TextBlock label = new TextBlock
            {
                Text = text,
                FontSize = 14,
                MaxLines = 3,
                MinWidth = 80,
                MaxWidth = 120,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.WordEllipsis,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(8, 2, 8, 4)
            };
            if (bold)
            {
                label.FontWeight = FontWeight.Bold;
            }
            content.Children.Add(label);
            return content;
        }

        private static Control CreateSeparator()
        {
            // One pixel wide; its colour comes from a resource bound below.
            Panel separator = new Panel { Width = 1, Margin = new Thickness(8) };
            BindResource(separator, Panel.BackgroundProperty, Strings.hi());
            return separator;
        }

        private static void BindResource(Control control, AvaloniaProperty property, string key)
        {
            // Tracks the resource from the control's place in the tree, so the property follows
            // later changes to that resource.
            control.Bind(property, control.GetResourceObservable(key));
        }

        private static IImage LoadImage(string path)
        {
            // The path is resolved against a fixed base URI and a new Bitmap is created on every
            // call; AssetLoader.Open fails if the asset does not exist.
            return new Bitmap(AssetLoader.Open(new Uri(path, UriKind.RelativeOrAbsolute), new Uri(Strings.jo())));
        }

        private static DataGridLength ParseLength(string value)
        {
            // Parses column width text such as "*", "Auto" or a pixel count with the invariant
            // culture, so the result does not depend on the user's locale.
            return (DataGridLength)new DataGridLengthConverter().ConvertFrom(null, CultureInfo.InvariantCulture, value);
        }

        private static class CellTemplateFactory
        {
            /// <summary>
            /// Both bindings resolve against the cell's DataContext, the row item, rather than the
            /// item argument.
            /// </summary>
            public static Control CreatePartitionCell(object item, INameScope scope)
            {
                StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
                Image image = new Image { Width = 40, Height = 40, Margin = new Thickness(8, 0, 4, 0) };
                image.Bind(Image.SourceProperty, new Binding("Icon"));
                panel.Children.Add(image);
                Label label = new Label { VerticalAlignment = VerticalAlignment.Center, FontSize = 14 };
                label.Bind(ContentControl.ContentProperty, new Binding("DisplayName"));
                panel.Children.Add(label);
                return panel;
            }

            public static Control CreatePropertyCell(object item, INameScope scope)
            {
                StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
                Image image = new Image { Width = 16, Height = 16, Margin = new Thickness(4, 0, 4, 0) };
                // Binds to Icon on the DataContext of the nearest UserControl ancestor, which is
                // this view's view model when no other UserControl lies between, so every row
                // shows the same icon.
                image.Bind(Image.SourceProperty, new Binding("DataContext.Icon")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
                });
                panel.Children.Add(image);
                TextBlock textBlock = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
                // The row's Key is shown beside the icon; the value comes from the separate text
                // column.
                textBlock.Bind(TextBlock.TextProperty, new Binding("Key"));
                panel.Children.Add(textBlock);
                return panel;
            }
        }
    }
}
