/*
 * Abstract base for Unix-style file system scanners. Subclasses supply the inode count and the
 * block and record readers. The base provides block reads from the volume, directory and link
 * tests on DescribedEntry items, and helpers that turn timestamps and mode bits into display
 * values. RecordCache is a protected dictionary from long keys to FileEntry, shared with
 * subclasses.
 */
using System;
using System.Collections.Generic;
using Imaging;
using App.Core;
using App.FileDrop;
using Archive;
using AppResources;

namespace FileSystems
{
    public abstract class UnixFileSystemBase : PartitionScanner
    {
        public abstract int GetInodeCount();

        public abstract EntryBase ReadBlock(long pos);

        public abstract FileEntry GetRecord(long inodeNum);

        protected Dictionary<long, FileEntry> RecordCache = new Dictionary<long, FileEntry>();

        protected UnixFileSystemBase(DiskVolume volume, long offset)
            : base(volume, offset)
        {
        }

        protected virtual int GetAlignment()
        {
            return 2;
        }

        public virtual int GetBlockLength()
        {
            return GetBlockSize();
        }

        /// <summary>
        /// Locking on the volume keeps the seek and the read together when other threads use the
        /// same volume. The position is the partition start plus block times GetBlockLength: block
        /// 3 with 1024-byte blocks is start + 3072. GetBlockSize bytes are then read, so buffer
        /// must be at least that long.
        /// </summary>
        public virtual void ReadAt(long block, byte[] buffer)
        {
            lock (GetVolume())
            {
                GetVolume().SeekTo(GetStartOffset() + block * GetBlockLength());
                GetVolume().ReadBytes(buffer, 0, GetBlockSize());
            }
        }

        /// <summary>
        /// item must be a DescribedEntry or the cast throws. An item without a FileEntry is neither
        /// a container nor a link.
        /// </summary>
        public override bool IsContainer(EntryBase item)
        {
            FileEntry entry = ((DescribedEntry)item).GetEntry();
            return entry != null && entry.IsDirectory();
        }

        public override bool IsLink(EntryBase item)
        {
            FileEntry entry = ((DescribedEntry)item).GetEntry();
            return entry != null && entry.IsSymbolicLink();
        }

        /// <summary>
        /// Adds the seconds to the Unix epoch in UTC. If AddSeconds throws, the epoch itself is
        /// returned.
        /// </summary>
        public static DateTime UnixToDateTime(uint seconds)
        {
            DateTime result = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            try
            {
                result = result.AddSeconds(seconds);
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// The leading string is Wn when the type bits (mask 61440, 0xF000) equal 16384 (0x4000),
        /// and the filler bI otherwise. Bits 8 down to 0 then each add one string: for a set bit,
        /// bit % 3 picks WO (2), Wo (1) or WP (0); a clear bit adds bI. Example: octal 644 sets
        /// bits 8, 7, 5 and 2.
        /// </summary>
        public static string FormatMode(int mode)
        {
            string text = (((mode & 61440) == 16384) ? Strings.Wn() : Strings.bI());
            for (int bit = 8; bit >= 0; bit--)
            {
                if ((mode & (1 << bit)) != 0)
                {
                    text += ((bit % 3 == 0) ? Strings.WP() : ((bit % 3 == 1) ? Strings.Wo() : Strings.WO()));
                }
                else
                {
                    text += Strings.bI();
                }
            }
            return text;
        }
    }
}
