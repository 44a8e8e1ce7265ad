using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Text;
using App.Core;
using FileSystems;
using Imaging;
using ObriRa;
using Xunit;

namespace FileSystemAnalyzer.Tests
{
    /// <summary>
    /// No tool here writes a ZFS pool, so the test writes a vdev label's name-value list (XDR, as
    /// Imaging.NameValueList reads it) at 16 KiB of a blank image. ZfsVolume's constructor compares
    /// the label's pair names with hidden names (Strings.aaY(), aay()) and throws Strings.Wr(), so no
    /// ZfsVolume can be made: FetchDnode and the object browser, which need one, are out of reach.
    /// </summary>
    public class ZfsTests
    {
        private const int LabelOffset = 16384;

        /// <summary>One XDR pair: encoded and decoded size, name (length, padded bytes), type, element count, value.</summary>
        private static byte[] Pair(string name, int type, byte[] value, int decodedSize = 0)
        {
            byte[] nameBytes = Encoding.ASCII.GetBytes(name);
            int namePadded = (nameBytes.Length + 3) & ~3;
            byte[] pair = new byte[8 + 4 + namePadded + 8 + value.Length];
            BinaryPrimitives.WriteInt32BigEndian(pair.AsSpan(0), pair.Length);
            BinaryPrimitives.WriteInt32BigEndian(pair.AsSpan(4), decodedSize > 0 ? decodedSize : pair.Length);
            BinaryPrimitives.WriteInt32BigEndian(pair.AsSpan(8), nameBytes.Length);
            nameBytes.CopyTo(pair, 12);
            BinaryPrimitives.WriteInt32BigEndian(pair.AsSpan(12 + namePadded), type);
            BinaryPrimitives.WriteInt32BigEndian(pair.AsSpan(16 + namePadded), 1);
            value.CopyTo(pair, 20 + namePadded);
            return pair;
        }

        private static byte[] UInt64(ulong value)
        {
            byte[] bytes = new byte[8];
            BinaryPrimitives.WriteUInt64BigEndian(bytes, value);
            return bytes;
        }

        /// <summary>An XDR list: nvl version and flag, the pairs, then a zero pair size that ends it.</summary>
        private static byte[] List(params byte[][] pairs)
        {
            return new byte[] { 0, 0, 0, 0, 0, 0, 0, 1 }.Concat(pairs.SelectMany(p => p)).Concat(new byte[8]).ToArray();
        }

        /// <summary>
        /// The label list: its 4-byte encoding header, a uint64 pair "version" (sizes 0x24 and 0x20,
        /// what HasZfsLabel looks for), a string pair and a nested list of one uint64 pair.
        /// </summary>
        private static readonly byte[] Label = new byte[] { 1, 1, 0, 0 }.Concat(List(
            Pair("version", 8, UInt64(5000), 0x20),
            Pair("text", 9, new byte[] { 0, 0, 0, 4, (byte)'t', (byte)'a', (byte)'n', (byte)'k' }),
            Pair("list", 19, List(Pair("number", 8, UInt64(7)))))).ToArray();

        private static string CraftedImage()
        {
            string image = Images.Blank(Images.NewFolder(), "zfs.img", 1L << 20);
            using (FileStream stream = new FileStream(image, FileMode.Open))
            {
                stream.Position = LabelOffset;
                stream.Write(Label);
            }
            return image;
        }

        [Fact]
        public void LabelCheckAcceptsTheLabelAndRefusesZerosAndShortData()
        {
            byte[] start = new byte[20480];
            Assert.False(ZfsVolume.HasZfsLabel(start));
            Label.CopyTo(start, LabelOffset);
            Assert.True(ZfsVolume.HasZfsLabel(start));
            Assert.False(ZfsVolume.HasZfsLabel(start.AsSpan(0, 20479).ToArray()));
        }

        [Fact]
        public void ConstructorReadsTheLabelAndRefusesItAtTheHiddenPairNames()
        {
            string image = CraftedImage();
            try
            {
                DiskVolume volume = DiskVolume.Create(image, 512, true);
                volume.Open();

                // The list the constructor reads from 16 KiB: every pair, the nested one too.
                byte[] read = new byte[65536];
                volume.SeekTo(LabelOffset);
                volume.ReadBytes(read, 0, read.Length);
                NameValueList label = new NameValueList(new MemoryStream(read), true);
                Assert.Equal(new[] { "version", "text", "list" }, label.Pairs.Select(p => p.Name));
                Assert.Equal(5000L, label.Pairs[0].Value);
                Assert.Equal("tank", label.Pairs[1].Value);
                NameValuePair nested = Assert.Single(Assert.IsType<NameValueList>(label.Pairs[2].Value).Pairs);
                Assert.Equal(("number", (object)7L), (nested.Name, nested.Value));

                // The Add dialog: none of those names is the hidden one the constructor looks for.
                Exception refused = Assert.ThrowsAny<Exception>(() => PartitionScanner.CreateForPartition(volume, 0, PartitionType.ZFS));
                Assert.Equal(AppResources.Strings.Wr(), refused.Message);

                // The scan: the label check lets ZFS try, the constructor refuses (the probe logs
                // it), and nothing else reads the volume.
                TextWriter console = Console.Out;
                StringWriter log = new StringWriter();
                Console.SetOut(log);
                try
                {
                    PartitionScanner.ScanDisk(volume, true);
                }
                finally
                {
                    Console.SetOut(console);
                }
                Assert.Contains(PartitionType.ZFS + ": " + AppResources.Strings.Wr(), log.ToString());
                Assert.IsType<RawVolume>(Assert.Single(volume.Extents));
                volume.Close();
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(image), true);
            }
        }
    }
}
