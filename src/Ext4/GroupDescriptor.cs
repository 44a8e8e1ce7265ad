using App.Core;
using System;

namespace Ext4;

/// <summary>
/// An ext4 block group descriptor (little-endian), of which only the inode table's first block is
/// kept. The descriptor is 32 bytes, or 64 with the 64-bit feature, which adds the high half.
/// </summary>
public class GroupDescriptor
{
    public long InodeTable;

    public GroupDescriptor(byte[] data, int offset)
    {
        InodeTable = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, offset + 8));
        if (data.Length - offset >= 64)
        {
            InodeTable |= (long)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, offset + 40)) << 32;
        }
    }
}
