/*
 * Reads a Unix-style volume whose layout is chosen at load time. The constructor reads the
 * superblock and lets VolumeHeader set the byte order, record size, entry size and block size. It
 * then loads record 1 as the root and lists its directory. GetExtent reads records from the table
 * at the header's DataStart and caches them in RecordCache, and ReadBlock wraps them as
 * DescribedEntry objects. Directory listings come from WriteContent streaming a directory's blocks
 * into memory, which LoadDirectory splits into fixed-size entries.
 */
namespace F2fs;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using App.Core;
using App.FileDrop;
using Archive;
using FileSystems;
using Imaging;

public class SegmentedVolume : UnixFileSystemBase
{
    /// <summary>
    /// ByteOrder, RecordSize, EntrySize and Format are overwritten by the VolumeHeader constructor
    /// before any record is read, and every record and entry decode uses them.
    /// </summary>
    public CoreHelpers.ByteOrder ByteOrder = CoreHelpers.ByteOrder.LittleEndian;
    private readonly VolumeHeader header;
    private readonly DescribedEntry root;
    private ProgressHandler progressHandler;

    /// <summary>
    /// Adds the handler without a lock: the combined delegate is stored only if the field still
    /// holds the value it was built from. Otherwise the loop rebuilds from the newer value, so
    /// concurrent registrations are not lost.
    /// </summary>
    public override void SetProgressHandler(ProgressHandler handler)
    {
        ProgressHandler current = progressHandler;
        ProgressHandler previous;
        do
        {
            previous = current;
            ProgressHandler combined = (ProgressHandler)Delegate.Combine((Delegate)previous, (Delegate)handler);
            current = Interlocked.CompareExchange(ref progressHandler, combined, previous);
        }
        while (current != previous);
    }

    protected override int GetAlignment() => 1;

    public int RecordSize = 64, EntrySize = 64;
    public Stage Format = Stage.End;

    public SegmentedVolume(DiskVolume volume, long offset, int blockSize = 1024) : base(volume, offset)
    {
        SetPartitionType(ObriRa.PartitionType.Minix);
        SetBlockSize(blockSize);
        byte[] superBlock = new byte[GetBlockSize()];
        // The superblock is read at the block size passed in, because the real block size is known
        // only once the header is decoded.
        ReadAt(1, superBlock);
        header = new VolumeHeader(superBlock, this);
        // Only when the header leaves Format at Stage.End does the block size come from the
        // header's Alignment; otherwise it is 1024.
        SetBlockSize(Format == Stage.End ? header.Alignment : 1024);
        // GetAlignment returns 1, so record 1 becomes the root, which is named after the directory
        // separator because no entry names it.
        root = (DescribedEntry)ReadBlock(GetAlignment());
        root.entryName = CoreHelpers.DirectorySeparator.ToString();
        LoadDirectory(root, 0);
    }

    /// <summary>
    /// Record numbers start at 1, so record n lies (n-1)*RecordSize bytes into the table that
    /// begins DataStart blocks in. For example, with DataStart 5, 1024-byte blocks and 64-byte
    /// records, record 3 is at start + 5120 + 128.
    /// </summary>
    private Extent GetExtent(int index)
    {
        if (RecordCache.ContainsKey(index))
        {
            return (Extent)RecordCache[index];
        }

        long position = GetStartOffset() + header.DataStart * GetBlockSize() + (index - 1) * RecordSize;
        // The seek and the Extent constructor must run under the same lock, because Extent reads
        // from the volume's current position.
        lock (GetVolume())
        {
            GetVolume().SeekTo(position);
            Extent extent = new Extent(index, this);
            RecordCache[index] = extent;
            return extent;
        }
    }

    public override void PrepareEntry(EntryBase entry)
    {
        if (!IsContainer(entry))
        {
            return;
        }

        if (entry.children is not { Count: > 0 })
        {
            LoadDirectory((DescribedEntry)entry);
        }
    }

