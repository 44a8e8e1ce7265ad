/*
 * Parses a 96-byte file record from a catalog leaf: kind, finder data, file ID, data and resource
 * lengths, three Mac-epoch values, a 16-byte block, and the data and resource forks. Status is the
 * read cursor and ends 96 bytes past the start, which is the minimum BTreeRecord checks before
 * calling this. HfsFileSystem reads the active fork to copy or locate the file's contents.
 */
using App.Core;
using Ext4;
using System;
using Views;

namespace FileRecords;

/// <summary>
/// File record. fileSize holds the logical size and StartOffset holds the file ID.
/// </summary>
public class FileEntry : CatalogEntry
{
    public FinderInfo FileFinderInfo;

    public RecordHeader Header;

    public int Reserved;

    public ForkData DataFork;

    public ForkData ResourceFork;

    public FileEntry(PartitionScanner owner, byte[] data, int offset)
        : base(owner)
    {
        Status = offset;
        Kind = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, Status));
        Status += 2;
        FileFinderInfo = new FinderInfo(data, Status);
        Status += 16;
        StartOffset = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, Status));
        Status += 4;
        // Values read and discarded only advance Status, keeping later fields at their offsets.
        CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, Status));
        Status += 2;
        fileSize = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, Status));
        Status += 4;
        CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, Status));
        Status += 4;
        CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, Status));
        Status += 2;
        uint resourceLength = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, Status));
        Status += 4;
        CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, Status));
        Status += 4;
        // A file with a zero data length but a nonzero resource length takes the resource length,
        // in line with GetActiveFork's fallback. Example: data 0 and resource 1200 give fileSize
        // 1200.
        if (fileSize == 0L && resourceLength > 0)
        {
            fileSize = resourceLength;
        }
        creationTime = CoreHelpers.FromMacEpochSeconds(CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, Status)));
        Status += 4;
        lastModifiedTime = CoreHelpers.FromMacEpochSeconds(CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, Status)));
        Status += 4;
        Attributes = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, Status));
        Status += 4;
        Header = new RecordHeader(data, Status);
        Status += 16;
        Reserved = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, Status));
        Status += 2;
        DataFork = new ForkData(data, Status);
        Status += 12;
        ResourceFork = new ForkData(data, Status);
        Status += 12;
    }

    /// <summary>
    /// Returns the resource fork when the data fork's extents hold zero blocks. This choice uses
    /// block counts, while fileSize is set from the stored lengths.
    /// </summary>
    public ForkData GetActiveFork()
    {
        if (DataFork.GetTotalLength() == 0)
        {
            return ResourceFork;
        }
        return DataFork;
    }
}
