/*
 * Decodes fixed-layout binary records from byte arrays, each through a static Read that starts at
 * a given offset and steps forward by fixed field widths. RecordKey is the 17-byte prefix that
 * IndexEntry and BlockHeader read first, before their own fields. ArchiveHeader reads a 48-byte
 * fixed part followed by EntryCount ChunkEntry records of 32 bytes each. The buffer must hold the
 * whole layout from the offset on.
 */
using System;
using App.Core;

namespace App.Dialogs
{
    public struct RecordKey
    {
        public long Timestamp; //8
        public Tag Type; //1
        public long Sequence; //8

        /// <summary>
        /// Timestamp sits at 0, the one-byte Type at 8 and Sequence at 9, for 17 bytes. Each 64-bit
        /// value goes through CoreHelpers.ToLittleEndianUInt64 and is then cast to a signed long.
        /// </summary>
        public static RecordKey Read(byte[] bytes, int offset = 0)
        {
            RecordKey k = new RecordKey();
            k.Timestamp = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(bytes, offset));
            k.Type = (Tag)bytes[offset + 8];
            k.Sequence = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(bytes, offset + 9));
            return k;
        }

        /// <summary>
        /// Orders by Timestamp, then by Type as a raw byte, then by Sequence, and returns a
        /// negative, zero or positive value. For example, keys (5, 2, 1) and (5, 1, 9) tie on
        /// Timestamp, so the first sorts after the second because 2 &gt; 1, and Sequence is never
        /// compared.
        /// </summary>
        public int Compare(RecordKey other)
        {
            if (Timestamp != other.Timestamp)
                return Timestamp.CompareTo(other.Timestamp);
            if (Type != other.Type)
                return ((byte)Type).CompareTo((byte)other.Type);
            return Sequence.CompareTo(other.Sequence);
        }
    }

    public struct VolumeHeader
    {
        public byte[] Digest; //32
        public Guid Id; //16
        public Int64 CreatedAt;
        public Int64 UpdatedAt;
        public byte[] Salt; //16
        public Int64 Size;
        public Int64 Offset;
        public UInt32 Flags;
        public byte Version;

        /// <summary>
        /// Reads 101 bytes in this order: Digest (32), Id (16), CreatedAt, UpdatedAt, Salt (16),
        /// Size, Offset, Flags (4), and Version as the byte at offset + 100. Digest and Salt are
        /// copied into new arrays, so they do not share storage with the source buffer.
        /// </summary>
        public static VolumeHeader Read(byte[] bytes, int offset = 0)
        {
            VolumeHeader e = new VolumeHeader();
            int off = offset;
            e.Digest = new byte[32];
            Array.Copy(bytes, off, e.Digest, 0, 32);
            off = off + 32;
            e.Id = CoreHelpers.ReadGuid(bytes, off);
            off = off + 16;
            e.CreatedAt = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(bytes, off));
            off = off + 8;
            e.UpdatedAt = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(bytes, off));
            off = off + 8;
            e.Salt = new byte[16];
            Array.Copy(bytes, off, e.Salt, 0, 16);
            off = off + 16;
            e.Size = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(bytes, off));
            off = off + 8;
            e.Offset = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(bytes, off));
            off = off + 8;
            e.Flags = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bytes, off));
            off = off + 4;
            e.Version = bytes[off];
            return e;
        }
    }

    public struct IndexEntry
    {
        public RecordKey Key; //17
        public long Position; //8
        public long Length; //8
        /// <summary>
        /// Spans 33 bytes: the 17-byte key, then Position at offset + 17 and Length at offset + 25.
        /// </summary>
        public static IndexEntry Read(byte[] bytes, int offset)
        {
            IndexEntry e = new IndexEntry();
            e.Key = RecordKey.Read(bytes, offset);
            e.Position = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(bytes, offset + 17));
            e.Length = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(bytes, offset + 25));
            return e;
        }
    }

    public class BlockHeader 
    {
        public RecordKey Key;
        public uint Checksum;
        public uint Size;
        public byte[] Payload;
        /// <summary>
        /// Reads only 25 header bytes: the key, then Checksum at offset + 17 and Size at offset +
        /// 21. Payload is left null here.
        /// </summary>
        public static BlockHeader Read(byte[] bytes, int offset)
        {
            BlockHeader d = new BlockHeader();
            d.Key = RecordKey.Read(bytes, offset);
            d.Checksum = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bytes, offset + 17));
            d.Size = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bytes, offset + 21));
            d.Payload = null;
            return d;
        }
    }

    public struct ArchiveHeader 
    {
        public long FirstId; //8
        public long LastId; //8
        public long Created; //8
        public long Modified; //8
        public int Version; //4
        public int Flags; //4
        public int Reserved; //4
        public short EntryCount; //2
        public short Padding; //2
        public ChunkEntry[] Entries;
        /// <summary>
        /// Always starts at index 0 and reads with BitConverter alone, without the CoreHelpers
        /// conversion, so its fields come out in the machine's byte order.
        /// </summary>
        public static ArchiveHeader Read(byte[] bytes)
        {
            int offset = 0;
            ArchiveHeader f = new ArchiveHeader();
            f.FirstId = BitConverter.ToInt64(bytes, offset);
            f.LastId = BitConverter.ToInt64(bytes, offset + 8);
            f.Created = BitConverter.ToInt64(bytes, offset + 16);
            f.Modified = BitConverter.ToInt64(bytes, offset + 24);
            f.Version = BitConverter.ToInt32(bytes, offset + 32);
            f.Flags = BitConverter.ToInt32(bytes, offset + 36);
            f.Reserved = BitConverter.ToInt32(bytes, offset + 40);
            f.EntryCount = BitConverter.ToInt16(bytes, offset + 44);
            f.Padding = BitConverter.ToInt16(bytes, offset + 46);
            // Entries follow the 48-byte fixed part. With EntryCount 3 they fill bytes 48 to 143,
            // so the buffer needs at least 144 bytes. A negative EntryCount makes the array
            // allocation throw.
            offset = 48;
            f.Entries = new ChunkEntry[f.EntryCount];
            for (int i=0; i< f.EntryCount; i++)
            {
                f.Entries[i] = ChunkEntry.Read(bytes, offset); 
                offset = offset + 32;
            }
            return f;
        }
    }

    public struct ChunkEntry
    {
        public long Offset; //8
        public long Length; //8
        public byte[] Hash; //16
        /// <summary>
        /// Reads 32 bytes: Offset, Length, then a 16-byte Hash copied into its own array.
        /// </summary>
        public static ChunkEntry Read(byte[] bytes, int offset)
        {
            ChunkEntry a = new ChunkEntry();
            a.Offset = BitConverter.ToInt64(bytes, offset);
            a.Length = BitConverter.ToInt64(bytes, offset + 8);
            a.Hash = new byte[16];
            Array.Copy(bytes, offset + 16, a.Hash, 0, 16);
            return a;
        }
    }

    public class ArchiveIndex 
    {
        public long Id; //8
        public long FirstOffset; //8
        public long LastOffset; //8
        public long Size; //8
        public long Checksum; //8
        public int EntryCount; //4
        public ChunkEntry[] Entries;
    }
}
