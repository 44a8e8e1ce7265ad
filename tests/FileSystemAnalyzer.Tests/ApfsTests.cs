using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using App.Core;
using App.Views;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using FileSystems;
using ObriRa;
using ObriRa.FileSystem.Apfs;
using Views;
using Xunit;

namespace FileSystemAnalyzer.Tests
{
    /// <summary>
    /// An empty container made by mkapfs. Its superblock's magic is compared with a hidden name
    /// (Strings.aDU()) and a volume superblock's with another (Strings.ads()), so neither is parsed:
    /// the tests show how far the code goes up to those checks.
    /// </summary>
    public class ApfsTests
    {
        /// <summary>Runs the test on an mkapfs container in a 512 MiB sparse file, opened as the program opens a disk; deletes it after.</summary>
        private static void WithMkapfsImage(Action<DiskVolume, byte[]> test)
        {
            string folder = Images.NewFolder();
            DiskVolume volume = null;
            try
            {
                string image = Images.Blank(folder, "apfs.img", 512L << 20);
                Images.Run("mkapfs", image);
                byte[] start = new byte[2 * 4096];
                using (FileStream stream = File.OpenRead(image))
                {
                    stream.ReadExactly(start);
                }
                volume = DiskVolume.Create(image, 512, true);
                volume.Open();
                test(volume, start);
            }
            finally
            {
                volume?.Close();
                Directory.Delete(folder, true);
            }
        }

        private static ApfsScanner OpenAsAddDialog(DiskVolume volume)
        {
            return Assert.IsType<ApfsScanner>(PartitionScanner.CreateForPartition(volume, 0, PartitionType.APFS));
        }

        [Fact]
        public void ScanDiskGivesARawVolumeBecauseTheContainerMagicIsNotMatched()
        {
            WithMkapfsImage((volume, start) =>
            {
                PartitionScanner.ScanDisk(volume, true);
                Assert.IsType<RawVolume>(Assert.Single(volume.Extents));

                // Why: the probe keeps a scanner only when GetLength() > 0. The container read the
                // magic on disk, which is not the hidden name it is compared with, so it stopped
                // before the block count and the length is 0.
                ApfsScanner scanner = OpenAsAddDialog(volume);
                Assert.Equal(Encoding.ASCII.GetString(start, 32, 4), scanner.Container.Magic);
                Assert.NotEqual(AppResources.Strings.aDU(), scanner.Container.Magic);
                Assert.False(scanner.Container.IsValid);
                Assert.Equal(0, scanner.Container.BlockCount);
                Assert.Equal(0, scanner.GetLength());
            });
        }

        [Fact]
        public void AddDialogOpensTheContainerWithAnEmptyRootAndItsReport()
        {
            WithMkapfsImage((volume, start) =>
            {
                ApfsScanner scanner = OpenAsAddDialog(volume);

                // No volume superblock is found from an unparsed container.
                Assert.Equal(AppResources.Strings.Zd(), scanner.Label);
                Assert.Empty(scanner.ListEntries());

                // The properties pane: the unparsed container writes no fields (it used to throw).
                InfoReport report = new InfoReport();
                scanner.AddReportFields(report);
                Assert.Equal(
                    new[] { "Type", "Offset", "Length", "Block size", "Label", AppResources.Strings.xC(), AppResources.Strings.ZE() },
                    report.GetItems().Select(i => i.GetKey()));
                Assert.Equal("APFS", report.GetItems().First().GetValue());
                Assert.Equal(4096.ToString(), report.GetItems().ElementAt(3).GetValue());
            });
        }

        [AvaloniaFact]
        public void ObjectBrowserReadsTheCheckpointMapAtObjectOne()
        {
            WithMkapfsImage((volume, start) =>
            {
                ApfsScanner scanner = OpenAsAddDialog(volume);
                ResultsPanel panel = new ResultsPanel();
                panel.SetContext(scanner);
                var browser = Assert.IsType<global::Views.MainView>(Assert.Single(panel.presenterHost.Children));
                ScreenTests.Wait(() => browser.Model.Files);
                // One row a block of the container: the block count is read after the magic check.
                Assert.Empty(browser.Model.Files);

                // Object 1, as a row and as the object read on selection: the checkpoint map that
                // mkapfs writes after the superblock, read by ObjectMapNode (cpm_flags, cpm_count,
                // then 40-byte mappings whose oid and paddr BlockEntry names Length and Count).
                Assert.Equal(nameof(BlockType.CheckpointMap), new CacheEntry(1, scanner).Type);
                ObjectMapNode map = Assert.IsType<ObjectMapNode>(scanner.ReadObject(1));
                Assert.Equal(1UL, map.ObjectId);
                Assert.Equal(BitConverter.ToUInt32(start, 4096 + 32), map.RecordCount);
                Assert.Equal((int)BitConverter.ToUInt32(start, 4096 + 36), map.Entries.Length);
                Assert.Equal(4, map.Entries.Length);
                for (int i = 0; i < map.Entries.Length; i++)
                {
                    int mapping = 4096 + 40 + 40 * i;
                    Assert.Equal((BlockType)BitConverter.ToUInt16(start, mapping), map.Entries[i].Type);
                    Assert.Equal(BitConverter.ToUInt64(start, mapping + 24), map.Entries[i].Length);
                    Assert.Equal(BitConverter.ToUInt64(start, mapping + 32), map.Entries[i].Count);
                }
                panel.ApplyRecordChange(map);
                Assert.Equal(2 + 5 + 1 + 6 * 4, panel.ItemsStore.Items.Count);

                // The container superblock (object 0) and the volume superblock are refused at
                // their hidden magic names, so their rows show nothing.
                Assert.Null(scanner.ReadObject(0));
                Assert.Equal(AppResources.Strings.l(), new CacheEntry(0, scanner).Type);
                Assert.Null(scanner.ReadObject(FindBlockOfType(volume, BlockType.FS)));
                panel.Shutdown();
            });
        }

        /// <summary>The first block whose object header has the given type (the volume superblock lies in the first 64 Ki blocks).</summary>
        private static long FindBlockOfType(DiskVolume volume, BlockType type)
        {
            byte[] header = new byte[32];
            for (long block = 0; block < 65536; block++)
            {
                volume.SeekTo(block * 4096);
                volume.ReadBytes(header, 0, header.Length);
                if (BitConverter.ToUInt16(header, 24) == (ushort)type)
                {
                    return block;
                }
            }
            throw new InvalidOperationException(type.ToString());
        }
    }
}
