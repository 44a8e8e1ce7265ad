using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using App.Core;
using App.FileDrop;
using App.Models;
using App.Views;
using Archive;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using FileSystems;
using ObriRa;
using Views;
using Xunit;

namespace FileSystemAnalyzer.Tests
{
    public class FatTests
    {
        private static readonly DateTime Written = new DateTime(2021, 3, 4, 5, 6, 8);

        /// <summary>Copies the bytes into the image under the given path, with the fixed modification time.</summary>
        private static void Copy(string folder, string image, byte[] data, string path)
        {
            string source = Path.Combine(folder, "source");
            File.WriteAllBytes(source, data);
            File.SetLastWriteTime(source, Written);
            Images.Run("mcopy", $"-m -i {image} {source} \"::/{path}\"");
        }

        /// <summary>A FAT image of the given width, with one-sector clusters, opened as the program opens a disk.</summary>
        private static PartitionScanner OpenFat(string folder, int bits, long size, byte[] report, byte[] draft)
        {
            string image = Images.Blank(folder, $"fat{bits}.img", size);
            Images.Run("mkfs.vfat", $"-F {bits} -s 1 {image}");
            Images.Run("mmd", $"-i {image} ::/Docs ::/Docs/Inner");
            Copy(folder, image, report, "Quarterly report.bin");
            Copy(folder, image, Encoding.ASCII.GetBytes("notes\n"), "notes.txt");
            Copy(folder, image, draft, "Old draft.txt");
            Images.Run("mdel", $"-i {image} \"::/Old draft.txt\"");
            return Assert.Single(Images.Scan(image).Extents);
        }

        [Fact]
        public void Fat12_16_32ListWhatMtoolsWroteWithSizesTimesContentAndTheDeletedFile()
        {
            byte[] report = Images.Bytes(3000, 1); // six clusters of 512 bytes
            byte[] draft = Images.Bytes(1500, 2);
            foreach ((int bits, long size, PartitionType type) in new[]
            {
                (12, 2L << 20, PartitionType.FAT12),
                (16, 4L << 20, PartitionType.FAT16),
                (32, 34L << 20, PartitionType.FAT32),
            })
            {
                string folder = Images.NewFolder();
                PartitionScanner scanner = OpenFat(folder, bits, size, report, draft);
                Assert.IsType<FatVolume>(scanner);
                Assert.Equal(type, scanner.GetPartitionType());
                List<EntryBase> root = scanner.ListEntries();

                EntryBase file = Assert.Single(root, e => e.entryName == "Quarterly report.bin");
                Assert.False(scanner.IsContainer(file));
                Assert.Equal(3000, file.fileSize);
                Assert.Equal(Written, file.lastModifiedTime);
                Assert.Equal(report, Images.Content(scanner, file));

                // A short name: lower-case by its case bits, joined with its extension by a hidden key.
                EntryBase notes = Assert.Single(root, e => e.entryName == "notes" + AppResources.Strings.CD() + "txt");
                Assert.Equal("notes\n", Encoding.ASCII.GetString(Images.Content(scanner, notes)));

                // mdel marks the entry 0xE5 and frees its chain; the long name, size and data remain.
                EntryBase deleted = Assert.Single(root, e => e.IsDeleted());
                Assert.Equal("Old draft.txt", deleted.entryName);
                Assert.Equal(1500, deleted.fileSize);
                Assert.Equal(draft, Images.Content(scanner, deleted));
                Assert.All(root.Where(e => e != deleted), e => Assert.False(e.IsDeleted()));

                // The folder is listed as one, but PrepareEntry compares its first 11 bytes (the "."
                // entry, which is there) with a hidden key, so its children are never loaded.
                EntryBase docs = Assert.Single(root, e => e.entryName == "Docs");
                Assert.True(scanner.IsContainer(docs));
                Assert.Equal(".          ", Encoding.ASCII.GetString(Images.Content(scanner, docs), 0, 11));
                scanner.PrepareEntry(docs);
                Assert.Null(docs.children);
            }
        }

