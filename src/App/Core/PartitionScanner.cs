using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Archive;
using FileSystems;
using F2fs;
using App.FileDrop;
using ObriRa;

namespace App.Core
{
    /// <summary>
    /// A file system on a volume of a disk: where it starts, its block size and type, and what it
    /// lists, reads and reports. Each file system class derives from it; the statics find the
    /// volumes of a disk and the class for a type.
    /// </summary>
    public class PartitionScanner
    {
        public delegate bool ProgressHandler(string path, double fraction, Priority priority);

        private readonly DiskVolume volume;
        private long startOffset;
        private int entryCount;
        private PartitionType partitionType = PartitionType.Unknown;
        private bool ready;

        public string Label { get; set; }

        public static bool ScanCancelled { get; set; }

        public PartitionScanner(DiskVolume volume, long offset)
        {
            this.volume = volume;
            startOffset = offset;
            entryCount = volume != null ? volume.GetSectorSize() : 512;
        }

        public DiskVolume GetVolume() => volume;

        /// <summary>The volume's type and label, as the partition list shows it.</summary>
        public override string ToString() => string.IsNullOrEmpty(Label) ? partitionType.ToString() : partitionType + " " + Label;

        /// <summary>The block (cluster) size in bytes.</summary>
        public int GetBlockSize() => entryCount;
        public void SetBlockSize(int value) => entryCount = value;

        public long GetStartOffset() => startOffset;
        public void SetStartOffset(long value) => startOffset = value;

        public void SetPartitionType(PartitionType value) => partitionType = value;
        public PartitionType GetPartitionType() => partitionType;

        public void SetReady(bool value) => ready = value;

        public virtual List<EntryBase> ListEntries() => new List<EntryBase>();
        public virtual long GetLength() => 0;
        public virtual void WriteDetails(EntryBase entry, InfoReport report) { }
        public virtual void WriteContent(EntryBase entry, Stream output, ulong maxLength) { }
        /// <summary>Where the entry's data starts on the disk.</summary>
        public virtual long GetDataOffset(EntryBase entry) => 0;
        public virtual string GetEntryPath(EntryBase entry) => entry.fullPath ?? entry.entryName;
        public virtual void SetProgressHandler(ProgressHandler handler) { }
        /// <summary>Loads the children of a folder into its children list.</summary>
        public virtual void PrepareEntry(EntryBase entry) { }
        /// <summary>True where the entry is a folder.</summary>
        public virtual bool IsContainer(EntryBase entry) => false;
        /// <summary>The target of a link entry; none where the file system has no links.</summary>
        public virtual string GetDisplayName(EntryBase entry) => null;
        /// <summary>True where the entry is a link whose target is its short content.</summary>
        public virtual bool IsLink(EntryBase entry) => false;
        public virtual bool IsVolumeLabel(EntryBase entry) => false;
        public virtual void OnOffsetChanged(long offset) { }

        public virtual void AddReportFields(InfoReport report)
        {
            report.AddItem("Type", partitionType.ToString());
            report.AddItem("Offset", startOffset, false);
            report.AddItem("Length", GetLength(), false);
            report.AddItem("Block size", entryCount, false);
            if (Label != null)
            {
                report.AddItem("Label", Label);
            }
        }

