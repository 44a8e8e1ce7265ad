/*
 * Reads an NTFS volume from a DiskVolume. The constructor decodes the boot sector, derives the
 * cluster and record sizes, and finds the MFT's own data runs so that createEntry can map any
 * record number to a byte offset. LoadRecord and parseMFTEntry read a record, restore its fixup
 * bytes and walk its attributes through parseEntryAttribute, filling an NtfsEntry with names,
 * times, flags and per-stream run lists; attribute lists are followed into other records up to
 * depth 8. When a listing is requested, parseINDX walks the index root and allocation buffers,
 * creating child entries and recording each child's name and parent in folderNames and parentIds,
 * which buildPath later uses to assemble paths. WriteStream and writeData copy stream contents,
 * expanding sparse runs to zeros and decoding compressed units or WOF-backed streams, with disk
 * access done under locks on the volume object.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using App.Core;
using App.Dialogs;
using App.Views;
using Archive;
using ObriRa;
using ObriRa.LRU;
using Ext4;
using Imaging;
using Views;
using Range = Imaging.Range;
using Strings = AppResources.Strings;

#endregion

namespace FileSystems
{
    /// <summary>
    /// Throughout this class a Range describes a data run. For a cluster run, Start is its length
    /// in clusters and End is its first cluster, and End == -1 marks a sparse run that is written
    /// as zeros. For a run with IsOpen set, Start is a length in bytes and End is an absolute byte
    /// offset on the volume; this form is used for data stored inside the record itself.
    /// </summary>
    public class NtfsVolume : PartitionScanner
    {
        /// <summary>
        /// Compared against the first four bytes of each record, read little-endian; a mismatch
        /// marks the entry as not loaded.
        /// </summary>
        private const uint FileRecordSignature = 0x454C4946;
        /// <summary>
        /// Record number of the directory whose index ListEntries expands and at which buildPath
        /// stops climbing.
        /// </summary>
        private const long RootRecord = 5;
        /// <summary>
        /// Byte caps passed to readFullData and writeData, so a single attribute read cannot
        /// allocate without bound when its run list claims a huge size; the index allocation cap is
        /// 256 MiB.
        /// </summary>
        private const long MaxAttributeSize = 0x1000000;
        private const long MaxEfsSize = 0x40000;
        private const long MaxReparseSize = 0x100000;
        private const ulong MaxIndexAllocationSize = 0x10000000;
        /// <summary>
        /// Reparse tags recognised in reparse attributes. The first two also mark an entry as a
        /// link when they appear as a filename attribute's reparse value, and the last selects WOF
        /// decompression in WriteStream.
        /// </summary>
        private const uint SymlinkTag = 0xA000000C;
        private const uint MountPointTag = 0xA0000003;
        private const uint WofTag = 0x80000017;

        /// <summary>
        /// Multicast delegate; SetProgressHandler adds to it rather than replacing it.
        /// </summary>
        private ProgressHandler progressHandler;

        private string oem;
        /// <summary>
        /// Boot-sector values read in the constructor in on-disk order; several are used only in
        /// AddReportFields.
        /// </summary>
        private int bytesPerSector;
        private int sectorsPerCluster;
        private int hiddenSectors;
        private int mediaDescriptor;
        private int sectorsPerTrack;
        private int heads;
        private byte physDiskNumber;
        private int currentHead;
        private int bootSigniture;
        private int sectorCount;
        private long sectorsBefore;
        private long largeSectorCount;
        private byte mftCluster0;
        private long volumeSerialNumber;
        /// <summary>
        /// Count of sectors in the volume; GetLength multiplies it by bytesPerSector.
        /// </summary>
        private long volumeLength;
        /// <summary>
        /// First cluster of the MFT; createEntry falls back to it when masterRun is empty or a
        /// record number lies beyond every run.
        /// </summary>
        private long mftCluster;
        private long mftRedundCluster;
        /// <summary>
        /// Sizes in bytes of one MFT record and one index record, decoded from the signed
        /// boot-sector encodings in the constructor.
        /// </summary>
        int mftEntrySize;
        int indexEntrySize;
        /// <summary>
        /// The MFT's own data runs, taken from its record during construction; createEntry walks
        /// them to turn a record number into a disk offset.
        /// </summary>
        private List<Range> masterRun;
        /// <summary>
        /// Holds the number of MFT records covered by masterRun, as returned by GetRecordCount and
        /// shown in the report.
        /// </summary>
        private long currentCluster;
        /// <summary>
        /// Filled by parseINDX as directories are expanded and read by buildPath, so an entry's
        /// path can only be resolved through directories whose indexes were already parsed.
        /// </summary>
        private Dictionary<long, string> folderNames;
        private Dictionary<long, long> parentIds;

        /// <summary>
        /// Holds up to 1024 parsed records keyed by record number; LoadRecord returns a cache hit
        /// only when no listing is requested.
        /// </summary>
        private LRUCache<long, NtfsEntry> mftCache = new LRUCache<long, NtfsEntry>(1024);

        /// <summary>
        /// Adds the handler to any already registered, so registering the same handler twice makes
        /// it run twice.
        /// </summary>
        public override void SetProgressHandler(ProgressHandler handler)
        {
            progressHandler += handler;
        }

        /// <summary>
        /// Returns the record count derived from the MFT runs, not a cluster number.
        /// </summary>
        public long GetRecordCount()
        {
            return currentCluster;
        }

        /// <summary>
        /// Reads the first 4096 bytes at offset and decodes the boot sector field by field,
        /// advancing ptr by each field's width. The statement order mirrors the on-disk layout, so
        /// moving or removing one read shifts every later field.
        /// </summary>
        public NtfsVolume(DiskVolume disk, long offset)
            : base(disk, offset)
        {
            SetPartitionType(PartitionType.NTFS);
            SetReady(true);
            currentCluster = 0;

            byte[] bytes = new byte[4096];

            int ptr = 0;

            disk.SeekTo(offset);
            disk.ReadBytes(bytes, 0, bytes.Length);

            // Skips the first 3 bytes, which are not read; the next 8 bytes are the OEM text,
            // trimmed of surrounding whitespace.
            ptr += 3;
            oem = System.Text.Encoding.ASCII.GetString(bytes, ptr, 8).Trim();
            ptr += 8;

            bytesPerSector = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, ptr)); ptr += 2;
            sectorsPerCluster = bytes[ptr++];
            hiddenSectors = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, ptr)); ptr += 2;
            mediaDescriptor = bytes[ptr++];
            sectorsPerTrack = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, ptr)); ptr += 2;
            heads = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, ptr)); ptr += 2;
            physDiskNumber = bytes[ptr++];
            currentHead = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, ptr)); ptr += 2;
            bootSigniture = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, ptr)); ptr += 2;
            sectorCount = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, ptr)); ptr += 2;
            sectorsBefore = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bytes, ptr)); ptr += 4;
            largeSectorCount = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bytes, ptr)); ptr += 4;

            // A mismatch is only logged; the value from the boot sector is kept unless it is zero.
            if (bytesPerSector != disk.GetSectorSize())
            {
                CoreHelpers.Log(Strings.SectorSizeMismatch() + bytesPerSector + Strings.ConfiguredSectorSize() +
                                disk.GetSectorSize());
            }

            // A zero sector size would make the block size zero and every byteOffset result zero,
            // so the disk's configured sector size is used instead.
            if (bytesPerSector == 0)
            {
                bytesPerSector = (ushort)disk.GetSectorSize();
            }

            // The block size must be set before byteOffset is used below to decode positive size
            // encodings. Example: 512-byte sectors and 8 sectors per cluster give 4096.
            SetBlockSize(sectorsPerCluster * bytesPerSector);

            // Reads one byte, then skips three more before the 64-bit volume length; these offsets
            // continue straight on from the sector fields above.
            mftCluster0 = bytes[ptr++];
            ptr += 3;
            volumeLength = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(bytes, ptr)); ptr += 8;
            mftCluster = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(bytes, ptr)); ptr += 8;
            mftRedundCluster = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(bytes, ptr)); ptr += 8;

            // A negative signed byte encodes the record size as a power of two in bytes, a
            // positive one as a cluster count. Example: -10 gives 1 << 10 = 1024 bytes; 1 with
            // 4096-byte clusters gives 4096.
            sbyte encodingClusterPerEntry = (sbyte)bytes[ptr++];
            if (encodingClusterPerEntry < 0)
            {
                mftEntrySize = 1 << -encodingClusterPerEntry;
            }
            else
            {
                mftEntrySize = (int)byteOffset(encodingClusterPerEntry);
            }
            ptr += 3;

            // Same encoding as the record size, applied to index records.
            sbyte encodingClusterPerIndex = (sbyte)bytes[ptr++];
            if (encodingClusterPerIndex < 0)
            {
                indexEntrySize = 1 << -encodingClusterPerIndex;
            }
            else
            {
                indexEntrySize = (int)byteOffset(encodingClusterPerIndex);
            }
            ptr += 3;

            volumeSerialNumber = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(bytes, ptr)); ptr += 8;

            // masterRun must exist and be empty before the LoadRecord calls below: with no runs,
            // createEntry places record i at mftCluster plus i record sizes, which locates the
            // first records before the real run list is known.
            masterRun = new List<Range>();
            // Scans the first 16 records for the one whose name matches the MFT file name and has
            // runs; if several match, the last one wins because masterRun is replaced each time.
            // Example: one run of 64 clusters at 4096 bytes with 1024-byte records gives 64 * 4096
            // / 1024 = 256 records.
            for (long i = 0; i < 16; i++)
            {
                NtfsEntry be = LoadRecord(i);
                if (be.isLoaded && be.name == Strings.MftFileName() && be.GetDataRuns().Count > 0)
                {
                    masterRun = new List<Range>();
                    List<Range> list = be.GetDataRuns();
                    currentCluster = 0;
                    foreach (Range dr in list)
                    {
                        currentCluster += byteOffset(dr.Start) / mftEntrySize;
                    }
                    masterRun.AddRange(list);
                }
            }

            // Created after the scan above. The records loaded there are parsed without a listing,
            // so parseINDX, the only writer of these maps, is not reached before the maps exist.
            folderNames = new Dictionary<long, string>();
            parentIds = new Dictionary<long, long>();
        }

        /// <summary>
        /// volumeLength counts sectors, so the byte length is that count times the sector size.
        /// </summary>
        public override long GetLength()
        {
            return volumeLength * bytesPerSector;
        }

        /// <summary>
        /// Adds the boot-sector values after the base report fields; the MFT cluster count line
        /// shows the record count held in currentCluster.
        /// </summary>
        public override void AddReportFields(InfoReport pt)
        {
            base.AddReportFields(pt);
            pt.AddItem(Strings.Oem(), oem);
            pt.AddItem(Strings.BytesPerSector(), (long) bytesPerSector, true);
            pt.AddItem(Strings.SectorsPerCluster(), (long) sectorsPerCluster, true);
            pt.AddItem(Strings.ReservedSectors(), (long) hiddenSectors, true);
            pt.AddItem(Strings.TotalSectors(), volumeLength, true);
            pt.AddItem(Strings.MftCluster(), mftCluster, true);
            pt.AddItem(Strings.MftMirrorCluster(), mftRedundCluster, true);
            pt.AddItem(Strings.MftClusterCount(), currentCluster, true);
            pt.AddItem(Strings.MftRecordSize(), (long)mftEntrySize, true);
            pt.AddItem(Strings.IndexRecordSize(), (long)indexEntrySize, true);
            pt.AddItem(Strings.VolumeSerialNumber(), volumeSerialNumber, true);
        }

        /// <summary>
        /// Reports summary fields from the given entry, then re-reads the same record into a fresh
        /// entry with the report attached, so parseMFTEntry and parseEntryAttribute add every
        /// header and attribute value, and finally lists each stream's runs.
        /// </summary>
        public override void WriteDetails(EntryBase f, InfoReport pt)
        {
            NtfsEntry e = (NtfsEntry)f;
            pt.AddItem(Strings.MftFlags(), (long) e.mftFlags, true);
            pt.AddItem(Strings.Flags(), (long) e.recordFlags, true);

            // The protection lines appear only when record flag 0x4000 is set or the entry is
            // sparse or encrypted.
            bool isProtected = (e.recordFlags & 0x4000) != 0 || e.isSparse || e.isEncrypted;
            if (isProtected)
            {
                pt.AddItem(Strings.Protection(), isProtected ? Strings.ProtectionOn() : Strings.ProtectionOff());
                pt.AddItem(Strings.EfsStream(), e.isEncrypted ? Strings.Yes() : Strings.No());
            }

            // Only the low 32 bits of the parent reference are shown as the record number;
            // buildPath masks the same way.
            pt.AddItem(Strings.ParentRecord(), e.parentReference & 0xFFFFFFFFL, true);
            pt.AddItem(Strings.Created(), e.createTime.ToString());
            pt.AddItem(Strings.Modified(), e.modifyTime.ToString());
            pt.AddItem(Strings.Accessed(), e.accessTime.ToString());

            // A new entry is used instead of LoadRecord, so the cached entry is not changed and
            // parsing runs again with the report attached; no listing is requested, so no
            // directory index is parsed.
            NtfsEntry detailEntry = createEntry(e.mftIndex);

            parseMFTEntry(GetVolume(), detailEntry, false, 0, pt);

            pt.AddItem(Strings.MftDetails(), Strings.MftDetails());
            if (detailEntry.attributesByName != null)
            {
                foreach (string key in detailEntry.attributesByName.Keys)
                {
                    // For each stream, Offset is reported as its data size, and each run's End and
                    // Start as its cluster and its length.
                    Batch dr = detailEntry.attributesByName[key];
                    pt.AddItem((key.Length > 0 ? Strings.StreamPrefix() + key + Strings.StreamSuffix() : Strings.DefaultStream()) +
                        Strings.StreamDataSize(),
                        dr.Offset, true);
                    for (int i = 0; i < dr.Items.Count; i++)
                    {
                        pt.AddItem((key.Length > 0 ? Strings.StreamPrefix() + key + Strings.StreamSuffix() : Strings.Empty()) + Strings.RunCluster(),
                            dr.Items[i].End, true);
                        pt.AddItem((key.Length > 0 ? Strings.StreamPrefix() + key + Strings.StreamSuffix() : Strings.Empty()) + Strings.RunLength(),
                            dr.Items[i].Start, true);
                    }
                    // Named streams also get a preview of their first 256 bytes, decoded both as
                    // UTF-8 and as UTF-16, with CR and LF replaced by dots.
                    if (key.Length > 0)
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            // write the first 256 bytes of the stream
                            WriteStream(detailEntry, ms, 256, key);

                            byte[] array = ms.ToArray();

                            pt.AddItem(Strings.StreamPrefix() + key + Strings.StreamText(),
                                System.Text.Encoding.UTF8.GetString(array).Replace('\r', '.').Replace('\n', '.'));

                            pt.AddItem(Strings.StreamPrefix() + key + Strings.StreamUnicodeText(),
                                System.Text.Encoding.Unicode.GetString(array).Replace('\r', '.').Replace('\n', '.'));
                        }
                    }
                }
            }
            else if (detailEntry.singleRun.HasValue)
            {
                // parseMFTEntry collapses a lone stream with a single run into singleRun and
                // clears attributesByName, so that case is reported here.
                pt.AddItem(Strings.RunCluster(), detailEntry.singleRun.Value.End, true);
                pt.AddItem(Strings.RunLength(), detailEntry.singleRun.Value.Start, true);
            }
        }

        /// <summary>
        /// Subtracts each MFT run's record capacity from the record number until the number falls
        /// inside a run, then offsets into that run. Example: runs of 4 clusters at cluster 100 and
        /// 8 clusters at 500, with 4096-byte clusters and 1024-byte records; the first holds 16
        /// records, so id 20 leaves remaining 4 and lands at cluster2offset(500) + 4 * 1024. If no
        /// run holds the id, the leftover count is applied from mftCluster.
        /// </summary>
        private NtfsEntry createEntry(long entryId)
        {
            int runIndex = -1;
            long remaining = entryId;
            long position;
            for (int i = 0; i < masterRun.Count; i++)
            {
                if (remaining * mftEntrySize < byteOffset(masterRun[i].Start))
                {
                    runIndex = i;
                    break;
                }
                remaining -= byteOffset(masterRun[i].Start) / mftEntrySize;
            }
            position = cluster2offset(runIndex == -1 ? mftCluster : masterRun[runIndex].End);
            position += remaining * mftEntrySize;
            return new NtfsEntry(this, position, entryId);
        }

        /// <summary>
        /// A cached entry is returned only when no listing is wanted. A listing request builds a
        /// new entry, gives it an empty files list and so always parses its index, and the new
        /// entry then replaces the cached one. depth is passed through to bound recursion across
        /// attribute lists.
        /// </summary>
        public NtfsEntry LoadRecord(long mftEntryId, int depth = 0, bool getFilenameTree = false)
        {
            NtfsEntry f = mftCache.Get(mftEntryId);

            if (f != null && !getFilenameTree)
                return f;

            f = createEntry(mftEntryId);
            if (getFilenameTree && f.files == null)
            {
                f.files = new List<EntryBase>();
            }
            parseMFTEntry(GetVolume(), f, getFilenameTree && f.files != null && f.files.Count == 0, depth, null);
            mftCache.Add(mftEntryId, f);
            return f;
        }

        /// <summary>
        /// Reads one record at be.offset, checks its signature, decodes the header, restores fixup
        /// bytes and walks the attributes from attrOffset up to the used size. Afterwards it fills
        /// a missing data size from the run list and collapses a single stream with one run into
        /// singleRun. It changes be in place and may run again on the same entry, as PrepareEntry
        /// and WriteStream do.
        /// </summary>
        private void parseMFTEntry(DiskVolume disk, NtfsEntry be, bool getFilenameTree, int depth, InfoReport pt = null)
        {
            byte[] buf0 = new byte[mftEntrySize];

            int ptr = 0;

            // The seek and the read form one unit; locking the disk keeps another thread's seek
            // from landing between them.
            lock (disk)
            {
                disk.SeekTo(be.offset);
                disk.ReadBytes(buf0, ptr, mftEntrySize);
            }

            // check signiture
            if (CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(buf0, ptr)) != FileRecordSignature)
            {
                // Entries that fail the signature check keep whatever fields they had and are not
                // parsed further.
                be.isLoaded = false;
                return;
            }

            ptr += 4;
            ushort updateSeqOffset = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(buf0, ptr));
            ptr += 2;
            int updateSeqSize = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(buf0, ptr));
            ptr += 2;
            ulong logFileSeq = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(buf0, ptr));
            ptr += 8;
            // Each header value is added to the report only when one was passed, as WriteDetails
            // does.
            pt?.AddItem(Strings.LogFileSequence(), (long)logFileSeq, true);
            int seqNumber = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(buf0, ptr));
            ptr += 2;
            pt?.AddItem(Strings.SequenceNumber(), (long)seqNumber, true);
            int hardLinkCount = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(buf0, ptr));
            ptr += 2;
            pt?.AddItem(Strings.HardLinkCount(), (long)hardLinkCount, true);
            int attrOffset = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(buf0, ptr));
            ptr += 2;
            pt?.AddItem(Strings.AttributesOffset(), (long)attrOffset, true);
            be.mftFlags = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(buf0, ptr));
            ptr += 2;
            pt?.AddItem(Strings.MftFlags(), (long)be.mftFlags, true);
            long realSize = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(buf0, ptr));
            ptr += 4;
            pt?.AddItem(Strings.UsedSize(), realSize, true);
            long allocatedSize = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(buf0, ptr));
            ptr += 4;
            pt?.AddItem(Strings.AllocatedSize(), allocatedSize, true);
            ulong baseEntry = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(buf0, ptr));
            ptr += 8;
            pt?.AddItem(Strings.BaseRecord(), (long)baseEntry, true);
            int nextAttrid = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(buf0, ptr));
            ptr += 2;
            pt?.AddItem(Strings.NextAttributeId(), (long)nextAttrid, true);

            // Read and discarded; only the two-byte advance matters for reaching the record number
            // at the next offset.
            CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(buf0, ptr));
            ptr += 2;

            long mftEntryId = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(buf0, ptr));
            ptr += 4;
            pt?.AddItem(Strings.RecordNumber(), mftEntryId, true);

            // Two more skipped 2-byte fields end the fixed header; the attribute walk starts from
            // attrOffset, not from ptr.
            CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(buf0, ptr));
            ptr += 2;
            CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(buf0, ptr));
            ptr += 2;

            // Mft flag bit 1 clear marks the record as deleted.
            be.SetDeleted((be.mftFlags & 1) == 0);
            // Set on every record that passes the signature check; WriteStream reads it to decide
            // whether the entry still needs parsing before its runs are used.
            be.isCompressed = true;

            // do a fixup 

            byte[] indexRoot, indexAllocation;
            int indexRecordSize;

            // The last two bytes of each 512-byte chunk are held in the update sequence array and
            // copied back here; starting at updateSeqOffset + 2 skips the array's first value.
            // Example: updateSeqSize 3 in a 1024-byte record restores bytes 510-511 and 1022-1023
            // from the four bytes after that value. The bounds check stops the copy at the end of
            // the buffer.
            int position = updateSeqOffset + 2;
            for (int i = 0; i < updateSeqSize - 1; i++)
            {
                if (512 * (i + 1) > buf0.Length || position + 2 > buf0.Length)
                {
                    break;
                }
                // fixup array
                buf0[512 * (i + 1) - 2] = buf0[position++];
                buf0[512 * (i + 1) - 1] = buf0[position++];
            }

            indexRoot = null;
            indexAllocation = null;
            indexRecordSize = 0;

            // realSize bounds the walk, and a return below 1 from parseEntryAttribute ends it, so
            // a zero or failed attribute length cannot make the loop spin.
            ptr = attrOffset;
            while (ptr < realSize)
            {
                int attrSize = parseEntryAttribute(be, buf0, ptr, getFilenameTree, depth, ref indexRoot, ref indexAllocation, ref indexRecordSize, pt);

                if (attrSize < 1) break;

                ptr += attrSize;
            }

            // The index root is collected during the walk and parsed only after every attribute is
            // seen, because the allocation buffer may come from a later attribute or from another
            // record through the attribute list.
            if (getFilenameTree && indexRoot != null)
            {
                parseINDX(be, indexRoot, 0, indexAllocation, indexRecordSize);
            }

            // When no attribute supplied a size, it is taken from the runs of the Strings.Empty()
            // stream, or else from the first stream found; an entry with a size but no runs is
            // marked not loaded.
            if (be.dataSize == 0 && be.attributesByName != null)
            {
                List<Range> dataRuns = null;
                if (be.attributesByName.ContainsKey(Strings.Empty()))
                {
                    dataRuns = be.attributesByName[Strings.Empty()].Items;
                }
                else
                {
                    foreach (Batch tmp in be.attributesByName.Values)
                    {
                        dataRuns = tmp.Items;
                        break;
                    }
                }
                if (dataRuns != null)
                {
                    be.dataSize = byteOffset(dataRuns);
                }
            }
            else if (be.dataSize > 0 && be.attributesByName == null)
            {
                be.isLoaded = false;
            }

            // trim excess dataRuns
            if (be.attributesByName != null && be.attributesByName.Count == 1)
            {
                List<Range> dataRuns = null;

                foreach (Batch tmp in be.attributesByName.Values)
                {
                    dataRuns = tmp.Items;
                    break;
                }

                // A lone stream with a single run moves to singleRun and attributesByName is
                // cleared, so readers such as WriteDetails must check both.
                if (dataRuns != null && dataRuns.Count == 1)
                {
                    be.singleRun = dataRuns[0];
                    be.attributesByName = null;
                }
            }
        }

        /// <summary>
        /// Decodes one attribute at ptr and acts on its kind. It returns the attribute's length so
        /// the caller can step to the next one, or -1 when the attribute cannot be built or is
        /// invalid, which ends the walk. indexRoot, indexAllocation and indexRecordSize are outputs
        /// shared across the whole walk of one record.
        /// </summary>
        private int parseEntryAttribute(NtfsEntry entry, byte[] bytes, int ptr, bool getFilenameTree, int depth, ref byte[] indexRoot, ref byte[] indexAllocation, ref int indexRecordSize, InfoReport pt = null)
        {
            NtfsAttribute attr = null;
            try
            {
                // Any exception from the attribute constructor is swallowed and treated like an
                // invalid attribute.
                attr = new NtfsAttribute(bytes, ptr, pt);
            }
            catch
            {
            }
            if (attr == null || !attr.isValid)
                return -1;

            // Medium attributes carry the filename layout that parseEntryFilename reads.
            if (attr.attributeType == RecordKind.Medium)
            {
                byte[] filenameBytes = readFullData(attr, MaxAttributeSize);
                parseEntryFilename(entry, filenameBytes, 0, pt);
            }
            else if (attr.attributeType == RecordKind.Standard)
            {
                // Standard attributes start with four 8-byte file times followed by 4 bytes of
                // flags; the change time is only reported, not stored.
                byte[] filenameBytes = readFullData(attr, MaxAttributeSize);
                int ptr2 = 0;
                long mftcreation = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(filenameBytes, ptr2)); ptr2 += 8;
                long mftmodify = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(filenameBytes, ptr2)); ptr2 += 8;
                long mftchange = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(filenameBytes, ptr2)); ptr2 += 8;
                long mftaccess = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(filenameBytes, ptr2)); ptr2 += 8;
                entry.createTime = CoreHelpers.FromFileTimeTicks(mftcreation);
                entry.modifyTime = CoreHelpers.FromFileTimeTicks(mftmodify);
                entry.accessTime = CoreHelpers.FromFileTimeTicks(mftaccess);

                // parseEntryFilename fills recordFlags only while it is still zero, so a value set
                // here takes precedence over a later filename attribute.
                entry.recordFlags = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(filenameBytes, ptr2)); ptr2 += 4;

                pt?.AddItem(Strings.Created(), entry.createTime.ToString());
                pt?.AddItem(Strings.Modified(), entry.modifyTime.ToString());
                pt?.AddItem(Strings.Accessed(), entry.accessTime.ToString());
                pt?.AddItem(Strings.RecordModified(), CoreHelpers.FromFileTimeTicks(mftchange).ToString());
                pt?.AddItem(Strings.FileAttributes(), (long)entry.recordFlags, true);

                // only exists in NTFS version 3.0+
                if (filenameBytes.Length >= ptr2 + 12)
                {
                    long ownerId = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(filenameBytes, ptr2)); ptr2 += 4;
                    long securityId = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(filenameBytes, ptr2)); ptr2 += 4;
                    long quotaCharged = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(filenameBytes, ptr2)); ptr2 += 4;
                    pt?.AddItem(Strings.OwnerId(), ownerId, true);
                    pt?.AddItem(Strings.SecurityId(), securityId, true);
                    pt?.AddItem(Strings.QuotaCharged(), quotaCharged, true);
                }

                // only exists in NTFS version 3.0+
                if (filenameBytes.Length >= ptr2 + 24)
                {
                    long usn = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(filenameBytes, ptr2)); ptr2 += 4;
                    long classid = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(filenameBytes, ptr2)); ptr2 += 4;
                    long fileSize = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(filenameBytes, ptr2)); ptr2 += 8;
                    long filePhysSize = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(filenameBytes, ptr2)); ptr2 += 8;
                    pt?.AddItem(Strings.UpdateSequenceNumber(), usn, true);
                    pt?.AddItem(Strings.ClassId(), classid, true);
                    pt?.AddItem(Strings.FileSize(), fileSize, true);
                    pt?.AddItem(Strings.PhysicalSize(), filePhysSize, true);
                }
            }
            else if (attr.attributeType == RecordKind.Max)
            {
                // Max attributes gather runs per stream name: the first piece creates the Batch
                // with its size, and later pieces, including those pulled in through an attribute
                // list, append runs in order. IsComplete ends up true when any piece carries the
                // compressed flag.
                bool isCompressed = (attr.dataFlags & Option.Compressed) == Option.Compressed;
                Batch batch;
                if (attr.dataRuns != null)
                {
                    if (entry.attributesByName == null)
                    {
                        entry.attributesByName = new Dictionary<string, Batch>();
                    }
                    if (!entry.attributesByName.ContainsKey(attr.name))
                    {
                        entry.attributesByName.Add(attr.name, new Batch
                        {
                            Items = new List<Range>(),
                            Offset = attr.dataSize,
                            IsComplete = isCompressed
                        });
                    }
                    batch = entry.attributesByName[attr.name];
                    batch.Items.AddRange(attr.dataRuns);
                    if (isCompressed && !batch.IsComplete)
                    {
                        batch.IsComplete = true;
                    }
                }
                // Data held inside the record becomes an IsOpen range whose Start is its byte
                // length and whose End is computed from the record's position, so writeData can
                // copy it straight from the volume.
                if (attr.residentData != null)
                {
                    if (entry.attributesByName == null)
                    {
                        entry.attributesByName = new Dictionary<string, Batch>();
                    }
                    if (!entry.attributesByName.ContainsKey(attr.name))
                    {
                        entry.attributesByName.Add(attr.name, new Batch
                        {
                            Items = new List<Range>(),
                            Offset = attr.dataSize,
                            IsComplete = isCompressed
                        });
                    }
                    Batch residentBatch = entry.attributesByName[attr.name];
                    residentBatch.Items.Add(new Range
                    {
                        IsOpen = true,
                        Start = attr.residentData.Length,
                        End = attr.dataOffset + entry.offset
                    });
                    if (isCompressed && !residentBatch.IsComplete)
                    {
                        residentBatch.IsComplete = true;
                    }
                }
                // Compressed streams are also flagged sparse, which triggers the warning in
                // WriteStream.
                if (isCompressed)
                {
                    entry.isSparse = true;
                }
                // For an empty-named stream, attr.clusterSize is kept as attributeTypeCode, cut to
                // a byte; WriteStream uses it as the number of clusters per compression unit.
                if (attr.name != null && attr.name.Length == 0)
                {
                    entry.attributeTypeCode = (byte)attr.clusterSize;
                }
                // Only an empty-named stream sets dataSize here, overwriting a value an earlier
                // filename attribute may have stored.
                if (attr.dataSize > 0 && attr.name.Length == 0)
                {
                    entry.dataSize = attr.dataSize;
                }
            }
            else if (attr.attributeType == RecordKind.Chunk && string.Equals(attr.name, Strings.EfsStreamName(), StringComparison.OrdinalIgnoreCase))
            {
                // Only an attribute whose name matches the EFS stream name, compared without case,
                // counts; its content is read into rawData up to 0x40000 bytes.
                entry.isEncrypted = true;
                entry.rawData = readFullData(attr, MaxEfsSize);
            }
            else if (attr.attributeType == RecordKind.Huge)
            {
                // The label is decoded as UTF-16 and cut at the first NUL; it is set on the
                // volume, not on the entry.
                byte[] labelBytes = readFullData(attr, MaxAttributeSize);
                Label = System.Text.Encoding.Unicode.GetString(labelBytes);
                int idxZero = Label.IndexOf('\0');
                if (idxZero >= 0)
                {
                    Label = Label.Substring(0, idxZero);
                }
                pt?.AddItem(Strings.VolumeLabel(), Label);
            }
            else if (getFilenameTree && attr.attributeType == RecordKind.MaxAlt)
            {
                // Read only when a listing is wanted. The first 16 bytes give the indexed type,
                // collation rule, allocation size and clusters per record; the record size is
                // their quotient, replaced by the block size when it is below 512 or not a
                // multiple of 512. Example: 4096 / 1 = 4096 is kept, while 4096 / 16 = 256 falls
                // back.
                byte[] filenameBytes = readFullData(attr, MaxAttributeSize);

                int ptr2 = 0;

                uint attrTypeVal = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(filenameBytes, ptr2));
                ptr2 += 4;
                uint colRule = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(filenameBytes, ptr2));
                ptr2 += 4;
                int allocIndxSize = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(filenameBytes, ptr2));
                ptr2 += 4;
                int clustersPerIndx = filenameBytes[ptr2++];
                ptr2 += 3;

                indexRecordSize = allocIndxSize / clustersPerIndx;
                if (indexRecordSize < 512 || indexRecordSize % 512 != 0)
                {
                    indexRecordSize = GetBlockSize();
                }

                // The copy starts at the node header so parseINDX sees offsets relative to it; its
                // length is the third header value.
                int startOfNodeHeader = ptr2;

                uint offsetEntriesBegin = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(filenameBytes, ptr2));
                ptr2 += 4;
                uint dataEnd = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(filenameBytes, ptr2));
                ptr2 += 4;
                uint dataUsedEnd = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(filenameBytes, ptr2));
                ptr2 += 4;
                int dirFlags = filenameBytes[ptr2++];
                ptr2 += 3;

                pt?.AddItem(Strings.IndexedAttributeType(), (long)attrTypeVal, true);
                pt?.AddItem(Strings.CollationRule(), (long)colRule, true);
                pt?.AddItem(Strings.IndexRecordAllocation(), (long)allocIndxSize, true);
                pt?.AddItem(Strings.ClustersPerIndexRecord(), (long)clustersPerIndx, true);
                pt?.AddItem(Strings.IndexEntriesOffset(), (long)offsetEntriesBegin, true);
                pt?.AddItem(Strings.IndexTotalSize(), (long)dataEnd, true);
                pt?.AddItem(Strings.IndexAllocatedSize(), (long)dataUsedEnd, true);
                pt?.AddItem(Strings.IndexFlags(), (long)dirFlags, true);

                indexRoot = new byte[(int)dataUsedEnd];
                Array.Copy(filenameBytes, startOfNodeHeader, indexRoot, 0, dataUsedEnd);
            }
            else if (getFilenameTree && attr.attributeType == RecordKind.Bulk)
            {
                // Bulk runs are stored like stream runs and also read, up to 256 MiB, into
                // indexAllocation for parseINDX.
                if (entry.attributesByName == null)
                {
                    entry.attributesByName = new Dictionary<string, Batch>();
                }
                if (!entry.attributesByName.ContainsKey(attr.name))
                {
                    entry.attributesByName.Add(attr.name, new Batch
                    {
                        Items = new List<Range>(),
                        Offset = attr.dataSize
                    });
                }
                entry.attributesByName[attr.name].Items.AddRange(attr.dataRuns);
                using (MemoryStream ms = new MemoryStream())
                {
                    writeData(attr.dataRuns, MaxIndexAllocationSize, ms);
                    indexAllocation = ms.ToArray();
                }
            }
            else if (attr.attributeType == RecordKind.Page)
            {
                // The reparse buffer begins with a 4-byte tag, a 2-byte length and 2 skipped
                // bytes; what follows depends on the tag.
                byte[] reparseBytes = readFullData(attr, MaxReparseSize);
                int ptr2 = 0;
                uint reparseTag = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(reparseBytes, ptr2));
                ptr2 += 4;
                int reparseLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(reparseBytes, ptr2));
                ptr2 += 2;
                ptr2 += 2;
                pt?.AddItem(Strings.ReparseTag(), (long)reparseTag, true);
                pt?.AddItem(Strings.ReparseDataLength(), (long)reparseLength, true);

                // A tag with the top bit clear is read as followed by a 16-byte GUID. The three
                // named tags all have the top bit set, so they skip this branch.
                if ((reparseTag & 0x80000000) == 0 && reparseBytes.Length >= ptr2 + 16)
                {
                    Guid guid = CoreHelpers.ReadGuid(reparseBytes, ptr2);
                    ptr2 += 16;
                    pt?.AddItem(Strings.ReparseGuid(), guid.ToString());
                }
                else if (reparseTag == SymlinkTag && reparseBytes.Length >= ptr2 + 12)
                {
                    // Name offsets are relative to the path buffer, which starts after the 12
                    // header bytes, hence the added ptr2. The print name becomes the entry's
                    // fileName and hasIndex marks it as a link; a bad offset or length makes
                    // GetString throw, which is ignored and leaves fileName unchanged.
                    entry.hasIndex = true;
                    int substituteOffset = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(reparseBytes, ptr2));
                    ptr2 += 2;
                    int substituteLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(reparseBytes, ptr2));
                    ptr2 += 2;
                    int printOffset = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(reparseBytes, ptr2));
                    ptr2 += 2;
                    int printLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(reparseBytes, ptr2));
                    ptr2 += 2;
                    uint symlinkFlags = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(reparseBytes, ptr2));
                    ptr2 += 4;
                    pt?.AddItem(Strings.SymlinkFlags(), (long)symlinkFlags, true);
                    try
                    {
                        string substituteName = System.Text.Encoding.Unicode.GetString(reparseBytes, substituteOffset + ptr2, substituteLength);
                        string printName = System.Text.Encoding.Unicode.GetString(reparseBytes, printOffset + ptr2, printLength);
                        pt?.AddItem(Strings.SymlinkSubstituteName(), substituteName);
                        pt?.AddItem(Strings.SymlinkPrintName(), printName);
                        entry.fileName = printName;
                    }
                    catch
                    {
                    }
                }
                else if (reparseTag == MountPointTag && reparseBytes.Length >= ptr2 + 8)
                {
                    // Same as the symlink case but without the 4-byte flags field, so the path
                    // buffer starts 8 bytes in.
                    entry.hasIndex = true;
                    int substituteOffset = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(reparseBytes, ptr2));
                    ptr2 += 2;
                    int substituteLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(reparseBytes, ptr2));
                    ptr2 += 2;
                    int printOffset = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(reparseBytes, ptr2));
                    ptr2 += 2;
                    int printLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(reparseBytes, ptr2));
                    ptr2 += 2;
                    try
                    {
                        string substituteName = System.Text.Encoding.Unicode.GetString(reparseBytes, substituteOffset + ptr2, substituteLength);
                        string printName = System.Text.Encoding.Unicode.GetString(reparseBytes, printOffset + ptr2, printLength);
                        pt?.AddItem(Strings.JunctionSubstituteName(), substituteName);
                        pt?.AddItem(Strings.JunctionPrintName(), printName);
                        entry.fileName = printName;
                    }
                    catch
                    {
                    }
                }
                else if (reparseTag == WofTag && reparseBytes.Length >= ptr2 + 16)
                {
                    // The fourth value is stored in runCount; WriteStream later treats values 0 to
                    // 3 as the window size for WOF decompression.
                    uint wofVersion = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(reparseBytes, ptr2));
                    ptr2 += 4;
                    uint wofProvider = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(reparseBytes, ptr2));
                    ptr2 += 4;
                    uint fileVersion = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(reparseBytes, ptr2));
                    ptr2 += 4;
                    entry.runCount = (byte)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(reparseBytes, ptr2));
                    ptr2 += 4;
                    pt?.AddItem(Strings.WofVersion(), (long)wofVersion, true);
                    pt?.AddItem(Strings.WofProvider(), (long)wofProvider, true);
                    pt?.AddItem(Strings.WofFileVersion(), (long)fileVersion, true);
                    pt?.AddItem(Strings.WofAlgorithm(), (long)entry.runCount, true);
                }
            }
            else if (attr.attributeType == RecordKind.Small)
            {
                // Walks a list of attribute entries, each holding a type, length, name length, one
                // skipped byte, start VCN, a record reference and an id, then an optional UTF-16
                // name. Each step jumps to oldPtr + attrEntryLength, so unread bytes in an entry
                // are skipped, and a length below 1 stops the walk.
                byte[] filenameBytes = readFullData(attr, MaxAttributeSize);

                int ptr2 = 0;

                while (ptr2 < filenameBytes.Length)
                {
                    int oldPtr = ptr2;
                    RecordKind type = (RecordKind)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(filenameBytes, ptr2));
                    ptr2 += 4;
                    int attrEntryLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(filenameBytes, ptr2));
                    ptr2 += 2;

                    if (attrEntryLength < 1)
                    {
                        break;
                    }

                    int nameLength = filenameBytes[ptr2++];
                    int unkbyte = filenameBytes[ptr2++];

                    long startVCN = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(filenameBytes, ptr2));
                    ptr2 += 8;
                    long referenceOffset = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(filenameBytes, ptr2));
                    ptr2 += 8;
                    // Only the low 48 bits of the reference are kept as the record number.
                    referenceOffset = referenceOffset & 0xFFFFFFFFFFFF;

                    int attrId = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(filenameBytes, ptr2));
                    ptr2 += 2;

                    string name = Strings.Empty();
                    if (ptr2 + nameLength * 2 > filenameBytes.Length)
                    {
                        // exit for loop, bad data
                        break;
                    }
                    if (nameLength > 0)
                    {
                        name = System.Text.Encoding.Unicode.GetString(filenameBytes, ptr2, nameLength * 2);
                        ptr2 += nameLength * 2;
                    }

                    ptr2 = oldPtr + attrEntryLength;

                    pt?.AddItem(Strings.ListAttributeType(), type.ToString());
                    pt?.AddItem(Strings.ListEntryLength(), (long)attrEntryLength, true);
                    pt?.AddItem(Strings.ListAttributeName(), name);
                    pt?.AddItem(Strings.ListStartVcn(), startVCN, true);
                    pt?.AddItem(Strings.ListReference(), referenceOffset, true);
                    pt?.AddItem(Strings.AttributeId(), (long)attrId, true);

                    // Entries that point back at this record are skipped, and depth caps the chain
                    // at 8 so records that refer to each other cannot recurse without end.
                    if (referenceOffset != entry.mftIndex && depth < 8)
                    {
                        // Runs of a stream stored in another record are merged here under the same
                        // name, either appended to an existing Batch or by adopting the other
                        // record's Batch object itself, which is then shared with the cached
                        // record; a record collapsed to singleRun contributes that one run.
                        if (type == RecordKind.Max)
                        {
                            NtfsEntry x = LoadRecord(referenceOffset, depth + 1, false);
                            if (entry.dataSize == 0 && x.dataSize > 0)
                            {
                                entry.dataSize = x.dataSize;
                            }
                            if (x.attributesByName != null && x.attributesByName.ContainsKey(name))
                            {
                                if (entry.attributesByName == null)
                                {
                                    // filenames key set doesn't exist yet
                                    entry.attributesByName = new Dictionary<string, Batch>();
                                }

                                if (!entry.attributesByName.ContainsKey(name))
                                {
                                    entry.attributesByName.Add(name, x.attributesByName[name]);
                                }
                                else
                                {
                                    entry.attributesByName[name].Items.AddRange(x.attributesByName[name].Items);
                                }
                            }
                            else if (x.singleRun.HasValue)
                            {
                                if (entry.attributesByName == null)
                                {
                                    // filenames key set doesn't exist yet
                                    entry.attributesByName = new Dictionary<string, Batch>();
                                }

                                if (!entry.attributesByName.ContainsKey(name))
                                {
                                    entry.attributesByName.Add(name, new Batch
                                    {
                                        Items = new List<Range>(),
                                        Offset = x.dataSize
                                    });
                                }
                                entry.attributesByName[name].Items.Add(x.singleRun.Value);
                            }
                        }
                        else if (type == RecordKind.MaxAlt && getFilenameTree)
                        {
                            // A listing found in another record replaces this entry's files list
                            // with that record's list.
                            NtfsEntry dummyEntry = LoadRecord(referenceOffset, depth + 1, true);
                            if (dummyEntry.files != null)
                            {
                                entry.files = dummyEntry.files;
                            }
                        }
                        else if (type == RecordKind.Bulk && getFilenameTree)
                        {
                            // Index allocation held in another record is read into
                            // indexAllocation, capped at 256 MiB.
                            using (MemoryStream ms = new MemoryStream())
                            {
                                NtfsEntry dummyEntry = LoadRecord(referenceOffset, depth + 1, true);
                                if (dummyEntry.attributesByName != null && dummyEntry.attributesByName.ContainsKey(name))
                                {
                                    writeData(dummyEntry.attributesByName[name].Items, MaxIndexAllocationSize, ms);
                                    indexAllocation = ms.ToArray();
                                }
                            }
                        }
                    }

                } // end while
            }
            // The caller advances by this length; a value below 1 ends its loop.
            return (int)attr.length;
        }

        /// <summary>
        /// Decodes a filename layout at ptr: parent reference, four file times, allocated and real
        /// sizes, flags, a reparse value, the name length in characters, a namespace byte and the
        /// UTF-16 name. It serves both filename attributes and index keys in parseINDX.
        /// </summary>
        private void parseEntryFilename(NtfsEntry entry, byte[] bytes, int ptr, InfoReport pt = null)
        {
            entry.parentReference = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(bytes, ptr));
            ptr += 8;
            long createTime = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(bytes, ptr));
            ptr += 8;
            long modifyTime = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(bytes, ptr));
            ptr += 8;
            long changeTime = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(bytes, ptr));
            ptr += 8;
            long accessTime = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(bytes, ptr));
            ptr += 8;
            entry.createTime = CoreHelpers.FromFileTimeTicks(createTime);
            entry.modifyTime = CoreHelpers.FromFileTimeTicks(modifyTime);
            entry.accessTime = CoreHelpers.FromFileTimeTicks(accessTime);
            long allocatedSize = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(bytes, ptr));
            ptr += 8;
            // Size and flags are taken only when still unset, so values from attributes parsed
            // earlier win.
            if (entry.dataSize == 0)
            {
                entry.dataSize = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(bytes, ptr));
            }
            ptr += 8;
            if (entry.recordFlags == 0)
            {
                entry.recordFlags = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bytes, ptr));
            }
            ptr += 4;

            long EA = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bytes, ptr));
            ptr += 4;

            // A reparse value equal to the symlink or mount point tag marks the entry as a link
            // without its reparse attribute being read.
            if (EA == SymlinkTag || EA == MountPointTag)
            {
                entry.hasIndex = true;
            }

            byte filenameLength = bytes[ptr++];
            byte namespaceByte = bytes[ptr++];
            string s = System.Text.Encoding.Unicode.GetString(bytes, ptr, 2 * filenameLength);

            int idxZero = s.IndexOf('\0');
            if (idxZero >= 0)
            {
                s = s.Substring(0, idxZero);
            }

            // The name is replaced when none is set, when the stored namespace is 2, or when this
            // one is 1; nameLength holds the namespace byte. Example: names with namespaces 2 then
            // 3 end with the second name; 1 then 2 keeps the first.
            if ((entry.name == null || entry.name.Length == 0)
                || entry.nameLength == 2 || namespaceByte == 1)
            {
                entry.nameLength = namespaceByte;
                entry.name = s;
            }

            if (pt != null)
            {
                pt.AddItem(Strings.FileName(), entry.name);
                pt.AddItem(Strings.FileNamespace(), (long)entry.nameLength, true);
                pt.AddItem(Strings.ParentRecord(), entry.parentReference & 0xFFFFFFFFL, true);
                pt.AddItem(Strings.Created(), entry.createTime.ToString());
                pt.AddItem(Strings.Modified(), entry.modifyTime.ToString());
                pt.AddItem(Strings.Accessed(), entry.accessTime.ToString());
                pt.AddItem(Strings.FileNameRecordModified(), CoreHelpers.FromFileTimeTicks(changeTime).ToString());
                pt.AddItem(Strings.FileNameAllocatedSize(), allocatedSize, true);
                pt.AddItem(Strings.FileNameRealSize(), entry.dataSize, true);
                pt.AddItem(Strings.FileAttributes(), (long)entry.recordFlags, true);
                pt.AddItem(Strings.FileNameReparseValue(), EA, true);
            }
        }

        /// <summary>
        /// Caps the copy at maxSize when it is non-zero, then copies under the volume lock; zero
        /// means no cap.
        /// </summary>
        private void writeData(List<Range> runs, ulong maxSize, Stream s)
        {
            long size = byteOffset(runs);
            if (maxSize > 0 && size > (long)maxSize)
            {
                size = (long)maxSize;
            }
            lock (GetVolume())
            {
                writeData(runs, s, size);
            }
            s.Flush();
        }

        /// <summary>
        /// Data held in the record is returned as is, without the cap; otherwise the runs are read
        /// into memory up to maxsize bytes, zero meaning no cap.
        /// </summary>
        private byte[] readFullData(NtfsAttribute source, long maxsize)
        {
            if (source.residentData != null)
            {
                return source.residentData;
            }
            else
            {
                long totalSize = byteOffset(source.dataRuns);
                if (maxsize > 0 && totalSize > maxsize)
                {
                    totalSize = maxsize;
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    lock (GetVolume())
                    {
                        writeData(source.dataRuns, ms, totalSize);
                    }
                    ms.Flush();
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Parses one index node whose header starts at ptr, adding a child entry for each key and
        /// recursing into subnodes found in the allocation buffer. Each index entry is an 8-byte
        /// reference, a 2-byte length, a 2-byte key length, a flags byte and 3 skipped bytes, then
        /// the key, then a VCN when flag 1 is set; flag 2 marks the last entry.
        /// </summary>
        private void parseINDX(NtfsEntry entry, byte[] bytes, int ptr, byte[] allocation, int recordSize)
        {
            int startOfNodeHeader = ptr;

            long entriesOffset = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bytes, ptr));
            ptr += 4;
            long totalSize = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bytes, ptr));
            ptr += 4;
            long allocatedSize = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bytes, ptr));
            ptr += 4;
            int flags = bytes[ptr++];

            // Entries start at the header position plus the entries offset.
            ptr = startOfNodeHeader + (int) entriesOffset;

            int ctr = 0;
            // The counter caps the walk at one million entries per node in case the last-entry
            // flag is never found.
            while (ctr++ < 1000000)
            {
                long mftLocation = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(bytes, ptr));
                ptr += 8;

                mftLocation = mftLocation & 0xFFFFFFFFFFFF;

                int length = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, ptr));
                ptr += 2;

                int filenameAttrLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, ptr));
                ptr += 2;

                byte indexFlags = bytes[ptr++];
                ptr += 3;

                bool hasSubnode = (indexFlags & 1) != 0;
                bool isLast = (indexFlags & 2) != 0;

                if (!isLast)
                {
                    // Only keys longer than 64 bytes with a reference above 16 become entries;
                    // others are stepped over.
                    if (filenameAttrLength > 64 && mftLocation > 16)
                    {
                        // try to make an entry
                        NtfsEntry be = createEntry(mftLocation);

                        // The key is a filename layout; the new entry is positioned by its record
                        // number and filled from the key without reading its record.
                        parseEntryFilename(be, bytes, ptr);

                        if (entry.files == null)
                        {
                            entry.files = new List<EntryBase>();
                        }

                        // A record can appear under several names. The first is kept unless its
                        // stored namespace is not 1, in which case the newer one replaces it; each
                        // accepted entry also updates folderNames and parentIds for buildPath.
                        EntryBase f2 = entry.files.Find(f => ((NtfsEntry)f).mftIndex == be.mftIndex);

                        if (f2 == null)
                        {
                            entry.files.Add(be);
                            folderNames[be.mftIndex] = be.name;
                            parentIds[be.mftIndex] = be.parentReference & 0xFFFFFFFFL;
                        }
                        else if( ((NtfsEntry) f2).nameLength != 1 )
                        {
                            // the current filename namespace isn't good;
                            // use another version of the file
                            entry.files.Remove(f2);
                            entry.files.Add(be);
                            folderNames[be.mftIndex] = be.name;
                            parentIds[be.mftIndex] = be.parentReference & 0xFFFFFFFFL;
                        }
                    }
                    // Keys are padded to multiples of 8 bytes. Example: a 74-byte key moves ptr by
                    // 74 + 6 = 80 bytes.
                    ptr += filenameAttrLength;
                    if (filenameAttrLength % 8 > 0)
                    {
                        ptr += 8 - filenameAttrLength % 8;
                    }
                }

                // The subnode's VCN times the index record size gives its byte offset in the
                // allocation buffer. At least 24 bytes must remain there for the record header,
                // and the record is used only when its signature matches.
                if (hasSubnode)
                {
                    long entryId = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(bytes, ptr));
                    ptr += 8;

                    int pos = (int)(recordSize * entryId);
                    int tmpPos = pos;

                    if (allocation != null && tmpPos >= 0 && tmpPos <= allocation.Length - 24)
                    {
                        string result = System.Text.Encoding.ASCII.GetString(allocation, tmpPos, 4);
                        tmpPos += 4;
                        if (result.Equals(Strings.IndexRecordSignature()))
                        {
                            int updateSeqOffset = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(allocation, tmpPos)); tmpPos += 2;
                            int updateSeqSize = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(allocation, tmpPos)); tmpPos += 2;
                            long logFileSeq = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(allocation, tmpPos)); tmpPos += 8;
                            long virtualCluster = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(allocation, tmpPos)); tmpPos += 8;

                            // fixup array
                            int tmpPosition = pos + updateSeqOffset + 2;
                            // Applies the same per-512-byte fixup as parseMFTEntry, in place on
                            // the shared allocation buffer, with offsets relative to the record
                            // start pos; parsing then recurses at tmpPos, the node header right
                            // after the 24-byte record header.
                            for (int i = 0; i < updateSeqSize - 1; i++)
                            {
                                if ((long)pos + 512L * (i + 1) > allocation.Length || tmpPosition < 0 || tmpPosition + 2 > allocation.Length)
                                {
                                    break;
                                }
                                allocation[pos + 512 * (i + 1) - 2] = allocation[tmpPosition++];
                                allocation[pos + 512 * (i + 1) - 1] = allocation[tmpPosition++];
                            }

                            // do recursion
                            parseINDX(entry, allocation, tmpPos, allocation, recordSize);
                        }
                    }
                }

                // The last entry may still carry a subnode, so this check comes after the subnode
                // handling.
                if (isLast)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Converts a cluster number to an absolute volume offset. Example: start offset 1048576,
        /// cluster 10 and 8 sectors of 512 bytes give 1048576 + 40960.
        /// </summary>
        private long cluster2offset(long cluster)
        {
            return base.GetStartOffset() + cluster * sectorsPerCluster * bytesPerSector;
        }

        /// <summary>
        /// Converts a cluster count to bytes using the block size set in the constructor.
        /// </summary>
        private long byteOffset(long cluster)
        {
            return cluster * GetBlockSize();
        }

        /// <summary>
        /// Chooses a run list, works out how many bytes to write, then copies under the volume lock
        /// in one of three modes: WOF decompression, compression-unit decoding, or a plain run
        /// copy.
        /// </summary>
        public void WriteStream(EntryBase f, Stream s, ulong maxSize, string name)
        {
            NtfsEntry dr = (NtfsEntry)f;
            // Entries not yet parsed are parsed first, with directory parsing enabled, before
            // their runs are read.
            if (!dr.isCompressed)
            {
                parseMFTEntry(GetVolume(), dr, true, 0, null);
            }

            List<Range> list = null;
            bool isKnownAltStreaming = false;
            bool isKnownIfCompressed = false;
            long size = 0;
            if (dr.attributesByName != null)
            {
                // A WOF stream is preferred when the entry has more than one stream and runCount
                // holds 0 to 3; its size comes from that stream's Offset. Otherwise the requested
                // name is used, or the first stream when that name is absent.
                if (dr.attributesByName.Count > 1 &&
                    dr.attributesByName.ContainsKey(Strings.WofStreamName()) &&
                    dr.runCount >= 0 &&
                    dr.runCount <= 3)
                {
                    list = dr.attributesByName[Strings.WofStreamName()].Items;
                    size = dr.attributesByName[Strings.WofStreamName()].Offset;
                    isKnownAltStreaming = true;
                }
                else if (dr.attributesByName.ContainsKey(name))
                {
                    list = dr.attributesByName[name].Items;
                    isKnownIfCompressed = dr.attributesByName[name].IsComplete;
                }
                else
                {
                    // didn't find a dataRun with that name, so just 
                    // get the first one available
                    foreach (Batch tmp in dr.attributesByName.Values)
                    {
                        list = tmp.Items;
                        isKnownIfCompressed = tmp.IsComplete;
                        break;
                    }
                }
            }
            else
            {
                list = dr.GetDataRuns();
            }

            if (list == null)
                return;

            // The size falls back to the total run length, then is capped by dataSize and by
            // maxSize when non-zero. Example: runs of 3 clusters at 4096 bytes give 12288, cut to
            // a dataSize of 10000.
            if (size == 0)
                size = byteOffset(list);

            if (size > dr.dataSize)
            {
                size = dr.dataSize;
            }

            if (maxSize > 0 && size > (long) maxSize)
            {
                size = (long) maxSize;
            }

            // Repeats the protection test from WriteDetails plus a compressed stream; it only
            // logs, and copying goes on.
            if ((dr.recordFlags & 0x4000) != 0 || dr.isSparse || dr.isEncrypted || isKnownIfCompressed)
            {
                CoreHelpers.Log(Strings.EncodedDataWarning());
            }

            lock (GetVolume())
            {
                // The stored WOF data is read into memory, then decompressed with dataSize as the
                // output length and runCount cast as the window size; exceptions are logged and
                // nothing more is written.
                if (isKnownAltStreaming)
                {
                    try
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            writeData(list, ms, size);
                            ms.Seek(0, SeekOrigin.Begin);
                            using (CabinetDecompressStream zs = new CabinetDecompressStream(ms, dr.dataSize, (CabinetDecompressStream.WindowSize) dr.runCount))
                            {
                                zs.DecompressTo(s, (long) maxSize);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        CoreHelpers.LogException(e);
                    }
                }
                else if ((dr.recordFlags & 2048) != 0 && dr.attributeTypeCode > 0)
                {
                    // Compressed path, taken when record flag 2048 is set and a unit size is
                    // known. tempBlock holds one unit plus a cluster, and outputLength counts the
                    // clusters gathered for the current unit.
                    byte[] tempBlock = new byte[byteOffset(dr.attributeTypeCode + 1)];
                    byte[] outputBlock = new byte[tempBlock.Length];

                    int outputLength = 0;

                    for (int i = 0; i < list.Count; i++)
                    {
                        // A sparse run closes the current unit. If clusters were gathered, that
                        // partial unit is treated as compressed, decompressed and written, trimmed
                        // to the remaining size.
                        if (list[i].End == -1)
                        {
                            int zeroLength = 0;

                            if (outputLength > 0)
                            {
                                LzssDecompressor.Decompress(tempBlock, (int)byteOffset(outputLength), outputBlock, ref zeroLength);
                                if (zeroLength > size)
                                {
                                    zeroLength = (int)size;
                                }
                                s.Write(outputBlock, 0, zeroLength);
                                size -= zeroLength;
                                if (size <= 0)
                                {
                                    break;
                                }
                            }

                            // Sparse clusters that pad the compressed unit out to a full unit are
                            // skipped, and only the rest are written as zero clusters. Example
                            // with 16-cluster units: after 10 data clusters, a 6-cluster sparse
                            // run gives 6 - 6 = 0 zero clusters; after a full unit, (16 - 0) % 16
                            // = 0, so all 6 are written as zeros.
                            int disjointClusterSize = (int)list[i].Start - (dr.attributeTypeCode - outputLength) % dr.attributeTypeCode;
                            outputLength = 0;

                            if (disjointClusterSize <= 0)
                            {
                                continue;
                            }

                            // Writes the remaining sparse clusters as zeros, one cluster at a
                            // time, stopping when size is used up.
                            System.Array.Clear(outputBlock, 0, outputBlock.Length);

                            zeroLength = (int)byteOffset(1);
                            for (int j = 0; j < disjointClusterSize; j++)
                            {
                                if (zeroLength > size)
                                {
                                    zeroLength = (int)size;
                                }
                                s.Write(outputBlock, 0, zeroLength);
                                size -= zeroLength;
                                if (size <= 0)
                                {
                                    break;
                                }
                            }

                            if (size > 0)
                                continue;

                            break;
                        }
                        else
                        {
                            // A data run is read cluster by cluster after one seek; a unit that
                            // fills up this way is written as read, without decompression.
                            int len = (int)list[i].Start;
                            long pageSize = byteOffset(1);
                            long virtualOffset = cluster2offset(list[i].End);
                            GetVolume().SeekTo(virtualOffset);
                            for (int j = 0; j < len; j++)
                            {
                                GetVolume().ReadBytes(tempBlock, (int)byteOffset(outputLength), (int)pageSize);
                                outputLength++;
                                if (outputLength >= dr.attributeTypeCode)
                                {
                                    int writeSize = (int)byteOffset(outputLength);
                                    if (writeSize > size)
                                    {
                                        writeSize = (int)size;
                                    }
                                    s.Write(tempBlock, 0, writeSize);
                                    outputLength = 0;
                                    size -= writeSize;
                                    if (size <= 0) break;
                                }
                            }
                            if (size <= 0)
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Plain streams are copied run by run; the volume lock is already held here.
                    writeData(list, s, size);
                }
            } // end lock
            s.Flush();
        }

        /// <summary>
        /// Sums run lengths in bytes: open runs already count bytes, other runs count clusters.
        /// Example: an open run of 700 bytes plus a 2-cluster run at 4096 bytes totals 8892.
        /// </summary>
        private long byteOffset(List<Range> runs)
        {
            long total = 0;
            foreach (Range run in runs)
            {
                total += run.IsOpen ? run.Start : byteOffset(run.Start);
            }
            return total;
        }

        /// <summary>
        /// Copies runs in order until size bytes are written; callers hold the volume lock. Sparse
        /// runs are written as zero clusters, other cluster runs are seeked to and copied, and open
        /// runs are copied from their absolute byte offset.
        /// </summary>
        private void writeData(List<Range> runs, Stream s, long size)
        {
            long length;
            long remaining = size;
            for (int i = 0; i < runs.Count; i++)
            {
                if (remaining <= 0)
                {
                    break;
                }
                if (!runs[i].IsOpen)
                {
                    length = byteOffset(runs[i].Start);
                    // Only the last run needed is shortened to the remaining byte count.
                    if (length > remaining)
                    {
                        length = remaining;
                    }
                    if (runs[i].End == -1)
                    {
                        byte[] zeros = new byte[byteOffset(1)];
                        long written = 0;
                        for (int j = 0; j < runs[i].Start; j++)
                        {
                            int chunk = (int)Math.Min(zeros.Length, length - written);
                            s.Write(zeros, 0, chunk);
                            written += chunk;
                            if (written >= length)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        long virtualOffset = cluster2offset(runs[i].End);
                        GetVolume().SeekTo(virtualOffset);
                        GetVolume().CopyTo2(s, length);
                    }
                }
                else
                {
                    length = runs[i].Start;
                    GetVolume().SeekTo(runs[i].End);
                    GetVolume().CopyTo2(s, length);
                }
                remaining -= length;
            }
        }

        /// <summary>
        /// Content means the stream stored under the Strings.Empty() key, or the first stream when
        /// that key is absent.
        /// </summary>
        public override void WriteContent(EntryBase f, Stream s, ulong maxSize)
        {
            WriteStream(f, s, maxSize, Strings.Empty());
        }

        /// <summary>
        /// The path is built once and stored on the entry; an empty path is taken to mean not yet
        /// built.
        /// </summary>
        public override string GetEntryPath(EntryBase f)
        {
            NtfsEntry e = (NtfsEntry)f;
            if (e.path.Length == 0)
            {
                e.path = buildPath(e);
            }
            return e.path;
        }

        /// <summary>
        /// Climbs parent links through folderNames and parentIds, prefixing each folder name.
        /// Example: parent 40 named b whose parent 30 is named a, whose parent is the root record,
        /// gives "b/", then "a/b/", then "/a/b/". The result ends with a separator and excludes the
        /// entry's own name.
        /// </summary>
        private string buildPath(NtfsEntry entry)
        {
            string result = Strings.Empty();
            long id = entry.parentReference;
            long parentId;
            bool reachedRoot = false;
            for (int i = 0; i < 24; i++)
            {
                // Only the low 32 bits are compared; the mask matters for the starting reference,
                // since stored parent ids are already masked.
                id &= 0xFFFFFFFFL;
                if (id == RootRecord)
                {
                    reachedRoot = true;
                    break;
                }
                // A parent not seen in any parsed index ends the walk, and the path then goes
                // under the orphan folder.
                if (!folderNames.ContainsKey(id))
                {
                    break;
                }
                result = folderNames[id] + CoreHelpers.DirectorySeparator + result;
                parentId = parentIds[id];
                // A self-parent stops the loop at once; the 24-step limit ends longer cycles.
                if (parentId == id)
                {
                    break;
                }
                id = parentId;
            }
            if (!reachedRoot)
            {
                result = Strings.OrphanFolderName() + CoreHelpers.DirectorySeparator + result;
            }
            return CoreHelpers.DirectorySeparator + result;
        }

        /// <summary>
        /// Returns where stream data starts on the volume: the first WOF run's cluster, else the
        /// first run's cluster, or its absolute offset for an open run, else the record's own
        /// offset.
        /// </summary>
        public override long GetDataOffset(EntryBase f)
        {
            NtfsEntry e = (NtfsEntry)f;
            if (e.attributesByName != null && e.attributesByName.ContainsKey(Strings.WofStreamName()) &&
                e.attributesByName[Strings.WofStreamName()].Items.Count > 0)
            {
                return cluster2offset(e.attributesByName[Strings.WofStreamName()].Items[0].End);
            }
            if (e.GetDataRuns().Count > 0)
            {
                if (!e.GetDataRuns()[0].IsOpen)
                {
                    return cluster2offset(e.GetDataRuns()[0].End);
                }
                return e.GetDataRuns()[0].End;
            }
            return e.offset;
        }

        /// <summary>
        /// An entry counts as a directory when mft flag value 2 or record flag 0x10000000 is set.
        /// </summary>
        public override bool IsContainer(EntryBase f)
        {
            NtfsEntry e = (NtfsEntry)f;
            return (e.mftFlags & 2) != 0 || (e.recordFlags & 0x10000000) != 0;
        }

        /// <summary>
        /// hasIndex is set by symlink and mount point reparse data, or by a matching reparse value
        /// in a filename attribute.
        /// </summary>
        public override bool IsLink(EntryBase f)
        {
            return ((NtfsEntry)f).hasIndex;
        }

        /// <summary>
        /// Entries built from index keys have no reparse data read, so a link's fileName is filled
        /// by loading its full record; LoadRecord may return the cached entry.
        /// </summary>
        public override string GetDisplayName(EntryBase f)
        {
            NtfsEntry e = (NtfsEntry)f;
            if (IsLink(e) && e.fileName == null)
            {
                NtfsEntry fresh = LoadRecord(e.mftIndex, 0, false);
                e.fileName = fresh.fileName;
            }
            return e.fileName;
        }

        /// <summary>
        /// Re-parses the record, requesting a listing only when the entry has no children yet.
        /// </summary>
        public override void PrepareEntry(EntryBase f)
        {
            parseMFTEntry(GetVolume(), (NtfsEntry)f, f.children == null || f.children.Count == 0, 0, null);
        }

        /// <summary>
        /// Parsing the root record's index fills folderNames and parentIds for every entry it lists
        /// and returns those entries.
        /// </summary>
        public override List<EntryBase> ListEntries()
        {
            return LoadRecord(RootRecord, 0, true).files;
        }
    }
}