        /// <summary>
        /// A file with the longest long name, 20 parts, in the last cluster, which is numbered one
        /// more than the cluster count: a filler takes every cluster before it.
        /// </summary>
        [Fact]
        public void Fat16ListsTheLongestNameAndReadsTheLastCluster()
        {
            string folder = Images.NewFolder();
            string image = Images.Blank(folder, "fat16.img", 80L << 20);
            Images.Run("mkfs.vfat", $"-F 16 -s 32 {image}");
            byte[] boot = new byte[512];
            using (FileStream stream = File.OpenRead(image))
            {
                stream.ReadExactly(boot, 0, boot.Length);
            }
            int clusterSize = 512 * boot[13];
            long count = (BitConverter.ToUInt32(boot, 32) - BitConverter.ToUInt16(boot, 14) - boot[16] * BitConverter.ToUInt16(boot, 22)
                - BitConverter.ToUInt16(boot, 17) * 32 / 512) / boot[13];
            Images.Run("mcopy", $"-i {image} {Images.Blank(folder, "filler", (count - 1) * clusterSize)} ::/filler");
            string name = new string('n', 250) + ".bin";
            Copy(folder, image, Images.Bytes(100, 3), name);

            PartitionScanner scanner = Assert.Single(Images.Scan(image).Extents);
            EntryBase file = Assert.Single(scanner.ListEntries(), e => e.entryName == name);
            Assert.Equal(count + 1, ((ZipReaderBase)scanner).IndexOf(file));
            Assert.Equal(Images.Bytes(100, 3), Images.Content(scanner, file));
        }

        /// <summary>
        /// No tool fills an exFAT volume without a mount, so the test writes entry sets (file,
        /// stream extension, name) after the label, bitmap and up-case entries that mkfs.exfat
        /// wrote: a file without a FAT chain, one whose chain runs backward, and a folder with a file.
        /// </summary>
        [Fact]
        public void ExFatListsFoldersAndFilesWithSizesTimesAndContent()
        {
            string folder = Images.NewFolder();
            string image = Images.Blank(folder, "exfat.img", 4L << 20);
            Images.Run("mkfs.exfat", "-L Vol " + image);
            byte[] contiguous = Images.Bytes(6000, 3);
            byte[] chained = Images.Bytes(5000, 4);
            byte[] inner = Images.Bytes(100, 5);
            using (FileStream stream = new FileStream(image, FileMode.Open))
            {
                byte[] boot = new byte[512];
                stream.ReadExactly(boot, 0, 512);
                long fat = BitConverter.ToUInt32(boot, 0x50) * 512L;
                long heap = BitConverter.ToUInt32(boot, 0x58) * 512L;
                int cluster = 512 << boot[0x6D];
                long rootDir = heap + (BitConverter.ToUInt32(boot, 0x60) - 2) * cluster;
                void Write(long offset, byte[] data)
                {
                    stream.Seek(offset, SeekOrigin.Begin);
                    stream.Write(data, 0, data.Length);
                }
                void WriteEntrySet(long offset, string name, byte attributes, byte flags, uint first, int length)
                {
                    byte[] set = new byte[96];
                    set[0] = 0x85;
                    set[1] = 2;
                    set[4] = attributes;
                    BitConverter.GetBytes((uint)(((Written.Year - 1980) << 25) | (Written.Month << 21) | (Written.Day << 16)
                        | (Written.Hour << 11) | (Written.Minute << 5) | (Written.Second / 2))).CopyTo(set, 12);
                    set[32] = 0xC0;
                    set[33] = flags;
                    set[35] = (byte)name.Length;
                    BitConverter.GetBytes((ulong)length).CopyTo(set, 32 + 8);
                    BitConverter.GetBytes(first).CopyTo(set, 32 + 20);
                    BitConverter.GetBytes((ulong)length).CopyTo(set, 32 + 24);
                    set[64] = 0xC1;
                    Encoding.Unicode.GetBytes(name).CopyTo(set, 66);
                    Write(offset, set);
                }
                // Clusters 2 to 5 hold the bitmap, the up-case table and the root; cluster n is at heap + (n - 2) clusters.
                WriteEntrySet(rootDir + 3 * 32, "contiguous.bin", 0x20, 0x03, 6, contiguous.Length);
                Write(heap + 4 * cluster, contiguous);
                WriteEntrySet(rootDir + 6 * 32, "chained.bin", 0x20, 0x01, 9, chained.Length);
                Write(heap + 7 * cluster, chained.Take(cluster).ToArray());
                Write(heap + 6 * cluster, chained.Skip(cluster).ToArray());
                Write(fat + 9 * 4, BitConverter.GetBytes(8u));
                Write(fat + 8 * 4, BitConverter.GetBytes(0xFFFFFFFFu));
                WriteEntrySet(rootDir + 9 * 32, "Folder", 0x10, 0x03, 10, cluster);
                WriteEntrySet(heap + 8 * cluster, "inner.txt", 0x20, 0x03, 11, inner.Length);
                Write(heap + 9 * cluster, inner);
                // The last cluster is numbered one more than the cluster count.
                uint last = BitConverter.ToUInt32(boot, 0x5C) + 1;
                WriteEntrySet(rootDir + 12 * 32, "last.bin", 0x20, 0x03, last, inner.Length);
                Write(heap + (last - 2) * cluster, inner);
            }

            PartitionScanner scanner = Assert.IsType<ExFatVolume>(Assert.Single(Images.Scan(image).Extents));
            List<EntryBase> all = Images.All(scanner, scanner.ListEntries());

            // The name is the whole 15-character name entry, its padding kept: the Replace made on
            // it has hidden keys.
            Assert.Equal(new[] { "contiguous.bin", "chained.bin", "Folder", "inner.txt", "last.bin" }.Select(n => n.PadRight(15, '\0')), all.Select(e => e.entryName));
            Assert.Equal(new[] { false, false, true, false, false }, all.Select(scanner.IsContainer));
            Assert.Same(all[3], Assert.Single(all[2].children));
            foreach ((EntryBase entry, byte[] data) in new[] { (all[0], contiguous), (all[1], chained), (all[3], inner), (all[4], inner) })
            {
                Assert.Equal(data.Length, entry.fileSize);
                Assert.Equal(Written, entry.lastModifiedTime);
                Assert.Equal(data, Images.Content(scanner, entry));
            }
        }

