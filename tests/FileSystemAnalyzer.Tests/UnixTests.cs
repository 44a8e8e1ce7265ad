using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using App.Core;
using App.FileDrop;
using App.Views;
using Archive;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using F2fs;
using FileSystems;
using Views;
using Xunit;

namespace FileSystemAnalyzer.Tests
{
    /// <summary>ext4, F2FS and minix: browse, read, and the inode browser.</summary>
    public class UnixTests
    {
        private static readonly DateTime Written = new DateTime(2001, 2, 3, 4, 5, 6, DateTimeKind.Utc);

        private static readonly byte[] Big = Images.Bytes(20000, 1);

        /// <summary>
        /// The folder the images are filled from: nested folders, a symbolic link, a small and a
        /// multi-block file, with a modification time in the past.
        /// </summary>
        private static string Source(string folder)
        {
            string src = Path.Combine(folder, "src");
            Directory.CreateDirectory(Path.Combine(src, "sub", "deep"));
            File.WriteAllText(Path.Combine(src, "small.txt"), "hello\n");
            File.WriteAllBytes(Path.Combine(src, "sub", "big.bin"), Big);
            File.WriteAllText(Path.Combine(src, "sub", "deep", "d.txt"), "deep");
            File.CreateSymbolicLink(Path.Combine(src, "link"), "sub/big.bin");
            File.SetLastWriteTimeUtc(Path.Combine(src, "small.txt"), Written);
            File.SetLastWriteTimeUtc(Path.Combine(src, "sub", "big.bin"), Written);
            return src;
        }

        private static string MakeImage(string kind, string folder)
        {
            string src = Source(folder);
            if (kind == "ext4")
            {
                string image = Images.Blank(folder, "ext4.img", 4L << 20);
                Images.Run("mkfs.ext4", $"-q -F -b 4096 -L data -d {src} {image}");
                return image;
            }
            string f2fs = Images.Blank(folder, "f2fs.img", 64L << 20);
            Images.Run("mkfs.f2fs", $"-q -l data {f2fs}");
            Images.Run("sload.f2fs", $"-f {src} {f2fs}");
            return f2fs;
        }

        /// <summary>As the program opens an image: the disk, its scan, and the one volume found.</summary>
        private static PartitionScanner Open(string image)
        {
            return Assert.Single(Images.Scan(image).Extents);
        }

        /// <summary>
        /// Every entry by its path, loading folders as the tree does. The scanners also list "."
        /// and ".." (their names are compared with hidden strings), which are not followed here.
        /// </summary>
        private static Dictionary<string, EntryBase> Tree(PartitionScanner scanner, List<EntryBase> entries, string parent = "")
        {
            Dictionary<string, EntryBase> all = new Dictionary<string, EntryBase>();
            foreach (EntryBase entry in entries.Where(e => e.entryName != "." && e.entryName != ".."))
            {
                string path = parent + entry.entryName;
                all[path] = entry;
                if (scanner.IsContainer(entry))
                {
                    scanner.PrepareEntry(entry);
                    foreach (var child in Tree(scanner, entry.children, path + "/"))
                    {
                        all[child.Key] = child.Value;
                    }
                }
            }
            return all;
        }

        [Theory]
        [InlineData("ext4", typeof(Ext4Volume))]
        [InlineData("f2fs", typeof(F2fsVolume))]
        public void ImageListsFoldersAndFilesReadsThemAndFollowsTheLink(string kind, Type scannerType)
        {
            PartitionScanner scanner = Open(MakeImage(kind, Images.NewFolder()));
            Assert.IsType(scannerType, scanner);
            // The ext4 label keeps its NUL padding: the Replace that would drop it takes hidden strings.
            Assert.StartsWith("data", scanner.Label);

            List<EntryBase> root = scanner.ListEntries();
            Assert.Contains(root, e => e.entryName == ".");
            Assert.Contains(root, e => e.entryName == "..");
            Dictionary<string, EntryBase> tree = Tree(scanner, root);
            Assert.Equal(
                new[] { "link", "small.txt", "sub", "sub/big.bin", "sub/deep", "sub/deep/d.txt" },
                tree.Keys.Where(k => !k.StartsWith("lost+found")).OrderBy(k => k, StringComparer.Ordinal));

            Assert.True(scanner.IsContainer(tree["sub"]));
            Assert.True(scanner.IsContainer(tree["sub/deep"]));
            Assert.False(scanner.IsContainer(tree["sub/big.bin"]));
            Assert.Equal(6, tree["small.txt"].fileSize);
            Assert.Equal(Big.Length, tree["sub/big.bin"].fileSize);
            Assert.Equal(Written, tree["small.txt"].lastModifiedTime);
            Assert.Equal(Written, tree["sub/big.bin"].lastModifiedTime);
            Assert.Equal(Written, ((DescribedEntry)tree["small.txt"]).GetEntry().ModifyTime);

            Assert.Equal("hello\n"u8.ToArray(), Images.Content(scanner, tree["small.txt"]));
            Assert.Equal(Big, Images.Content(scanner, tree["sub/big.bin"]));
            Assert.Equal("deep"u8.ToArray(), Images.Content(scanner, tree["sub/deep/d.txt"]));

            Assert.True(scanner.IsLink(tree["link"]));
            Assert.False(scanner.IsLink(tree["small.txt"]));
            Assert.Equal("sub/big.bin", scanner.GetDisplayName(tree["link"]));

            if (kind == "ext4")
            {
                // The cluster size is 2 to the power of 10 plus the stored value: here one block.
                InfoReport report = new InfoReport();
                scanner.AddReportFields(report);
                Assert.Equal("0x1000", report.GetItems().Single(i => i.GetKey() == AppResources.Strings.GH()).GetValue());
            }
        }

