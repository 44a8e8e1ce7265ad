/*
 * Parses one dnode from a byte array in a given byte order. The layout is a 64-byte fixed header,
 * then as many 128-byte block pointers as the header's count byte says, then a bonus buffer copied
 * out of the data. ConsumedBytes records how many bytes the whole record took.
 */
using System;
using System.Collections.Generic;
using App.Core;
using ObriRa.FileSystem.Zfs;

namespace Imaging
{
    public class DnodeRecord
    {
        public List<BlockPointer> BlockPointers = new List<BlockPointer>();

        public int ConsumedBytes;

        public ObjectType DnodeType;

        public int IndirectShift;

        public int Nlevels;

        public ObjectType BonusType;

        public Channel Checksum;

        public int Flags;

        public int BonusLength;

        public long UsedSpace;

        public long UsedBytes;

        public int Extra;

        public CoreHelpers.ByteOrder ByteOrder;

        public byte[] Bonus;

        /// <summary>
        /// From start: bytes 0 to 4 are type, indirect shift, level count, pointer count and bonus
        /// type; byte 5 is skipped; 6 is the checksum; 7 the flags. 16-bit values sit at 8 and 10,
        /// byte 12 follows, then 64-bit values at 16 and 24, and 32 skipped bytes reach 64. The
        /// copied bonus size comes from the value at 10, not from BonusLength.
        /// </summary>
        public DnodeRecord(byte[] data, int start, CoreHelpers.ByteOrder byteOrder)
        {
            ByteOrder = byteOrder;
            int offset = start;
            DnodeType = (ObjectType)data[offset++];
            IndirectShift = data[offset++];
            Nlevels = data[offset++];
            int blockPointerCount = data[offset++];
            BonusType = (ObjectType)data[offset++];
            offset++;
            Checksum = (Channel)data[offset++];
            Flags = data[offset++];
            BonusLength = CoreHelpers.ReadUInt16(data, offset, byteOrder);
            offset += 2;
            int bonusSize = CoreHelpers.ReadUInt16(data, offset, byteOrder);
            offset += 2;
            Extra = data[offset++];
            offset += 3;
            UsedSpace = (long)CoreHelpers.ReadUInt64(data, offset, byteOrder);
            offset += 8;
            UsedBytes = (long)CoreHelpers.ReadUInt64(data, offset, byteOrder);
            offset += 8;
            offset += 32;
            // With flag bit 0 clear, UsedBytes counts 512-byte units and is scaled here, so 8
            // becomes 4096.
            if ((Flags & 1) == 0)
            {
                UsedBytes *= 512L;
            }
            for (int i = 0; i < blockPointerCount; i++)
            {
                BlockPointers.Add(new BlockPointer(data, offset, byteOrder));
                offset += 128;
            }
            Bonus = new byte[bonusSize];
            Array.Copy(data, offset, Bonus, 0, bonusSize);
            offset += bonusSize;
            // Example: 3 block pointers and a 64-byte bonus give 64 + 3 × 128 + 64 = 512. If data
            // is too short, Array.Copy throws.
            ConsumedBytes = offset - start;
        }
    }
}
