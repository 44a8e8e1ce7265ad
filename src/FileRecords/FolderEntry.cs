/*
 * Parses a folder record from a catalog leaf: kind, a 16-bit count stored in Length, the folder ID
 * in StartOffset, three Mac-epoch values, then the layout and position blocks. LoadChildren uses
 * the folder ID as the parent ID when listing the folder.
 */
using App.Core;
using Ext4;
using System;
using Views;

namespace FileRecords;

public class FolderEntry : CatalogEntry
{
    public FolderEntry(PartitionScanner owner, byte[] data, int offset)
        : base(owner)
    {
        Status = offset;
        Kind = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, Status));
        Status += 2;
        Length = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, Status));
        Status += 2;
        StartOffset = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, Status));
        Status += 4;
        creationTime = CoreHelpers.FromMacEpochSeconds(CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, Status)));
        Status += 4;
        lastModifiedTime = CoreHelpers.FromMacEpochSeconds(CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, Status)));
        Status += 4;
        Attributes = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, Status));
        Status += 4;
        Layout = new ItemLayout(data, Status);
        Status += 16;
        Position = new ItemPosition(data, Status);
        Status += 16;
        // The last 16 bytes are only skipped; BTreeRecord requires the 52 bytes actually read.
        Status += 16;
    }
}
