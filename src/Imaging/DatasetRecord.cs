/*
 * Decodes a dataset record from a dnode's bonus buffer. Sixteen 64-bit values are read back to
 * back in the dnode's byte order: the seventh is converted to a DateTime by ZfsVolume.ToDateTime
 * and the sixteenth is treated as a flag. A BlockPointer is then parsed at offset 128.
 */
using System;
using App.Core;
using FileSystems;

namespace Imaging
{
    public class DatasetRecord
    {
        public long DirectoryId;

        public long RootId;

        public long UsedBytes;

        public long ReferencedBytes;

        public long CompressedBytes;

        public long UncompressedBytes;

        public DateTime CreationTime;

        public long SnapshotCount;

        public long CloneCount;

        public long CreationTxg;

        public long UserRefCount;

        public long QuotaBytes;

        public long ReservationBytes;

        public long LastBlockSize;

        public long SpaceLimit;

        public bool IsEncrypted;

        public BlockPointer RootPointer;

        /// <summary>
        /// The bonus must hold 128 bytes plus whatever BlockPointer reads. The ulong-to-long casts
        /// are unchecked by default, so values of 2^63 and above come out negative.
        /// </summary>
        public DatasetRecord(DnodeRecord dnode)
        {
            byte[] bonus = dnode.Bonus;
            CoreHelpers.ByteOrder order = dnode.ByteOrder;
            int offset = 0;
            DirectoryId = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            RootId = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            UsedBytes = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            ReferencedBytes = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            CompressedBytes = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            UncompressedBytes = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            // The creation time sits at offset 48, between the uncompressed byte count and the
            // snapshot count.
            ulong creationTime = CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            CreationTime = ZfsVolume.ToDateTime(creationTime);
            SnapshotCount = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            CloneCount = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            CreationTxg = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            UserRefCount = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            QuotaBytes = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            ReservationBytes = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            LastBlockSize = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            SpaceLimit = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            // Any nonzero 64-bit value at offset 120 sets IsEncrypted.
            IsEncrypted = CoreHelpers.ReadUInt64(bonus, offset, order) != 0;
            offset += 8;
            RootPointer = new BlockPointer(bonus, offset, order);
        }
    }
}
