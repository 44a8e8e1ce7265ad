/*
 * Reads a volume whose metadata is stored as fixed-layout little-endian structures. Small parser
 * classes decode byte buffers at given offsets, records are split into a Data part and a Payload
 * part, and FileEntry objects expose files and directories through the PartitionScanner overrides.
 * Block numbers become byte offsets through the chunk lookup in GetBlockOffset, which the read
 * paths here use, and each seek-and-read on the shared volume holds a lock on it. Directory
 * contents are loaded on demand: PrepareEntry looks up a container's object record and hands its
 * block range and child list to ReadNode. File data comes either from inline Content or from
 * extents copied in list order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using App.Core;
using Archive;
using Strings = AppResources.Strings;

namespace FileSystems
{
    public partial class ExtentFileSystem : PartitionScanner
    {
        /// <summary>
        /// Parses an object header. It skips 84 bytes, reads 16-bit Major and Minor numbers, reads
        /// and discards two 32-bit values, skips 48 more bytes and then reads an entry count. Each
        /// 4-byte entry is an offset from the header start to a 32-byte BlockRange.
        /// </summary>
        private class ObjectHeader
        {
            public int Major;

            public int Minor;

            public BlockRange[] Objects;

            public ObjectHeader(byte[] data, int offset)
            {
                int pos = offset;
                pos += 80;
                pos += 4;
                Major = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
                pos += 2;
                Minor = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
                pos += 2;
                CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
                pos += 4;
                CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
                pos += 4;
                pos += 48;
                int count = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
                pos += 4;
                // From version 3.12 on, a 32-bit table offset follows the count, and the entry
                // table is read from that position instead of directly after the count.
                if (Major == 3 && Minor >= 12)
                {
                    uint tableOffset = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
                    pos += 4;
                    pos = (int)tableOffset;
                }
                // Rejects a table that starts outside the buffer or whose 4-byte entries would run
                // past its end. For example, with a 4096-byte buffer and pos 200, at most
                // (4096-200)/4 = 974 entries pass. Dividing the space rather than multiplying
                // count by 4 keeps the check free of int overflow.
                if (pos < 0 || pos > data.Length || count < 0 || count > (data.Length - pos) / 4)
                {
                    throw new InvalidDataException();
                }
                Objects = new BlockRange[count];
                for (int i = 0; i < count; i++)
                {
                    int entryOffset = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
                    pos += 4;
                    // Entry offsets are relative to the header start (offset), not to the table
                    // position.
                    Objects[i] = new BlockRange(data, offset + entryOffset);
                }
            }
        }

        /// <summary>
        /// Parses an address table. It skips 112 bytes, then reads a table offset relative to the
        /// header start and an entry count, followed by two 32-bit values that are discarded. The
        /// table holds count 64-bit block numbers.
        /// </summary>
        private class AddressTable
        {
            public long[] Blocks;

            public long TotalBlocks;

            public AddressTable(byte[] data, int offset)
            {
                int pos = offset;
                pos += 80;
                pos += 16;
                pos += 8;
                pos += 8;
                int tableOffset = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
                pos += 4;
                int count = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
                pos += 4;
                CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
                pos += 4;
                CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
                pos += 4;
                // The table offset must land inside the buffer, measured from offset, and the
                // count of 8-byte entries must fit in what remains after it, so the loop cannot
                // read past the end.
                if (tableOffset < 0 || tableOffset > data.Length - offset)
                {
                    throw new InvalidDataException();
                }
                pos = offset + tableOffset;
                if (count < 0 || count > (data.Length - pos) / 8)
                {
                    throw new InvalidDataException();
                }
                Blocks = new long[count];
                for (int i = 0; i < count; i++)
                {
                    Blocks[i] = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, pos));
                    pos += 8;
                }
            }
        }

        /// <summary>
        /// Four consecutive little-endian 64-bit block numbers, 32 bytes in all. ReadBlocks treats
        /// a zero among them as the end of the list.
        /// </summary>
        private class BlockRange
        {
            public long[] Values = new long[4];

            public BlockRange(byte[] data, int offset)
            {
                int pos = offset;
                for (int i = 0; i < Values.Length; i++)
                {
                    Values[i] = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, pos));
                    pos += 8;
                }
            }
        }

        /// <summary>
        /// Common record layout. After a discarded 32-bit value, a header of 16-bit fields gives
        /// the offset and length of a Data part, a Kind code, and the offset and length of a
        /// Payload part; both offsets are relative to the record start.
        /// </summary>
        private class RecordBase
        {
            public long Number;

            public int Kind;

            public byte[] Data = Array.Empty<byte>();

            public byte[] Payload;

            protected int DataOffset;

            protected int DataLength;

            protected int PayloadOffset;

            protected int PayloadLength;

            /// <summary>
            /// Used by records built from other layouts, such as ExtentEntry, so that Data and
            /// Payload are empty arrays rather than null.
            /// </summary>
            public RecordBase()
            {
                Data = Array.Empty<byte>();
                Payload = Array.Empty<byte>();
            }

            public RecordBase(ExtentFileSystem owner, byte[] data, int offset)
            {
                int pos = offset;
                CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
                pos += 4;
                DataOffset = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
                pos += 2;
                DataLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
                pos += 2;
                Kind = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
                pos += 2;
                PayloadOffset = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
                pos += 2;
                PayloadLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
                pos += 2;
                pos = offset + DataOffset;
                // A zero DataLength leaves Data as the empty array from the field initializer.
                if (DataLength > 0)
                {
                    Data = new byte[DataLength];
                    Array.Copy(data, pos, Data, 0, DataLength);
                }
                // Number is decoded only for Data lengths of 1, 2, 4 or 8; any other length leaves
                // it at 0 for derived records to set. Example: a 2-byte Data of 0x34 0x12 gives
                // Number 0x1234.
                if (DataLength == 1)
                {
                    Number = Data[0];
                }
                else if (DataLength == 2)
                {
                    Number = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(Data, 0));
                }
                else if (DataLength == 4)
                {
                    Number = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(Data, 0));
                }
                else if (DataLength == 8)
                {
                    Number = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(Data, 0));
                }
                pos = offset + PayloadOffset;
                // Payload is always allocated, so a PayloadLength of 0 yields an empty array
                // rather than null.
                Payload = new byte[PayloadLength];
                Array.Copy(data, pos, Payload, 0, PayloadLength);
            }
        }

        /// <summary>
        /// Reads from the original buffer at the Data position, not from the copied Data array. A
        /// Data part under 12 bytes leaves both reference and Length at 0.
        /// </summary>
        private class SizeRecord : RecordBase
        {
            private long reference;

            public long Length;

            public SizeRecord(ExtentFileSystem owner, byte[] data, int offset)
                : base(owner, data, offset)
            {
                int pos = offset + DataOffset;
                if (DataLength >= 12)
                {
                    reference = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, pos));
                    pos += 8;
                    // For major version 3 with a minor below 7, the length is a 32-bit value right
                    // after the 8-byte reference. Otherwise 4 bytes are skipped and a 16-bit
                    // length is read at Data offset 12.
                    if (owner.majorVersion == 3 && owner.minorVersion < 7)
                    {
                        Length = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
                        pos += 4;
                    }
                    else
                    {
                        pos += 4;
                        Length = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
                        pos += 2;
                    }
                }
            }
        }

        /// <summary>
        /// A 64-byte block header: a 4-byte ASCII signature cut at the first null, 28 skipped
        /// bytes, then four 64-bit counters. ReadNode checks Signature to decide whether a block is
        /// a node.
        /// </summary>
        private class FileHeader
        {
            public string Signature;

            public long[] Counters = new long[4];

            public FileHeader(byte[] data, int offset)
            {
                int pos = offset;
                Signature = CoreHelpers.TrimAtNull(Encoding.ASCII.GetString(data, pos, 4));
                pos += 4;
                pos += 28;
                for (int i = 0; i < Counters.Length; i++)
                {
                    Counters[i] = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, pos));
                    pos += 8;
                }
            }
        }

        /// <summary>
        /// Holds a single little-endian 64-bit value read at the given offset.
        /// </summary>
        private class Link
        {
            public long Value;

            public Link(byte[] data, int offset)
            {
                int pos = offset;
                Value = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, pos));
                pos += 8;
            }
        }

        private class ObjectRecord : RecordBase
        {
            public BlockRange Range;

            public ObjectRecord(ExtentFileSystem owner, byte[] data, int offset)
                : base(owner, data, offset)
            {
                int pos = offset + DataOffset;
                // With a 16-byte Data part, Number is taken from its second 8 bytes (Data offsets
                // 8 to 15). Any other length is logged, and Number stays as the base constructor
                // left it.
                if (DataLength == 16)
                {
                    Number = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, pos + 8));
                }
                else
                {
                    CoreHelpers.Log(Strings.ace() + DataLength);
                }
                // The block range sits at Payload offset 32, so the payload must hold at least 64
                // bytes or BitConverter throws.
                Range = new BlockRange(Payload, 32);
            }
        }

        private class TimeStamps : RecordBase
        {
            public long Created;

            public long Modified;

            public long Accessed;

            public TimeStamps(ExtentFileSystem owner, byte[] data, int offset)
                : base(owner, data, offset)
            {
                // Created comes from the first 8 bytes of Data, so Data needs at least 8 bytes.
                // Modified and Accessed are the last 16 bytes of Payload, located from its end so
                // that payloads of any length of 16 or more work.
                int pos = 0;
                Created = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(Data, pos));
                pos += 8;
                pos = Payload.Length - 16;
                Modified = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(Payload, pos));
                pos += 8;
                Accessed = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(Payload, pos));
                pos += 8;
            }

            public override string ToString()
            {
                // Formats all three values with the same resource format string, joined by a
                // resource separator.
                return Created.ToString(Strings.ae()) + Strings.acE() + Modified.ToString(Strings.ae()) + Strings.acE() + Accessed.ToString(Strings.ae());
            }
        }

        private class NameRecord : RecordBase
        {
            private readonly int nameLength;

            private readonly int nameFlags;

            public string DisplayName;

            private readonly string shortName;

            /// <summary>
            /// The name header sits at fixed record offsets: a 16-bit byte length at 20 and a
            /// 16-bit name offset at 24; the values at 22 and 26 are read and discarded. The
            /// UTF-16LE name starts 32 bytes into the record plus that offset. The length counts
            /// bytes, so 10 gives a 5-character name.
            /// </summary>
            private static string ReadName(byte[] data, int offset)
            {
                try
                {
                    int length = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, offset + 20));
                    CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, offset + 22));
                    int nameOffset = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, offset + 24));
                    CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, offset + 26));
                    return Encoding.Unicode.GetString(data, offset + 32 + nameOffset, length);
                }
                catch
                {
                }
                // Any failure, such as an offset or length running past the buffer, yields null
                // instead of an exception.
                return null;
            }
        }

        /// <summary>
        /// When Content is set, WriteContent writes it and ignores Extents. Attribute bit
        /// 0x10000000 marks a container and bit 0x400 a link.
        /// </summary>
        private class FileEntry : EntryBase
        {
            public int Attributes;

            public long Id;

            public string Label;

            public List<ExtentEntry> Extents;

            public byte[] Content;

            public FileEntry(ExtentFileSystem owner)
                : base(owner)
            {
            }
        }

        /// <summary>
        /// A 24-byte extent: start block, a 64-bit offset, 4 skipped bytes, then a 32-bit block
        /// count. It uses the parameterless base constructor, so Data and Payload are empty arrays.
        /// </summary>
        private class ExtentEntry : RecordBase
        {
            public long Block;

            public long Count;

            public long Offset;

            public ExtentEntry(byte[] data, int offset)
            {
                int pos = offset;
                Block = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, pos));
                pos += 8;
                Offset = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, pos));
                pos += 8;
                pos += 4;
                Count = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
                pos += 4;
            }
        }

        private partial class NodePage<T0> where T0 : RecordBase
        {
            public List<T0> Items;

            public byte[] Raw;

            private int flags;

            public bool IsReadOnly()
            {
                return (flags & 1) != 0;
            }

            public bool IsHidden()
            {
                return (flags & 4) != 0;
            }
        }

        /// <summary>
        /// Multicast delegate that SetProgressHandler extends without taking a lock.
        /// </summary>
        private ProgressHandler progressHandler;

        private readonly byte[] headerBytes;

        private readonly long blockCount;

        private readonly string volumeName;

        private readonly byte majorVersion;

        private readonly byte minorVersion;

        private readonly long checkpointId;

        private long transactionId;

        private readonly List<EntryBase> entries;

        private NodePage<ObjectRecord> objectMap;

        private readonly Dictionary<long, ObjectRecord> objectRecords;

        /// <summary>
        /// Divisor in GetBlockOffset, so it must be non-zero before any block is read.
        /// </summary>
        private long blocksPerChunk;

        /// <summary>
        /// Maps a chunk index to a block number that is added to a block's position within that
        /// chunk. A chunk with no entry uses 0.
        /// </summary>
        private readonly Dictionary<long, long> chunkOffsets;

        private readonly AddressTable addressTable;

        /// <summary>
        /// Adds a handler without a lock. It combines the new handler with the value last read and
        /// swaps only if the field still holds that value, retrying when another thread changed it
        /// in between, so no handler is lost.
        /// </summary>
        public override void SetProgressHandler(ProgressHandler handler)
        {
            ProgressHandler current = progressHandler;
            ProgressHandler previous;
            do
            {
                previous = current;
                ProgressHandler combined = (ProgressHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref progressHandler, combined, previous);
            }
            while ((object)current != previous);
        }

        /// <summary>
        /// Splits the block number into a chunk index and a position within the chunk, adds the
        /// chunk's mapped start, and scales by block size past the partition start. Example: with
        /// 16 blocks per chunk, block 37 is chunk 2, remainder 5; if chunk 2 maps to 100, the
        /// result is start + 105 * block size.
        /// </summary>
        private long GetBlockOffset(long block)
        {
            long remainder = block % blocksPerChunk;
            long chunk = block / blocksPerChunk;
            chunkOffsets.TryGetValue(chunk, out var chunkStart);
            return GetStartOffset() + (remainder + chunkStart) * GetBlockSize();
        }

        private void ReadBlock(long block, byte[] buffer)
        {
            // Holding the lock keeps the seek and the read together when other threads use the
            // same volume.
            lock (GetVolume())
            {
                GetVolume().SeekTo(GetBlockOffset(block));
                GetVolume().ReadBytes(buffer, 0, GetBlockSize());
            }
        }

        private byte[] ReadBlocks(long[] blocks)
        {
            byte[] buffer = new byte[blocks.Length * GetBlockSize()];
            lock (GetVolume())
            {
                for (int i = 0; i < blocks.Length; i++)
                {
                    // A zero block number ends the list. The rest of the buffer stays zero-filled,
                    // so the returned array is always blocks.Length blocks long.
                    if (blocks[i] == 0L)
                    {
                        break;
                    }
                    GetVolume().SeekTo(GetBlockOffset(blocks[i]));
                    GetVolume().ReadBytes(buffer, i * GetBlockSize(), GetBlockSize());
                }
            }
            return buffer;
        }

        /// <summary>
        /// Reads the node's blocks and checks the header signature, then builds a node page from
        /// offset 80 with the caller's child list. A wrong signature is logged and gives null.
        /// </summary>
        private NodePage<NameRecord> ReadNode(BlockRange range, List<EntryBase> children)
        {
            byte[] block = ReadBlocks(range.Values);
            FileHeader header = new FileHeader(block, 0);
            if (header.Signature != Strings.wX())
            {
                CoreHelpers.Log(Strings.wx());
                return null;
            }
            return new NodePage<NameRecord>(this, block, 80, children);
        }

        public override List<EntryBase> ListEntries()
        {
            return entries;
        }

        /// <summary>
        /// Loads a container's children on demand. Non-containers, and containers that already have
        /// children, return at once, so repeated calls read the disk only once. An existing empty
        /// list is reused.
        /// </summary>
        public override void PrepareEntry(EntryBase entry)
        {
            FileEntry file = (FileEntry)entry;
            if (!IsContainer(file) || (file.children != null && file.children.Count > 0))
            {
                return;
            }
            if (file.children == null)
            {
                file.children = new List<EntryBase>();
            }
            // The returned node page is not kept; the caller sees only the child list passed to
            // ReadNode. A missing object record leaves the list empty.
            ObjectRecord record = FindObjectRecord(file.Id);
            if (record != null)
            {
                ReadNode(record.Range, file.children);
            }
        }

        public override long GetLength()
        {
            // The size is blockCount times the volume's sector size, not the block size.
            return blockCount * GetVolume().GetSectorSize();
        }

        public override void AddReportFields(InfoReport report)
        {
            base.AddReportFields(report);
            report.AddItem(Strings.Ft(), volumeName);
            report.AddItem(Strings.wY(), blockCount, true);
            report.AddItem(Strings.wy(), GetBlockSize(), true);
            report.AddItem(Strings.wZ(), majorVersion, true);
            report.AddItem(Strings.wz(), minorVersion, true);
            report.AddItem(Strings.XA(), checkpointId, true);
            report.AddItem(Strings.Xa(), transactionId, true);
            // Each address-table block is added as its own report item under the same label.
            if (addressTable != null)
            {
                report.AddItem(Strings.XB(), addressTable.TotalBlocks, true);
                for (int i = 0; i < addressTable.Blocks.Length; i++)
                {
                    report.AddItem(Strings.Xb(), addressTable.Blocks[i], true);
                }
            }
        }

        public override void WriteDetails(EntryBase entry, InfoReport report)
        {
            FileEntry file = (FileEntry)entry;
            report.AddItem(Strings.fN(), file.Attributes, true);
            report.AddItem(Strings.XC(), file.Id, true);
            if (file.Extents != null)
            {
                // For each extent, reports its block, its byte offset as mapped by GetBlockOffset,
                // and its block count.
                foreach (ExtentEntry item in file.Extents)
                {
                    report.AddItem(Strings.Xc(), item.Block, true);
                    report.AddItem(Strings.XD(), GetBlockOffset(item.Block), true);
                    report.AddItem(Strings.ff(), item.Count, true);
                }
            }
        }

        public override void WriteContent(EntryBase entry, Stream output, ulong maxLength)
        {
            FileEntry file = (FileEntry)entry;
            long remaining = 0L;
            // Inline content takes precedence and is written directly, cut to maxLength when
            // maxLength is non-zero; 0 means no limit.
            if (file.Content != null)
            {
                remaining = file.Content.Length;
                if (maxLength > 0 && remaining > (long)maxLength)
                {
                    remaining = (long)maxLength;
                }
                output.Write(file.Content, 0, (int)remaining);
                return;
            }
            if (file.Extents == null)
            {
                return;
            }
            // The total is the sum of extent block counts times block size, then capped by
            // fileSize and maxLength. Example: extents of 3 and 2 blocks at 4096 bytes give 20480,
            // capped to 18000 for an 18000-byte file.
            for (int i = 0; i < file.Extents.Count; i++)
            {
                if (file.Extents[i].Count > 0)
                {
                    remaining += file.Extents[i].Count * GetBlockSize();
                }
            }
            if (remaining > file.fileSize)
            {
                remaining = file.fileSize;
            }
            if (maxLength > 0 && remaining > (long)maxLength)
            {
                remaining = (long)maxLength;
            }
            // Extents are copied in list order, each cut to what remains. Continuing the example,
            // the first extent copies 12288 bytes and the second 5712, and then the loop stops.
            lock (GetVolume())
            {
                for (int j = 0; j < file.Extents.Count; j++)
                {
                    long position = GetBlockOffset(file.Extents[j].Block);
                    GetVolume().SeekTo(position);
                    long chunkLength = file.Extents[j].Count * GetBlockSize();
                    if (chunkLength > remaining)
                    {
                        chunkLength = remaining;
                    }
                    GetVolume().CopyTo2(output, chunkLength);
                    remaining -= chunkLength;
                    if (remaining <= 0)
                    {
                        break;
                    }
                }
            }
            output.Flush();
        }

        public override string GetEntryPath(EntryBase entry)
        {
            return ((FileEntry)entry).fullPath;
        }

        /// <summary>
        /// Byte offset of the first extent, or 0 for inline content or an entry with no extents.
        /// </summary>
        public override long GetDataOffset(EntryBase entry)
        {
            FileEntry file = (FileEntry)entry;
            if (file.Extents != null && file.Extents.Count > 0)
            {
                return GetBlockOffset(file.Extents[0].Block);
            }
            return 0L;
        }

        public override bool IsContainer(EntryBase entry)
        {
            return (((FileEntry)entry).Attributes & 0x10000000) != 0;
        }

        /// <summary>
        /// A null entry is reported as not a link instead of being cast.
        /// </summary>
        public override bool IsLink(EntryBase entry)
        {
            if (entry != null)
            {
                return (((FileEntry)entry).Attributes & 0x400) != 0;
            }
            return false;
        }

        /// <summary>
        /// Falls back to a resource string when the entry has no label.
        /// </summary>
        public override string GetDisplayName(EntryBase entry)
        {
            return ((FileEntry)entry).Label ?? Strings.l();
        }
    }
}