        [Fact]
        public void Ext4SocketIsNoFolder()
        {
            string folder = Images.NewFolder();
            string src = Path.Combine(folder, "src");
            Directory.CreateDirectory(src);
            // The socket file lasts while it is bound, so mkfs.ext4 copies it.
            using Socket socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            socket.Bind(new UnixDomainSocketEndPoint(Path.Combine(src, "sock")));
            string image = Images.Blank(folder, "ext4.img", 4L << 20);
            Images.Run("mkfs.ext4", $"-q -F -b 4096 -d {src} {image}");

            PartitionScanner scanner = Open(image);
            Assert.False(scanner.IsContainer(scanner.ListEntries().Single(e => e.entryName == "sock")));
        }

        /// <summary>The tree's "Date modified" column sorts by the time it shows, not by the created one.</summary>
        [AvaloniaFact]
        public void DateModifiedColumnSortsByTheModifiedTime()
        {
            string folder = Images.NewFolder();
            string src = Path.Combine(folder, "src");
            Directory.CreateDirectory(src);
            File.WriteAllText(Path.Combine(src, "b.txt"), "b");
            // ext4 keeps whole seconds: a.txt is changed (created, on ext4) after b.txt, and modified long before it.
            Thread.Sleep(1100);
            File.WriteAllText(Path.Combine(src, "a.txt"), "a");
            File.SetLastWriteTimeUtc(Path.Combine(src, "a.txt"), Written);
            string image = Images.Blank(folder, "ext4.img", 4L << 20);
            Images.Run("mkfs.ext4", $"-q -F -b 4096 -d {src} {image}");
            ResultsPanel panel = new ResultsPanel();
            Window window = new Window { Content = panel };
            window.Show();
            panel.SetContext(Open(image));
            FileTreeView tree = panel.GetLogicalDescendants().OfType<FileTreeView>().Single();
            ScreenTests.Wait(() => tree.ViewModel.DisplayedItems.Count > 0 ? tree : null);

            tree.EntryGrid.Columns.Single(c => (string)c.Header == "Date modified").Sort();
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("a.txt", tree.ViewModel.DisplayedItems[0].entryName);
            window.Close();
        }

        [Fact]
        public void F2fsFindsNodesPastTheFirstNatBlock()
        {
            // 460 files give node ids past the 455 entries of the first NAT block.
            string folder = Images.NewFolder();
            string src = Path.Combine(folder, "src");
            Directory.CreateDirectory(src);
            for (int i = 0; i < 460; i++)
            {
                File.WriteAllText(Path.Combine(src, "f" + i), i.ToString());
            }
            string image = Images.Blank(folder, "f2fs.img", 64L << 20);
            Images.Run("mkfs.f2fs", $"-q {image}");
            Images.Run("sload.f2fs", $"-f {src} {image}");

            PartitionScanner scanner = Open(image);
            Dictionary<string, EntryBase> tree = Tree(scanner, scanner.ListEntries());
            for (int i = 0; i < 460; i++)
            {
                Assert.Equal(System.Text.Encoding.ASCII.GetBytes(i.ToString()), Images.Content(scanner, tree["f" + i]));
            }
        }

        [Fact]
        public void Ext4FileOfMoreThanFourExtentsIsReadThroughTheExtentIndex()
        {
            string folder = Images.NewFolder();
            string src = Path.Combine(folder, "src");
            Directory.CreateDirectory(src);
            byte[] data = Images.Bytes(5000000, 2);
            File.WriteAllBytes(Path.Combine(src, "f.bin"), data);
            // Small block groups, each with its own bitmaps and inode table, split the file into
            // more extents than the inode holds, so its extent tree gets an index level.
            string image = Images.Blank(folder, "ext4.img", 8L << 20);
            Images.Run("mkfs.ext4", $"-q -F -b 1024 -g 1024 -O ^flex_bg,^has_journal -N 64 -d {src} {image}");
            Assert.Contains("1/ 1", Images.Run("debugfs", $"-R \"ex /f.bin\" {image}"));

            PartitionScanner scanner = Open(image);
            EntryBase file = Tree(scanner, scanner.ListEntries())["f.bin"];
            Assert.Equal(data, Images.Content(scanner, file));
        }

