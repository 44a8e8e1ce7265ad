/*
 * Holds the inode fields common to Unix-style entries, reports them to an InfoReport, and tests
 * the mode's type bits. It also collects a file's data block numbers by following direct and
 * multi-level indirect pointers through UnixFileSystemBase.ReadAt. ReadIndirectPointers walks an
 * inode's pointer slots, and ReadIndirectBlock recurses through pointer blocks down to the
 * requested depth, appending leaf block numbers to one shared list.
 */
using System;
using System.Collections.Generic;
using App.Core;
using FileSystems;
using AppResources;

namespace Imaging
{
    public class FileEntry
    {
        public long InodeNumber;

        public ushort Mode;

        protected uint OwnerId;

        protected uint GroupId;

        protected int LinkCount;

        public long FileSize;

        public DateTime AccessTime;

        public DateTime ChangeTime;

        public DateTime ModifyTime;

        public virtual void WriteMetadata(InfoReport report)
        {
            report.AddItem(Strings.eX(), FileSize, true);
            // The mode is shown as FormatMode's symbolic form plus the low nine bits in octal, so
            // Mode 0x1ED gives octal 755.
            report.AddItem(Strings.ex(), UnixFileSystemBase.FormatMode(Mode) + Strings.aO() + Convert.ToString(Mode & 0x1FF, 8) + Strings.ag(), Mode, true);
            report.AddItem(Strings.eY(), ModifyTime.ToString());
            report.AddItem(Strings.ey(), AccessTime.ToString());
            report.AddItem(Strings.eZ(), ChangeTime.ToString());
            report.AddItem(Strings.ez(), OwnerId, true);
            report.AddItem(Strings.FA(), GroupId, true);
            report.AddItem(Strings.Fa(), LinkCount, true);
            report.AddItem(Strings.FB(), InodeNumber, true);
        }

        public bool IsDirectory()
        {
            // True only when the four type bits equal 0x4000.
            return (Mode & 0xF000) == 0x4000;
        }

        public bool IsSymbolicLink()
        {
            // True whenever both the 0x8000 and 0x2000 bits are set, which includes the type value
            // 0xA000 (40960).
            return (Mode & 0xA000) == 40960;
        }

        /// <summary>
        /// Reads one pointer per element of levels, starting at start. Each pointer is pointerSize
        /// bytes wide: 2, 3 or 8, and 4 for any other value. Zero pointers are skipped. Level 0
        /// makes the pointer a data block itself; level n follows n layers of pointer blocks whose
        /// entries are indirectPointerSize wide. Example: levels {0, 0, 1, 2} adds two direct
        /// blocks, the entries of one pointer block, then entries two blocks down.
        /// </summary>
        protected static void ReadIndirectPointers(UnixFileSystemBase fileSystem, CoreHelpers.ByteOrder byteOrder, byte[] data, int start, List<long> pointers, int pointerSize, int indirectPointerSize, int[] levels)
        {
            int offset = start;
            for (int i = 0; i < levels.Length; i++)
            {
                long pointer;
                if (pointerSize == 2)
                {
                    pointer = CoreHelpers.ReadUInt16(data, offset, byteOrder);
                    offset += 2;
                }
                else if (pointerSize == 3)
                {
                    pointer = CoreHelpers.ReadInt24(data, offset, byteOrder);
                    offset += 3;
                }
                else if (pointerSize == 8)
                {
                    pointer = (long)CoreHelpers.ReadUInt64(data, offset, byteOrder);
                    offset += 8;
                }
                else
                {
                    // In the 4-byte case the value passes through int, so values of 2^31 and above
                    // become negative. They are kept here, but inside pointer blocks such entries
                    // are skipped.
                    pointer = (int)CoreHelpers.ReadUInt32(data, offset, byteOrder);
                    offset += 4;
                }
                if (pointer == 0L)
                {
                    continue;
                }
                if (levels[i] == 0)
                {
                    pointers.Add(pointer);
                }
                else
                {
                    ReadIndirectBlock(fileSystem, byteOrder, pointer, pointers, indirectPointerSize, 1, levels[i]);
                }
            }
        }

        /// <summary>
        /// Reads one whole block of GetBlockSize() bytes and treats it as block.Length /
        /// pointerSize entries, ignoring any remainder: a 1024-byte block holds 256 four-byte or
        /// 341 three-byte entries. Entries of zero or below are skipped. Below maxLevel an entry
        /// names another pointer block; at maxLevel it is a data block. Results are appended
        /// depth-first, in stored order.
        /// </summary>
        private static void ReadIndirectBlock(UnixFileSystemBase fileSystem, CoreHelpers.ByteOrder byteOrder, long blockNumber, List<long> pointers, int pointerSize, int level, int maxLevel)
        {
            byte[] block = new byte[fileSystem.GetBlockSize()];
            fileSystem.ReadAt(blockNumber, block);
            for (int i = 0; i < block.Length / pointerSize; i++)
            {
                long pos;
                if (pointerSize == 2)
                {
                    pos = CoreHelpers.ReadUInt16(block, i * pointerSize, byteOrder);
                }
                else if (pointerSize == 3)
                {
                    pos = CoreHelpers.ReadInt24(block, i * pointerSize, byteOrder);
                }
                else if (pointerSize == 8)
                {
                    pos = (long)CoreHelpers.ReadUInt64(block, i * pointerSize, byteOrder);
                }
                else
                {
                    pos = (int)CoreHelpers.ReadUInt32(block, i * pointerSize, byteOrder);
                }
                if (pos <= 0L)
                {
                    continue;
                }
                if (level < maxLevel)
                {
                    ReadIndirectBlock(fileSystem, byteOrder, pos, pointers, pointerSize, level + 1, maxLevel);
                }
                else
                {
                    pointers.Add(pos);
                }
            }
        }
    }
}
