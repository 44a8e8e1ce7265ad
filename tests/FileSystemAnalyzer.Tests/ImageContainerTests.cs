using System;
using System.IO;
using System.Reflection;
using App.Core;
using Archive;
using FileFormats;
using Xunit;

namespace FileSystemAnalyzer.Tests
{
    /// <summary>
    /// Disk image files opened as the first screen's "add an image" does: DiskVolume.Create(path, 512, true),
    /// then Open(). Each container is converted by qemu-img (or ewfacquire) from one raw image with a FAT file system.
    /// </summary>
    public class ImageContainerTests
    {
        /// <summary>
        /// An 8 MiB FAT image with a small text file, plus random bytes in the middle and at the end, so that the
        /// regions compared hold data next to clusters the converters leave unallocated. The first cluster
        /// compresses to less than one sector.
        /// </summary>
        private static string RawImage(string folder)
        {
            string raw = Images.Blank(folder, "raw.img", 8L << 20);
            Images.Run("mkfs.vfat", "-s 1 " + raw);
            File.WriteAllText(Path.Combine(folder, "file.txt"), "some text\n");
            Images.Run("mcopy", "-i raw.img file.txt ::/file.txt", folder);
            using (FileStream stream = new FileStream(raw, FileMode.Open))
            {
                stream.Position = (4L << 20) + 1000;
                stream.Write(Images.Bytes(5000, 2));
                stream.Position = stream.Length - 3000;
                stream.Write(Images.Bytes(3000, 3));
            }
            return raw;
        }

        private static string Convert(string folder, string raw, string format, string options = "")
        {
            string path = Path.Combine(folder, "image." + format);
            Images.Run("qemu-img", $"convert {options} -f raw -O {format} {raw} {path}");
            return path;
        }

        /// <summary>The reader's own constructor, with the exception it throws unwrapped.</summary>
        private static DiskVolume Construct(Type reader, string path)
        {
            try
            {
                return (DiskVolume)Activator.CreateInstance(reader, path, 512);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        /// <summary>
        /// QCOW2 opens through its own reader: plain clusters next to unallocated ones, compressed clusters
        /// (the first one under a sector), and 512-byte clusters, whose small L2 tables leave L1 entries unallocated.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("-c")]
        [InlineData("-o cluster_size=512")]
        public void QcowImageReadsLikeTheRawImage(string options)
        {
            string folder = Images.NewFolder();
            string raw = RawImage(folder);
            string image = Convert(folder, raw, "qcow2", options);
            byte[] expected = File.ReadAllBytes(raw);

            DiskVolume volume = DiskVolume.Create(image, 512, true);
            volume.Open();

            Assert.IsType<QcowReader>(volume);
            Assert.Equal(expected.Length, volume.GetSize());
            const int length = 256 * 1024;
            foreach (long offset in new long[] { 0, (4L << 20) - length / 2, expected.Length - length })
            {
                byte[] actual = new byte[length];
                volume.SeekTo(offset);
                volume.ReadBytes(actual, 0, length);
                int first = expected.AsSpan((int)offset, length).CommonPrefixLength(actual);
                Assert.True(first == length, $"bytes differ at {offset + first}");
            }
        }

        /// <summary>A size that is no whole number of clusters: the last, partial cluster is read too.</summary>
        [Fact]
        public void QcowImageOfAnOddSizeReadsToItsEnd()
        {
            string folder = Images.NewFolder();
            string raw = RawImage(folder);
            using (FileStream stream = new FileStream(raw, FileMode.Open))
            {
                stream.SetLength(stream.Length + 1536);
            }
            byte[] expected = File.ReadAllBytes(raw);

            DiskVolume volume = DiskVolume.Create(Convert(folder, raw, "qcow2"), 512, true);
            volume.Open();

            Assert.Equal(expected.Length, volume.GetSize());
            byte[] actual = new byte[4096];
            volume.SeekTo(expected.Length - actual.Length);
            volume.ReadBytes(actual, 0, actual.Length);
            Assert.Equal(expected[^actual.Length..], actual);
        }

        [Fact]
        public void TruncatedQcowImageIsRefused()
        {
            string folder = Images.NewFolder();
            string image = Convert(folder, RawImage(folder), "qcow2");
            using (FileStream stream = new FileStream(image, FileMode.Open))
            {
                stream.SetLength(1024);
            }

            ApplicationException error = Assert.Throws<ApplicationException>(() => new QcowReader(image, 512));
            Assert.Equal(AppResources.Strings.InvalidQcowHeader(), error.Message);
        }

        /// <summary>
        /// These readers compare the file's magic with a hidden string (VHD AppResources.Strings.aaD, VHDX aaI,
        /// VMDK aan, VDI aaa/aaB), so each refuses its own format there and DiskVolume.Create goes on to the raw device.
        /// </summary>
        [Theory]
        [InlineData("vpc", typeof(BitmapImage))]
        [InlineData("vhdx", typeof(SparseImageStream))]
        [InlineData("vmdk", typeof(CompressedImageStream))]
        [InlineData("vdi", typeof(SparseImage))]
        public void HiddenMagicFormatsFallThroughToRaw(string format, Type reader)
        {
            string folder = Images.NewFolder();
            string image = Convert(folder, RawImage(folder), format);

            ApplicationException error = Assert.Throws<ApplicationException>(() => Construct(reader, image));
            Assert.Equal(AppResources.Strings.ei(), error.Message);

            DiskVolume volume = DiskVolume.Create(image, 512, true);
            Assert.IsType<DeviceStream>(volume);
            Assert.Equal(new FileInfo(image).Length, volume.GetSize());
        }

        /// <summary>
        /// An E01 passes MultiVolumeStream's numeric header check, but its section names are compared with hidden
        /// strings, so no volume section is found, the reader refuses the file and Create opens it raw.
        /// </summary>
        [Fact]
        public void EwfImageFallsThroughToRaw()
        {
            string folder = Images.NewFolder();
            string raw = RawImage(folder);
            Images.Run("ewfacquire", $"-u -q -t {Path.Combine(folder, "evidence")} {raw}");
            string image = Path.Combine(folder, "evidence.E01");

            ApplicationException error = Assert.Throws<ApplicationException>(() => new MultiVolumeStream(image, 512));
            Assert.Equal(AppResources.Strings.ei(), error.Message);

            DiskVolume volume = DiskVolume.Create(image, 512, true);
            Assert.IsType<DeviceStream>(volume);
        }
    }
}
