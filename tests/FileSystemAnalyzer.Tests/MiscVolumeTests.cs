using System;
using System.IO;
using System.Linq;
using System.Text;
using App.Core;
using FileSystems;
using ObriRa;
using Xunit;
using Strings = AppResources.Strings;

namespace FileSystemAnalyzer.Tests
{
    /// <summary>
    /// The volumes that no Debian tool writes (D64, RedSea, Pick R83, BitLocker, raw, HPFS, ReFS):
    /// each image is crafted from the layout its class reads.
    /// </summary>
    public class MiscVolumeTests
    {
        /// <summary>Writes each value at offset on: long, int, short, byte, or a Latin-1 string.</summary>
        private static void Put(byte[] image, int offset, params object[] values)
        {
            foreach (object value in values)
            {
                byte[] bytes = value switch
                {
                    long v => BitConverter.GetBytes(v),
                    int v => BitConverter.GetBytes(v),
                    short v => BitConverter.GetBytes(v),
                    byte v => new[] { v },
                    string v => Encoding.Latin1.GetBytes(v),
                    _ => (byte[])value,
                };
                bytes.CopyTo(image, offset);
                offset += bytes.Length;
            }
        }

        /// <summary>The image as a file, opened as MainView opens a disk.</summary>
        private static DiskVolume Open(byte[] image)
        {
            string path = Path.Combine(Images.NewFolder(), "volume.img");
            File.WriteAllBytes(path, image);
            DiskVolume volume = DiskVolume.Create(path, 512, true);
            volume.Open();
            return volume;
        }

        private static string Report(PartitionScanner scanner, string key)
        {
            InfoReport report = new InfoReport();
            scanner.AddReportFields(report);
            return report.GetItems().First(item => item.GetKey() == key).GetValue();
        }

        [Fact]
        public void D64ListsTwoFilesAndReadsThemBack()
        {
            byte[] image = new byte[174848];
            byte[] hello = Images.Bytes(300, 1), notes = Images.Bytes(10, 2);
            int track18 = 357 * 256;
            Put(image, track18, (byte)18, (byte)1, "A");
            Put(image, track18 + 144, "TESTDISK".PadRight(16, '\xA0'), "\u00A0\u00A0AB\u00A02A");
            // The BAM's free count of track t is t; track 18's is not counted.
            for (int track = 1; track <= 35; track++)
            {
                Put(image, track18 + 4 * track, (byte)track);
            }
            // Directory at 18/1, the last: HELLO in 1/0 and 1/1 (2 blocks), NOTES in 1/2.
            Put(image, track18 + 256, (byte)0, (byte)255, (byte)0x82, (byte)1, (byte)0, "HELLO".PadRight(16, '\xA0'));
            Put(image, track18 + 256 + 30, (short)2, (short)0, (byte)0x81, (byte)1, (byte)2, "NOTES".PadRight(16, '\xA0'));
            Put(image, track18 + 256 + 62, (short)1);
            // Each sector links to the next; the last holds the index of its last byte.
            Put(image, 0, (byte)1, (byte)1, hello[..254], (byte)0, (byte)(1 + 46), hello[254..]);
            Put(image, 512, (byte)0, (byte)(1 + 10), notes);

            PartitionScanner d64 = PartitionScanner.CreateForPartition(Open(image), 0, PartitionType.CommodoreD64);

            Assert.Equal("TESTDISK", d64.Label);
            Assert.Equal("AB", Report(d64, Strings.Xq()));
            Assert.Equal("0x" + (35 * 36 / 2 - 18).ToString("X"), Report(d64, Strings.Xp()));
            Assert.Equal(new[] { "HELLO", "NOTES" }, d64.ListEntries().Select(e => e.entryName));
            Assert.Equal(hello, Images.Content(d64, Images.Find(d64, "HELLO")));
            Assert.Equal(notes, Images.Content(d64, Images.Find(d64, "NOTES")));
        }

        [Fact]
        public void RedSeaIsFoundByTheScanAndItsFileReadsBack()
        {
            byte[] image = new byte[64 * 512];
            byte[] hello = Images.Bytes(700, 3);
            // Boot block: drive offset 0, 64 blocks, root directory at block 2, 1 bitmap block.
            Put(image, 3, (byte)0x88);
            Put(image, 8, 0L, 64L, 2L, 1L);
            // Root directory: ".", ".." and a file at block 4; an empty name ends it.
            Put(image, 1024, (short)0x10, ".");
            Put(image, 1024 + 40, 2L, 512L);
            Put(image, 1088, (short)0x10, "..");
            Put(image, 1088 + 40, 2L, 512L);
            Put(image, 1152, (short)0x20, "HELLO.TXT");
            Put(image, 1152 + 40, 4L, 700L);
            Put(image, 2048, hello);

            DiskVolume volume = Open(image);
            PartitionScanner.ScanDisk(volume, true);

            PartitionScanner redSea = Assert.IsType<RedSeaVolume>(Assert.Single(volume.Extents));
            // The root keeps "." and "..": they are left out by comparing names with Strings.CD()
            // and Strings.bP(), hidden values that match no name on disk.
            Assert.Equal(new[] { ".", "..", "HELLO.TXT" }, redSea.ListEntries().Select(e => e.entryName));
            Assert.Equal(hello, Images.Content(redSea, Images.Find(redSea, "HELLO.TXT")));
        }

