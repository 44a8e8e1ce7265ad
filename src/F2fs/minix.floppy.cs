/*
 * Decodes one record from the volume's current position into an Extent. It uses the 64-byte layout
 * or a smaller one, chosen by the volume's RecordSize, and then reads the block pointers that
 * follow.
 */
namespace F2fs;

using App.Core;
using FileSystems;
using Imaging;

public class Extent : IndirectBlockEntry
{
    /// <summary>
    /// The long table goes with 64-byte records and the short one with all other sizes. Both pass
    /// ReadIndirectPointers seven zeros followed by rising levels.
    /// </summary>
    private static readonly int[] ShortPointerLevels = [0, 0, 0, 0, 0, 0, 0, 1, 2], LongPointerLevels = [0, 0, 0, 0, 0, 0, 0, 1, 2, 3];

    /// <summary>
    /// The caller must seek to the record first; GetExtent does this under the volume lock.
    /// </summary>
    public Extent(int index, SegmentedVolume volume)
    {
        InodeNumber = index;
        byte[] data = new byte[volume.RecordSize];
        volume.GetVolume().ReadBytes(data, 0, data.Length);
        int position = 0;
        Mode = CoreHelpers.ReadUInt16(data, position, volume.ByteOrder);
        position += 2;
        // This layout is mode, links, owner and group as 16-bit values, then size and three 32-bit
        // times, which ends at byte 24.
        if (volume.RecordSize == 64)
        {
            LinkCount = CoreHelpers.ReadUInt16(data, position, volume.ByteOrder);
            position += 2;
            OwnerId = CoreHelpers.ReadUInt16(data, position, volume.ByteOrder);
            position += 2;
            GroupId = CoreHelpers.ReadUInt16(data, position, volume.ByteOrder);
            position += 2;
            FileSize = CoreHelpers.ReadUInt32(data, position, volume.ByteOrder);
            position += 4;
            AccessTime = UnixFileSystemBase.UnixToDateTime(CoreHelpers.ReadUInt32(data, position, volume.ByteOrder));
            position += 4;
            ModifyTime = UnixFileSystemBase.UnixToDateTime(CoreHelpers.ReadUInt32(data, position, volume.ByteOrder));
            position += 4;
            ChangeTime = UnixFileSystemBase.UnixToDateTime(CoreHelpers.ReadUInt32(data, position, volume.ByteOrder));
            position += 4;
        }
        else
        {
            OwnerId = CoreHelpers.ReadUInt16(data, position, volume.ByteOrder);
            position += 2;
            FileSize = CoreHelpers.ReadUInt32(data, position, volume.ByteOrder);
            position += 4;
            ChangeTime = UnixFileSystemBase.UnixToDateTime(CoreHelpers.ReadUInt32(data, position, volume.ByteOrder));
            position += 4;
            // The smaller layout has a single time, so it fills all three. Group and link count
            // are single bytes, which ends the fields at byte 14.
            AccessTime = ChangeTime;
            ModifyTime = ChangeTime;
            GroupId = data[position++];
            LinkCount = data[position++];
        }

        // Pointers start where the fields end: byte 24 with 4-byte pointers for 64-byte records,
        // or byte 14 with 2-byte pointers otherwise.
        int pointerSize = volume.RecordSize == 64 ? 4 : 2;
        FileEntry.ReadIndirectPointers(volume, volume.ByteOrder, data, position, BlockPointers, pointerSize, pointerSize, volume.RecordSize == 64 ? LongPointerLevels : ShortPointerLevels);
    }
}
