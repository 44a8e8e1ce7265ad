/*
 * Parses a 4-byte allocation range: a big-endian 16-bit starting block followed by a 16-bit block
 * count, both held as long.
 */
using App.Core;
using System;

namespace Ext4;

public class Extent
{
    public long StartBlock;

    public long BlockCount;

    public Extent(byte[] data, int offset)
    {
        StartBlock = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, offset));
        BlockCount = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, offset + 2));
    }
}
