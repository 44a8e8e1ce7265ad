/*
 * Parses a 16-byte block: a signed offset pair, 4 skipped bytes, a 16-bit index, 2 skipped bytes
 * and a 32-bit size. The skips keep the cursor aligned, so Size is read at byte 12.
 */
using App.Core;
using FileSystems;
using System;

namespace Ext4;

public class ItemPosition
{
    public PartitionTableBase.Pair Offset;

    public ushort Index;

    public int Size;

    public ItemPosition(byte[] data, int offset)
    {
        int pos = offset;
        Offset.Low = (short)CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
        Offset.High = (short)CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
        pos += 4;
        Index = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
        pos += 2;
        Size = (int)CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos));
        pos += 4;
    }
}