        /// <summary>Reads up to max bytes of an entry's content as text: a link's target.</summary>
        public string ReadEntryText(EntryBase entry, uint max)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                WriteContent(entry, stream, max);
                return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)Math.Min(stream.Length, max));
            }
        }

        // The names under which the tree, the viewer and the export reach the operations above.
        public void LoadChildren(EntryBase entry) => PrepareEntry(entry);
        public void Extract(EntryBase entry, Stream output, ulong maxLength) => WriteContent(entry, output, maxLength);

        /// <summary>
        /// The scanner classes, each with the type it reads, in the order a volume is probed. A
        /// class whose constructor reads any volume (D64, BitLocker, swap) is not probed, and
        /// neither is one whose check on the volume's first bytes fails.
        /// </summary>
        private static readonly (PartitionType Type, bool Probed, Func<byte[], bool> Check, Func<DiskVolume, long, long, PartitionScanner> Create)[] Scanners =
        {
            (PartitionType.ExFAT, true, null, (v, o, n) => new ExFatVolume(v, o)),
            (PartitionType.Ext4, true, null, (v, o, n) => new Ext4Volume(v, o)),
            (PartitionType.F2FS, true, F2fsVolume.IsSuperblockPresent, (v, o, n) => new F2fsVolume(v, o)),
            (PartitionType.Minix, true, null, (v, o, n) => new SegmentedVolume(v, o)),
            (PartitionType.ISO9660, true, null, (v, o, n) => new IsoFileSystem(v, o)),
            (PartitionType.UDF, true, null, (v, o, n) => new UdfVolume(v, o)),
            (PartitionType.HFS, true, null, (v, o, n) => new HfsFileSystem(v, o)),
            (PartitionType.ZFS, true, ZfsVolume.HasZfsLabel, (v, o, n) => new ZfsVolume(v, o)),
            (PartitionType.APFS, true, null, (v, o, n) => new ApfsScanner(v, o)),
            (PartitionType.PickR83, true, null, (v, o, n) => new ArchiveVolume(v, o)),
            (PartitionType.ReFS, true, null, (v, o, n) => new ExtentFileSystem(v, o)),
            (PartitionType.NTFS, true, null, (v, o, n) => new NtfsVolume(v, o)),
            (PartitionType.FAT32, true, null, (v, o, n) => new FatVolume(v, o)),
            (PartitionType.RedSea, true, null, (v, o, n) => new RedSeaVolume(v, o)),
            (PartitionType.CommodoreD64, false, null, (v, o, n) => new D64Volume(v, o)),
            (PartitionType.BitLockerContainer, false, null, (v, o, n) => new BitLockerVolume(v, o, n)),
            (PartitionType.Swap, false, null, (v, o, n) => new SwapFileSystem(v, o, n)),
        };

        /// <summary>The types that a scanner class reads, as the Add dialog offers them.</summary>
        public static IEnumerable<PartitionType> SupportedTypes
        {
            get
            {
                yield return PartitionType.FAT12;
                yield return PartitionType.FAT16;
                foreach (var scanner in Scanners)
                {
                    yield return scanner.Type;
                }
                yield return PartitionType.Joliet;
                yield return PartitionType.HPFS;
                yield return PartitionType.Unknown;
            }
        }

        /// <summary>The scanner of the given type for the volume that starts at offset.</summary>
        public static PartitionScanner CreateForPartition(DiskVolume volume, long offset, PartitionType type)
        {
            long sectors = (volume.GetSize() - offset) / volume.GetSectorSize();
            switch (type)
            {
                case PartitionType.FAT12:
                case PartitionType.FAT16:
                    return new FatVolume(volume, offset);
                case PartitionType.Joliet:
                    return new IsoFileSystem(volume, offset);
                case PartitionType.HPFS:
                    return new EmptyVolume(volume, offset);
                case PartitionType.Unknown:
                    return new RawVolume(volume, offset, sectors);
            }
            foreach (var scanner in Scanners)
            {
                if (scanner.Type == type)
                {
                    return scanner.Create(volume, offset, sectors);
                }
            }
            throw new NotSupportedException(type.ToString());
        }

        /// <summary>
        /// Fills disk.Extents with a scanner for each volume of the disk: each partition of its
        /// MBR, or the whole disk where it has none. A volume that no scanner class accepts is a
        /// RawVolume.
        /// </summary>
        public static void ScanDisk(DiskVolume disk, bool probe)
        {
            ScanCancelled = false;
            int sectorSize = disk.GetSectorSize();
            long diskSectors = disk.GetSize() / sectorSize;
            List<(long Offset, long Sectors)> volumes = new List<(long, long)>();
            byte[] sector = new byte[sectorSize];
            lock (disk)
            {
                disk.SeekTo(0);
                disk.ReadBytes(sector, 0, sectorSize);
            }
            if (sector[510] == 0x55 && sector[511] == 0xAA)
            {
                foreach (PartitionEntry entry in new PartitionTable(disk, 0).Entries)
                {
                    if (entry.PartitionType != 0 && (entry.BootIndicator & 0x7F) == 0 && entry.StartLba > 0
                        && entry.SectorCount > 0 && entry.StartLba + entry.SectorCount <= diskSectors)
                    {
                        volumes.Add((entry.StartLba * sectorSize, entry.SectorCount));
                    }
                }
            }
            if (volumes.Count == 0)
            {
                volumes.Add((0, diskSectors));
            }
            foreach (var (offset, sectors) in volumes)
            {
                if (ScanCancelled)
                {
                    return;
                }
                PartitionScanner found = probe ? Probe(disk, offset, sectors) : null;
                disk.Extents.Add(found ?? new RawVolume(disk, offset, sectors));
            }
        }

        /// <summary>
        /// The first probed scanner that reads the volume: its constructor does not refuse it and
        /// the length it reports fits in the volume.
        /// </summary>
        private static PartitionScanner Probe(DiskVolume disk, long offset, long sectors)
        {
            long size = sectors * disk.GetSectorSize();
            byte[] start = new byte[Math.Min(20480, size)];
            lock (disk)
            {
                disk.SeekTo(offset);
                disk.ReadBytes(start, 0, start.Length);
            }
            foreach (var scanner in Scanners)
            {
                if (!scanner.Probed || (scanner.Check != null && !scanner.Check(start)))
                {
                    continue;
                }
                try
                {
                    PartitionScanner found = scanner.Create(disk, offset, sectors);
                    if (found.GetLength() > 0 && found.GetLength() <= size)
                    {
                        return found;
                    }
                }
                catch (Exception ex)
                {
                    CoreHelpers.Log(scanner.Type + ": " + ex.Message);
                }
            }
            return null;
        }
    }
}
