using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using App.Core;
using App.FileDrop;
using Archive;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using FileSystems;
using ObriRa;
using Xunit;

namespace FileSystemAnalyzer.Tests
{
    public class HfsIsoUdfSwapTests
    {
        /// <summary>An HFS image with a folder Docs holding a.bin (3000 bytes) and b.bin (700 bytes) at the root.</summary>
        private static string MakeHfs()
        {
            string folder = Images.NewFolder();
            string image = Images.Blank(folder, "hfs.img", 800 * 1024);
            File.WriteAllBytes(Path.Combine(folder, "a.bin"), Images.Bytes(3000, 1));
            File.WriteAllBytes(Path.Combine(folder, "b.bin"), Images.Bytes(700, 2));
            // hfsutils keep the current volume in $HOME/.hcwd: a HOME of the test's own keeps
            // other runs from switching it.
            Images.Run("sh", "-c \"export HOME=$PWD; hformat -l TestVol hfs.img && hmount hfs.img && hmkdir Docs"
                + " && hcopy -r a.bin :Docs:a.bin && hcopy -r b.bin :b.bin && humount\"", folder);
            return image;
        }

        private static PartitionScanner ScanOne(string image, int sectorSize)
        {
            return Assert.Single(Images.Scan(image, sectorSize).Extents);
        }

        private static Dictionary<string, string> Details(PartitionScanner scanner)
        {
            InfoReport report = new InfoReport();
            scanner.AddReportFields(report);
            return report.GetItems().GroupBy(i => i.GetKey()).ToDictionary(g => g.Key, g => g.First().GetValue());
        }

        [Fact]
        public void HfsOpensInsideItsRootFolderAndReadsFilesBack()
        {
            PartitionScanner hfs = ScanOne(MakeHfs(), 512);

            Assert.IsType<HfsFileSystem>(hfs);
            Assert.Equal("TestVol", hfs.Label);
            // The one top-level record is the root folder, so the listing opens inside it.
            Assert.Equal(new[] { "b.bin", "Docs" }, hfs.ListEntries().Select(e => e.entryName));
            EntryBase docs = hfs.ListEntries()[1];
            Assert.True(hfs.IsContainer(docs));
            hfs.PrepareEntry(docs);
            Assert.Equal("a.bin", Assert.Single(docs.children).entryName);
            Assert.Equal(Images.Bytes(3000, 1), Images.Content(hfs, docs.children[0]));
            Assert.Equal(Images.Bytes(700, 2), Images.Content(hfs, Images.Find(hfs, "b.bin")));
        }

        [AvaloniaFact]
        public void BrowserViewListsTheCatalogNodesInItsNodeGrid()
        {
            HfsFileSystem hfs = (HfsFileSystem)ScanOne(MakeHfs(), 512);

            // As MainWindow2.LoadDocumentAsync opens a volume on the browse screen.
            global::App.Views.ResultsPanel panel = new global::App.Views.ResultsPanel();
            panel.SetContext(hfs);
            Window window = new Window { Content = panel };
            window.Show();
            global::Views.BrowserView view = Assert.IsType<global::Views.BrowserView>(Assert.Single(panel.presenterHost.Children));
            ScreenTests.Wait(() => view.ViewModel.Results);
            Dispatcher.UIThread.RunJobs();

            // One row a catalog node: the header node, two leaves of three records each (the root
            // folder, its thread and b.bin; Docs, its thread and a.bin), the index root with two.
            Assert.NotNull(view.ViewModel.Results);
            Assert.Equal(hfs.Nodes.Header.TotalNodes, view.ViewModel.Results.Count);
            Assert.Equal(3u, hfs.Nodes.Header.RootNode);
            Assert.Equal(new[] { "0", "3", "3", "2" }, view.ViewModel.Results.Take(4).Select(r => r.RecordCount));
            Assert.Equal(AppResources.Strings.Je(), view.ViewModel.Results[0].Type);
            Assert.Equal(AppResources.Strings.Jf(), view.ViewModel.Results[1].Type);
            Assert.Equal(AppResources.Strings.JF(), view.ViewModel.Results[3].Type);
            Assert.Same(view.ViewModel.Results, view.nodeGrid.ItemsSource);
        }

