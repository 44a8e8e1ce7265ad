using System;
using System.IO;
using System.Linq;
using System.Threading;
using App.Core;
using App.Models;
using App.Views;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Xunit;

namespace FileSystemAnalyzer.Tests
{
    public class ScreenTests
    {
        /// <summary>Runs the UI thread's queue until the condition holds or ten seconds pass.</summary>
        internal static T Wait<T>(Func<T> value) where T : class
        {
            for (int i = 0; i < 500; i++)
            {
                Dispatcher.UIThread.RunJobs();
                T result = value();
                if (result != null)
                {
                    return result;
                }
                Thread.Sleep(20);
            }
            throw new TimeoutException();
        }

        internal static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        /// <summary>The 45 bytes of HELLO.TXT in <see cref="FatImage"/>.</summary>
        internal const string Hello = "Hello from a FAT16 image, forty-five bytes.\r\n";

        internal static string FatImage()
        {
            string folder = Images.NewFolder();
            string image = Images.Blank(folder, "fat.img", 8L << 20);
            Images.Run("mkfs.vfat", "-F 16 -s 1 " + image);
            File.WriteAllText(Path.Combine(folder, "hello.txt"), Hello);
            Images.Run("mcopy", "-i " + image + " " + Path.Combine(folder, "hello.txt") + " ::/HELLO.TXT");
            return image;
        }

        /// <summary>The window as the program creates it, on its first screen with the image added and chosen.</summary>
        internal static (MainWindow2, MainView2) OpenPartitionList(string image)
        {
            MainWindow2 window = new MainWindow2();
            window.Show();
            MainView first = Assert.IsType<MainView>(window.ContentHost.Children.Single());
            first.AddImage(image);
            Click(first.OpenButton);
            MainView2 partitions = Wait(() => window.ContentHost.Children.Single() as MainView2);
            Wait(() => partitions.ViewModel.GetIsLoading() ? null : partitions);
            return (window, partitions);
        }

        [AvaloniaFact]
        public void StepsFromTheImageListToPartitionsToTheTreeAndBackWithTheImageStillListed()
        {
            string image = FatImage();
            (MainWindow2 window, MainView2 partitions) = OpenPartitionList(image);
            Assert.Single(partitions.ViewModel.GetNodes());

            // The open button follows the row selected in the grid.
            DataGrid pages = partitions.PagesGrid;
            Button open = partitions.CloseButton;
            pages.SelectedItem = null;
            Dispatcher.UIThread.RunJobs();
            Assert.False(open.IsEnabled);
            pages.SelectedIndex = 0;
            Dispatcher.UIThread.RunJobs();
            Assert.True(open.IsEnabled);
            Assert.Same(pages.SelectedItem, partitions.ViewModel.SelectedItem);

            Click(open);
            ResultsPanel browse = Wait(() => window.ContentHost.Children.Single() as ResultsPanel);
            FileTreeView tree = browse.GetLogicalDescendants().OfType<FileTreeView>().Single();
            Wait(() => tree.ViewModel.DisplayedItems.Count > 0 ? tree : null);
            // FatVolume joins a short name and its extension with a hidden string.
            Assert.Contains(tree.ViewModel.DisplayedItems, e => e.entryName == "HELLO" + AppResources.Strings.CD() + "TXT");

            Click(browse.GetLogicalDescendants().OfType<Button>().First(b => b.Name == "closeButton"));
            partitions = Wait(() => window.ContentHost.Children.Single() as MainView2);
            Click(partitions.RefreshButton);
            MainView first = Wait(() => window.ContentHost.Children.Single() as MainView);
            Wait(() => first.ViewModel.Summary.EndsWith(" items") ? first : null);
            Assert.Contains(first.ViewModel.GetDisks(), item => item.GetLabel() == image);
            window.Close();
        }

        /// <summary>As the browse screen shows a file selected in the tree: its size, and where its data starts on the disk.</summary>
        [AvaloniaFact]
        public void PropertiesOfAFileShowItsSizeAndWhereItsDataStarts()
        {
            string image = FatImage();
            ResultsPanel panel = new ResultsPanel();
            Window window = new Window { Content = panel };
            window.Show();
            panel.SetContext(Assert.Single(Images.Scan(image).Extents));
            FileTreeView tree = panel.GetLogicalDescendants().OfType<FileTreeView>().Single();
            Wait(() => tree.ViewModel.DisplayedItems.Count > 0 ? tree : null);

            tree.EntryGrid.SelectedItem = tree.ViewModel.DisplayedItems.Single(e => e.entryName == "HELLO" + AppResources.Strings.CD() + "TXT");
            string Row(string label) => panel.ItemsStore.Items.Single(item => item.Label() == label).Value();
            Assert.Equal("0x2D", Row("Size"));
            byte[] data = new byte[Hello.Length];
            using (FileStream stream = File.OpenRead(image))
            {
                stream.Position = Convert.ToInt64(Row("Offset"), 16);
                stream.ReadExactly(data);
            }
            Assert.Equal(Hello, System.Text.Encoding.ASCII.GetString(data));
            window.Close();
        }

        [AvaloniaFact]
        public void AddDialogWithAnOffsetThatIsNotANumberLeavesTheListAsItWas()
        {
            (MainWindow2 window, MainView2 partitions) = OpenPartitionList(FatImage());
            int before = partitions.ViewModel.GetNodes().Count;
            Click(partitions.GetLogicalDescendants().OfType<Button>().First(b => (b.Content as string) == AppResources.Strings.jp()));
            RecoveryWindow dialog = Wait(() => window.OwnedWindows.OfType<RecoveryWindow>().FirstOrDefault());
            dialog.OffsetTextBox.Text = "not a number";
            Click(dialog.OkButton);
            Window warning = Wait(() => dialog.OwnedWindows.FirstOrDefault());
            warning.Close();
            Click(dialog.CancelButton);
            Wait(() => window.OwnedWindows.Count == 0 ? window : null);
            Assert.Equal(before, partitions.ViewModel.GetNodes().Count);
            window.Close();
        }
    }
}
