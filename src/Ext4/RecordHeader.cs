/*
 * Parses a 16-byte block, taking a 16-bit permissions value at byte 8 and a 32-bit owner ID at
 * byte 12. The other bytes are skipped.
 */
using App.Core;
using System;

namespace Ext4;

public class RecordHeader
{
    public ushort Permissions;

    public int OwnerId;

    public RecordHeader(byte[] data, int offset)
    {
        int pos = offset;
        pos += 8;
        Permissions = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
        pos += 2;
        OwnerId = (int)CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos));
        pos += 4;
    }
}
