/*
 * Reads a volume whose first block, at the partition offset, holds a signature and five 64-bit
 * layout values, and whose directories are runs of 64-byte entries starting at a block. The
 * constructor parses that block, builds a root entry and reads the root directory at once. Deeper
 * directories are read on demand through PrepareEntry, which shares ReadDirectory with the
 * constructor. File data is copied straight from the entry's start block, except for names with a
 * particular suffix, which are read whole into memory and decoded with LzwDecompressor. All reads
 * hold a lock on the shared volume so each seek stays paired with its read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using App.Core;
using App.Dialogs;
using Archive;
using Strings = AppResources.Strings;

namespace FileSystems
{
    public class RedSeaVolume : PartitionScanner
    {
        /// <summary>
        /// Combines the new handler into the field with a compare-and-swap retry loop, so
        /// concurrent callers do not overwrite each other's handlers.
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
        /// One 64-byte directory entry: 16-bit attributes, a 38-byte Windows-1252 name cut at the
        /// first null, then a 64-bit start block, size and timestamp.
        /// </summary>
        public class VolumeEntry : EntryBase
        {
            public bool IsValid;

            public ushort Attributes;

            public long StartBlock;

            /// <summary>
            /// Builds entries that are not read from disk, such as the root, and marks them valid.
            /// </summary>
            public VolumeEntry()
            {
                IsValid = true;
            }

            public VolumeEntry(PartitionScanner owner, byte[] data, int offset)
                : base(owner)
            {
                int pos = offset;
                Attributes = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
                pos += 2;
                entryName = CoreHelpers.TrimAtNull(CoreHelpers.Windows1252Encoding.GetString(data, pos, 38));
                pos += 38;
                // An empty name marks an unused slot. The rest of the entry is not read and
                // IsValid keeps its default of false, which ends the scan in ReadDirectory.
                if (entryName.Length != 0)
                {
                    StartBlock = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, pos));
                    pos += 8;
                    fileSize = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, pos));
                    pos += 8;
                    ulong stamp = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, pos));
                    // If AddDays or AddYears throws for an out-of-range date, the catch leaves the
                    // times unset but still marks the entry valid.
                    try
                    {
                        // The high 32 bits count days from DateTime's zero point, then one year is
                        // taken off. The low 32 bits give the time of day, where 49710 units make
                        // one second: 49710 * 10^7 / 49710 = 10^7 ticks. The product fits in a
                        // long because the low half is below 2^32.
                        long days = (long)(stamp >> 32) & 0xFFFFFFFFL;
                        long ticks = (long)(((stamp & 0xFFFFFFFFu) * 10000000L) / 49710);
                        DateTime dateTime = new DateTime(0L);
                        dateTime = dateTime.AddDays((double)days);
                        dateTime = dateTime.AddYears(-1);
                        dateTime = dateTime.AddTicks(ticks);
                        creationTime = dateTime;
                        lastModifiedTime = dateTime;
                        lastAccessTime = dateTime;
                    }
                    catch
                    {
                    }
                    IsValid = true;
                }
            }
        }

        private ProgressHandler progressHandler;

        private readonly long blockCount;

        private readonly long signature;

        private readonly long firstBlock;

        private readonly long rootBlock;

        private readonly long bitmapBlocks;

        private readonly long freeBlocks;

        private readonly VolumeEntry rootEntry;

        /// <summary>
        /// Reads the first 512-byte block at the partition offset: 3 skipped bytes, a 32-bit
        /// signature, 1 skipped byte, then first block, block count, root block, bitmap blocks and
        /// free blocks as 64-bit values.
        /// </summary>
        public RedSeaVolume(DiskVolume volume, long offset)
            : base(volume, offset)
        {
            SetPartitionType(ObriRa.PartitionType.RedSea);
            SetBlockSize(512);
            byte[] buffer = new byte[GetBlockSize()];
            int pos = 0;
            lock (volume)
            {
                volume.SeekTo(offset);
                volume.ReadBytes(buffer, 0, GetBlockSize());
            }
            pos += 3;
            signature = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(buffer, pos));
            pos += 4;
            pos++;
            firstBlock = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(buffer, pos));
            pos += 8;
            blockCount = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(buffer, pos));
            pos += 8;
            rootBlock = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(buffer, pos));
            pos += 8;
            bitmapBlocks = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(buffer, pos));
            pos += 8;
            freeBlocks = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(buffer, pos));
            pos += 8;
            // The root has no on-disk entry, so it is built here with attribute 16, the 0x10
            // container bit that IsContainer tests. It is read with includeAll set to true, which
            // keeps its first two entries.
            VolumeEntry root = new VolumeEntry();
            root.StartBlock = rootBlock;
            root.Attributes = 16;
            root.entryName = Strings.l();
            root.fullPath = Strings.l();
            rootEntry = root;
            ReadDirectory(rootEntry, true);
        }

        public override long GetLength()
        {
            return blockCount * GetBlockSize();
        }

        public override List<EntryBase> ListEntries()
        {
            // Returns an empty list when the root has no child list.
            return rootEntry.children ?? new List<EntryBase>();
        }

        public override void AddReportFields(InfoReport report)
        {
            base.AddReportFields(report);
            report.AddItem(Strings.Ft(), signature, true);
            report.AddItem(Strings.FJ(), blockCount, true);
            report.AddItem(Strings.XE(), firstBlock, true);
            report.AddItem(Strings.Xe(), rootBlock, true);
            report.AddItem(Strings.XF(), bitmapBlocks, true);
            report.AddItem(Strings.Xf(), freeBlocks, true);
        }

        public override void WriteDetails(EntryBase entry, InfoReport report)
        {
            VolumeEntry item = (VolumeEntry)entry;
            report.AddItem(Strings.fN(), item.Attributes, true);
            report.AddItem(Strings.XG(), item.StartBlock, true);
        }

        public override void WriteContent(EntryBase entry, Stream output, ulong maxLength)
        {
            VolumeEntry item = (VolumeEntry)entry;
            lock (GetVolume())
            {
                try
                {
                    // Names ending in the resource suffix, compared in lower case, are read whole
                    // into memory and LZW-decoded into the output. Any exception is logged, and
                    // the data is then copied raw from the same start block.
                    if (item.entryName.ToLower().EndsWith(Strings.Xg()))
                    {
                        GetVolume().SeekTo(item.StartBlock * GetBlockSize());
                        using MemoryStream memoryStream = new MemoryStream();
                        GetVolume().CopyTo2(memoryStream, item.fileSize);
                        byte[] packed = memoryStream.ToArray();
                        new LzwDecompressor().Decode(packed, packed.Length, output);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    CoreHelpers.Log(Strings.XH());
                    CoreHelpers.LogException(ex);
                }
                GetVolume().SeekTo(item.StartBlock * GetBlockSize());
                GetVolume().CopyTo2(output, item.fileSize);
            }
        }

        public override string GetEntryPath(EntryBase entry)
        {
            return entry.fullPath;
        }

        public override long GetDataOffset(EntryBase entry)
        {
            return ((VolumeEntry)entry).StartBlock * GetBlockSize();
        }

        public override bool IsContainer(EntryBase entry)
        {
            return (((VolumeEntry)entry).Attributes & 0x10) != 0;
        }

        /// <summary>
        /// Reads each subdirectory only once, with includeAll false, which drops its first two
        /// entries.
        /// </summary>
        public override void PrepareEntry(EntryBase entry)
        {
            VolumeEntry item = (VolumeEntry)entry;
            if (!IsContainer(item) || (item.children != null && item.children.Count > 0))
            {
                return;
            }
            ReadDirectory(item, false);
        }

        /// <summary>
        /// Reads 512-byte blocks in turn from the directory's start block, 8 entries of 64 bytes
        /// per block. The scan ends at the first entry with an empty name, or once bytesRead
        /// reaches the directory's fileSize when that is positive. Entries named by two resource
        /// strings are skipped, and so are the first two entries unless includeAll is set. Example:
        /// with includeAll false, the entries at index 1 and 2 are dropped and index 3 is the first
        /// kept.
        /// </summary>
        private void ReadDirectory(VolumeEntry directory, bool includeAll = false)
        {
            // Checks again so that a directory which already has children is not read a second
            // time.
            if (!IsContainer(directory) || (directory.children != null && directory.children.Count > 0))
            {
                return;
            }
            directory.children = new List<EntryBase>();
            lock (GetVolume())
            {
                // Only the first GetBlockSize bytes of this buffer are filled on each pass.
                byte[] buffer = new byte[4096];
                // Seeks once; the loop that follows issues no further seeks.
                GetVolume().SeekTo(directory.StartBlock * GetBlockSize());
                int entriesPerBlock = GetBlockSize() / 64;
                bool reading = true;
                int index = 0;
                int bytesRead = 0;
                while (reading)
                {
                    GetVolume().ReadBytes(buffer, 0, GetBlockSize());
                    for (int i = 0; i < entriesPerBlock; i++)
                    {
                        if (directory.fileSize > 0 && bytesRead >= directory.fileSize)
                        {
                            reading = false;
                            break;
                        }
                        VolumeEntry child = new VolumeEntry(this, buffer, i * 64);
                        bytesRead += 64;
                        if (!child.IsValid)
                        {
                            reading = false;
                            break;
                        }
                        index++;
                        if (!(child.entryName == Strings.CD()) && !(child.entryName == Strings.bP()) && (includeAll || index > 2))
                        {
                            directory.children.Add(child);
                        }
                    }
                }
            }
        }
    }
}
