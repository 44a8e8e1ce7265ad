/*
 * Reads two kinds of partition from a DiskVolume through the PartitionScanner base: an ISO 9660
 * image with optional Joliet names, and a swap area whose header is decoded only for its fields.
 * For ISO, the constructor parses the volume descriptor at block 16 and scans the blocks after it,
 * preferring a supplementary descriptor if one is found. It then parses the root directory, and
 * LoadChildren later reads the records of a directory when PrepareEntry or ListEntries asks for
 * them. Every seek-and-read on the shared volume locks the volume object, so another thread cannot
 * move the position between the two calls. The byteOrder field chosen at construction decides
 * which half of each two-endian field is decoded, so it is set before any descriptor or record is
 * parsed.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using App.Core;
using Archive;

namespace FileSystems {


    /// <summary>
    /// ISO 9660 partition whose entries are DirectoryRecord objects. Every override casts its
    /// EntryBase to DirectoryRecord, so passing any other entry type throws InvalidCastException.
    /// </summary>
    public class IsoFileSystem : PartitionScanner {

        private ProgressHandler progressHandler;

        /// <summary>
        /// Adds the handler without a lock: it combines the new delegate with the value last read
        /// and swaps the result in only if the field still holds that value, retrying otherwise.
        /// Each call appends to the list and never replaces it.
        /// </summary>
        public override void SetProgressHandler(ProgressHandler value) {
            ProgressHandler current = progressHandler;
            ProgressHandler previous;
            do {
                previous = current;
                ProgressHandler combined = (ProgressHandler)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref progressHandler, combined, previous);
            }
            while (current != previous);
        }
        /// <summary>
        /// True when the descriptor scan met at least one descriptor with standard id CD001 or
        /// CDW02 after the one at block 16.
        /// </summary>
        public bool IsAlternateVolumeSet() { return alternateVolumeSet; }

        /// <summary>
        /// Read by the VolumeDescriptor and DirectoryRecord constructors to choose between the
        /// little-endian and the big-endian copy of each number.
        /// </summary>
        public CoreHelpers.ByteOrder byteOrder;

        /// <summary>
        /// Source of the root directory, label and size. It starts as the descriptor at block 16
        /// and is replaced by the last valid supplementary descriptor the scan finds.
        /// </summary>
        private VolumeDescriptor volumeDescriptor;

        public IsoFileSystem(DiskVolume volume, long offset, bool scanDescriptors = true, CoreHelpers.ByteOrder order = CoreHelpers.ByteOrder.LittleEndian) : base(volume, offset) {

            SetPartitionType(ObriRa.PartitionType.ISO9660);
            byteOrder = order;
            SetBlockSize(volume.GetSectorSize());

            // Forces at least 2048-byte blocks because ISO logical blocks are 2048 bytes. With
            // 512-byte device sectors, block 16 would otherwise land at byte 8192 instead of
            // 32768.
            if (GetBlockSize() < 2048)
                SetBlockSize(2048);

            byte[] array = new byte[GetBlockSize()];
            // Blocks 0 to 15 are the ISO system area, so the first volume descriptor sits at block
            // 16.
            ReadSectors(16, array, GetBlockSize());
            volumeDescriptor = new VolumeDescriptor(this, array, 0);
            if (scanDescriptors) {
                // Any exception from a read or parse ends the scan quietly, keeping whichever
                // descriptor was chosen up to that point.
                try {
                    // Looks at up to 99 more descriptors, blocks 17 to 115.
                    for (int i = 1; i < 100; i++) {
                        ReadSectors(16 + i, array, GetBlockSize());
                        VolumeDescriptor descriptor = new VolumeDescriptor(this, array, 0);
                        // A valid supplementary descriptor switches the type to Joliet. As a
                        // result, DirectoryRecord names parsed afterwards are decoded as
                        // big-endian UTF-16.
                        if (descriptor.IsValid() && descriptor.Type == VolumeType.Supplementary) {
                            volumeDescriptor = descriptor;
                            SetPartitionType(ObriRa.PartitionType.Joliet);
                        }
                        // Descriptors with ids CD001 or CDW02 set the flag, and the five ids in
                        // the next test are passed over. Any other id ends the scan.
                        if (descriptor.StandardId.Equals("CD001") || descriptor.StandardId.Equals("CDW02")) {
                            alternateVolumeSet = true;
                        } else if (!descriptor.StandardId.Equals("NSR02") && !descriptor.StandardId.Equals("NSR03") && !descriptor.StandardId.Equals("BEA01") && !descriptor.StandardId.Equals("TEA01") && !descriptor.StandardId.Equals("BOOT2")) {
                            break;
                        }
                    }
                } catch {
                }
            }
            Label = volumeDescriptor.VolumeId;
            // The root's children are loaded during construction, so they can be listed at once.
            LoadChildren(volumeDescriptor.RootDirectory);
        }

        /// <summary>
        /// The sector number is relative to the partition start and is scaled by the block size.
        /// Only length bytes are read, which may be less than a whole block.
        /// </summary>
        public void ReadSectors(long sector, byte[] buffer, int length) {
            lock (GetVolume()) {
                GetVolume().SeekTo(GetStartOffset() + sector * GetBlockSize());
                GetVolume().ReadBytes(buffer, 0, length);
            }
        }

        /// <summary>
        /// Fills the entry's children list from its extent. Entries that are not directories are
        /// left as they are.
        /// </summary>
        public override void PrepareEntry(EntryBase entry) {
            LoadChildren((DirectoryRecord)entry);
        }

        /// <summary>
        /// Reloads the root on every call. This replaces the list with new record objects, so
        /// children loaded earlier under the old objects are no longer reachable from here.
        /// </summary>
        public override List<EntryBase> ListEntries() {
            LoadChildren(volumeDescriptor.RootDirectory);
            return volumeDescriptor.RootDirectory.children;
        }

        private readonly bool alternateVolumeSet;

        /// <summary>
        /// A directory always gets a new, empty list before any reading, even when its extent size
        /// is 268435456 bytes (256 MiB) or more and nothing is read. The whole extent is then read
        /// in one call.
        /// </summary>
        public void LoadChildren(DirectoryRecord directory) {
            if (!IsContainer(directory)) {
                return;
            }
            directory.children = new List<EntryBase>();
            if (directory.fileSize >= 268435456) {
                return;
            }
            byte[] array = new byte[directory.fileSize];
            ReadSectors(directory.ExtentLocation, array, (int)directory.fileSize);
            int num = 0;
            while (num < array.Length) {
                DirectoryRecord item = new DirectoryRecord(this, array, num);
                // A record that does not parse (length byte 0 or under 34) means the rest of the
                // block is padding, so the scan jumps to the next block boundary. With 2048-byte
                // blocks, num 1500 becomes 2048. If the bad record starts exactly on a boundary,
                // the scan stops.
                if (!item.IsParsed()) {
                    if (num % GetBlockSize() > 0)
                        num += GetBlockSize() - num % GetBlockSize();
                    else
                        break;
                    continue;
                }
                // Each record's first byte holds its own length, which moves the cursor to the
                // next record.
                num += item.RecordLength;
                // The "." and ".." self and parent records (one-byte names 0 and 1, read as "" and
                // "\u0001") are not listed as children, so directory walks cannot loop back on
                // themselves.
                if (item.entryName.Length > 0 && !item.entryName.Equals("\u0001") && !item.entryName.Equals(".") && !item.entryName.Equals("..")) {
                    directory.children.Add(item);
                }
            }
        }

        /// <summary>
        /// Example: a VolumeSpaceSize of 100000 blocks at 2048 bytes each gives 204800000 bytes.
        /// </summary>
        public override long GetLength() {
            return volumeDescriptor.VolumeSpaceSize * GetBlockSize();
        }

        public override void AddReportFields(InfoReport report) {
            base.AddReportFields(report);
            // The value is "LSB" unless byteOrder is BigEndian.
            report.AddItem("VolumeLabel", byteOrder == CoreHelpers.ByteOrder.BigEndian ? AppResources.Strings.wq() : "LSB");
            volumeDescriptor.WriteVolumeFields(report);
        }

        public override void WriteDetails(EntryBase entry, InfoReport report) {
            DirectoryRecord record = (DirectoryRecord)entry;
            // VersionNumber is null when the record name had no ';'.
            report.AddItem(AppResources.Strings.wR(), record.VersionNumber);
            report.AddItem(AppResources.Strings.Fy(), (long)record.Flags, true);
            report.AddItem("AssociatedExtendedAttributeRecordLength", (long)record.ExtendedAttributeLength, true);
            report.AddItem("FirstLBAofExtent", record.creationTime.ToString());
        }

        /// <summary>
        /// A maxLength of 0 means no limit. Otherwise the copy is capped: a 10000-byte file with
        /// maxLength 4096 copies 4096 bytes. A zero-size entry returns before any seek or flush.
        /// </summary>
        public override void WriteContent(EntryBase entry, Stream output, ulong maxLength) {
            DirectoryRecord record = (DirectoryRecord)entry;
            long num = record.fileSize;
            if (num == 0) {
                return;
            }
            if (maxLength > 0 && num > (long)maxLength) {
                num = (long)maxLength;
            }
            // The seek and the copy run under the same volume lock that ReadSectors uses, so other
            // readers cannot move the position mid-copy.
            lock (GetVolume()) {
                // The seek target is the absolute byte offset of the extent, the same value
                // GetDataOffset returns.
                GetVolume().SeekTo(GetDataOffset(record));
                GetVolume().CopyTo2(output, num);
            }
            output.Flush();
        }

        public override string GetEntryPath(EntryBase entry) {
            return ((DirectoryRecord)entry).fullPath;
        }

        /// <summary>
        /// Example: a start offset of 0 and extent block 20 with 2048-byte blocks gives 40960.
        /// </summary>
        public override long GetDataOffset(EntryBase entry) {
            DirectoryRecord record = (DirectoryRecord)entry;
            return GetStartOffset() + record.ExtentLocation * GetBlockSize();
        }

        public override bool IsContainer(EntryBase entry) {
            // Bit value 2 of the ISO file flags marks a directory.
            return (((DirectoryRecord)entry).Flags & 2) != 0;
        }

        /// <summary>
        /// Decodes the 7-byte directory-record time: years since 1900, month, day, hour, minute,
        /// second, and a signed offset in 15-minute steps. Out-of-range fields return 1970-01-01
        /// UTC. Example: bytes 120,6,15,10,30,0,4 give 2020-06-15 10:30:00 plus 60 minutes, which
        /// is 11:30.
        /// </summary>
        public static DateTime ReadDateTime(byte[] data, int offset) {
            int year = 1900 + data[offset];
            int month = data[offset + 1];
            int day = data[offset + 2];
            int hour = data[offset + 3];
            int minute = data[offset + 4];
            int second = data[offset + 5];
            sbyte zone = (sbyte)data[offset + 6];
            DateTime result = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            try {
                if (month >= 1 && month <= 12 && day >= 1 && hour <= 23 && minute <= 59 && second <= 59) {
                    int daysInMonth = DateTime.DaysInMonth(year, month);
                    if (day <= daysInMonth) {
                        result = new DateTime(year, month, day, hour, minute, second).AddMinutes(zone * 15);
                    }
                }
            } catch {
            }
            return result;
        }


        /// <summary>
        /// One volume descriptor parsed from a buffer at the given offset, using the owning file
        /// system's byteOrder for the two-endian numbers.
        /// </summary>
        public class VolumeDescriptor {

            /// <summary>
            /// Set only when the constructor reaches its last line.
            /// </summary>
            private bool valid;

            public VolumeType Type;

            public string StandardId;

            public int Version;

            public int Unused;

            public string SystemId;

            public string VolumeId;
            public long VolumeSpaceSize;
            public long VolumeSetSize;
            public uint VolumeSequenceNumber;

            public long LogicalBlockSize;

            public long PathTableSize;

            public long PathTableLocation;
            public long OptionalPathTableLocation;
            public long PathTableLocationBigEndian;
            public long OptionalPathTableLocationBigEndian;
            public string VolumeSetId;
            public string PublisherId;
            public string DataPreparerId;

            public string ApplicationId;
            public string CopyrightFileId;
            public string AbstractFileId;
            public string BibliographicFileId;

            public DateTime CreationDate;
            public DateTime ModificationDate;
            public DateTime ExpirationDate;

            public DateTime EffectiveDate;
            public int FileStructureVersion;

            public DirectoryRecord RootDirectory;
            public bool IsValid() { return valid; }

            private void SetValid(bool value) { valid = value; }

            /// <summary>
            /// For any id other than CD001, or any type other than primary or supplementary, the
            /// constructor returns after the first 8 bytes. In that case only Type, StandardId,
            /// Version and Unused are set, and the descriptor is not valid. The scan still reads
            /// StandardId.
            /// </summary>
            public VolumeDescriptor(IsoFileSystem fileSystem, byte[] data, int offset) {

                SetValid(false);

                int num = offset;
                Type = (VolumeType)data[num++];
                StandardId = Encoding.ASCII.GetString(data, num, 5);
                num += 5;
                Version = data[num++];
                Unused = data[num++];
                if (!StandardId.Equals("CD001") || Type != VolumeType.Primary && Type != VolumeType.Supplementary)
                    return;
                if (Type == VolumeType.Supplementary) {
                    // Supplementary descriptors hold identifiers as big-endian UTF-16, so each
                    // 32-byte field gives 16 characters.
                    SystemId = Encoding.BigEndianUnicode.GetString(data, num, 32).Replace("\0", AppResources.Strings.l()).Trim();
                    num += 32;
                    VolumeId = Encoding.BigEndianUnicode.GetString(data, num, 32).Replace("\0", AppResources.Strings.l()).Trim();
                    num += 32;
                } else {
                    SystemId = Encoding.ASCII.GetString(data, num, 32).Replace("\0", AppResources.Strings.l()).Trim();
                    num += 32;
                    VolumeId = Encoding.ASCII.GetString(data, num, 32).Replace("\0", AppResources.Strings.l()).Trim();
                    num += 32;
                }
                // Skips 8 unused bytes before the volume space size.
                num += 8;
                // Two-endian numbers are stored as a little-endian copy followed by a big-endian
                // copy. One branch reads the first copy and skips the pair; the other skips the
                // first copy and reads the second. Both branches advance num by 60 bytes in total,
                // including the 32-byte escape-sequence field, so later offsets are the same
                // either way.
                if (fileSystem.byteOrder == CoreHelpers.ByteOrder.LittleEndian) {
                    VolumeSpaceSize = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, num));
                    num += 8;
                    num += 32;
                    VolumeSetSize = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, num));
                    num += 4;
                    VolumeSequenceNumber = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, num));
                    num += 4;
                    LogicalBlockSize = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, num));
                    num += 4;
                    PathTableSize = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, num));
                    num += 8;
                } else {
                    num += 4;
                    VolumeSpaceSize = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, num));
                    num += 4;
                    num += 32;
                    num += 2;
                    VolumeSetSize = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, num));
                    num += 2;
                    num += 2;
                    VolumeSequenceNumber = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, num));
                    num += 2;
                    num += 2;
                    LogicalBlockSize = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, num));
                    num += 2;
                    num += 4;
                    PathTableSize = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, num));
                    num += 4;
                }
                // Path table locations are single-endian fields: the first two are little-endian
                // and the last two are big-endian, whatever byteOrder is set to.
                PathTableLocation = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, num));
                num += 4;
                OptionalPathTableLocation = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, num));
                num += 4;
                PathTableLocationBigEndian = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, num));
                num += 4;
                OptionalPathTableLocationBigEndian = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, num));
                num += 4;

                // The root directory record is embedded at byte 156 and takes 34 bytes.
                RootDirectory = new DirectoryRecord(fileSystem, data, num);
                num += 34;

                if (Type == VolumeType.Supplementary) {
                    VolumeSetId = Encoding.BigEndianUnicode.GetString(data, num, 128).Replace("\0", AppResources.Strings.l()).Trim();
                    num += 128;
                    PublisherId = Encoding.BigEndianUnicode.GetString(data, num, 128).Replace("\0", AppResources.Strings.l()).Trim();
                    num += 128;
                    DataPreparerId = Encoding.BigEndianUnicode.GetString(data, num, 128).Replace("\0", AppResources.Strings.l()).Trim();
                    num += 128;
                    ApplicationId = Encoding.BigEndianUnicode.GetString(data, num, 128).Replace("\0", AppResources.Strings.l()).Trim();
                    num += 128;
                    // Decodes 36 bytes (18 two-byte characters) of each 37-byte field, but still
                    // steps 37 bytes, so the offsets after it match the ASCII branch.
                    CopyrightFileId = Encoding.BigEndianUnicode.GetString(data, num, 36).Replace("\0", AppResources.Strings.l()).Trim();
                    num += 37;
                    AbstractFileId = Encoding.BigEndianUnicode.GetString(data, num, 36).Replace("\0", AppResources.Strings.l()).Trim();
                    num += 37;
                    BibliographicFileId = Encoding.BigEndianUnicode.GetString(data, num, 36).Replace("\0", AppResources.Strings.l()).Trim();
                    num += 37;
                } else {
                    VolumeSetId = Encoding.ASCII.GetString(data, num, 128).Replace("\0", AppResources.Strings.l()).Trim();
                    num += 128;
                    PublisherId = Encoding.ASCII.GetString(data, num, 128).Replace("\0", AppResources.Strings.l()).Trim();
                    num += 128;
                    DataPreparerId = Encoding.ASCII.GetString(data, num, 128).Replace("\0", AppResources.Strings.l()).Trim();
                    num += 128;
                    ApplicationId = Encoding.ASCII.GetString(data, num, 128).Replace("\0", AppResources.Strings.l()).Trim();
                    num += 128;
                    CopyrightFileId = Encoding.ASCII.GetString(data, num, 37).Replace("\0", AppResources.Strings.l()).Trim();
                    num += 37;
                    AbstractFileId = Encoding.ASCII.GetString(data, num, 37).Replace("\0", AppResources.Strings.l()).Trim();
                    num += 37;
                    BibliographicFileId = Encoding.ASCII.GetString(data, num, 37).Replace("\0", AppResources.Strings.l()).Trim();
                    num += 37;
                }
                // The four volume dates begin at byte 813 and take 17 bytes each, so
                // FileStructureVersion is read from byte 881.
                CreationDate = ReadVolumeDate(data, num);
                num += 17;
                ModificationDate = ReadVolumeDate(data, num);
                num += 17;
                ExpirationDate = ReadVolumeDate(data, num);
                num += 17;
                EffectiveDate = ReadVolumeDate(data, num);
                num += 17;
                FileStructureVersion = data[num++];

                SetValid(true);
            }
            /// <summary>
            /// Parses "YYYYMMDDHHMMSSCC" text followed by a signed offset byte in 15-minute steps.
            /// Years outside 1900 to 3000, or text that is not digits, give 1970-01-01 UTC.
            /// Example: "2021031514302550" with offset -8 gives 2021-03-15 14:30:25.500 minus 120
            /// minutes, which is 12:30:25.500.
            /// </summary>
            private static DateTime ReadVolumeDate(byte[] bytes, int offset) {
                DateTime result = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                try {
                    string @string = Encoding.ASCII.GetString(bytes, offset, 16);
                    int num = Convert.ToInt16(@string.Substring(0, 4));
                    sbyte b = (sbyte)bytes[offset + 16];
                    if (num >= 1900 && num <= 3000) {
                        DateTime dateTime = new DateTime(num, Convert.ToInt16(@string.Substring(4, 2)), Convert.ToInt16(@string.Substring(6, 2)), Convert.ToInt16(@string.Substring(8, 2)), Convert.ToInt16(@string.Substring(10, 2)), Convert.ToInt16(@string.Substring(12, 2)), DateTimeKind.Utc);
                        dateTime = dateTime.AddMilliseconds(Convert.ToInt16(@string.Substring(14, 2)) * 10);
                        result = dateTime.AddMinutes((int)b * 15);
                    }
                } catch {
                }
                return result;
            }


            /// <summary>
            /// For a descriptor that did not parse, the string fields are null and the numbers are
            /// zero.
            /// </summary>
            public void WriteVolumeFields(InfoReport report) {
                report.AddItem("Name", StandardId);
                report.AddItem("Type", (long)Type, true);
                report.AddItem("SystemID", SystemId);
                report.AddItem("VolumeOrSetID", VolumeId);
                report.AddItem("VolumeSpaceSizeBE32", VolumeSpaceSize, true);
                report.AddItem("SetSize", VolumeSetSize, true);
                report.AddItem("VolumeSequenceNo", (long)VolumeSequenceNumber, true);
                report.AddItem("BlockSize", LogicalBlockSize, true);
                report.AddItem("PathTableSizeBE32", PathTableSize, true);
                report.AddItem("PathTableLBAofLSB", PathTableLocation, true);
                report.AddItem("PathTableOptLBAofLSB", PathTableLocationBigEndian, true);
                report.AddItem("VolumeSetIdentifier", VolumeSetId);
                report.AddItem("Publisher", PublisherId);
                report.AddItem("DataPreparer", DataPreparerId);
                report.AddItem("Application", ApplicationId);
                report.AddItem("CopyrightFile", CopyrightFileId);
                report.AddItem("AbstractFile", AbstractFileId);
                report.AddItem("BibliographicFile", BibliographicFileId);
                report.AddItem("VolCreated", CreationDate.ToString());
                report.AddItem("VolModified", ModificationDate.ToString());
                report.AddItem("VolExpires", ExpirationDate.ToString());
                report.AddItem("VolEffective", EffectiveDate.ToString());
            }
        }

        /// <summary>
        /// One directory record parsed from a buffer at the given offset. It fills the base entry's
        /// fileSize, entryName and time fields.
        /// </summary>
        public class DirectoryRecord : EntryBase {
            /// <summary>
            /// Tested by LoadChildren to find padding at the end of a block.
            /// </summary>
            private bool parsed;
            public int RecordLength;
            public int ExtendedAttributeLength;
            public long ExtentLocation;
            public int Flags;
            public int FileUnitSize;
            public int InterleaveGap;
            public uint VolumeSequence;
            public string VersionNumber;

            public bool IsParsed() { return parsed; }

            private void SetParsed(bool value) { parsed = value; }

            public DirectoryRecord(IsoFileSystem fileSystem, byte[] data, int offset) : base(fileSystem) {

                SetParsed(false);

                int num = offset;
                RecordLength = data[num++];
                // A record needs 33 fixed bytes plus at least one name byte, hence the 34 minimum.
                // If fewer than 33 bytes remain, the record also counts as not parsed.
                if (RecordLength < 34 || data.Length - offset < 33)
                    return;
                ExtendedAttributeLength = data[num++];
                // Each of the two numbers here is an 8-byte two-endian pair, so both branches
                // advance num by 16 bytes.
                if (fileSystem.byteOrder == CoreHelpers.ByteOrder.LittleEndian) {
                    ExtentLocation = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, num));
                    num += 8;
                    fileSize = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, num));
                    num += 8;
                } else {
                    num += 4;
                    ExtentLocation = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, num));
                    num += 4;
                    num += 4;
                    fileSize = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, num));
                    num += 4;
                }

                // The record holds a single recording time, so all three base timestamps get the
                // same value.
                creationTime = IsoFileSystem.ReadDateTime(data, num);
                lastModifiedTime = creationTime;
                lastAccessTime = creationTime;
                num += 7;

                Flags = data[num++];
                FileUnitSize = data[num++];
                InterleaveGap = data[num++];

                if (fileSystem.byteOrder == CoreHelpers.ByteOrder.LittleEndian) {
                    VolumeSequence = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, num));
                    num += 4;
                } else {
                    num += 2;
                    VolumeSequence = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, num));
                    num += 2;
                }

                // The name length byte is at record offset 32, and the name starts at offset 33.
                int num2 = data[num++];

                // A name that would run past the buffer is set to ".", which LoadChildren leaves
                // out.
                if (num + num2 <= data.Length) {
                    if (fileSystem.GetPartitionType() == ObriRa.PartitionType.Joliet && num2 > 1) {
                        entryName = Encoding.BigEndianUnicode.GetString(data, num, num2).Trim();
                    } else {
                        entryName = Encoding.ASCII.GetString(data, num, num2).Trim();
                    }
                } else {
                    entryName = ".";
                }

                if (entryName.Length > 0) {
                    // Example: "FILE.TXT;1" becomes name "FILE.TXT" and version "1". If there are
                    // more semicolons, only the first two parts are kept.
                    if (entryName.Contains(";")) {
                        string[] array = entryName.Split(';');
                        entryName = array[0];
                        VersionNumber = array[1];
                    }

                    // Removes one trailing NUL, which turns the self record's "\0" into an empty
                    // name.
                    if (entryName.EndsWith('\0')) {
                        entryName = entryName.Substring(0, entryName.Length - 1);
                    }
                }

                num += num2;

                SetParsed(true);
            }
        }
        /// <summary>
        /// Values of a volume descriptor's first byte.
        /// </summary>
        public enum VolumeType {
            Boot = 0,
            Primary = 1,
            Supplementary = 2,
            Partition = 3,
            Terminator = byte.MaxValue
        }
    }

    /// <summary>
    /// Swap partition that exposes no entries. It only reads header fields and a label from the
    /// first 4096 bytes at the partition start.
    /// </summary>
    public class SwapFileSystem : PartitionScanner {
        private ProgressHandler progressHandler;
        private readonly long startOffset;
        private readonly long length;
        private readonly int version;
        private readonly long lastPage;

        private readonly long badPageCount;

        private readonly Guid uuid;

        /// <summary>
        /// Same lock-free append as the ISO version: combine with the last value read, swap it in
        /// if the field is unchanged, otherwise retry.
        /// </summary>
        public override void SetProgressHandler(ProgressHandler value) {
            ProgressHandler current = progressHandler;
            ProgressHandler previous;
            do {
                previous = current;
                ProgressHandler combined = (ProgressHandler)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref progressHandler, combined, previous);
            }
            while (current != previous);
        }

        public SwapFileSystem(DiskVolume volume, long offset, long sectorCount) : base(volume, offset) {

            SetPartitionType(ObriRa.PartitionType.Swap);
            // A failed header read is logged and does not stop construction.
            byte[] array = new byte[4096];
            int num = 0;
            lock (volume) {
                try {
                    volume.SeekTo(offset);
                    volume.ReadBytes(array, 0, array.Length);
                } catch (Exception ex) {
                    CoreHelpers.Log("Error reading swap header: " + ex.Message);
                }
            }
            SetBlockSize(volume.GetSectorSize());
            startOffset = offset;
            // Example: 2048 sectors of 512 bytes give 1048576 bytes.
            length = sectorCount * volume.GetSectorSize();
            try {
                // The header fields start at byte 1024: version, last page and bad page count as
                // little-endian 32-bit values, then a 16-byte UUID and a 16-byte label. Parse
                // errors are logged.
                num = 1024;
                version = BitConverter.ToInt32(array, num);
                num += 4;
                lastPage = BitConverter.ToInt32(array, num);
                num += 4;
                badPageCount = BitConverter.ToInt32(array, num);
                num += 4;
                uuid = CoreHelpers.ReadGuid(array, num);
                num += 16;
                string label = CoreHelpers.TrimAtNull(Encoding.ASCII.GetString(array, num, 16)).Trim();
                num += 16;
                // The label is cut at the first NUL and trimmed, and it replaces Label only when
                // something is left.
                if (label.Length > 0) {
                    Label = label;
                }
            } catch (Exception ex) {
                CoreHelpers.Log("Error reading swap header: " + ex.Message);
            }
        }

        public override long GetLength() {
            return length;
        }

        /// <summary>
        /// A swap area has no files, so the entry methods below return nothing useful.
        /// </summary>
        public override List<EntryBase> ListEntries() {
            return new List<EntryBase>();
        }



        public override void WriteDetails(EntryBase entry, InfoReport report) {
        }

        public override void WriteContent(EntryBase entry, Stream output, ulong maxLength) {
        }

        public override string GetEntryPath(EntryBase entry) {
            return "";
        }

        /// <summary>
        /// Gives the partition start for any entry.
        /// </summary>
        public override long GetDataOffset(EntryBase entry) {
            return startOffset;
        }
    }
}
