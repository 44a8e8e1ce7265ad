using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using App.Core;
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
    public class NtfsTests
    {
        // No ntfsprogs tool makes a folder or deletes a file without mounting, so the image's folder
        // and deleted file are made through ntfs-3g's own library (installed with ntfs-3g), which
        // opens the image file directly.
        private const string Libntfs = "libntfs-3g.so.89";
        [DllImport(Libntfs)] private static extern IntPtr ntfs_mount(string name, int flags);
        [DllImport(Libntfs)] private static extern int ntfs_umount(IntPtr vol, int force);
        [DllImport(Libntfs)] private static extern IntPtr ntfs_pathname_to_inode(IntPtr vol, IntPtr parent, string path);
        [DllImport(Libntfs)] private static extern IntPtr ntfs_create(IntPtr dir, uint securid, [MarshalAs(UnmanagedType.LPWStr)] string name, byte nameLength, uint type);
        [DllImport(Libntfs)] private static extern int ntfs_delete(IntPtr vol, string path, IntPtr ni, IntPtr dir, [MarshalAs(UnmanagedType.LPWStr)] string name, byte nameLength);
        [DllImport(Libntfs)] private static extern int ntfs_inode_close(IntPtr ni);

        private static readonly byte[] Small = Images.Bytes(100, 1);
        private static readonly byte[] Big = Images.Bytes(20000, 2);
        private static readonly byte[] Tiny = Images.Bytes(10, 3);
        private static readonly byte[] Note = Images.Bytes(40, 4);

        /// <summary>
        /// An 8 MiB NTFS image (4 KiB clusters, 1 KiB MFT records) with top.txt (resident, with a
        /// resident named stream "note"), top.bin (five clusters), gone.txt (deleted), and a folder
        /// sub holding small.txt (resident) and big.bin (five clusters). Resident data is kept short
        /// enough to end before offset 510 of its record (see RecordsOfTheMftNameTheirFiles...).
        /// </summary>
        private static NtfsVolume OpenImage()
        {
            string folder = Images.NewFolder();
            string image = Images.Blank(folder, "ntfs.img", 8L << 20);
            Images.Run("mkntfs", "-F -q " + image);
            WithLibntfs(image, (vol, root) => ntfs_inode_close(ntfs_create(root, 0, "sub", 3, 0x4000)));
            File.WriteAllBytes(Path.Combine(folder, "small"), Small);
            File.WriteAllBytes(Path.Combine(folder, "big"), Big);
            File.WriteAllBytes(Path.Combine(folder, "tiny"), Tiny);
            File.WriteAllBytes(Path.Combine(folder, "note"), Note);
            Images.Run("ntfscp", $"-q {image} tiny top.txt", folder);
            Images.Run("ntfscp", $"-q -N note {image} note top.txt", folder);
            Images.Run("ntfscp", $"-q {image} big top.bin", folder);
            Images.Run("ntfscp", $"-q {image} small gone.txt", folder);
            Images.Run("ntfscp", $"-q {image} small sub/small.txt", folder);
            Images.Run("ntfscp", $"-q {image} big sub/big.bin", folder);
            WithLibntfs(image, (vol, root) =>
                Assert.Equal(0, ntfs_delete(vol, "/gone.txt", ntfs_pathname_to_inode(vol, IntPtr.Zero, "/gone.txt"), root, "gone.txt", 8)));

            return Assert.IsType<NtfsVolume>(Assert.Single(Images.Scan(image).Extents));
        }

        private static void WithLibntfs(string image, Action<IntPtr, IntPtr> action)
        {
            IntPtr vol = ntfs_mount(image, 0);
            Assert.NotEqual(IntPtr.Zero, vol);
            IntPtr root = ntfs_pathname_to_inode(vol, IntPtr.Zero, "/");
            action(vol, root);
            ntfs_inode_close(root);
            Assert.Equal(0, ntfs_umount(vol, 0));
        }

        /// <summary>The MFT record that names the file, as the MFT browser loads its rows.</summary>
        private static NtfsEntry Record(NtfsVolume ntfs, string name)
        {
            return Enumerable.Range(0, 128).Select(n => ntfs.LoadRecord(n)).First(e => e.isLoaded && e.Name == name);
        }

        [Fact]
        public void FolderListsItsFilesWithSizesAndReadsThemBackButTheRootListsNothing()
        {
            NtfsVolume ntfs = OpenImage();
            Assert.Equal(PartitionType.NTFS, ntfs.GetPartitionType());

            // The root's entries sit in INDX blocks ($INDEX_ALLOCATION); parseINDX compares each
            // block's signature with Strings.IndexRecordSignature(), which does not match, so the
            // root lists no entry.
            Assert.Empty(ntfs.ListEntries());

            // A folder whose index fits in its MFT record ($INDEX_ROOT only) lists its files as
            // the tree loads them, with the sizes from the index, and each reads back exactly.
            NtfsEntry sub = Record(ntfs, "sub");
            Assert.True(ntfs.IsContainer(sub));
            List<EntryBase> children = Images.All(ntfs, new List<EntryBase> { sub }).Skip(1).ToList();
            Assert.Equal(new[] { "big.bin", "small.txt" }, children.Select(e => e.Name).OrderBy(n => n));
            EntryBase small = children.Single(e => e.Name == "small.txt");
            EntryBase big = children.Single(e => e.Name == "big.bin");
            Assert.False(ntfs.IsContainer(small));
            Assert.Equal(100, small.Size);
            Assert.Equal(20000, big.Size);
            Assert.Equal(Small, Images.Content(ntfs, small));
            Assert.Equal(Big, Images.Content(ntfs, big));
        }

        [Fact]
        public void RecordsOfTheMftNameTheirFilesAndReadTheirStreams()
        {
            NtfsVolume ntfs = OpenImage();

            // Resident data is read from the disk, not from the fixed-up record, so bytes that fall
            // on the last two bytes of a record sector (offset 510) read as the update sequence
            // number; the image's resident data is laid out to end before that offset.
            NtfsEntry top = Record(ntfs, "top.txt");
            Assert.False(top.IsDeleted());
            Assert.Equal(Tiny, Images.Content(ntfs, top));
            // Recover All Resident writes each named stream with WriteStream. The unnamed stream's
            // key is NtfsAttribute's default name Strings.l(), which is not empty, so the view's
            // "skip the empty name" test does not skip it.
            Assert.Equal(new[] { AppResources.Strings.l(), "note" }, top.attributesByName.Keys.OrderBy(k => k, StringComparer.Ordinal));
            using (MemoryStream stream = new MemoryStream())
            {
                ntfs.WriteStream(top, stream, 0, "note");
                Assert.Equal(Note, stream.ToArray());
            }

            // The record's $FILE_NAME holds no size (ntfs-3g updates only the folder's index), and
            // the unnamed $DATA's size is taken only when its name is empty: it is Strings.l(). The
            // size falls back to the allocated clusters, so the record reads the file's bytes and
            // the rest of its last cluster.
            NtfsEntry bin = Record(ntfs, "top.bin");
            Assert.Equal(20480, bin.Size);
            byte[] binContent = Images.Content(ntfs, bin);
            Assert.Equal(20480, binContent.Length);
            Assert.Equal(Big, binContent.Take(Big.Length));

            // A deleted file's record is still there, marked deleted, and its resident data reads.
            NtfsEntry gone = Record(ntfs, "gone.txt");
            Assert.True(gone.IsDeleted());
            Assert.Equal(Small, Images.Content(ntfs, gone));

            // A record past the written part of the MFT has no FILE signature.
            long last = Enumerable.Range(0, 128).Last(n => ntfs.LoadRecord(n).isLoaded);
            Assert.False(ntfs.LoadRecord(last + 1).isLoaded);
        }

        [AvaloniaFact]
        public void MftBrowserListsNoRecordBecauseTheMftRecordIsNotFound()
        {
            NtfsVolume ntfs = OpenImage();
            ResultsPanel panel = new ResultsPanel();
            panel.SetContext(ntfs);
            ResultsView view = panel.GetLogicalDescendants().OfType<ResultsView>().Single();
            ScreenTests.Wait(() => view.ViewModel.Nodes);

            // The constructor looks for the $MFT record by comparing its name with
            // Strings.MftFileName(); it is not found, so the record count (GetStartOffset) stays 0:
            // the list has no row and Jump to MFT# cannot leave 0 or select a row, so Copy Ad-Hoc
            // and Recover All Resident, which act on the selected row, have nothing to act on.
            Assert.Equal(0, ntfs.GetRecordCount());
            Assert.Equal(0, view.ViewModel.Nodes.LongCount);
            NumericUpDown spinner = view.FindControl<NumericUpDown>("ValueSpinner");
            DataGrid grid = view.FindControl<DataGrid>("ItemsGrid");
            spinner.Value = Record(ntfs, "top.txt").mftIndex;
            Assert.Equal(-1, grid.SelectedIndex);
            Assert.Null(grid.SelectedItem);
        }
    }
}