    private void LoadDirectory(DescribedEntry directory, int depth = 0)
    {
        if (depth > 64)
        {
            throw new ApplicationException(AppResources.Strings.aBb());
        }

        // Non-containers, directories without data blocks and already loaded directories return
        // early, so repeated calls never duplicate children.
        if (!IsContainer(directory) || ((Extent)directory.GetEntry()).BlockPointers.Count == 0 || directory.children?.Count > 0)
        {
            return;
        }

        directory.children = [];
        byte[] data;
        // A length of 0 asks WriteContent for the whole directory, which is collected in memory.
        using (MemoryStream stream = new MemoryStream())
        {
            WriteContent(directory, stream, 0);
            stream.Seek(0, SeekOrigin.Begin);
            data = stream.ToArray();
        }

        // A partial entry at the end is ignored. For example, 1000 bytes with 32-byte entries give
        // 31 entries.
        int count = data.Length / EntrySize;
        for (int i = 0; i < count; i++)
        {
            // 64-byte entries carry a 32-bit record number and smaller ones carry 16 bits. The
            // name follows directly after the number and fills the rest of the entry.
            uint inode = EntrySize == 64 ? CoreHelpers.ReadUInt32(data, i * EntrySize, ByteOrder) : CoreHelpers.ReadUInt16(data, i * EntrySize, ByteOrder);
            // Record number 0 marks an unused slot.
            if (inode == 0)
            {
                continue;
            }

            int nameOffset = EntrySize == 64 ? 4 : 2;
            string name = CoreHelpers.SanitizeFileName(Encoding.ASCII.GetString(data, i * EntrySize + nameOffset, EntrySize - nameOffset).Replace(AppResources.Strings.X(), AppResources.Strings.l()));
            // Entries whose names equal the two resource strings are skipped and never become
            // children.
            if (name == AppResources.Strings.CD() || name == AppResources.Strings.bP())
            {
                continue;
            }

            DescribedEntry child = (DescribedEntry)ReadBlock(inode);
            child.entryName = name;
            directory.children.Add(child);
        }
    }

    /// <summary>
    /// Copies data blocks in order, cutting the total to FileSize, and a nonzero length stops the
    /// output at exactly that many bytes. For example, FileSize 2500 with 1024-byte blocks writes
    /// 1024, 1024 and 452 bytes. With length 1500, the second block is cut to 476 bytes and the
    /// loop ends.
    /// </summary>
    public override void WriteContent(EntryBase entry, Stream output, ulong length)
    {
        Extent extent = (Extent)((DescribedEntry)entry).GetEntry();
        byte[] buffer = new byte[GetBlockSize()];
        int written = 0;
        for (int i = 0; i < extent.BlockPointers.Count; i++)
        {
            int chunk = GetBlockSize();
            // The last block is cut to the bytes of the file that remain.
            int remaining = (int)extent.FileSize - written;
            if (remaining < 0)
            {
                break;
            }

            if (chunk > remaining)
            {
                chunk = remaining;
            }

            ReadAt(extent.BlockPointers[i], buffer);
            // Uses >= so the block that reaches the requested length is written only up to it, and
            // nothing after.
            if (length > 0 && (ulong)(written + chunk) >= length)
            {
                output.Write(buffer, 0, (int)(length - (ulong)written));
                break;
            }

            written += chunk;

            output.Write(buffer, 0, chunk);
        }
    }


    public override int GetInodeCount() => header.ImageSize;

    /// <summary>
    /// The index is a record number, not a block number. Sizes and times are copied from the
    /// record, and the record's ChangeTime becomes the creation time.
    /// </summary>
    public override EntryBase ReadBlock(long index)
    {
        DescribedEntry entry = new DescribedEntry(this, GetExtent((int)index));
        entry.fileSize = entry.GetEntry().FileSize;
        entry.lastAccessTime = entry.GetEntry().AccessTime;
        entry.creationTime = entry.GetEntry().ChangeTime;
        entry.lastModifiedTime = entry.GetEntry().ModifyTime;
        return entry;
    }

    public override FileEntry GetRecord(long index) => GetExtent((int)index);


    public override List<EntryBase> ListEntries()
    {
        DescribedEntry entry = root;
        entry.children ??= new List<EntryBase>();
        return root.children;
    }

    public override string GetEntryPath(EntryBase entry) => entry.fullPath;

    /// <summary>
    /// For example, a SectorCount of 1440 at 1024-byte blocks gives 1474560 bytes.
    /// </summary>
    public override long GetLength()
    {
        return header.SectorCount * GetBlockSize();
    }

    public override void AddReportFields(InfoReport report)
    {
        base.AddReportFields(report);
        header.WriteFields(report);
    }

    public override void WriteDetails(EntryBase entry, InfoReport report)
    {
        ((DescribedEntry)entry)?.WriteMetadata(report);
    }

    /// <summary>
    /// Returns the byte position of the first data block, or 0 when there is none. For example,
    /// block 40 at 1024-byte blocks is start + 40960.
    /// </summary>
    public override long GetDataOffset(EntryBase entry)
    {
        Extent extent = (Extent)((DescribedEntry)entry).GetEntry();
        if (extent.BlockPointers.Count == 0)
        {
            return 0;
        }

        return GetStartOffset() + extent.BlockPointers[0] * GetBlockSize();
    }
}
