/*
 * Decodes a fixed-layout record of up to 128 bytes into three address entries, a packed properties
 * word and two trailing counters, and in one flagged case copies the record's payload bytes into
 * RawTail. The constructor does all parsing in one pass from the given start offset, and
 * GetPhysicalOffset later turns a stored entry's End field into a byte offset.
 */
using System;
using App.Core;
using AppResources;

namespace Imaging
{
    public class BlockPointer
    {
        /// <summary>
        /// Always three entries, each read from two 64-bit words (16 bytes), so together they fill
        /// the record's first 48 bytes.
        /// </summary>
        public Span2[] Dvas = new Span2[3];

        public int LogicalSize;

        public int PhysicalSize;

        public Channel Compression;

        public ObriRa.FileSystem.Zfs.ObjectType ObjectKind;

        public int Level;

        public ulong FillCount;

        public ulong BirthTxg;

        public CoreHelpers.ByteOrder ByteOrder;

        public byte[] RawTail;

        public BlockPointer(byte[] data, int start, CoreHelpers.ByteOrder byteOrder)
        {
            int offset = start;
            for (int i = 0; i < 3; i++)
            {
                ulong word = CoreHelpers.ReadUInt64(data, offset, byteOrder);
                offset += 8;
                // The upper 32 bits go to Start, bits 24–31 to Count and the low 24 bits to
                // Length.
                Dvas[i].Start = (long)(word >> 32) & 0xFFFFFFFFu;
                Dvas[i].Count = (int)((word >> 24) & 0xFF);
                Dvas[i].Length = (int)(word & 0xFFFFFF);
                word = CoreHelpers.ReadUInt64(data, offset, byteOrder);
                offset += 8;
                // The top bit of the second word is the flag, and the remaining 63 bits form End.
                Dvas[i].IsValid = (word & 0x8000000000000000uL) != 0;
                Dvas[i].End = (long)word & 0x7FFFFFFFFFFFFFFFL;
            }
            ulong properties = CoreHelpers.ReadUInt64(data, offset, byteOrder);
            offset += 8;
            LogicalSize = (int)(properties & 0xFFFF);
            PhysicalSize = (int)((properties >> 16) & 0xFFFF);
            bool embedded = ((properties >> 32) & 0x80) != 0;
            Compression = (Channel)(int)((properties >> 32) & 0x7F);
            int checksumType = (int)((properties >> 40) & 0xFF);
            ObjectKind = (ObriRa.FileSystem.Zfs.ObjectType)(int)((properties >> 48) & 0xFF);
            Level = (int)((properties >> 56) & 0x7F);
            // The stored order comes from the properties word's top bit, while every read in this
            // constructor uses the byteOrder argument except the big-endian copy loop.
            ByteOrder = (((properties & 0x8000000000000000uL) != 0) ? CoreHelpers.ByteOrder.LittleEndian : CoreHelpers.ByteOrder.BigEndian);
            if (ObjectKind != 0 && Compression == Channel.Zero)
            {
                CoreHelpers.Log(Strings.Fb());
            }
            // Skips 24 bytes so BirthTxg is read at start+80 and FillCount at start+88.
            offset += 24;
            BirthTxg = CoreHelpers.ReadUInt64(data, offset, byteOrder);
            offset += 8;
            FillCount = CoreHelpers.ReadUInt64(data, offset, byteOrder);
            offset += 8;
            // RawTail stays null unless the embedded bit is set and the checksum type is zero.
            if (!embedded || checksumType != 0)
            {
                return;
            }
            RawTail = new byte[112];
            offset = start;
            int tailOffset = 0;
            if (ByteOrder == CoreHelpers.ByteOrder.LittleEndian)
            {
                // Copies bytes 0–47, 56–79 and 88–127, skipping the properties word at 48 and the
                // word at 80, so 48+24+40 = 112.
                Array.Copy(data, offset, RawTail, tailOffset, 48);
                offset += 56;
                tailOffset += 48;
                Array.Copy(data, offset, RawTail, tailOffset, 24);
                offset += 32;
                tailOffset += 24;
                Array.Copy(data, offset, RawTail, tailOffset, 40);
                return;
            }
            for (int i = 0; i < 16; i++)
            {
                // Words 6 and 10 sit at offsets 48 and 80, the same words skipped in the
                // little-endian branch, which leaves 14 words, or 112 bytes.
                if (i == 6 || i == 10)
                {
                    offset += 8;
                    continue;
                }
                ulong value = CoreHelpers.ReadUInt64(data, offset, ByteOrder);
                offset += 8;
                // BitConverter writes each value back in the host's byte order.
                BitConverter.GetBytes(value).CopyTo(RawTail, tailOffset);
                tailOffset += 8;
            }
        }

        public long GetPhysicalOffset(int index = 0)
        {
            // Multiplies End by 512 through the shift, then adds 4194304, so End = 3 gives 4194304
            // + 1536 = 4195840. index must be 0–2.
            return 4194304 + (Dvas[index].End << 9);
        }
    }
}
