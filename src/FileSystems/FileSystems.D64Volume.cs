/*
 * Exposes a track-and-sector disk image as a flat list of file entries. The constructor reads
 * everything up front: it parses the header at track 18 sector 0, then follows the directory chain
 * from track 18 sector 1, making one D64FileEntry per 32-byte slot. Each entry follows its own
 * sector chain and keeps the whole file in memory, so the report and content methods afterwards
 * only read cached fields. Every sector read goes through ReadSector and GetSectorOffset, which
 * turn a track and sector into a byte position using sectorsPerTrack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using App.Core;
using Archive;

namespace FileSystems
{
    public class D64Volume : PartitionScanner
    {
        public class D64Header
        {
            public bool IsValid;

            public int DiskType;

            public string DiskId;

            public int FreeBlocks;

            public string DiskName;

            /// <summary>
            /// Reads fixed offsets: type at 2, name at 144 to 159, id at 162 and 163, and per-track
            /// free counts every 4 bytes from 4.
            /// </summary>
            public D64Header(byte[] data, int offset)
            {
                int pos = offset;
                pos += 2;
                DiskType = data[pos++];
                pos = offset + 144;
                DiskName = ReadPaddedString(data, pos, 16);
                pos += 16;
                pos += 2;
                // The free blocks are the sum of the BAM's per-track counts, track 18 left out.
                for (int track = 1; track <= 35; track++)
                {
                    FreeBlocks += track == 18 ? 0 : data[offset + 4 * track];
                }
                DiskId = Encoding.ASCII.GetString(data, pos, 2);
                pos += 2;
                IsValid = true;
            }
        }

        /// <summary>
        /// One 32-byte directory slot; a slot whose first track is 0 keeps IsValid false and gets
        /// no name or contents.
        /// </summary>
        public class D64FileEntry : EntryBase
        {
            public bool IsValid;

            public int NextDirTrack;

            public int NextDirSector;

            public int FileType;

            public int FirstTrack;

            public int FirstSector;

            public int SideTrack;

            public int SideSector;

            public int RecordLength;

            public byte[] contents = Array.Empty<byte>();

            public D64FileEntry(D64Volume volume, byte[] data, int offset)
                : base(volume)
            {
                int pos = offset;
                // These two bytes are a real link only in slot 0 of a sector, which is the only
                // slot D64Volume reads them from.
                NextDirTrack = data[pos++];
                NextDirSector = data[pos++];
                FileType = data[pos++];
                FirstTrack = data[pos++];
                FirstSector = data[pos++];
                if (FirstTrack != 0)
                {
                    entryName = ReadPaddedString(data, pos, 16);
                    pos += 16;
                    SideTrack = data[pos++];
                    SideSector = data[pos++];
                    RecordLength = data[pos++];
                    // Skips to byte 30 of the slot, where the 16-bit block count sits.
                    pos += 6;
                    int blockCount = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
                    // Each block carries 254 file bytes after its 2-byte link, so 3 blocks give
                    // 762; the length actually read replaces this below.
                    fileSize = blockCount * 254;
                    // Any exception is swallowed; contents is assigned only after the loop ends,
                    // so a failed read leaves the empty array and fileSize 0.
                    try
                    {
                        ReadContents(volume);
                    }
                    catch
                    {
                    }
                    fileSize = contents.Length;
                    IsValid = true;
                }
            }

            private void ReadContents(D64Volume volume)
            {
                byte[] sector = new byte[volume.GetBlockSize()];
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    int track = FirstTrack;
                    int sectorIndex = FirstSector;
                    HashSet<int> visited = new HashSet<int>();
                    // Stops at track 0, at a track outside 1 to 42, or on a repeated pair (key
                    // track*256+sector, e.g. 17/3 gives 4355), so a looping chain cannot run
                    // forever.
                    while (track > 0 && track < sectorsPerTrack.Length && visited.Add(track * 256 + sectorIndex))
                    {
                        volume.ReadSector(sector, track, sectorIndex);
                        track = sector[0];
                        sectorIndex = sector[1];
                        // In the last sector (next track 0) byte 1 marks the last used byte, so
                        // 100 yields bytes 2 to 100, 99 bytes; 0 yields -1, which makes Write
                        // throw. Larger values are clamped to 254.
                        int count = ((track != 0) ? (sector.Length - 2) : (sectorIndex - 1));
                        if (count > sector.Length - 2)
                        {
                            count = sector.Length - 2;
                        }
                        memoryStream.Write(sector, 2, count);
                    }
                    contents = memoryStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Indexed by track number; slot 0 is a filler so tracks 1 to 42 index directly, and the
        /// array length sets the highest track the loops accept.
        /// </summary>
        private static readonly int[] sectorsPerTrack = new int[]
        {
            0, 21, 21, 21, 21, 21, 21, 21, 21, 21,
            21, 21, 21, 21, 21, 21, 21, 21, 19, 19,
            19, 19, 19, 19, 19, 18, 18, 18, 18, 18,
            18, 17, 17, 17, 17, 17, 17, 17, 17, 17,
            17, 17, 17
        };

        private PartitionScanner.ProgressHandler progressHandler;

        private readonly D64Header header;

        private readonly List<EntryBase> entries = new List<EntryBase>();

        /// <summary>
        /// Adds without a lock: combines with the value last seen and swaps it in only if the field
        /// still holds that value, otherwise retries, so concurrent adds are not lost.
        /// </summary>
        public override void SetProgressHandler(PartitionScanner.ProgressHandler handler)
        {
            PartitionScanner.ProgressHandler current = progressHandler;
            PartitionScanner.ProgressHandler previous;
            do
            {
                previous = current;
                PartitionScanner.ProgressHandler combined = (PartitionScanner.ProgressHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref progressHandler, combined, previous);
            }
            while ((object)current != previous);
        }

        public D64Volume(DiskVolume volume, long offset)
            : base(volume, offset)
        {
            SetPartitionType(ObriRa.PartitionType.CommodoreD64);
            // Must precede GetBlockSize sizing the buffer and any offset computation.
            SetBlockSize(256);
            byte[] sector = new byte[GetBlockSize()];
            ReadSector(sector, 18, 0);
            header = new D64Header(sector, 0);
            Label = header.DiskName;
            int track = 18;
            int sectorIndex = 1;
            HashSet<int> visitedDirSectors = new HashSet<int>();
            while (track > 0 && track < sectorsPerTrack.Length && visitedDirSectors.Add(track * 256 + sectorIndex))
            {
                ReadSector(sector, track, sectorIndex);
                for (int i = 0; i < 8; i++)
                {
                    D64FileEntry entry = new D64FileEntry(this, sector, i * 32);
                    // The link is taken before the validity check, so the walk moves on even when
                    // slot 0 is empty.
                    if (i == 0)
                    {
                        track = entry.NextDirTrack;
                        sectorIndex = entry.NextDirSector;
                    }
                    // The first empty slot ends this sector; later slots in it are skipped.
                    if (!entry.IsValid)
                    {
                        break;
                    }
                    entries.Add(entry);
                }
            }
        }

        private void ReadSector(byte[] buffer, int track, int sector)
        {
            // Seek and read happen under one lock on the shared volume, so another thread cannot
            // move its position in between.
            lock (GetVolume())
            {
                GetVolume().SeekTo(GetSectorOffset(track, sector));
                GetVolume().ReadBytes(buffer, 0, GetBlockSize());
            }
        }

        /// <summary>
        /// Adds up the sectors of all earlier tracks, then the sector number. Track 18 sector 1:
        /// 17*21 = 357, plus 1 = 358, times 256 = 91648 bytes past the start.
        /// </summary>
        private long GetSectorOffset(int track, int sector)
        {
            int index = 0;
            for (int i = 0; i < track; i++)
            {
                index += sectorsPerTrack[i];
            }
            index += sector;
            return GetStartOffset() + GetBlockSize() * index;
        }

        public override long GetLength()
        {
            // This is the size of the whole underlying volume, not of the part after the start
            // offset.
            return GetVolume().GetSize();
        }

        public override List<EntryBase> ListEntries()
        {
            // Hands out the internal list itself, so caller changes persist.
            return entries;
        }

        public override void AddReportFields(InfoReport report)
        {
            base.AddReportFields(report);
            report.AddItem(AppResources.Strings.jJ(), header.DiskName);
            report.AddItem(AppResources.Strings.Xp(), header.FreeBlocks, true);
            report.AddItem(AppResources.Strings.XQ(), header.DiskType, true);
            report.AddItem(AppResources.Strings.Xq(), header.DiskId);
        }

        public override void WriteDetails(EntryBase entry, InfoReport report)
        {
            // Throws InvalidCastException for entries not built by this class.
            D64FileEntry fileEntry = (D64FileEntry)entry;
            report.AddItem(AppResources.Strings.XR(), fileEntry.FirstTrack, true);
            report.AddItem(AppResources.Strings.Xr(), fileEntry.FirstSector, true);
            report.AddItem(AppResources.Strings.XS(), fileEntry.FileType, true);
        }

        /// <summary>
        /// Writes the whole file as read at construction; an entry with no contents writes nothing.
        /// </summary>
        public override void WriteContent(EntryBase entry, Stream output, ulong length)
        {
            D64FileEntry fileEntry = (D64FileEntry)entry;
            if (fileEntry.contents != null && fileEntry.contents.Length != 0)
            {
                output.Write(fileEntry.contents, 0, fileEntry.contents.Length);
            }
        }

        public override string GetEntryPath(EntryBase entry)
        {
            return entry.fullPath;
        }

        /// <summary>
        /// Only the first sector; later sectors follow the chain and need not be adjacent.
        /// </summary>
        public override long GetDataOffset(EntryBase entry)
        {
            D64FileEntry fileEntry = (D64FileEntry)entry;
            return GetSectorOffset(fileEntry.FirstTrack, fileEntry.FirstSector);
        }

        public override bool IsContainer(EntryBase entry)
        {
            return false;
        }

        /// <summary>
        /// Contents are already read when the volume is built.
        /// </summary>
        public override void PrepareEntry(EntryBase entry)
        {
        }

        /// <summary>
        /// Rewrites each byte of 160 in the range to 0 inside the caller's array, then decodes as
        /// ASCII, where non-ASCII bytes become '?', and cuts at the first null.
        /// </summary>
        private static string ReadPaddedString(byte[] data, int offset, int length)
        {
            for (int i = offset; i < offset + length; i++)
            {
                if (data[i] == 160)
                {
                    data[i] = 0;
                }
            }
            return CoreHelpers.TrimAtNull(Encoding.ASCII.GetString(data, offset, length));
        }
    }
}
