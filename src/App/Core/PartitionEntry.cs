using System;

namespace App.Core
{
    /// <summary>
    /// Parses a raw MBR partition entry (16 bytes).
    /// </summary>
    public class PartitionEntry
    {
        public long StartLba; // LBA begin
        public byte BootIndicator;
        public byte StartHead;
        public byte StartSector;
        public int StartCylinder;
        public byte PartitionType;
        public byte EndHead, EndSector;
        public int EndCylinder;
        public uint RelativeSectors, SectorCount;

        public PartitionEntry(byte[] data, int offset)
        {
            int pos = offset;
            BootIndicator = data[pos]; pos++;                              // byte[0]  : status
            this.StartHead = data[pos]; pos++;                             // byte[1]  : StartHead
            int value = data[pos]; pos++;                                  // byte[2]  : start sector:6 + cylinder:2
            this.StartSector = (byte)(value & 0x3F);
            // The top two bits of byte 2 become cylinder bits 8-9: shifting left by 2 moves bits
            // 6-7 to bits 8-9, and the mask keeps only those. Example: 0xC1 and 0x05 give sector
            // 1, cylinder 0x305 = 773.
            StartCylinder = (value << 2 & 0x300) | data[pos]; pos++;       // byte[3]  : cylinder:8
            this.PartitionType = data[pos]; pos++;                         // byte[4]  : type
            this.EndHead = data[pos]; pos++;                               // byte[5]  : EndHead
            value = data[pos]; pos++;                                      // byte[6]  : end sector:6 + cylinder:2
            this.EndSector = (byte)(value & 0x3F);
            EndCylinder = (value << 2 & 0x300) | data[pos]; pos++;         // byte[7]  : cylinder:8
            // BitConverter reads in host byte order, so the helper normalizes it to the
            // little-endian on-disk order of the MBR.
            RelativeSectors = CoreHelpers.ToLittleEndianUInt32(System.BitConverter.ToUInt32(data, pos)); pos += 4; // byte[8..11]  : Rel#sectors to first sector
            SectorCount = CoreHelpers.ToLittleEndianUInt32(System.BitConverter.ToUInt32(data, pos)); pos += 4;     // byte[12..15] : Number of sectors in partition
            // The first sector number is kept as a long so that sector-to-byte arithmetic does not
            // overflow the 32-bit field.
            this.StartLba = (long)RelativeSectors;
        }
    }

    /// <summary>
    /// MBR (Master Boot Record) — one sector read from a disk.
    /// Exposes the 4 partition table entries at offset 0x1BE.
    /// </summary>
    public class PartitionTable
    {
        public PartitionEntry[] Entries; // 4 MBR partition entries

        /// <summary>Read and parse the MBR from the given sector.</summary>
        public PartitionTable(DiskVolume volume, long sector)
        {
            byte[] buffer = new byte[volume.GetSectorSize()];
            // The byte offset is sector times sector size, computed in long, so that high sectors
            // do not overflow.
            volume.SeekTo(sector * volume.GetSectorSize()); // seek to sector
            volume.ReadBytes(buffer, 0, buffer.Length);
            // Four 16-byte entries from 446 end at 510, leaving the last two bytes of a 512-byte
            // sector unread.
            int entryOffset = 0x1BE; // 446: start of partition table
            this.Entries = new PartitionEntry[4];
            for (int i = 0; i < this.Entries.Length; i++)
            {
                this.Entries[i] = new PartitionEntry(buffer, entryOffset);
                entryOffset += 16;
            }
        }
    }
}