        [Fact]
        public void MinixV1V2AndV3OpenAndListTheRoot()
        {
            // Names fill the directory entry after the inode number: 30 bytes in v1 and v2 (the
            // default), 60 in v3. The scanner splits them at NUL and joins the parts with the
            // hidden Strings.us(), and the comparison that should drop "." and ".." uses hidden
            // names too, so the root lists both under those padded names.
            foreach (var (version, nameLength) in new[] { (1, 30), (2, 30), (3, 60) })
            {
                string image = Images.Blank(Images.NewFolder(), "minix.img", 1L << 20);
                Images.Run("mkfs.minix", $"-{version} {image}");
                if (version > 1)
                {
                    // The root inode, the first of the table after the two bitmaps: its times
                    // are access, modify and change, each its own here.
                    byte[] bytes = File.ReadAllBytes(image);
                    int bitmaps = version == 2 ? 1028 : 1030;
                    int blockSize = version == 2 ? 1024 : BitConverter.ToUInt16(bytes, 1052);
                    int table = (2 + BitConverter.ToUInt16(bytes, bitmaps) + BitConverter.ToUInt16(bytes, bitmaps + 2)) * blockSize;
                    BitConverter.GetBytes(1000000000u).CopyTo(bytes, table + 16);
                    BitConverter.GetBytes(1100000000u).CopyTo(bytes, table + 20);
                    File.WriteAllBytes(image, bytes);
                }
                PartitionScanner scanner = Open(image);
                Assert.IsType<SegmentedVolume>(scanner);
                Assert.Equal(1L << 20, scanner.GetLength());

                List<EntryBase> root = scanner.ListEntries();
                Assert.Equal(
                    new[] { ".", ".." }.Select(n => n + string.Concat(Enumerable.Repeat(AppResources.Strings.us(), nameLength - n.Length))),
                    root.Select(e => e.entryName));
                foreach (EntryBase entry in root)
                {
                    Assert.True(scanner.IsContainer(entry));
                    Assert.Equal(1, ((DescribedEntry)entry).GetEntry().InodeNumber);
                    if (version > 1)
                    {
                        Assert.Equal(UnixFileSystemBase.UnixToDateTime(1000000000u), ((DescribedEntry)entry).GetEntry().ModifyTime);
                        Assert.Equal(UnixFileSystemBase.UnixToDateTime(1000000000u), entry.lastModifiedTime);
                    }
                    Assert.Equal(2 * (nameLength + (version == 3 ? 4 : 2)), entry.fileSize);
                    // A read limited to fewer bytes than a block gives those first bytes.
                    using MemoryStream head = new MemoryStream();
                    scanner.WriteContent(entry, head, 16);
                    Assert.Equal(Images.Content(scanner, entry).Take(16), head.ToArray());
                }
            }
        }

        [AvaloniaFact]
        public void InodeGridListsTheInodesAndShowsTheEntrySelected()
        {
            string folder = Images.NewFolder();
            string minix = Images.Blank(folder, "minix.img", 1L << 20);
            Images.Run("mkfs.minix", $"-3 {minix}");
            foreach (string image in new[] { MakeImage("ext4", Images.NewFolder()), MakeImage("f2fs", Images.NewFolder()), minix })
            {
                UnixFileSystemBase scanner = (UnixFileSystemBase)Open(image);
                // As the browse screen is shown: the panel in the window, then its scanner.
                ResultsPanel panel = new ResultsPanel();
                Window window = new Window { Content = panel };
                window.Show();
                panel.SetContext(scanner);
                InodeListView view = panel.GetLogicalDescendants().OfType<InodeListView>().Single();
                ScreenTests.Wait(() => view.ViewModel.Folders);

                // One row a record number; a row reads its record when shown.
                Assert.Equal(scanner.GetInodeCount(), view.ViewModel.Folders.Count);
                FileTreeView tree = view.SummaryPanel;
                EntryBase opened = tree.ViewModel.GetThumbnails().First(e => image == minix || e.entryName == "small.txt");
                long id = ((DescribedEntry)opened).GetEntry().InodeNumber;
                ListItem row = view.ViewModel.Folders[(int)id];
                Assert.Equal(id, row.GetId);
                Assert.Equal(opened.fileSize.ToString(), row.GetSizeText);

                Assert.Same(view.ViewModel.Folders, view.FileGrid.ItemsSource);

                // Selecting an entry in the tree shows its details, with its record number, in
                // the properties grid.
                tree.EntryGrid.SelectedItem = opened;
                InfoReport details = new InfoReport();
                scanner.WriteDetails(opened, details);
                Assert.Equal(
                    new[] { "Offset", "Size" }.Concat(details.GetItems().Select(item => item.GetKey())),
                    panel.ItemsStore.Items.Select(item => item.Label()));
                Assert.Contains(panel.ItemsStore.Items, item => item.Value() == id.ToString() || item.Value() == "0x" + id.ToString("X"));
                window.Close();
            }
        }
    }
}
