/*
 * Builds the main window in code and steps a content host through three views: a MainView, then a
 * MainView2 for a chosen DiskVolume, then a ResultsPanel for a chosen PartitionScanner.
 * LoadDocumentAsync moves one stage forward, and RefreshView moves one stage back, stopping the
 * view it leaves. The two fields currentView and currentVolume carry the state between these
 * calls. The bottom status bar is bound to a ThemeStatusViewModel, which these methods update
 * through small setters. When the window closes, the active view is stopped and the volume is
 * closed.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using App.Core;
using App.Models;
using Imaging;

namespace App.Views
{
    public class MainWindow2 : Window
    {
        /// <summary>
        /// Serves as the DataContext, so the status label, progress bar and theme switch bindings
        /// all read from it.
        /// </summary>
        private ThemeStatusViewModel viewModel;
        /// <summary>
        /// Whichever view ContentHost shows; its runtime type decides which stage LoadDocumentAsync
        /// and RefreshView take.
        /// </summary>
        private UserControl currentView;
        private DiskVolume currentVolume;

        internal Image LogoImage;
        internal Label StatusLabel;
        internal ProgressBar LoadProgress;
        internal Image IconImage;
        internal TextBlock HelpText;
        internal Panel ContentHost;

        public MainWindow2()
        {
            InitializeComponent();
            viewModel = new ThemeStatusViewModel();
            DataContext = viewModel;

            // The delegate is stored and run later by Localization; each call reads the whole
            // asset into a fresh byte array.
            Localization.ResourceProvider = delegate
            {
                using (System.IO.Stream stream = AssetLoader.Open(new Uri(AppResources.Strings.zs())))
                {
                    // Sizing by stream.Length requires a seekable stream; ReadExactly throws if
                    // fewer bytes arrive.
                    byte[] data = new byte[stream.Length];
                    stream.ReadExactly(data, 0, data.Length);
                    return data;
                }
            };
            // This runs before the design-mode check, so the handler is registered in the designer
            // too.
            using (System.IO.Stream stream = AssetLoader.Open(new Uri(AppResources.Strings.Iz())))
            {
                byte[] data = new byte[stream.Length];
                stream.ReadExactly(data, 0, data.Length);
                FormatRegistry.RegisterHandler(data);
            }
            // In the designer, nothing is loaded and no view is created, so ContentHost stays
            // empty.
            if (Design.IsDesignMode)
            {
                return;
            }
            Localization.Load();
            // Not awaited; LoadDocumentAsync catches and logs its own errors. Its first call finds
            // currentView null and shows the MainView.
            LoadDocumentAsync();
        }

        /// <summary>
        /// When loadXaml is false, nothing is built and the internal control fields stay null.
        /// Named controls are registered in a NameScope, which is attached and completed only after
        /// the whole tree exists.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true)
        {
            if (!loadXaml)
            {
                return;
            }
            NameScope nameScope = new NameScope();

            Width = 1400;
            Height = 900;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Title = AppResources.Strings.IE();

            NativeMenuItem exitMenuItem = new NativeMenuItem { Header = AppResources.Strings.iH() };
            exitMenuItem.Click += OnExitClick;
            NativeMenu fileMenu = new NativeMenu();
            fileMenu.Items.Add(exitMenuItem);
            NativeMenuItem fileMenuItem = new NativeMenuItem { Header = AppResources.Strings.ig() };
            fileMenuItem.Menu = fileMenu;

            NativeMenuItem aboutMenuItem = new NativeMenuItem { Header = AppResources.Strings.Ip() };
            aboutMenuItem.Click += OnAboutClick;
            NativeMenu helpMenu = new NativeMenu();
            helpMenu.Items.Add(aboutMenuItem);
            NativeMenuItem helpMenuItem = new NativeMenuItem { Header = AppResources.Strings.ih() };
            helpMenuItem.Menu = helpMenu;

            NativeMenu mainMenu = new NativeMenu();
            mainMenu.Items.Add(fileMenuItem);
            mainMenu.Items.Add(helpMenuItem);
            NativeMenu.SetMenu(this, mainMenu);

            DockPanel root = new DockPanel();
            Content = root;

            DockPanel statusBar = new DockPanel { Height = 48 };
            DockPanel.SetDock(statusBar, Dock.Bottom);
            statusBar.Bind(Panel.BackgroundProperty, statusBar.GetResourceObservable(AppResources.Strings.IG()));
            root.Children.Add(statusBar);

            LogoImage = new Image
            {
                Name = AppResources.Strings.iD(),
                Source = LoadBitmap(AppResources.Strings.iI()),
                Width = 24,
                Height = 24,
                Margin = new Thickness(16, 0, 0, 0)
            };
            DockPanel.SetDock(LogoImage, Dock.Left);
            nameScope.Register(LogoImage.Name, LogoImage);
            statusBar.Children.Add(LogoImage);

            StatusLabel = new Label
            {
                Name = AppResources.Strings.id(),
                FontWeight = FontWeight.Bold,
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(StatusLabel, Dock.Left);
            nameScope.Register(StatusLabel.Name, StatusLabel);
            StatusLabel.Bind(ContentControl.ContentProperty, new Binding(nameof(ThemeStatusViewModel.StatusText)));
            statusBar.Children.Add(StatusLabel);

            LoadProgress = new ProgressBar
            {
                Name = AppResources.Strings.iE(),
                Height = 32,
                Width = 200,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Minimum = 0,
                Maximum = 100,
                IsIndeterminate = true
            };
            DockPanel.SetDock(LoadProgress, Dock.Left);
            nameScope.Register(LoadProgress.Name, LoadProgress);
            LoadProgress.Bind(RangeBase.ValueProperty, new Binding(nameof(ThemeStatusViewModel.Progress)));
            LoadProgress.Bind(Visual.IsVisibleProperty, new Binding(nameof(ThemeStatusViewModel.IsActive)));
            statusBar.Children.Add(LoadProgress);

            IconImage = new Image
            {
                Name = AppResources.Strings.ie(),
                Source = LoadBitmap(AppResources.Strings.ii()),
                Width = 24,
                Height = 24,
                Margin = new Thickness(10, 0, 0, 0)
            };
            DockPanel.SetDock(IconImage, Dock.Left);
            nameScope.Register(IconImage.Name, IconImage);
            statusBar.Children.Add(IconImage);

            ContentControl resizeGrip = new ContentControl
            {
                Width = 20,
                Height = 20,
                VerticalAlignment = VerticalAlignment.Bottom,
                Padding = new Thickness(2, 2, 4, 4),
                Cursor = new Cursor(StandardCursorType.BottomRightCorner)
            };
            DockPanel.SetDock(resizeGrip, Dock.Right);
            resizeGrip.Bind(TemplatedControl.BackgroundProperty, resizeGrip.GetResourceObservable(AppResources.Strings.IG()));
            resizeGrip.PointerPressed += OnResizeGripPointerPressed;
            Path gripShape = new Path
            {
                Stretch = Stretch.Fill,
                Data = Geometry.Parse(AppResources.Strings.iJ())
            };
            gripShape.Bind(Shape.FillProperty, gripShape.GetResourceObservable(AppResources.Strings.Ig()));
            resizeGrip.Content = gripShape;
            statusBar.Children.Add(resizeGrip);

            StackPanel themePanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 32, 0)
            };
            DockPanel.SetDock(themePanel, Dock.Right);
            StackPanel themeRow = new StackPanel { Orientation = Orientation.Horizontal };
            themeRow.Children.Add(new Image
            {
                Source = LoadBitmap(AppResources.Strings.ij()),
                Width = 20,
                Height = 20
            });
            ToggleSwitch themeSwitch = new ToggleSwitch
            {
                OnContent = AppResources.Strings.l(),
                OffContent = AppResources.Strings.l(),
                Margin = new Thickness(4, 0, 0, 0)
            };
            themeSwitch.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(ThemeStatusViewModel.IsDarkTheme)));
            themeRow.Children.Add(themeSwitch);
            themeRow.Children.Add(new Image
            {
                Source = LoadBitmap(AppResources.Strings.iK()),
                Width = 20,
                Height = 20,
                Margin = new Thickness(-8, 0, 0, 0)
            });
            themePanel.Children.Add(themeRow);
            statusBar.Children.Add(themePanel);

            HelpText = new TextBlock
            {
                Name = AppResources.Strings.iF(),
                Text = AppResources.Strings.ik(),
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextDecorations = TextDecorations.Underline,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            nameScope.Register(HelpText.Name, HelpText);
            HelpText.Bind(TextBlock.ForegroundProperty, HelpText.GetResourceObservable(AppResources.Strings.IK()));
            HelpText.Tapped += OnHelpTapped;
            statusBar.Children.Add(HelpText);

            ContentHost = new Panel { Name = AppResources.Strings.@if() };
            nameScope.Register(ContentHost.Name, ContentHost);
            Border contentBorder = new Border
            {
                BoxShadow = BoxShadows.Parse(AppResources.Strings.iL()),
                Child = ContentHost
            };
            root.Children.Add(contentBorder);

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// A relative path is resolved against the fixed base asset URI. The bitmap is decoded
        /// before the stream is disposed.
        /// </summary>
        private static Bitmap LoadBitmap(string path)
        {
            using (System.IO.Stream stream = AssetLoader.Open(new Uri(path, UriKind.RelativeOrAbsolute), new Uri("avares://FileSystemAnalyzer/")))
            {
                return new Bitmap(stream);
            }
        }

        private async void ShowAboutDialog()
        {
            Window window = new AboutWindow();
            await window.ShowDialog<object>(this);
        }

        /// <summary>
        /// Status is reset first, with progress 0 and inactive. IsActive becomes true only when a
        /// new view is shown. If the MainView returns no volume, or MainView2 returns no scanner,
        /// the current view stays in place.
        /// </summary>
        public async void LoadDocumentAsync()
        {
            CoreHelpers.Log(AppResources.Strings.zT());
            try
            {
                ResetSettings();
                SetPageIndex(0);
                SetFlag(false);
                if (currentView == null)
                {
                    MainView mainView = new MainView();
                    currentView = mainView;
                    ContentHost.Children.Clear();
                    ContentHost.Children.Add(mainView);
                }
                else
                {
                    MainView selectionView = currentView as MainView;
                    if (selectionView != null)
                    {
                        currentVolume = await selectionView.GetSelectedItemAsync();
                        if (currentVolume != null)
                        {
                            UpdateTitle();
                            MainView2 volumeView = new MainView2();
                            volumeView.SetSource(currentVolume);
                            currentView = volumeView;
                            ContentHost.Children.Clear();
                            ContentHost.Children.Add(volumeView);
                            SetFlag(true);
                        }
                    }
                    else
                    {
                        MainView2 partitionView = currentView as MainView2;
                        if (partitionView != null)
                        {
                            PartitionScanner scanner = partitionView.GetSelectedPage();
                            if (scanner != null)
                            {
                                SetDisplayText(AppResources.Strings.zt());
                                SetFlag(true);
                                ResultsPanel resultsPanel = new ResultsPanel();
                                resultsPanel.SetContext(scanner);
                                currentView = resultsPanel;
                                ContentHost.Children.Clear();
                                ContentHost.Children.Add(resultsPanel);
                                UpdateTitle();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and ContentHost keeps whatever it held when the
                // error occurred.
                CoreHelpers.Log(AppResources.Strings.zU() + ex.Message);
            }
        }

        /// <summary>
        /// Steps back one stage. From a ResultsPanel it returns to the volume view and reuses the
        /// open currentVolume. From a MainView2 it returns to a new MainView. From a MainView it
        /// only resets the status.
        /// </summary>
        public void RefreshView()
        {
            CoreHelpers.Log(AppResources.Strings.iA());
            try
            {
                ResetSettings();
                SetPageIndex(0);
                SetFlag(false);
                ResultsPanel resultsPanel = currentView as ResultsPanel;
                if (resultsPanel != null)
                {
                    // The results panel is shut down before it is dropped. If currentVolume is
                    // null, the panel stays displayed after the shutdown.
                    resultsPanel.Shutdown();
                    if (currentVolume != null)
                    {
                        MainView2 volumeView = new MainView2();
                        volumeView.SetSource(currentVolume);
                        currentView = volumeView;
                        ContentHost.Children.Clear();
                        ContentHost.Children.Add(volumeView);
                        UpdateTitle();
                        SetFlag(true);
                    }
                }
                else
                {
                    MainView2 partitionView = currentView as MainView2;
                    if (partitionView != null)
                    {
                        // The view is stopped before its volume is closed, and CloseVolume clears
                        // currentVolume, so the next selection starts clean.
                        partitionView.Stop();
                        CloseVolume();
                        MainView mainView = new MainView();
                        currentView = mainView;
                        ContentHost.Children.Clear();
                        ContentHost.Children.Add(mainView);
                        UpdateTitle();
                    }
                }
            }
            catch (Exception ex)
            {
                CoreHelpers.Log(AppResources.Strings.ia() + ex.Message);
            }
        }

        /// <summary>
        /// Only replaces the reference; it neither closes the previous volume nor changes the
        /// displayed view.
        /// </summary>
        public void SetDocument(DiskVolume volume)
        {
            currentVolume = volume;
        }

        private void CloseVolume()
        {
            // Nulling the field makes a repeat call a no-op, for example RefreshView followed by
            // OnClosing.
            if (currentVolume != null)
            {
                currentVolume.Close();
                currentVolume = null;
            }
        }

        private void UpdateTitle()
        {
            // Starts with the default label, adds the volume target and device name between fixed
            // separators, and adds a marker when logging to file.
            string title = ScanSettings.DefaultLabel;
            if (currentVolume != null)
            {
                title = title + AppResources.Strings.iB() + currentVolume.GetTarget() + AppResources.Strings.aO() + currentVolume.GetDeviceName() + AppResources.Strings.ag();
            }
            if (CoreHelpers.LogToFile)
            {
                title += AppResources.Strings.ib();
            }
            Title = title;
        }

        public void ResetSettings()
        {
            viewModel.StatusText = AppResources.Strings.iC();
        }

        public void SetDisplayText(string text)
        {
            viewModel.StatusText = text;
        }

        /// <summary>
        /// Despite its name, this sets Progress, which the progress bar shows on its 0–100 range.
        /// </summary>
        public void SetPageIndex(int progress)
        {
            viewModel.Progress = progress;
        }

        /// <summary>
        /// IsActive is bound to the progress bar's visibility.
        /// </summary>
        public void SetFlag(bool active)
        {
            viewModel.IsActive = active;
        }

        private void OnResizeGripPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            Control control = sender as Control;
            if (control != null)
            {
                control.Cursor = new Cursor(StandardCursorType.BottomRightCorner);
                // Starts a window resize from the bottom-right corner using the press event.
                BeginResizeDrag(WindowEdge.SouthEast, e);
            }
        }

        private void OnHelpTapped(object? sender, TappedEventArgs e)
        {
            CoreHelpers.OpenWithShellExecute(AppResources.Strings.ic());
        }

        private void OnExitClick(object? sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Posts the about dialog to the UI thread; it does not refresh any view.
        /// </summary>
        public void RequestRefresh()
        {
            Dispatcher.UIThread.Post(ShowAboutDialog);
        }

        private void OnAboutClick(object? sender, EventArgs e)
        {
            RequestRefresh();
        }

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            // Stops whichever long-running view is active, then always closes the volume.
            base.OnClosing(e);
            MainView2 partitionView = currentView as MainView2;
            if (partitionView != null)
            {
                partitionView.Stop();
            }
            else
            {
                ResultsPanel resultsPanel = currentView as ResultsPanel;
                if (resultsPanel != null)
                {
                    resultsPanel.Shutdown();
                }
            }
            CloseVolume();
        }
    }
}
