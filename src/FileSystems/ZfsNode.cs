using System;
using App.Core;
using Archive;
using Imaging;

namespace FileSystems
{
    /// <summary>
    /// A file or folder of a ZFS dataset: its dnode, and the fields of the znode held in the
    /// dnode's bonus buffer (znode_phys layout).
    /// </summary>
    public class ZfsNode : EntryBase
    {
        public DnodeRecord Dnode;

        public long ObjectId;

        public string LinkTarget;

        public byte[] RawData;

        public long Generation;

        public long Mode;

        public long ParentId;

        public long LinkCount;

        public long XattrId;

        public long DeviceId;

        public long Flags;

        public long OwnerId;

        public DateTime CreatedTime => creationTime;

        public DateTime ModifiedTime => lastModifiedTime;

        public DateTime AccessedTime => lastAccessTime;

        public long DataSize => fileSize;

        public ZfsNode(ZfsVolume volume, DnodeRecord dnode, long objectId) : base(volume)
        {
            Dnode = dnode;
            ObjectId = objectId;
            byte[] bonus = dnode.Bonus;
            CoreHelpers.ByteOrder order = dnode.ByteOrder;
            int offset = 0;
            lastAccessTime = ZfsVolume.ToDateTime(CoreHelpers.ReadUInt64(bonus, offset, order));
            offset += 16;
            lastModifiedTime = ZfsVolume.ToDateTime(CoreHelpers.ReadUInt64(bonus, offset, order));
            offset += 16;
            offset += 16;
            creationTime = ZfsVolume.ToDateTime(CoreHelpers.ReadUInt64(bonus, offset, order));
            offset += 16;
            Generation = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            Mode = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            fileSize = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            ParentId = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            LinkCount = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            XattrId = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            DeviceId = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            Flags = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;
            OwnerId = (long)CoreHelpers.ReadUInt64(bonus, offset, order);
            offset += 8;

            // A short symlink target is kept in the bonus buffer, right after the 264-byte znode.
            if ((Mode >> 12 & 0xF) == 0xA && bonus.Length >= 264 + fileSize)
            {
                RawData = new byte[fileSize];
                Array.Copy(bonus, 264, RawData, 0, fileSize);
            }
        }

        /// <summary>The object number: the object browser selects this row for the entry.</summary>
        public long GetAllocatedSize()
        {
            return ObjectId;
        }
    }
}