        /// <summary>
        /// ReadEntry from a folder's cluster compares the "." and ".." entries with hidden keys, so
        /// the entry the slot view's View item makes of it stays a plain file.
        /// </summary>
        [Fact]
        public void SlotEntryOfAFolderClusterStaysAPlainFile()
        {
            ZipReaderBase scanner = (ZipReaderBase)OpenFat(Images.NewFolder(), 12, 2L << 20, Images.Bytes(3000, 1), Images.Bytes(1500, 2));
            EntryBase folder = scanner.ReadEntry(scanner.IndexOf(scanner.ListEntries().Single(e => e.entryName == "Docs")), true);
            Assert.Equal(512, folder.fileSize);
            Assert.False(scanner.IsContainer(folder));
        }

        /// <summary>
        /// The browse screen as MainWindow2 opens it: the tree lists the root, the slot grid one row a
        /// cluster, and "View" on the row of a file's first cluster puts an entry that reads the chain
        /// from there at the top of the tree.
        /// </summary>
        [AvaloniaFact]
        public void SlotGridListsTheClustersAndViewOpensTheChainOfTheSelectedOne()
        {
            byte[] report = Images.Bytes(3000, 1);
            PartitionScanner scanner = OpenFat(Images.NewFolder(), 12, 2L << 20, report, Images.Bytes(1500, 2));
            Window window = new Window();
            window.Show();
            ResultsPanel panel = new ResultsPanel();
            panel.SetContext(scanner);
            window.Content = panel;

            FileListView view = Assert.Single(panel.GetLogicalDescendants().OfType<FileListView>());
            DataGrid grid = view.FindControl<DataGrid>("FileGrid");
            ScreenTests.Wait(() => grid.ItemsSource as System.Collections.IList);
            Assert.Equal(((ZipReaderBase)scanner).CountEntries(), ((System.Collections.IList)grid.ItemsSource).Count);

            FileTreeView tree = view.FindControl<FileTreeView>("HeaderPanel");
            int cluster = ((ZipReaderBase)scanner).IndexOf(tree.ViewModel.DisplayedItems.Single(e => e.entryName == "Quarterly report.bin"));
            grid.SelectedIndex = cluster;
            ((MenuItem)grid.ContextMenu.Items[0]).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
            Dispatcher.UIThread.RunJobs();

            EntryBase opened = tree.ViewModel.DisplayedItems[0];
            Assert.Equal("strImageAtOffset" + cluster + "strImageAtOffset_2", opened.DisplayFileName);
            Assert.Equal(3072, opened.fileSize);
            Assert.Equal(report, Images.Content(scanner, opened).Take(3000));
        }
    }
}
