/*
 * Decodes a superblock and configures the owning SegmentedVolume as a side effect. A value at byte
 * 16 is matched against eight values that set Format to Stage.Begin, the byte order, the entry
 * size and sometimes the record size. Otherwise a value at byte 24 picks the byte order for the
 * Stage.End layout, and any other value throws. The chosen layout is read from byte 0, DataStart
 * comes from the two table offsets, and a DataStart past SectorCount throws.
 */
namespace Imaging;

using System;
using App.Core;
using F2fs;

public class VolumeHeader
{
    public int ImageSize, FirstTableOffset, SecondTableOffset, LinkOffset, Reserved;
    public long Timestamp, SectorCount;
    public int Checksum, Alignment, Extra;
    public long DataStart;

    public VolumeHeader(byte[] data, SegmentedVolume volume)
    {
        // These defaults describe the Stage.End layout with 64-byte records and entries; each
        // branch changes only what differs.
        var position = 0;
        volume.Format = Stage.End;
        volume.RecordSize = 64;
        volume.EntrySize = 64;
        // This read is always little-endian, so each little-endian value pairs with a big-endian
        // value with its two bytes swapped, for example 4991 and 32531.
        Checksum = CoreHelpers.ReadUInt16(data, 16, CoreHelpers.ByteOrder.LittleEndian);
        if (Checksum == 4991)
        {
            volume.Format = Stage.Begin;
            volume.ByteOrder = CoreHelpers.ByteOrder.LittleEndian;
            volume.EntrySize = 16;
            volume.RecordSize = 32;
        }
        else if (Checksum == 32531)
        {
            volume.Format = Stage.Begin;
            volume.ByteOrder = CoreHelpers.ByteOrder.BigEndian;
            volume.EntrySize = 16;
            volume.RecordSize = 32;
        }
        else if (Checksum == 5007)
        {
            volume.Format = Stage.Begin;
            volume.ByteOrder = CoreHelpers.ByteOrder.LittleEndian;
            volume.EntrySize = 32;
            volume.RecordSize = 32;
        }
        else if (Checksum == 36627)
        {
            volume.Format = Stage.Begin;
            volume.ByteOrder = CoreHelpers.ByteOrder.BigEndian;
            volume.EntrySize = 32;
            volume.RecordSize = 32;
        }
        else if (Checksum == 9320)
        {
            volume.Format = Stage.Begin;
            volume.ByteOrder = CoreHelpers.ByteOrder.LittleEndian;
            volume.EntrySize = 16;
        }
        else if (Checksum == 26660)
        {
            volume.Format = Stage.Begin;
            volume.ByteOrder = CoreHelpers.ByteOrder.BigEndian;
            volume.EntrySize = 16;
        }
        else if (Checksum == 9336)
        {
            volume.Format = Stage.Begin;
            volume.ByteOrder = CoreHelpers.ByteOrder.LittleEndian;
            volume.EntrySize = 32;
        }
        else if (Checksum == 30756)
        {
            volume.Format = Stage.Begin;
            volume.ByteOrder = CoreHelpers.ByteOrder.BigEndian;
            volume.EntrySize = 32;
        }
        else
        {
            // This probe uses whatever byte order the volume already holds. Its two accepted
            // values are byte swaps of each other, so either order is recognized and Format stays
            // Stage.End.
            Checksum = CoreHelpers.ReadUInt16(data, 24, volume.ByteOrder);
            if (Checksum == 19802)
            {
                volume.ByteOrder = CoreHelpers.ByteOrder.LittleEndian;
            }
            else if (Checksum == 23117)
            {
                volume.ByteOrder = CoreHelpers.ByteOrder.BigEndian;
            }

            else
            {
                throw new ApplicationException(AppResources.Strings.Fo());
            }
        }

        // The Stage.End layout is read at these offsets: ImageSize at 0, the four 16-bit fields at
        // 6 to 13, Timestamp at 16, SectorCount at 20, the probed value at 24 and Alignment at 28.
        if (volume.Format == Stage.End)
        {
            ImageSize = (int)CoreHelpers.ReadUInt32(data, position, volume.ByteOrder);
            position += 4;
            position += 2;
            FirstTableOffset = CoreHelpers.ReadUInt16(data, position, volume.ByteOrder);
            position += 2;
            SecondTableOffset = CoreHelpers.ReadUInt16(data, position, volume.ByteOrder);
            position += 2;
            LinkOffset = CoreHelpers.ReadUInt16(data, position, volume.ByteOrder);
            position += 2;
            Reserved = CoreHelpers.ReadUInt16(data, position, volume.ByteOrder);
            position += 2;
            position += 2;
            Timestamp = (int)CoreHelpers.ReadUInt32(data, position, volume.ByteOrder);
            position += 4;
            SectorCount = (int)CoreHelpers.ReadUInt32(data, position, volume.ByteOrder);
            position += 4;
            Checksum = CoreHelpers.ReadUInt16(data, position, volume.ByteOrder);
            position += 2;
            position += 2;
            Alignment = CoreHelpers.ReadUInt16(data, position, volume.ByteOrder);
            position += 2;
        }
        else
        {
            // The other layout is read at these offsets: ImageSize at 0, SectorCount at 2, the
            // table and link fields at 4 to 11, Timestamp at 12, the probed value at 16 and Extra
            // at 18.
            ImageSize = CoreHelpers.ReadUInt16(data, position, volume.ByteOrder);
            position += 2;
            SectorCount = CoreHelpers.ReadUInt16(data, position, volume.ByteOrder);
            position += 2;
            FirstTableOffset = CoreHelpers.ReadUInt16(data, position, volume.ByteOrder);
            position += 2;
            SecondTableOffset = CoreHelpers.ReadUInt16(data, position, volume.ByteOrder);
            position += 2;
            LinkOffset = CoreHelpers.ReadUInt16(data, position, volume.ByteOrder);
            position += 2;
            Reserved = CoreHelpers.ReadUInt16(data, position, volume.ByteOrder);
            position += 2;
            Timestamp = (int)CoreHelpers.ReadUInt32(data, position, volume.ByteOrder);
            position += 4;
            Checksum = CoreHelpers.ReadUInt16(data, position, volume.ByteOrder);
            position += 2;
            Extra = CoreHelpers.ReadUInt16(data, position, volume.ByteOrder);
            position += 2;
            // Version 2 keeps its 32-bit zone count here, after the state.
            if (volume.RecordSize == 64)
            {
                SectorCount = CoreHelpers.ReadUInt32(data, position, volume.ByteOrder);
            }
        }

        // Alignment stays 0 in the Stage.Begin layout, so this only logs for Stage.End headers,
        // and loading continues.
        if (Alignment % 512 != 0)
        {
            CoreHelpers.Log(AppResources.Strings.FP());
        }

        // For example, table offsets 1 and 3 give DataStart 6, the block where GetExtent finds
        // record 1.
        DataStart = FirstTableOffset + SecondTableOffset + 2;

        if (DataStart > SectorCount)
        {
            throw new ApplicationException(AppResources.Strings.Fp());
        }
    }

    public void WriteFields(InfoReport report)
    {
        report.AddItem(AppResources.Strings.FQ(), (long)ImageSize, true);
        report.AddItem(AppResources.Strings.Fq(), FirstTableOffset, true);
        report.AddItem(AppResources.Strings.FR(), SecondTableOffset, true);
        report.AddItem(AppResources.Strings.Fr(), LinkOffset, true);
        report.AddItem(AppResources.Strings.FS(), Reserved, true);
        report.AddItem(AppResources.Strings.Fs(), Timestamp, true);
        report.AddItem(AppResources.Strings.FT(), SectorCount, true);
        report.AddItem(AppResources.Strings.Ft(), Checksum, true);
        report.AddItem(AppResources.Strings.FU(), Alignment, true);
        report.AddItem(AppResources.Strings.Fu(), Extra, true);
    }
}
