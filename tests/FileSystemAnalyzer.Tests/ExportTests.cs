using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Dialogs;
using App.FileDrop;
using App.Models;
using App.Views;
using Archive;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Xunit;

namespace FileSystemAnalyzer.Tests
{
    public class ExportTests
    {
        /// <summary>The browse screen of an ext4 image holding docs/small.txt and docs/big.bin, opened as the program opens it.</summary>
        private static (MainWindow2, FileDropControl, EntryBase, string) BrowseExt4()
        {
            string folder = Images.NewFolder();
            string docs = Path.Combine(folder, "content", "docs");
            Directory.CreateDirectory(docs);
            File.WriteAllText(Path.Combine(docs, "small.txt"), "small file");
            File.WriteAllBytes(Path.Combine(docs, "big.bin"), Images.Bytes(50000, 5));
            string image = Images.Blank(folder, "ext4.img", 8L << 20);
            Images.Run("mkfs.ext4", "-q -F -b 1024 -d " + Path.Combine(folder, "content") + " " + image);

            (MainWindow2 window, MainView2 partitions) = ScreenTests.OpenPartitionList(image);
            partitions.ViewModel.SelectedItem = (FileEntryItem)partitions.ViewModel.GetNodes()[0];
            window.LoadDocumentAsync();
            ResultsPanel browse = ScreenTests.Wait(() => window.ContentHost.Children.Single() as ResultsPanel);
            FileTreeView tree = browse.GetLogicalDescendants().OfType<FileTreeView>().Single();
            EntryBase folderEntry = ScreenTests.Wait(() => tree.ViewModel.DisplayedItems.FirstOrDefault(e => e.entryName == "docs"));
            return (window, browse.GetLogicalDescendants().OfType<FileDropControl>().Single(), folderEntry, docs);
        }

        /// <summary>Waits until the folder holds the given number of entries and the export dialog has closed.</summary>
        private static void WaitForExport(MainWindow2 window, string folder, int count)
        {
            ScreenTests.Wait(() => Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == count
                && !window.OwnedWindows.OfType<ExportProgressWindow>().Any() ? window : null);
        }

        [AvaloniaFact]
        public void ExportingAFolderWritesEveryFileWithItsBytesAndModificationTime()
        {
            (MainWindow2 window, FileDropControl view, EntryBase docs, string source) = BrowseExt4();
            string target = Images.NewFolder();
            view.SaveItems(new List<EntryBase> { docs }, target);
            WaitForExport(window, Path.Combine(target, "docs"), 2);

            foreach (string name in new[] { "small.txt", "big.bin" })
            {
                string written = Path.Combine(target, "docs", name);
                Assert.Equal(File.ReadAllBytes(Path.Combine(source, name)), File.ReadAllBytes(written));
                Assert.Equal(docs.children.Single(e => e.entryName == name).lastModifiedTime, File.GetLastWriteTimeUtc(written));
            }
            window.Close();
        }

        /// <summary>Exports the docs folder where small.txt can't be written, and answers the error dialog with the button.</summary>
        private static (MainWindow2, ExportProgressWindow, string, string) ExportAndAnswerTheError(string button)
        {
            (MainWindow2 window, FileDropControl view, EntryBase docs, string source) = BrowseExt4();
            string target = Images.NewFolder();
            // A folder where small.txt should go makes its write fail.
            Directory.CreateDirectory(Path.Combine(target, "docs", "small.txt"));
            view.SaveItems(new List<EntryBase> { docs }, target);
            ExportProgressWindow export = ScreenTests.Wait(() => window.OwnedWindows.OfType<ExportProgressWindow>().FirstOrDefault());
            ConfirmDialog confirm = ScreenTests.Wait(() => export.OwnedWindows.OfType<ConfirmDialog>().FirstOrDefault());
            ScreenTests.Click(confirm.GetLogicalDescendants().OfType<Button>().Single(b => b.Name == button));
            return (window, export, target, source);
        }

        [AvaloniaFact]
        public void AFileThatCannotBeWrittenIsSkippedThroughTheConfirmDialogAndTheOthersAreWritten()
        {
            (MainWindow2 window, ExportProgressWindow export, string target, string source) = ExportAndAnswerTheError("cancelButton");
            WaitForExport(window, Path.Combine(target, "docs"), 2);

            Assert.Equal(File.ReadAllBytes(Path.Combine(source, "big.bin")), File.ReadAllBytes(Path.Combine(target, "docs", "big.bin")));
            Assert.True(Directory.Exists(Path.Combine(target, "docs", "small.txt")));
            window.Close();
        }

        [AvaloniaFact]
        public void AcceptingTheErrorOfAFileInAFolderEndsTheExportWithItsMessage()
        {
            (MainWindow2 window, ExportProgressWindow export, string target, string source) = ExportAndAnswerTheError("acceptButton");

            // One answer ends the whole export: no second dialog for the folder, and the error is told.
            ScreenTests.Wait(() => window.OwnedWindows.OfType<PromptWindow>().FirstOrDefault());
            Assert.NotNull(export.errorMessage);
            window.Close();
        }
    }
}
