/*
 * Reads an exFAT volume from a DiskVolume. The constructor parses the boot sector, checks the
 * cluster count, loads the first FAT into fatTable and scans the root directory. WriteContent
 * copies an entry's bytes into a stream by following its FAT cluster chain, or consecutive
 * clusters, from its first cluster. ReadDirectory runs a directory through WriteContent into
 * memory and decodes its 32-byte entry sets into FatFileEntry children, so it needs
 * clusterHeapStart, the block size and fatTable set first. Seeks and reads happen under a lock on
 * the volume so that each seek stays paired with its read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using App.Core;
using App.Views;
using Archive;
using Ext4;
using FileSystems;
using Views;

namespace App.FileDrop;

/// <summary>
/// Entries are FatFileEntry objects whose Length holds the first cluster and whose fileSize holds
/// the byte count. Every override casts EntryBase to FatFileEntry, so passing any other entry type
/// throws InvalidCastException.
/// </summary>
public class ExFatVolume : ZipReaderBase
{
    private PartitionScanner.ProgressHandler progressHandler;

    /// <summary>
    /// Adds the handler to the multicast delegate without a lock. It combines against a snapshot,
    /// and CompareExchange installs the result only if no other thread replaced the field in the
    /// meantime; otherwise it loops with the newer value.
    /// </summary>
    public override void SetProgressHandler(PartitionScanner.ProgressHandler handler)
    {
        PartitionScanner.ProgressHandler current = this.progressHandler;
        PartitionScanner.ProgressHandler previous;
        do
        {
            previous = current;
            PartitionScanner.ProgressHandler combined = (PartitionScanner.ProgressHandler)Delegate.Combine(previous, handler);
            current = System.Threading.Interlocked.CompareExchange(ref this.progressHandler, combined, previous);
        }
        while ((object)current != previous);
    }
    
    private string oemName;
    
    private long partitionOffset;
    
    private long volumeLength;
    
    private long fatOffset;
    
    private long fatLength;
    
    private long clusterHeapOffset;
    
    private long clusterCount;
    
    private long rootDirectoryCluster;
    
    private long volumeSerial;
    
    private int fileSystemRevision;
    
    private int volumeFlagsLow;
    
    private int volumeFlagsHigh;
    
    private int numberOfFats;
    
    private int percentInUse;
    
    /// <summary>
    /// The shift is stored as read. For example, shift 9 gives 512-byte sectors, and a cluster
    /// shift of 3 then gives 8 sectors, which is a 4096-byte block.
    /// </summary>
    private byte bytesPerSectorShift;
    
    private byte sectorsPerClusterShift;
    
    private int bytesPerSector;
    
    private int sectorsPerCluster;
    
    /// <summary>
    /// Absolute byte offset on the device of cluster 2, the first cluster in the heap.
    /// </summary>
    private long clusterHeapStart;
    
    /// <summary>
    /// The whole first FAT is held in memory and indexed by cluster number. Slots 0 and 1 are
    /// included, hence clusterCount + 2 entries.
    /// </summary>
    private uint[] fatTable;
    
    private FatFileEntry rootDirectory;
    
    /// <summary>
    /// Holds one bit per FAT slot. WriteContent sets the bit for every cluster it reads.
    /// </summary>
    private BitMap clusterMap;
    
    /// <summary>
    /// The steps run in order: parse the boot sector, validate it, read the FAT, then read the
    /// root. ReadDirectory depends on the FAT, the heap start and the block size that the earlier
    /// steps set.
    /// </summary>
    public ExFatVolume(DiskVolume volume, long offset) : base(volume, offset)
    {
        this.clusterList = new List<long>();
        this.SetPartitionType(ObriRa.PartitionType.ExFAT);
        this.SetReady(true);
        byte[] bootSector = new byte[512];
        int pos = 0;
        lock (volume)
        {
            volume.SeekTo(offset);
            volume.ReadBytes(bootSector, 0, bootSector.Length);
        }
        // This skips the 3-byte jump and reads the 8-byte name. It then skips byte 11 and the
        // following 52 bytes to land on offset 64, where PartitionOffset sits in the exFAT boot
        // sector.
        pos += 3;
        this.oemName = Encoding.ASCII.GetString(bootSector, pos, 8).Trim();
        pos += 8;
        pos++;
        pos += 52;
        this.partitionOffset = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(bootSector, pos));
        pos += 8;
        this.volumeLength = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(bootSector, pos));
        pos += 8;
        // The FAT offset, FAT length and heap offset are counted in sectors. They are turned into
        // byte positions only after bytesPerSector is known.
        this.fatOffset = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bootSector, pos));
        pos += 4;
        this.fatLength = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bootSector, pos));
        pos += 4;
        this.clusterHeapOffset = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bootSector, pos));
        pos += 4;
        this.clusterCount = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bootSector, pos));
        pos += 4;
        this.rootDirectoryCluster = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bootSector, pos));
        pos += 4;
        this.volumeSerial = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bootSector, pos));
        pos += 4;
        this.fileSystemRevision = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bootSector, pos));
        pos += 2;
        this.volumeFlagsLow = (int)bootSector[pos++];
        this.volumeFlagsHigh = (int)bootSector[pos++];
        this.bytesPerSectorShift = bootSector[pos++];
        this.sectorsPerClusterShift = bootSector[pos++];
        this.numberOfFats = (int)bootSector[pos++];
        // Skips the drive-select byte at offset 111, so percentInUse comes from offset 112.
        pos++;
        this.percentInUse = (int)bootSector[pos++];
        if (this.clusterCount < 0L)
        {
            throw new Exception(AppResources.Strings.abx());
        }
        this.bytesPerSector = 1 << (int)this.bytesPerSectorShift;
        // PartitionOffset is in sectors and is compared with the offset where this volume was
        // actually opened. A mismatch is only logged, and the opened offset stays in use.
        if (this.partitionOffset != this.GetStartOffset() / (long)this.bytesPerSector)
        {
            CoreHelpers.Log(string.Concat(new string[]
            {
                AppResources.Strings.aCM(),
                this.partitionOffset.ToString(),
                AppResources.Strings.aCm(),
                (this.GetStartOffset() / (long)this.bytesPerSector).ToString(),
                AppResources.Strings.zf()
            }));
        }
        if (this.bytesPerSector != volume.GetSectorSize())
        {
            CoreHelpers.Log(AppResources.Strings.aCN() + this.bytesPerSector.ToString() + AppResources.Strings.Xw() + volume.GetSectorSize().ToString());
        }
        // A zero sector size falls back to the device's sector size so that later multiplications
        // do not collapse to zero.
        if (this.bytesPerSector == 0)
        {
            CoreHelpers.Log(AppResources.Strings.aCn() + volume.GetSectorSize().ToString());
            this.bytesPerSector = (ushort)volume.GetSectorSize();
        }
        this.sectorsPerCluster = 1 << (int)this.sectorsPerClusterShift;
        // The cluster count must fit both in the FAT and in the volume. For example, a FAT of 8
        // sectors × 512 bytes / 4 holds 1024 entries, so 1500 clusters would be rejected.
        if (this.clusterCount > this.fatLength * ((long)this.bytesPerSector / 4L) || this.clusterCount > this.volumeLength / (long)this.sectorsPerCluster)
        {
            throw new Exception(AppResources.Strings.abx());
        }
        long fatStart = this.GetStartOffset() + this.fatOffset * (long)this.bytesPerSector;
        this.clusterHeapStart = this.GetStartOffset() + this.clusterHeapOffset * (long)this.bytesPerSector;
        this.SetBlockSize(this.sectorsPerCluster * this.bytesPerSector);
        this.clusterMap = new BitMap(this.clusterCount + 2L);
        this.fatTable = new uint[this.clusterCount + 2L];
        // Only the first FAT is read. For example, 1000 clusters need 1002 four-byte entries,
        // which is 4008 bytes.
        byte[] fatData = new byte[(this.clusterCount + 2L) * 4L];
        lock (volume)
        {
            volume.SeekTo(fatStart);
            volume.ReadBytes(fatData, 0, fatData.Length);
        }
        for (int i = 0; i < this.clusterCount + 2L; i++)
        {
            this.fatTable[i] = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(fatData, i * 4));
        }
        // The root is built by hand. Mode.Fast makes IsContainer true, and Length carries the
        // root's first cluster.
        this.rootDirectory = new FatFileEntry(this);
        this.rootDirectory.Attributes = Mode.Fast;
        this.rootDirectory.entryName = AppResources.Strings.l();
        this.rootDirectory.Length = this.rootDirectoryCluster;
        // With readLabel true, the scan returns as soon as it meets the volume label entry. The
        // root's children may therefore be incomplete until ListEntries rescans.
        this.ReadDirectory(this.rootDirectory, true);
    }
    
    private List<long> clusterList;
    
    /// <summary>
    /// For example, 1000 clusters × a 32768-byte block give 32,768,000 bytes. Space before the
    /// cluster heap is not counted.
    /// </summary>
    public override long GetLength()
    {
        return this.clusterCount * this.GetBlockSize();
    }
    
    public override void AddReportFields(InfoReport report)
    {
        base.AddReportFields(report);
        report.AddItem(AppResources.Strings.Xx(), this.oemName);
        report.AddItem(AppResources.Strings.XY(), (long)this.bytesPerSector, true);
        report.AddItem(AppResources.Strings.Xy(), (long)this.sectorsPerCluster, true);
        report.AddItem(AppResources.Strings.aCB(), this.clusterCount, true);
        report.AddItem(AppResources.Strings.aCO(), this.partitionOffset, true);
        report.AddItem(AppResources.Strings.wY(), this.volumeLength, true);
        report.AddItem(AppResources.Strings.aCo(), this.fatOffset, true);
        report.AddItem(AppResources.Strings.aCP(), this.fatLength, true);
        report.AddItem(AppResources.Strings.aCp(), this.clusterHeapOffset, true);
        report.AddItem(AppResources.Strings.aCQ(), this.rootDirectoryCluster, true);
        report.AddItem(AppResources.Strings.aCq(), this.volumeSerial, true);
        report.AddItem(AppResources.Strings.MW(), (long)this.fileSystemRevision, true);
        report.AddItem(AppResources.Strings.aCR(), (long)this.volumeFlagsLow, true);
        report.AddItem(AppResources.Strings.aCr(), (long)this.volumeFlagsHigh, true);
        report.AddItem(AppResources.Strings.aCS(), (long)this.bytesPerSectorShift, true);
        report.AddItem(AppResources.Strings.aCs(), (long)this.sectorsPerClusterShift, true);
        report.AddItem(AppResources.Strings.aCb(), (long)this.numberOfFats, true);
        report.AddItem(AppResources.Strings.aCT(), (long)this.percentInUse, true);
    }
    
    /// <summary>
    /// Length is reported as the first cluster, and Index holds the raw exFAT attribute word.
    /// </summary>
    public override void WriteDetails(EntryBase entry, InfoReport report)
    {
        FatFileEntry file = (FatFileEntry)entry;
        report.AddItem(AppResources.Strings.YC(), file.Length, true);
        report.AddItem(AppResources.Strings.fN(), (long)file.Index, true);
        report.AddItem(AppResources.Strings.fo(), file.creationTime.ToString());
        report.AddItem(AppResources.Strings.fP(), file.lastModifiedTime.ToString());
        report.AddItem(AppResources.Strings.wa(), file.lastAccessTime.ToString());
    }
    
    /// <summary>
    /// The root is rescanned without stopping at the label, which replaces whatever the
    /// constructor's label scan left in the list.
    /// </summary>
    public override List<EntryBase> ListEntries()
    {
        this.ReadDirectory(this.rootDirectory, false);
        return this.rootDirectory.children ?? new List<EntryBase>();
    }
    
    public override void PrepareEntry(EntryBase entry)
    {
        if (this.IsContainer(entry))
        {
            this.ReadDirectory((FatFileEntry)entry, false);
        }
    }
    
    /// <summary>
    /// Works as a small state machine over 32-byte records. A file entry opens a new current entry,
    /// a stream extension sets its cluster and size, and name entries append UTF-16 text. The entry
    /// joins children when its last secondary record is consumed.
    /// </summary>
    public void ReadDirectory(FatFileEntry directory, bool readLabel)
    {
        if (directory.children == null)
        {
            directory.children = new List<EntryBase>();
        }
        else
        {
            directory.children.Clear();
        }
        // A directory larger than 50,000,000 bytes is not scanned, so its children list stays
        // empty.
        long maxReadBytes = 50000000L;
        if (directory.fileSize > maxReadBytes)
        {
            return;
        }
        using MemoryStream memoryStream = new MemoryStream();
        // The root's fileSize is 0, so WriteContent follows the FAT chain to its end, capped at
        // the same 50,000,000 bytes.
        this.WriteContent(directory, memoryStream, (ulong)50000000L);
        // A trailing partial record shorter than 32 bytes is ignored.
        int recordCount = (int)(memoryStream.Length / 32L);
        memoryStream.Seek(0L, SeekOrigin.Begin);
        FatFileEntry current = null;
        int secondaryCount = 0;
        byte[] record = new byte[32];
        byte[] nameBuffer = new byte[514];
        int nameLength = 0;
        bool foundEntry = false;
        for (int i = 0; i < recordCount; i++)
        {
            memoryStream.Read(record, 0, 32);
            byte entryType = record[0];
            try
            {
                // Type 3 with the in-use bit masked off is the volume label. It holds a character
                // count at byte 1 and UTF-16 text from byte 2.
                if ((entryType & 127) == 3)
                {
                    if (readLabel)
                    {
                        byte labelLength = record[1];
                        if (labelLength > 0 && labelLength * 2 - 2 < record.Length)
                        {
                            try
                            {
                                this.Label = Encoding.Unicode.GetString(record, 2, 2 * (int)labelLength).Replace(AppResources.Strings.X(), AppResources.Strings.l());
                            }
                            catch
                            {
                            }
                        }
                        // The early return ends the label scan, so entries after the label are not
                        // collected in this mode.
                        return;
                    }
                }
                else if ((entryType & 127) == 5)
                {
                    // The previous entry's name is completed only when the next file entry starts,
                    // or after the loop. That entry was already added to children and is updated
                    // through its reference.
                    if (current != null && nameLength > 0)
                    {
                        current.entryName = Encoding.Unicode.GetString(nameBuffer, 0, nameLength).Replace(AppResources.Strings.X(), AppResources.Strings.l());
                    }
                    nameLength = 0;
                    current = new FatFileEntry(this);
                    // Bit 7 is the exFAT in-use flag, so entries with it clear are still parsed
                    // here.
                    if (directory.a() || (entryType & 128) == 0)
                    {
                        current.A(true);
                    }
                    // Offsets follow the exFAT file entry: the secondary count at 1, the
                    // attributes at 4, the timestamps at 8, 12 and 16, and the 10 ms bytes at 20
                    // and 21.
                    int pos = 1;
                    secondaryCount = (int)record[pos++];
                    pos += 2;
                    current.Index = (int)CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(record, pos));
                    pos += 2;
                    // Attribute bit 0x10 marks a directory. It maps to Mode.Fast, which
                    // IsContainer tests.
                    if ((current.Index & 16) != 0)
                    {
                        current.Attributes = Mode.Fast;
                    }
                    else
                    {
                        current.Attributes = Mode.Off;
                    }
                    pos += 2;
                    ushort createTime = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(record, pos));
                    pos += 2;
                    ushort createDate = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(record, pos));
                    pos += 2;
                    ushort modifyTime = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(record, pos));
                    pos += 2;
                    ushort modifyDate = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(record, pos));
                    pos += 2;
                    ushort accessTime = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(record, pos));
                    pos += 2;
                    ushort accessDate = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(record, pos));
                    pos += 2;
                    byte createTenMs = record[pos++];
                    byte modifyTenMs = record[pos++];
                    current.creationTime = DosToDateTime(createDate, createTime, createTenMs);
                    current.lastModifiedTime = DosToDateTime(modifyDate, modifyTime, modifyTenMs);
                    current.lastAccessTime = DosToDateTime(accessDate, accessTime, (byte)0);
                }
                else if ((entryType & 127) == 65)
                {
                    // Each name record carries 15 UTF-16 characters, which is 30 bytes from offset
                    // 2. A chunk is copied only if more than 30 bytes remain in the 514-byte
                    // buffer. That allows 17 chunks (510 bytes, 255 characters), and any further
                    // chunks are dropped.
                    if (current != null && secondaryCount > 0)
                    {
                        secondaryCount--;
                        int chunkLength = 30;
                        if (nameBuffer.Length - nameLength > chunkLength)
                        {
                            Array.Copy(record, 2, nameBuffer, nameLength, chunkLength);
                            nameLength += chunkLength;
                        }
                        if (secondaryCount <= 0)
                        {
                            // The entry is added when its final secondary record is a name record.
                            // An entry whose set ends otherwise is not added.
                            directory.children.Add(current);
                            foundEntry = true;
                        }
                    }
                }
                else if ((entryType & 127) == 64)
                {
                    if (current != null && secondaryCount > 0)
                    {
                        secondaryCount--;
                        int pos = 1;
                        // When flag bits 0 and 1 are both set, WriteContent reads consecutive
                        // clusters and does not consult the FAT.
                        if ((record[pos++] & 3) == 3)
                        {
                            current.buf = true;
                        }
                        pos++;
                        pos++;
                        pos += 2;
                        pos += 2;
                        pos += 8;
                        pos += 4;
                        // The first cluster is read at offset 20 and the 64-bit data length at
                        // offset 24.
                        current.Length = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(record, pos));
                        pos += 4;
                        current.fileSize = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(record, pos));
                        pos += 8;
                        // A size or cluster outside the volume zeroes the remaining count. The
                        // following name records are then skipped, so this entry never reaches
                        // children.
                        if (current.fileSize < 0L || current.fileSize > this.GetLength() || current.Length < 0L || current.Length >= this.clusterCount + 2L)
                        {
                            secondaryCount = 0;
                        }
                    }
                }
                else if ((entryType & 127) != 2 && (entryType & 127) != 1)
                {
                    if (foundEntry)
                    {
                        break;
                    }
                    directory.A(true);
                }
            }
            catch (Exception ex)
            {
                // A failure on one record is logged, and the loop moves on to the next record.
                CoreHelpers.Log(AppResources.Strings.aCt() + ex.Message);
                CoreHelpers.Log(ex.StackTrace);
            }
        }
        if (current != null && nameLength > 0)
        {
            current.entryName = Encoding.Unicode.GetString(nameBuffer, 0, nameLength).Replace(AppResources.Strings.X(), AppResources.Strings.l());
        }
    }
    
    /// <summary>
    /// For example, a 10,000-byte file with 4096-byte blocks is written as 4096, 4096 and 1808
    /// bytes.
    /// </summary>
    public override void WriteContent(EntryBase entry, Stream stream, ulong maxBytes)
    {
        FatFileEntry file = (FatFileEntry)entry;
        long remaining = file.fileSize;
        // A size of 0 is treated as 4 GiB so that the end of the FAT chain, or maxBytes, decides
        // where reading stops.
        if (remaining == 0L)
        {
            remaining = (long)uint.MaxValue;
        }
        // A maxBytes of 0 means no cap.
        if (maxBytes > 0UL && remaining > (long)maxBytes)
        {
            remaining = (long)maxBytes;
        }
        byte[] buffer = new byte[this.GetBlockSize()];
        // The lock is held for the whole walk so that another reader's seek cannot land between
        // this seek and read.
        lock (this.GetVolume())
        {
            long cluster = file.Length;
            bool contiguous = false;
            for (;;)
            {
                int count;
                if (remaining > (long)this.GetBlockSize())
                {
                    count = this.GetBlockSize();
                }
                else
                {
                    count = (int)remaining;
                }
                this.clusterMap.SetBit(cluster, true);
                long offset = this.GetClusterOffset(cluster);
                this.GetVolume().SeekTo(offset);
                this.GetVolume().ReadBytes(buffer, 0, count);
                remaining -= (long)count;
                stream.Write(buffer, 0, count);
                if (remaining <= 0L)
                {
                    break;
                }
                // Once contiguous is set, it stays set for the rest of the file.
                if (file.buf || contiguous)
                {
                    cluster += 1L;
                }
                else
                {
                    long next = this.GetNextCluster(cluster);
                    // Values from 0xFFFFFFF7 up are the exFAT bad-cluster and end-of-chain
                    // markers. An out-of-range cluster also yields uint.MaxValue, so the walk
                    // stops.
                    if (next >= 0xFFFFFFF7L)
                    {
                        break;
                    }
                    // A FAT value of 0 or 1 makes the rest of the file read as consecutive
                    // clusters.
                    if (next < 2L)
                    {
                        contiguous = true;
                        cluster += 1L;
                    }
                    else
                    {
                        cluster = next;
                    }
                }
            }
            stream.Flush();
        }
    }
    
    /// <summary>
    /// For example, with the heap at byte 0x100000 and 4096-byte blocks, cluster 5 starts at
    /// 0x100000 + 3 × 4096.
    /// </summary>
    public override long GetClusterOffset(long cluster)
    {
        return this.clusterHeapStart + (cluster - 2L) * this.GetBlockSize();
    }
    
    public override long GetNextCluster(long cluster)
    {
        if (cluster < 0L || cluster >= this.clusterCount + 2L)
        {
            return (long)uint.MaxValue;
        }
        return (long)((ulong)this.fatTable[cluster]);
    }
    
    /// <summary>
    /// Returns the cluster count rather than the number of files.
    /// </summary>
    public override int CountEntries()
    {
        return (int)this.clusterCount;
    }
    
    public override string GetEntryPath(EntryBase entry)
    {
        return entry.fullPath;
    }
    
    public override long GetDataOffset(EntryBase entry)
    {
        FatFileEntry file = (FatFileEntry)entry;
        return this.GetClusterOffset(file.Length);
    }
    
    public override bool IsContainer(EntryBase entry)
    {
        return ((FatFileEntry)entry).Attributes == Mode.Fast;
    }
    
    /// <summary>
    /// Returns the entry's first cluster.
    /// </summary>
    public override int IndexOf(EntryBase entry)
    {
        return (int)((FatFileEntry)entry).Length;
    }
    
    public override bool IsVolumeLabel(EntryBase entry)
    {
        return false;
    }
    
    /// <summary>
    /// Builds a provisional entry at an arbitrary cluster. Its size is whatever WriteContent can
    /// read from there, and when flag is set, the first 96 bytes are checked to see whether they
    /// look like a directory.
    /// </summary>
    public override EntryBase ReadEntry(long cluster, bool flag = false)
    {
        FatFileEntry file = new FatFileEntry(this);
        file.creationTime = DateTime.Now;
        file.lastModifiedTime = file.creationTime;
        file.lastAccessTime = file.creationTime;
        file.Length = cluster;
        file.Attributes = Mode.Off;
        file.entryOffset = this.GetClusterOffset(file.Length);
        using (MemoryStream memoryStream = new MemoryStream())
        {
            try
            {
                // Reads at most 256 MiB. Errors are swallowed, so the bytes read before a failure
                // still count toward fileSize.
                this.WriteContent(file, memoryStream, 268435456UL);
            }
            catch
            {
            }
            file.fileSize = memoryStream.Length;
            if (memoryStream.Position > 96L & flag)
            {
                byte[] header = new byte[96];
                memoryStream.Seek(0L, SeekOrigin.Begin);
                memoryStream.Read(header, 0, header.Length);
                // The three records must look like an exFAT entry set: a file entry (0x85, or 0x05
                // not in use), a stream extension (0xC0) and a file name entry (0xC1). The name
                // entry's first character must have a nonzero low byte and a zero high byte.
                if ((header[0] == 133 || header[0] == 5) && header[32] == 192 && header[64] == 193 && header[65] == 0 && header[66] != 0 && header[67] == 0)
                {
                    file.Attributes = Mode.Fast;
                }
            }
        }
        return file;
    }
}
