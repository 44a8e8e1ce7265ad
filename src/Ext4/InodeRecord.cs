using App.Core;
using App.FileDrop;
using FileSystems;
using Imaging;
using System;
using System.Collections.Generic;

namespace Ext4;

/// <summary>
/// An ext4 inode (little-endian). ModifyTime holds the modification time (i_mtime), which the tree
/// shows as modified, and ChangeTime the inode change time (i_ctime). The data is either a tree of
/// extents (Extents, in file order) or, for inline data and short symbolic links, the bytes
/// themselves (InlineData).
/// </summary>
public class InodeRecord : FileEntry
{
    private const uint ExtentsFlag = 0x80000, InlineDataFlag = 0x10000000;

    private const ushort ExtentMagic = 0xF30A;

    public List<Extent2> Extents;

    public byte[] InlineData;

    public InodeRecord(long inode, byte[] data, int offset, Ext4Volume fs)
    {
        InodeNumber = inode;
        Mode = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, offset));
        OwnerId = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, offset + 2)) | (uint)CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, offset + 120)) << 16;
        FileSize = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, offset + 4)) | (long)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, offset + 108)) << 32;
        AccessTime = UnixFileSystemBase.UnixToDateTime(CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, offset + 8)));
        ChangeTime = UnixFileSystemBase.UnixToDateTime(CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, offset + 12)));
        ModifyTime = UnixFileSystemBase.UnixToDateTime(CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, offset + 16)));
        GroupId = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, offset + 24)) | (uint)CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, offset + 122)) << 16;
        LinkCount = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, offset + 26));
        uint flags = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, offset + 32));

        // i_block, the 60 bytes at 40, holds the root of the extent tree, the first inline bytes
        // or a short link's target.
        if ((flags & InlineDataFlag) != 0)
        {
            InlineData = ReadInlineData(data, offset);
        }
        else if ((flags & ExtentsFlag) != 0)
        {
            Extents = new List<Extent2>();
            ReadExtents(data, offset + 40, fs);
        }
        else if (IsSymbolicLink() && FileSize < 60)
        {
            InlineData = new byte[FileSize];
            Array.Copy(data, offset + 40, InlineData, 0, InlineData.Length);
        }
    }

    /// <summary>
    /// Reads an extent node: a 12-byte header (magic, entries, max, depth), then 12-byte entries.
    /// At depth 0 they are extents (logical block, length, start high 16 bits, start low 32 bits);
    /// above it they are indexes (logical block, child node block low 32 bits, high 16 bits).
    /// A tree is at most 5 deep, and each child is one level below its parent.
    /// </summary>
    private void ReadExtents(byte[] data, int offset, Ext4Volume fs, int maxDepth = 5)
    {
        int entries = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, offset + 2));
        int depth = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, offset + 6));
        if (CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, offset)) != ExtentMagic || depth > maxDepth)
        {
            return;
        }
        for (int i = 0; i < entries; i++)
        {
            int pos = offset + 12 + i * 12;
            if (depth == 0)
            {
                // A length above 32768 marks an extent that is allocated but not yet written.
                int length = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos + 4));
                if (length > 32768)
                {
                    length -= 32768;
                }
                long start = (long)CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos + 6)) << 32 | CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos + 8));
                Extents.Add(new Extent2(start, length));
            }
            else
            {
                long leaf = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos + 4)) | (long)CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos + 8)) << 32;
                byte[] block = new byte[fs.GetBlockSize()];
                fs.ReadAt(leaf, block);
                ReadExtents(block, 0, fs, depth - 1);
            }
        }
    }

    /// <summary>
    /// Inline data: up to 60 bytes in i_block, the rest in the system.data extended attribute
    /// (name index 7) in the inode's extra space. That space starts after the 128-byte inode plus
    /// i_extra_isize with the magic 0xEA020000, then 16-byte entries (name length, name index,
    /// value offset from the first entry, value inode, value size, hash) each followed by its name,
    /// padded to 4 bytes; a zero word ends the list.
    /// </summary>
    private byte[] ReadInlineData(byte[] data, int offset)
    {
        byte[] result = new byte[Math.Min(FileSize, 60)];
        Array.Copy(data, offset + 40, result, 0, result.Length);
        if (FileSize <= 60 || data.Length - offset <= 132)
        {
            return result;
        }
        int first = offset + 128 + CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, offset + 128));
        if (first + 4 > data.Length || CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, first)) != 0xEA020000)
        {
            return result;
        }
        first += 4;
        int pos = first;
        while (pos + 16 <= data.Length && BitConverter.ToUInt32(data, pos) != 0)
        {
            int nameLength = data[pos];
            if (data[pos + 1] == 7)
            {
                int valueOffset = first + CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos + 2));
                int valueSize = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos + 8));
                valueSize = (int)Math.Min(Math.Min(valueSize, FileSize - 60), data.Length - valueOffset);
                byte[] whole = new byte[60 + valueSize];
                Array.Copy(result, whole, 60);
                Array.Copy(data, valueOffset, whole, 60, valueSize);
                return whole;
            }
            pos += (16 + nameLength + 3) & ~3;
        }
        return result;
    }
}
