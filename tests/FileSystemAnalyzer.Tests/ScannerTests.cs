using System;
using System.IO;
using System.Linq;
using App.Core;
using App.FileDrop;
using FileSystems;
using ObriRa;
using Xunit;

namespace FileSystemAnalyzer.Tests
{
    public class ScannerTests
    {
        [Fact]
        public void MbrWithFatAndExt4PartitionsScansToTwoVolumes()
        {
            string folder = Images.NewFolder();
            string disk = Images.Blank(folder, "disk.img", 40L << 20);
            File.WriteAllText(Path.Combine(folder, "layout"), "2048,16384,c\n18432,,83\n");
            Images.Run("sh", "-c \"sfdisk -q disk.img < layout\"", folder);
            string fat = Images.Blank(folder, "fat.img", 16384L * 512);
            Images.Run("mkfs.vfat", "-F 16 -s 1 " + fat);
            string ext = Images.Blank(folder, "ext.img", (81920L - 18432) * 512);
            Images.Run("mkfs.ext4", "-q -F " + ext);
            Images.Run("dd", $"if={fat} of={disk} bs=512 seek=2048 conv=notrunc status=none");
            Images.Run("dd", $"if={ext} of={disk} bs=512 seek=18432 conv=notrunc status=none");

            DiskVolume volume = Images.Scan(disk);

            Assert.Equal(2, volume.Extents.Count);
            Assert.IsType<FatVolume>(volume.Extents[0]);
            Assert.Equal(2048L * 512, volume.Extents[0].GetStartOffset());
            Assert.Equal(PartitionType.FAT16, volume.Extents[0].GetPartitionType());
            Assert.IsType<Ext4Volume>(volume.Extents[1]);
            Assert.Equal(18432L * 512, volume.Extents[1].GetStartOffset());
            Assert.Equal(new FileInfo(ext).Length, volume.Extents[1].GetLength());
        }

        [Fact]
        public void FileSystemWithoutTableIsOneVolumeAtZero()
        {
            string folder = Images.NewFolder();
            string fat = Images.Blank(folder, "fat.img", 8L << 20);
            Images.Run("mkfs.vfat", "-F 16 -s 1 " + fat);
            DiskVolume volume = Images.Scan(fat);
            PartitionScanner only = Assert.Single(volume.Extents);
            Assert.IsType<FatVolume>(only);
            Assert.Equal(0, only.GetStartOffset());
        }

        [Fact]
        public void ZerosScanToOneRawVolume()
        {
            string zeros = Images.Blank(Images.NewFolder(), "zeros.img", 4L << 20);
            DiskVolume volume = Images.Scan(zeros);
            Assert.IsType<RawVolume>(Assert.Single(volume.Extents));
        }

        [Fact]
        public void CreateForPartitionWithAWrongTypeDoesWhatTheClassDoesWithAForeignVolume()
        {
            string fat = Images.Blank(Images.NewFolder(), "fat.img", 8L << 20);
            Images.Run("mkfs.vfat", "-F 16 -s 1 " + fat);
            DiskVolume volume = DiskVolume.Create(fat, 512, true);
            volume.Open();
            Assert.ThrowsAny<Exception>(() => PartitionScanner.CreateForPartition(volume, 0, PartitionType.Ext4));
            Assert.IsType<FatVolume>(PartitionScanner.CreateForPartition(volume, 0, PartitionType.FAT16));
        }
    }
}
