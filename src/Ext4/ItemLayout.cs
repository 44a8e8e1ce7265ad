/*
 * Parses a 16-byte folder layout block of eight big-endian 16-bit values: four signed bounds, an
 * unsigned index, a signed offset pair and an unsigned depth. FolderEntry reads it right after the
 * folder's Attributes, and WriteDetails prints the bounds, the offset and the index.
 */
using App.Core;
using FileSystems;
using System;

namespace Ext4;

public class ItemLayout
{
    public PartitionTableBase.Geometry2 Bounds;

    public ushort Index;

    public PartitionTableBase.Pair Offset;

    public ushort Depth;

    public ItemLayout(byte[] data, int offset)
    {
        int pos = offset;
        // The short casts make values of 0x8000 and above negative; for example, 0xFFFE becomes
        // -2.
        Bounds.Head = (short)CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
        Bounds.Sector = (short)CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
        Bounds.Cylinder = (short)CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
        Bounds.Extra = (short)CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
        Index = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
        Offset.Low = (short)CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
        Offset.High = (short)CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
        Depth = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
    }
}
