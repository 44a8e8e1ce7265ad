/*
 * Presents a disk image stored as a chain of files as one sector-addressed volume. The constructor
 * parses the first file with VolumeReader, which yields the total block count, sectors per block
 * and sector size and fills a shared table of per-block file positions. It then keeps adding
 * readers for numbered sibling files until the blocks are covered or a file is missing. Reads go
 * EnsureCached, LoadSector, Cached, ReadBlockInto: the base cache window is refilled sector by
 * sector from whole blocks held in a bounded least-recently-used cache, each block read from
 * whichever file covers it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using App.Core;
using App.Views;

namespace Archive;

/// <summary>
/// A disk volume read from an image that may be split over several files
/// </summary>
public class MultiVolumeStream : FileDiskVolume
{
    /// <summary>
    /// Readers in the order their files were opened; each covers a consecutive run of block
    /// numbers, which Cached searches in order.
    /// </summary>
    private readonly List<VolumeReader> overlays = new List<VolumeReader>();

    /// <summary>
    /// Total blocks in the image and sectors per block, both taken from the first file's header
    /// entry.
    /// </summary>
    private readonly int blockCount;
    private readonly int blockSize;
    /// <summary>
    /// Upper bound on blocks kept in cachedData; the constructor derives it from the block size in
    /// bytes.
    /// </summary>
    private readonly int cacheMaximumBlockCount;
    /// <summary>
    /// Most recently used block at the front, least recently used at the back; cachedData maps a
    /// block number to its node so a hit can move it without searching.
    /// </summary>
    private readonly LinkedList<BlockEntry> cacheOrder = new LinkedList<BlockEntry>();
    private readonly Dictionary<int, LinkedListNode<BlockEntry>> cachedData = new Dictionary<int, LinkedListNode<BlockEntry>>();
    /// <summary>
    /// Per-block position table shared with every VolumeReader; it starts empty and is replaced
    /// through the ref parameter when a header entry is parsed. The high bit of each value marks a
    /// compressed block and the low 31 bits give its position.
    /// </summary>
    private readonly uint[] emptyOffsets = Array.Empty<uint>();

    /// <summary>
    /// Cached data for specific blocks
    /// </summary>
    private class BlockEntry
    {
        /// <summary>
        /// The block number is kept so an evicted entry can also be removed from cachedData.
        /// </summary>
        private readonly int block;
        private readonly byte[] data;

        /// <summary>
        /// Create new cached data
        /// </summary>
        /// <param name="block">Block that this is for</param>
        /// <param name="data">Cached data</param>
        public BlockEntry(int block, byte[] data)
        {
            this.block = block;
            this.data = data;
        }

        /// <summary>
        /// Retrieve block number
        /// </summary>
        /// <returns>Block number</returns>
        public int GetBlockIndex()
        {
            return block;
        }

        /// <summary>
        /// Retrieve data
        /// </summary>
        /// <returns>Data</returns>
        public byte[] GetData()
        {
            return data;
        }
    }

    /// <summary>
    /// Open an image and any additional files it is split over
    /// </summary>
    /// <param name="file">Original file</param>
    /// <param name="size">Cache size to use</param>
    /// <exception cref="ApplicationException"></exception>
    public MultiVolumeStream(string file, int size) : base(file, size)
    {
        // Sibling names are built from the first file's directory and its name without extension.
        string baseName = Path.GetFileNameWithoutExtension(file);
        string parent = Path.GetDirectoryName(file);

        // The first file starts at block 0 and, when its header entry is found, replaces
        // emptyOffsets with a table sized to the total block count.
        VolumeReader first = new VolumeReader(file, 0, ref emptyOffsets);

        blockCount = first.GetTotalEntries();
        this.blockSize = first.GetEntriesPerBlock();

        base.SetSectorSize(first.GetStride());

        // The cache bound below divides by blockSize times the sector size, so zero or negative
        // header values are rejected first.
        if (blockCount <= 0 || this.blockSize <= 0 || GetSectorSize() <= 0) throw new ApplicationException(AppResources.Strings.ei());

        // Keeps roughly 64,000,000 bytes of blocks but never fewer than 16; e.g. 64 sectors of 512
        // bytes make 32,768-byte blocks, so 64000000 / 32768 = 1953 blocks, while 8,388,608-byte
        // blocks give 7, raised to 16.
        cacheMaximumBlockCount = Math.Max((64000000 / (this.blockSize * GetSectorSize())), 16);

        overlays.Add(first);

        // Length is counted in sectors and size in bytes: 1000 blocks of 64 sectors give 64,000
        // sectors, and with 512-byte sectors 32,768,000 bytes.
        SetLength((long)blockCount * this.blockSize);
        base.SetSize(GetLength() * GetSectorSize());

        // Additional split files
        if (!first.IsHeaderRead()) return;

        // Reached only when the first file held the header entry; otherwise the stream keeps the
        // first file alone and the base device name and description. currentBlock is the first
        // block not yet covered, and each new reader starts there.
        int currentBlock = first.GetCoveredBlocks();
        // Numbering continues from 2 because the first file counts as 1; the loop stops at the
        // first missing file even if blocks remain, and those blocks then read as zeros.
        int frame = 1;
        while (currentBlock < blockCount)
        {
            frame++;
            String name = (Path.Combine(parent, baseName) + AppResources.Strings.aAw() + frame.ToString(AppResources.Strings.CB()));
            if (!File.Exists(name)) break;

            VolumeReader overlay = new VolumeReader(name, currentBlock, ref emptyOffsets);

            currentBlock += overlay.GetCoveredBlocks();
            overlays.Add(overlay);
        }
        // The device name and a description including the file count are set only when the sibling
        // search ran.
        SetDeviceName(AppResources.Strings.aAX());
        SetDescription(AppResources.Strings.aAx() + overlays.Count.ToString() + AppResources.Strings.aAY());
    }

    /// <summary>
    /// Load data around the current position
    /// </summary>
    /// <param name="required">Number of bytes needed</param>
    protected override void EnsureCached(int required)
    {
        // Refills only when the cursor is before the window or the requested bytes would reach its
        // end; the >= means a read ending exactly at the window end also refills.
        if (Cursor < CacheWindowStart || Cursor + required >= CacheWindowStart + BlockSize)
        {
            // Centres the window on the cursor and rounds its start down to a sector boundary;
            // e.g. with a 65,536-byte window, 512-byte sectors and cursor 100,000: 100,000 -
            // 32,768 = 67,232, then / 512 = 131, then * 512 = 67,072.
            CacheWindowStart = Cursor - BlockSize / 2;
            CacheWindowStart /= GetSectorSize();
            CacheWindowStart *= GetSectorSize();
            // A negative start stays negative after rounding and is set to 0; near the end the
            // window is moved back so it ends exactly at the image size.
            if (CacheWindowStart < 0)
            {
                CacheWindowStart = 0;
            }
            else if (CacheWindowStart + BlockSize > GetSize())
            {
                CacheWindowStart = GetSize() - BlockSize;
            }

            // The window is filled one sector at a time, the last piece shortened if the window
            // length is not a multiple of the sector size; each sector may come from a different
            // cached block.
            long sector = CacheWindowStart / GetSectorSize();
            int count = BlockSize;
            int offset = 0;
            while (count > 0)
            {
                int length = GetSectorSize();
                if (length > count)
                {
                    length = count;
                }

                LoadSector(sector, CacheBuffer, offset, length);
                sector++;
                offset += length;
                count -= length;
            }
        }
    }

    /// <summary>
    /// Load sector data
    /// </summary>
    /// <param name="sector">Sector to load</param>
    /// <param name="buffer">Destination buffer</param>
    /// <param name="bufferIndex">Start index within buffer</param>
    /// <param name="bufferLength">Length to load</param>
    private void LoadSector(long sector, byte[] buffer, int bufferIndex, int bufferLength)
    {
        // Maps the sector to its block and byte offset there; e.g. with 64 sectors per block and
        // 512-byte sectors, sector 130 is in block 2 at byte (130 % 64) * 512 = 1024.
        int block = (int)(sector / this.blockSize);

        // Sectors past the last block are rejected instead of reading beyond the image.
        if (block >= blockCount) throw new ApplicationException(AppResources.Strings.aAy());

        var cached = Cached(block);
        int index = (int)(sector % this.blockSize) * GetSectorSize();

        Array.Copy(cached, index, buffer, bufferIndex, bufferLength);
    }

    /// <summary>
    /// Retrieve cached data for the specified block
    /// </summary>
    /// <param name="block">Destination block</param>
    /// <returns>Cached data</returns>
    private byte[] Cached(int block)
    {
        // A hit moves the node to the front so it becomes the last one evicted.
        if (cachedData.TryGetValue(block, out var entry))
        {
            cacheOrder.Remove(entry);
            // Reinsert to the front
            cacheOrder.AddFirst(entry);
            return entry.Value.GetData();
        }

        byte[] data;

        // See if we have room to add more cache, or if we have to reuse a block
        if (cachedData.Count >= cacheMaximumBlockCount)
        {
            // Remove the least-recently used block
            var last = cacheOrder.Last;
            // The back node is removed from both structures before the new block is added, so the
            // count never exceeds cacheMaximumBlockCount, and its array is reused.
            cacheOrder.RemoveLast();
            cachedData.Remove(last.Value.GetBlockIndex());

            // Clearing matters because a block no reader covers, or one ReadBlockInto skips, must
            // come back as zeros rather than the evicted block's data.
            data = last.Value.GetData();
            // Clear buffer
            Array.Clear(data);
        }
        else
        {
            // Every block buffer holds blockSize sectors, so the uncompressed block size is fixed
            // for the whole image.
            data = new byte[this.blockSize * GetSectorSize()];
        }

        // Locate source and retrieve the correct data from there
        foreach (VolumeReader overlay in overlays)
        {
            // Ranges come from each reader's first and last index; the first matching reader wins,
            // and if none matches the zeroed buffer is cached as it is.
            if (block >= overlay.GetFirstIndex() && block <= overlay.GetLastIndex())
            {
                overlay.ReadBlockInto(data, block, emptyOffsets);
                break;
            }
        }

        // Store data and block number at the front of the queue
        cachedData[block] = cacheOrder.AddFirst(new BlockEntry(block, data));

        return data;
    }

    /// <summary>
    /// One of the files that make up the image
    /// </summary>
    private class VolumeReader
    {
        /// <summary>
        /// The file and reader stay open for the reader's lifetime because ReadBlockInto seeks and
        /// reads on demand; the finalizer releases the file.
        /// </summary>
        private readonly Stream file;
        private readonly BinaryReader reader;
        /// <summary>
        /// Scratch buffer of 65,536 bytes for entry headers, small payloads and compressed chunks;
        /// non-table payloads at least this large are skipped rather than read into it.
        /// </summary>
        private readonly byte[] tmpData;
        /// <summary>
        /// Chooses whether block positions are added to a segment's start or taken from the start
        /// of the file.
        /// </summary>
        private readonly bool relativeOffsets;

        public bool IsHeaderRead() { return headerRead; }
        /// <summary>
        /// Set only by the first kind of header entry; the alternative header entry fills the same
        /// values without setting it.
        /// </summary>
        private bool headerRead;

        public int GetTotalEntries() { return totalEntries; }
        private int totalEntries;

        public int GetEntriesPerBlock() { return entriesPerBlock; }
        private int entriesPerBlock;

        public int GetStride() { return stride; }
        private int stride;

        public int GetFirstIndex() { return firstIndex; }
        private int firstIndex;

        public int GetLastIndex() { return lastIndex; }
        /// <summary>
        /// Inclusive block range for this file; with no blocks covered lastIndex is firstIndex - 1,
        /// so no block falls inside it.
        /// </summary>
        private int lastIndex;

        public int GetCoveredBlocks() { return coveredBlocks; }
        /// <summary>
        /// Number of table positions read from this file, which also advances the global table
        /// index for each one.
        /// </summary>
        private int coveredBlocks;

        private readonly List<Segment> sections = new List<Segment>();

        /// <summary>
        /// A data segment within the file
        /// </summary>
        private class Segment
        {
            /// <summary>
            /// dataPosition is the file position of the segment's own 76-byte entry; startIndex and
            /// endIndex are the inclusive block range whose table follows it.
            /// </summary>
            public long dataPosition;
            public int startIndex;
            public int endIndex;
        }

        /// <summary>
        /// Open one file of the image
        /// </summary>
        /// <param name="evidence">File path</param>
        /// <param name="offset">Index of the first block in this file</param>
        /// <param name="emptyOffsets">Block offset table</param>
        /// <exception cref="ApplicationException"></exception>
        public VolumeReader(string evidence, int offset, ref uint[] emptyOffsets)
        {
            firstIndex = offset;

            // FileShare.ReadWrite lets the file be opened while another process has it open for
            // writing.
            file = new FileStream(evidence, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            reader = new BinaryReader(file, Encoding.UTF8, true);

            tmpData = new byte[65536];
            // Of the first 13 bytes only bytes 8 to 12 are validated: byte 8 must be 1, the 16-bit
            // value at 9 non-zero and the one at 11 zero.
            reader.Read(tmpData, 0, 13);

            if (tmpData[8] != 0x01 || CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(tmpData, 9)) == 0 || CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(tmpData, 11)) != 0)
            {
                throw new ApplicationException(AppResources.Strings.ei());
            }

            Segment previous = null;
            // Each entry header is 76 bytes: a 16-byte ASCII identifier, an 8-byte value that is
            // read and discarded, the 8-byte entry size, 40 skipped bytes and a discarded 4-byte
            // value.
            uint entrySize = 76u;

            coveredBlocks = 0;

            while (file.Position < file.Length)
            {
                reader.Read(tmpData, 0, (int)entrySize);
                int pointer = 0;

                string identifier = CoreHelpers.TrimAtNull(Encoding.ASCII.GetString(tmpData, pointer, 16));
                pointer += 16;
                CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(tmpData, pointer));
                pointer += 8;
                ulong dataSize = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(tmpData, pointer));
                pointer += 8;
                pointer += 40;
                CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(tmpData, pointer));
                pointer += 4;

                // End marker, or no data
                if (identifier.Equals(AppResources.Strings.mh()) || dataSize == 0)
                {
                    break;
                }

                // The entry size counts its own 76-byte header, so dataLeft is the payload; e.g. a
                // size of 100 leaves 24 bytes, and a size below 76 is rejected.
                long dataLeft = (long)dataSize - entrySize;
                if (dataLeft < 0)
                {
                    throw new ApplicationException(AppResources.Strings.ei());
                }

                if (identifier.Equals(AppResources.Strings.mI()))
                {
                    // The table entry has a 24-byte preface whose first four bytes give the number
                    // of block positions that follow.
                    reader.Read(tmpData, 0, 24);
                    int entries = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(tmpData, 0));
                    // Overrunning the header's block count is only logged; positions outside the
                    // table are dropped by the bounds check below.
                    if (coveredBlocks + entries > totalEntries)
                    {
                        CoreHelpers.Log(AppResources.Strings.aca());
                    }

                    // Positions are read only when a segment entry came earlier; that segment gets
                    // the block range this table describes, e.g. first block 1000, 0 blocks
                    // covered and 500 entries give blocks 1000 to 1499.
                    if (previous != null)
                    {
                        previous.startIndex = offset + coveredBlocks;
                        previous.endIndex = previous.startIndex + entries - 1;

                        for (int i = 0; i < entries; i++)
                        {
                            // Offset for this block
                            reader.Read(tmpData, 0, 4);
                            // Table positions are global block numbers: this file's first block
                            // plus the blocks it has covered so far.
                            int tableIndex = offset + coveredBlocks;
                            if (tableIndex >= 0 && tableIndex < emptyOffsets.Length)
                            {
                                emptyOffsets[tableIndex] = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(tmpData, 0));
                            }

                            int length = coveredBlocks;
                            coveredBlocks = length + 1;
                        }

                        // The choice uses only this file's first block: a position under 512 once
                        // the compression bit is masked off is taken as segment-relative.
                        if (offset >= 0 && offset < emptyOffsets.Length && (emptyOffsets[offset] & 0x7FFFFFFF) < 512)
                        {
                            // Offsets are relative to the segment
                            relativeOffsets = true;
                        }
                    }

                    // Four more bytes after the table are consumed.
                    reader.Read(tmpData, 0, 4);
                }
                else if (dataLeft < tmpData.Length && !identifier.Equals(AppResources.Strings.iO()))
                {
                    // Payloads other than segments are read whole into tmpData so their fields can
                    // be parsed from offset 0.
                    reader.Read(tmpData, 0, (int)dataLeft);

                    if (identifier.Equals(AppResources.Strings.mj()) || identifier.Equals(AppResources.Strings.mK()))
                    {
                        // Attempt to inflate data
                        try
                        {
                            // Inflation starts after the first two payload bytes, and any failure
                            // is ignored so the remaining entries are still parsed.
                            var compressed = new MemoryStream(tmpData, 2, (int)dataLeft - 2);
                            var inflated = new MemoryStream();

                            byte[] inflatedBuffer;
                            using (var inflate = new DeflateStream(compressed, CompressionMode.Decompress, true))
                            {
                                inflate.CopyTo(inflated);
                            }

                            inflated.Seek(0, SeekOrigin.Begin);
                            inflatedBuffer = new byte[inflated.Length];

                            inflated.Read(inflatedBuffer, 0, inflatedBuffer.Length);
                            if (!identifier.Equals(AppResources.Strings.mj()))
                            {
                                Encoding.Unicode.GetString(inflatedBuffer);
                            }
                            else
                            {
                                Encoding.ASCII.GetString(inflatedBuffer);
                            }
                        }
                        catch
                        {
                        }
                    }
                    else if (identifier.Equals(AppResources.Strings.mk()) || identifier.Equals(AppResources.Strings.aU()))
                    {
                        pointer = 4;
                        // Total blocks, sectors per block and bytes per sector are little-endian
                        // 32-bit values at payload offsets 4, 8 and 12.
                        totalEntries = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(tmpData, pointer));
                        pointer += 4;
                        entriesPerBlock = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(tmpData, pointer));
                        pointer += 4;
                        stride = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(tmpData, pointer));
                        pointer += 4;

                        headerRead = true;

                        // Assigning the ref parameter replaces the owning stream's table, so
                        // ReadBlockInto and later readers use this one.
                        emptyOffsets = new uint[totalEntries];
                    }
                    else if (identifier.Equals(AppResources.Strings.Lf()) && !headerRead)
                    {
                        pointer = 4;
                        // Same layout as the header above, but used only while no header has been
                        // read, and it leaves headerRead false, so a first file with only this
                        // entry makes the stream skip the sibling search.
                        totalEntries = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(tmpData, pointer));
                        pointer += 4;
                        entriesPerBlock = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(tmpData, pointer));
                        pointer += 4;
                        stride = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(tmpData, pointer));
                        pointer += 4;

                        // A table is allocated only if none exists yet, keeping positions already
                        // stored.
                        if (emptyOffsets == null || emptyOffsets.Length == 0)
                        {
                            emptyOffsets = new uint[totalEntries];
                        }
                    }
                }
                else if (identifier.Equals(AppResources.Strings.iO()))
                {
                    // New segment
                    previous = new Segment();

                    // Segments are kept in file order and receive their block range later, from
                    // the table entry that follows them.
                    sections.Add(previous);
                    // The position is taken after the 76-byte entry was read, so subtracting
                    // entrySize points at the entry's start, the base for relative positions.
                    previous.dataPosition = file.Position - entrySize;

                    // Segment payloads are not read here; only the table says where blocks lie
                    // inside them.
                    file.Seek(dataLeft, SeekOrigin.Current);
                }
                else
                {
                    // Skip unhandled entries
                    file.Seek(dataLeft, SeekOrigin.Current);
                }
            }

            // Inclusive last block; e.g. first block 1000 and 500 covered blocks give 1499.
            lastIndex = offset + coveredBlocks - 1;
        }

        ~VolumeReader()
        {
            CoreHelpers.DisposeQuietly(file);
        }

        /// <summary>
        /// Read data from the specified block
        /// </summary>
        /// <param name="data">Destination buffer</param>
        /// <param name="block">Block number to read</param>
        /// <param name="emptyOffsets">Block offset table</param>
        public void ReadBlockInto(byte[] data, int block, uint[] emptyOffsets)
        {
            // Finds the segment whose block range holds the block; its start is needed only for
            // relative positions.
            Segment containing = null;

            // Look up the segment that holds the block
            foreach (Segment search in sections)
            {
                if (block >= search.startIndex && block <= search.endIndex)
                {
                    containing = search;
                    break;
                }
            }

            // Returning without writing leaves the caller's buffer as it was, which Cached has
            // zeroed or freshly allocated.
            if (containing == null || block < 0 || block >= emptyOffsets.Length) return;

            uint offset = emptyOffsets[block];
            // The high bit marks a compressed block; the low 31 bits are its position.
            bool inflate = (offset & 0x80000000) != 0;
            offset &= 0x7FFFFFFF;

            if (inflate)
            {
                // Two bytes at the position are skipped before the deflate data, as with the
                // inflated entries in the constructor.
                if (relativeOffsets)
                {
                    // Offset relative to the segment
                    file.Seek(containing.dataPosition + offset + 2, SeekOrigin.Begin);
                }
                else
                {
                    // Offset from the beginning of the file
                    file.Seek((long)(offset + 2), SeekOrigin.Begin);
                }

                using var compressedBuffer = new MemoryStream();
                using var buffer = new MemoryStream();
                long end = 0;

                // The compressed length is the gap to the next block's position, capped at eight
                // times the buffer size; the last table entry reads to end of file under the same
                // cap, e.g. 262,144 bytes for a 32,768-byte block. A lower next position makes the
                // unsigned difference wrap large, so the cap applies.
                if (emptyOffsets.Length > block + 1)
                {
                    end = Math.Min((long)((emptyOffsets[block + 1] & 0x7FFFFFFF) - offset), (long)(data.Length * 8));
                }
                else
                {
                    end = Math.Min(file.Length - file.Position, (long)(data.Length * 8));
                }

                int total = 0;
                // Reads in chunks of at most tmpData's length and stops early at end of file.
                while (total < end)
                {
                    int max = (int)Math.Min(tmpData.Length, end - total);
                    int length = file.Read(tmpData, 0, max);

                    if (length <= 0)
                    {
                        break;
                    }

                    compressedBuffer.Write(tmpData, 0, length);
                    total += length;
                }

                compressedBuffer.Seek(0, SeekOrigin.Begin);

                using (var inflater = new DeflateStream(compressedBuffer, CompressionMode.Decompress, true))
                {
                    inflater.CopyTo(buffer);
                }

                buffer.Seek(0, SeekOrigin.Begin);
                // At most data.Length inflated bytes are copied; any excess is dropped and a
                // shorter result leaves the rest of the buffer untouched.
                buffer.Read(data, 0, (int)Math.Min(buffer.Length, data.Length));
                return;
            }

            if (relativeOffsets)
            {
                // Offset relative to the segment
                file.Seek(containing.dataPosition + offset, SeekOrigin.Begin);
            }
            else
            {
                // Offset from the beginning of the file
                file.Seek(offset, SeekOrigin.Begin);
            }

            // Uncompressed blocks are read straight into the buffer at full block length.
            reader.Read(data, 0, data.Length);
        }
    }
}