        [Fact]
        public void PickR83IsRefusedAtItsHeaderCheck()
        {
            // Header, 1024 large blocks of 2048 bytes, then 16 small blocks of 512.
            byte[] image = new byte[66048 + 1024 * 2048 + 16 * 512];
            Put(image, 8, "PICKVOL ");
            DiskVolume volume = Open(image);

            // The constructor looks for Strings.Xh() in the header, a hidden value, and throws
            // with Strings.XI(); ResultsView2 is never reached. The scan falls back to a raw volume.
            ApplicationException refused = Assert.Throws<ApplicationException>(() => PartitionScanner.CreateForPartition(volume, 0, PartitionType.PickR83));
            Assert.Equal(Strings.XI(), refused.Message);
            PartitionScanner.ScanDisk(volume, true);
            Assert.IsType<RawVolume>(Assert.Single(volume.Extents));
        }

        [Fact]
        public void BitLockerDetailsShowTheVersionOfItsBootSector()
        {
            // Three boot sectors: version bytes E3 D0 01, E3 D0 00, none.
            byte[] image = new byte[4 * 512];
            Put(image, 173, (byte)0xE3, (byte)0xD0, (byte)1);
            Put(image, 512 + 173, (byte)0xE3, (byte)0xD0, (byte)0);
            DiskVolume volume = Open(image);

            string[] versions = new[] { 0, 512, 1024 }.Select(offset => Report(PartitionScanner.CreateForPartition(volume, offset, PartitionType.BitLockerContainer), Strings.Xu())).ToArray();

            Assert.Equal(new[] { Strings.XT(), Strings.Xt(), Strings.XU() }, versions);
        }

        [Fact]
        public void RawVolumeDetailsGiveItsSize()
        {
            DiskVolume volume = Open(new byte[16 * 512]);
            PartitionScanner raw = PartitionScanner.CreateForPartition(volume, 4 * 512, PartitionType.Unknown);
            Assert.IsType<RawVolume>(raw);
            Assert.Equal((12 * 512).ToString(), Report(raw, "Length"));
            Assert.Empty(raw.ListEntries());
        }

        [Fact]
        public void HpfsVolumeListsNothing()
        {
            PartitionScanner hpfs = PartitionScanner.CreateForPartition(Open(new byte[16 * 512]), 0, PartitionType.HPFS);
            Assert.IsType<EmptyVolume>(hpfs);
            Assert.Empty(hpfs.ListEntries());
        }

        [Fact]
        public void ReFSIsFoundByTheScanAndRefusedAtTheRootNodeSignature()
        {
            // Clusters of 512 bytes, version 3.4, no container table.
            byte[] image = new byte[64 * 512];
            Put(image, 3, "ReFS");
            Put(image, 24, 64L, 512, 1, (byte)3, (byte)4);
            // Superblock at cluster 30: two checkpoints, at 31 (clock 5) and 32 (clock 9).
            Put(image, 30 * 512 + 112, 128, 2);
            Put(image, 30 * 512 + 128, 31L, 32L);
            foreach ((int block, long clock) in new[] { (31, 5L), (32, 9L) })
            {
                // Its own cluster, its clock and transaction, version, and one table: the object
                // table at cluster 33.
                Put(image, block * 512 + 32, (long)block);
                Put(image, block * 512 + 84, (short)3, (short)4);
                Put(image, block * 512 + 96, clock, clock + 100);
                Put(image, block * 512 + 144, 1, 160, 0, 0, 33L);
            }
            // Object table: a leaf node at 80 + 16 with one row: object 0x600 at cluster 34.
            Put(image, 33 * 512 + 80, 16);
            Put(image, 33 * 512 + 96 + 16, 40, 1);
            Put(image, 33 * 512 + 136, 48);
            Put(image, 33 * 512 + 144, 112, (short)16, (short)16, (short)0, (short)32, (short)64);
            Put(image, 33 * 512 + 168, 0x600L);
            Put(image, 33 * 512 + 208, 34L);
            Put(image, 34 * 512, "MSB+");

            DiskVolume volume = Open(image);
            PartitionScanner.ScanDisk(volume, true);

            PartitionScanner refs = Assert.IsType<ExtentFileSystem>(Assert.Single(volume.Extents));
            Assert.Equal("0x9", Report(refs, Strings.XA()));
            Assert.Equal("0x6D", Report(refs, Strings.Xa()));
            // The root directory's node is read only when its page signature equals Strings.wX(),
            // a hidden value: the root lists nothing.
            Assert.Empty(refs.ListEntries());
        }
    }
}
