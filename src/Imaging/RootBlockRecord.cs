/*
 * Decodes eleven consecutive 64-bit values, 88 bytes in all, from the start of a dnode's bonus
 * buffer in that dnode's byte order. The first is turned into CreationTime through
 * ZfsVolume.ToDateTime. The rest are stored as signed longs, so values of 2^63 and above read as
 * negative.
 */
using System;
using App.Core;
using FileSystems;

namespace Imaging
{
    public class RootBlockRecord
    {
        public DateTime CreationTime;

        public long Guid;

        public long Txg;

        public long CheckpointTxg;

        public long LabelCount;

        public long ByteCount;

        public long ErrorCount;

        public long Flags;

        public long HintCount;

        public long Seed;

        public long Tail;

        /// <summary>
        /// The bonus must hold at least 88 bytes, or these reads run past its end.
        /// </summary>
        public RootBlockRecord(DnodeRecord dnode)
        {
            byte[] bonus = dnode.Bonus;
            CoreHelpers.ByteOrder order = dnode.ByteOrder;
            int offset = 0;
            // Unlike DatasetRecord, the creation time here comes first, at offset 0, and every
            // later field shifts accordingly.
            ulong creationTime = CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            CreationTime = ZfsVolume.ToDateTime(creationTime);
            Guid = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            Txg = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            CheckpointTxg = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            LabelCount = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            ByteCount = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            ErrorCount = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            Flags = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            HintCount = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            Seed = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            Tail = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
        }
    }
}