        [Fact]
        public void IsoWithJolietListsNestedFoldersWithFullNamesAndReadsFilesBack()
        {
            string folder = Images.NewFolder();
            string source = Path.Combine(folder, "src");
            Directory.CreateDirectory(Path.Combine(source, "Outer", "Inner"));
            File.WriteAllBytes(Path.Combine(source, "top file.bin"), Images.Bytes(5000, 3));
            File.WriteAllBytes(Path.Combine(source, "Outer", "Inner", "deep-name.dat"), Images.Bytes(2100, 4));
            Images.Run("xorriso", "-as mkisofs -quiet -J -V MYDISC -o iso.img src", folder);

            PartitionScanner iso = ScanOne(Path.Combine(folder, "iso.img"), 2048);

            Assert.IsType<IsoFileSystem>(iso);
            Assert.Equal(PartitionType.Joliet, iso.GetPartitionType());
            Assert.Equal("MYDISC", iso.Label);
            // The self and parent records of each folder are left out, and names keep their last
            // character.
            Assert.Equal(new[] { "Outer", "top file.bin" }, iso.ListEntries().Select(e => e.entryName));
            List<EntryBase> all = Images.All(iso, iso.ListEntries());
            Assert.Equal(new[] { "Outer", "Inner", "deep-name.dat", "top file.bin" }, all.Select(e => e.entryName));
            Assert.Equal(new[] { true, true, false, false }, all.Select(e => iso.IsContainer(e)));
            Assert.Equal(Images.Bytes(5000, 3), Images.Content(iso, all[3]));
            Assert.Equal(Images.Bytes(2100, 4), Images.Content(iso, all[2]));
        }

        [Fact]
        public void EmptyUdfOpensAtItsBlockSizeWithItsParentEntryListedUnderAHiddenName()
        {
            string folder = Images.NewFolder();
            string image = Images.Blank(folder, "udf.img", 4L << 20);
            Images.Run("mkudffs", "-b 2048 --label=MyUdf udf.img", folder);

            // The anchor is read at block 256 of the sector size given: 512 misses it.
            Assert.IsNotType<UdfVolume>(ScanOne(image, 512));
            PartitionScanner udf = ScanOne(image, 2048);

            Assert.IsType<UdfVolume>(udf);
            Assert.True(udf.GetLength() > 0 && udf.GetLength() <= 4L << 20);
            // The label's padding is replaced through Strings.X() → Strings.l(), which match no
            // byte, so the label keeps its NULs: "MyUdf" and 121 of them.
            Assert.Equal("MyUdf" + new string('\0', 121), udf.Label);
            Assert.Equal(udf.Label, Details(udf)["Label"]);
            // The root's one record is the parent entry, whose empty name is read as Strings.l():
            // not being empty, it is listed. It is a folder, the root itself.
            EntryBase parent = Assert.Single(udf.ListEntries());
            Assert.Equal(AppResources.Strings.l(), parent.entryName);
            Assert.True(udf.IsContainer(parent));
            udf.PrepareEntry(parent);
            Assert.Equal(AppResources.Strings.l(), Assert.Single(parent.children).entryName);
        }

        [Fact]
        public void SwapOpensOnlyThroughTheAddDialogAndReportsItsSizeAndLabel()
        {
            string folder = Images.NewFolder();
            string image = Images.Blank(folder, "swap.img", 1L << 20);
            Images.Run("mkswap", "-L myswap swap.img", folder);
            DiskVolume volume = Images.Scan(image);
            Assert.IsType<RawVolume>(Assert.Single(volume.Extents));
            PartitionScanner swap = PartitionScanner.CreateForPartition(volume, 0, PartitionType.Swap);

            Assert.IsType<SwapFileSystem>(swap);
            Assert.Empty(swap.ListEntries());
            Dictionary<string, string> details = Details(swap);
            Assert.Equal("Swap", details["Type"]);
            Assert.Equal((1L << 20).ToString(), details["Length"]);
            Assert.Equal("myswap", details["Label"]);
        }
    }
}
