using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using App.Core;
using Archive;

namespace FileSystems
{
    // The other part of ExtentFileSystem (ReFS 3.x): the constructor, the object lookup and the
    // B+ tree node reader that the first part calls.
    public partial class ExtentFileSystem
    {
        /// <summary>
        /// Reads the boot sector, the superblock at cluster 30, the newest checkpoint, the container
        /// table (which maps virtual clusters to physical ones) and the object table, then lists the
        /// root directory (object 0x600).
        /// </summary>
        public ExtentFileSystem(DiskVolume volume, long offset)
            : base(volume, offset)
        {
            SetPartitionType(ObriRa.PartitionType.ReFS);
            entries = new List<EntryBase>();
            objectRecords = new Dictionary<long, ObjectRecord>();
            chunkOffsets = new Dictionary<long, long>();
            headerBytes = new byte[volume.GetSectorSize()];
            lock (volume)
            {
                volume.SeekTo(offset);
                volume.ReadBytes(headerBytes, 0, headerBytes.Length);
            }
            volumeName = CoreHelpers.TrimAtNull(Encoding.ASCII.GetString(headerBytes, 3, 8));
            blockCount = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(headerBytes, 24));
            uint bytesPerSector = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(headerBytes, 32));
            uint sectorsPerCluster = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(headerBytes, 36));
            majorVersion = headerBytes[40];
            minorVersion = headerBytes[41];
            long containerSize = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(headerBytes, 64));
            SetBlockSize((int)(bytesPerSector * sectorsPerCluster));
            // Until the container table is read, a block number is a physical cluster: every block
            // falls in chunk 0, which has no entry and so starts at 0.
            blocksPerChunk = long.MaxValue / 2;
            addressTable = new AddressTable(ReadBlocks(new long[] { 30 }), 0);
            byte[] checkpoint = null;
            foreach (long block in addressTable.Blocks)
            {
                byte[] page = ReadBlocks(new FileHeader(ReadBlocks(new long[] { block }), 0).Counters);
                long clock = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(page, 96));
                if (checkpoint == null || clock > checkpointId)
                {
                    checkpoint = page;
                    checkpointId = clock;
                    transactionId = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(page, 104));
                }
            }
            if (checkpoint == null)
            {
                throw new InvalidDataException();
            }
            // The checkpoint lists the roots of the tables: 0 is the object table, 7 the
            // container table.
            ObjectHeader tables = new ObjectHeader(checkpoint, 0);
            if (tables.Objects.Length > 7 && containerSize > 0)
            {
                NodePage<RecordBase> containers = new NodePage<RecordBase>(this, ReadBlocks(tables.Objects[7].Values), 80, null);
                foreach (RecordBase row in containers.Items)
                {
                    // Key: the container number; value: the container's first physical cluster at 0xA8.
                    long chunk = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(row.Data, 0));
                    chunkOffsets[chunk] = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(row.Payload, 168));
                }
                blocksPerChunk = containerSize / GetBlockSize();
            }
            objectMap = new NodePage<ObjectRecord>(this, ReadBlocks(tables.Objects[0].Values), 80, null);
            ObjectRecord root = FindObjectRecord(0x600);
            if (root != null)
            {
                ReadNode(root.Range, entries);
            }
        }

        /// <summary>
        /// The object table row of the object with the given ID, or null.
        /// </summary>
        private ObjectRecord FindObjectRecord(long id)
        {
            lock (objectRecords)
            {
                if (!objectRecords.TryGetValue(id, out ObjectRecord record))
                {
                    record = objectMap?.Items.Find(item => item.Number == id);
                    if (record != null)
                    {
                        objectRecords[id] = record;
                    }
                }
                return record;
            }
        }

        private partial class NodePage<T0>
        {
            /// <summary>
            /// Reads the node at offset: its root element (whose first 4 bytes are its size), then
            /// the node header (flags at 0x0D, the key table's offset and count at 0x10 and 0x14),
            /// then each row through the key table. The rows of a branch node point to child nodes,
            /// which are read in turn. A directory's rows that name a file or folder (key type
            /// 0x30) add an entry to children.
            /// </summary>
            public NodePage(ExtentFileSystem owner, byte[] data, int offset, List<EntryBase> children)
            {
                Raw = data;
                Items = new List<T0>();
                int header = offset + (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, offset));
                flags = data[header + 13];
                int keyTable = header + (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, header + 16));
                int keyCount = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, header + 20));
                for (int i = 0; i < keyCount; i++)
                {
                    int pos = header + (int)(CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, keyTable + i * 4)) & 0xFFFF);
                    if (IsReadOnly())
                    {
                        RecordBase link = new RecordBase(owner, data, pos);
                        NodePage<T0> child = new NodePage<T0>(owner, owner.ReadBlocks(new BlockRange(link.Payload, 0).Values), 80, children);
                        Items.AddRange(child.Items);
                    }
                    else if (typeof(T0) == typeof(ObjectRecord))
                    {
                        Items.Add((T0)(object)new ObjectRecord(owner, data, pos));
                    }
                    else if (typeof(T0) == typeof(NameRecord))
                    {
                        RecordBase row = new RecordBase(owner, data, pos);
                        if (row.Data.Length < 4 || (CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(row.Data, 0)) & 0xFFFF) != 0x30)
                        {
                            continue;
                        }
                        string name = Encoding.Unicode.GetString(row.Data, 4, row.Data.Length - 4);
                        Items.Add((T0)(object)new NameRecord { Number = row.Number, Kind = row.Kind, Data = row.Data, Payload = row.Payload, DisplayName = name });
                        if (children != null)
                        {
                            children.Add(ReadEntry(owner, row, name));
                        }
                    }
                    else
                    {
                        Items.Add((T0)new RecordBase(owner, data, pos));
                    }
                }
            }

            /// <summary>
            /// A folder's row (key flags 2) holds its object ID at 8, its times at 0x10, 0x18 and
            /// 0x28 and its attributes at 0x40. A file's row holds the file's own table: its root
            /// has the times at 0x28, 0x30 and 0x40, the attributes at 0x48 and the size at 0x68;
            /// its data attribute row (key type 0x80) holds a table of extents.
            /// </summary>
            private static FileEntry ReadEntry(ExtentFileSystem owner, RecordBase row, string name)
            {
                FileEntry entry = new FileEntry(owner);
                entry.entryName = name;
                entry.fullPath = name;
                entry.Label = name;
                byte[] value = row.Payload;
                bool folder = (CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(row.Data, 0)) >> 16) == 2;
                int times = folder ? 16 : 40;
                int attributes = folder ? 64 : 72;
                if (folder)
                {
                    entry.Id = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(value, 8));
                }
                try
                {
                    entry.creationTime = DateTime.FromFileTimeUtc((long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(value, times)));
                    entry.lastModifiedTime = DateTime.FromFileTimeUtc((long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(value, times + 8)));
                    entry.lastAccessTime = DateTime.FromFileTimeUtc((long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(value, times + 24)));
                }
                catch
                {
                }
                entry.Attributes = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(value, attributes));
                if (folder)
                {
                    return entry;
                }
                try
                {
                    entry.fileSize = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(value, 104));
                    entry.Extents = new List<ExtentEntry>();
                    foreach (RecordBase attribute in new NodePage<RecordBase>(owner, value, 0, null).Items)
                    {
                        if (attribute.Data.Length >= 4 && CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(attribute.Data, 0)) == 0x80)
                        {
                            foreach (RecordBase extent in new NodePage<RecordBase>(owner, attribute.Payload, 0, null).Items)
                            {
                                entry.Extents.Add(new ExtentEntry(extent.Payload, 0));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    CoreHelpers.LogException(ex);
                }
                return entry;
            }
        }
    }
}
