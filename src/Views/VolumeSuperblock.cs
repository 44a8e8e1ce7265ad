/*
 * Parses a volume superblock from a block buffer and lists its fields in a report. After
 * ObjectHeader reads the first 32 bytes, the constructor checks a 4-byte ASCII magic against a
 * resource string and stops with IsParsed false on a mismatch. Otherwise it reads every field in
 * order, hands an embedded B-tree settings block to BTreeInfo and nine 48-byte name-and-time
 * records to NamedTimestamp, and sets IsParsed last. WriteFields lists the name and those records
 * first, then the other fields in read order.
 */
using App.Core;
using App.Dialogs;
using FileSystems;
using System;
using System.Text;

namespace Views
{
    public class VolumeSuperblock : ObjectHeader
    {
        /// <summary>
        /// Set only on the constructor's last line, after the magic check and every read.
        /// </summary>
        public bool IsParsed = false;
        public string Magic;
        public string VolumeName;
        public uint FormatVersion;
        public ulong Features;
        public ulong IncompatibleFeatures;
        public ulong RootTreeOid;
        public DateTime CreatedAt;
        public ulong ExtentRefOid;
        public ulong SnapshotMetaOid;
        public ulong ObjectMapOid;
        /// <summary>
        /// Covers 20 bytes of the block, of which BTreeInfo reads the first 18.
        /// </summary>
        public BTreeInfo RootTreeInfo;
        public uint PrimaryFlags;
        public uint SecondaryFlags;
        public uint TertiaryFlags;
        public ulong FileTreeOid;
        public ulong SnapshotTreeOid;
        public ulong DirectoryTreeOid;
        public ulong SnapshotMetadataOid;
        public ulong ReaperOid;
        public ulong ObjectTreeOid;
        public ulong FsTreeOid;
        public ulong ExtendedMetaOid;
        public ulong SiblingMapOid;
        public ulong FileExtentOid;
        public ulong DataStreamOid;
        public ulong XattrOid;
        public ulong CryptoStateOid;
        public ulong ReservedOid;
        public Guid Uuid;
        public DateTime UpdatedAt;
        public ulong NextObjectId;
        public NamedTimestamp SourceStamp;
        /// <summary>
        /// Eight records that follow SourceStamp.
        /// </summary>
        public NamedTimestamp[] ReplicaStamps;
        public uint FsRole;
        public ushort RoleCode;
        public ulong ExtentCount;
        public ulong ReservedTail;

        // The names under which the APFS scanner reads these fields. By their offsets,
        // apfs_fs_index (+36) is read here as FormatVersion and apfs_fs_flags (+264) as NextObjectId.
        public bool IsValid => IsParsed;
        public uint VolumeIndex => FormatVersion;
        public ulong FsFlags => NextObjectId;

        public VolumeSuperblock(long blockNum, byte[] fileBytes, int sectorStart)
            : base(blockNum, fileBytes, sectorStart)
        {
            // Offsets below are relative to sectorStart; a full parse reads through byte 984, so
            // the array must reach sectorStart + 984.
            int pos = sectorStart + 32; // start of data

            Magic = Encoding.ASCII.GetString(fileBytes, pos, 4);
            pos += 4;

            // A mismatch leaves every later field at its default, so RootTreeInfo, SourceStamp and
            // ReplicaStamps stay null.
            if (!Magic.Equals(AppResources.Strings.ads()))
            {
                return; // structure parsing error detected
            }

            // Each line reads at pos and advances pos by the field's size, so resizing one field
            // moves every later one; FormatVersion lands at offset 36.
            FormatVersion = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(fileBytes, pos)); pos += 4;
            Features = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            IncompatibleFeatures = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            RootTreeOid = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            // CreatedAt is at offset 64 and is converted by ApfsScanner.ConvertTimestamp, as
            // UpdatedAt is below.
            CreatedAt = ApfsScanner.ConvertTimestamp(CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos))); pos += 8;
            ExtentRefOid = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            SnapshotMetaOid = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            ObjectMapOid = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            // BTreeInfo works on its own copy of pos, so the position is advanced here by 20
            // bytes, two more than BTreeInfo reads, which puts PrimaryFlags at offset 116.
            RootTreeInfo = new BTreeInfo(fileBytes, pos);
            pos += 20;
            PrimaryFlags = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(fileBytes, pos)); pos += 4;
            SecondaryFlags = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(fileBytes, pos)); pos += 4;
            TertiaryFlags = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(fileBytes, pos)); pos += 4;
            FileTreeOid = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            SnapshotTreeOid = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            DirectoryTreeOid = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            SnapshotMetadataOid = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            ReaperOid = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            ObjectTreeOid = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            FsTreeOid = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            ExtendedMetaOid = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            SiblingMapOid = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            FileExtentOid = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            DataStreamOid = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            XattrOid = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            CryptoStateOid = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            ReservedOid = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            // Uuid spans offsets 240 to 256, so UpdatedAt is at 256 and NextObjectId at 264, the
            // field the FsFlags alias reads.
            Uuid = CoreHelpers.ReadGuid(fileBytes, pos); pos += 16;
            UpdatedAt = ApfsScanner.ConvertTimestamp(CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos))); pos += 8;
            NextObjectId = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;

            // SourceStamp spans 272 to 320 and the eight replicas span 320 to 704; each
            // NamedTimestamp reads 48 bytes, and pos is advanced to match.
            SourceStamp = new NamedTimestamp(fileBytes, pos);
            pos += 48;
            ReplicaStamps = new NamedTimestamp[8];
            for (int i = 0; i < ReplicaStamps.Length; i++)
            {
                ReplicaStamps[i] = new NamedTimestamp(fileBytes, pos);
                pos += 48;
            }
            // 256 ASCII bytes from offset 704, cut at the first null and trimmed.
            VolumeName = CoreHelpers.TrimAtNull(Encoding.ASCII.GetString(fileBytes, pos, 256)).Trim();
            pos += 256;

            FsRole = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(fileBytes, pos)); pos += 4;
            RoleCode = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(fileBytes, pos)); pos += 2;
            pos += 2; // there's an extra 2 byte alignment
            // With the padding, ExtentCount is at 968 and ReservedTail at 976, ending the parse at
            // 984.
            ExtentCount = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            ReservedTail = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            IsParsed = true; // sucessfully parsed the page
        }

        /// <summary>
        /// Needs a block whose magic matched, since SourceStamp, ReplicaStamps and RootTreeInfo are
        /// only created then.
        /// </summary>
        public override void WriteFields(InfoReport swriter)
        {
            base.WriteFields(swriter);
            swriter.AddItem(AppResources.Strings.Ft(), Magic);
            swriter.AddItem(AppResources.Strings.adT(), VolumeName);
            // Each record adds three items under its prefix; replicas use the prefix plus an index
            // from 0 to 7.
            SourceStamp.WriteTo(AppResources.Strings.adt(), swriter);
            for (int i = 0; i < ReplicaStamps.Length; i++)
            {
                ReplicaStamps[i].WriteTo(AppResources.Strings.adU() + i, swriter);
            }
            swriter.AddItem(AppResources.Strings.adu(), FormatVersion, true);
            // Unsigned 64-bit values are cast to long, so values above long.MaxValue show as
            // negative.
            swriter.AddItem(AppResources.Strings.adV(), (long)Features, true);
            swriter.AddItem(AppResources.Strings.adv(), (long)IncompatibleFeatures, true);
            swriter.AddItem(AppResources.Strings.adW(), (long)RootTreeOid, true);
            swriter.AddItem(AppResources.Strings.adw(), CreatedAt.ToString());
            swriter.AddItem(AppResources.Strings.adX(), (long)ExtentRefOid, true);
            swriter.AddItem(AppResources.Strings.adx(), (long)SnapshotMetaOid, true);
            swriter.AddItem(AppResources.Strings.adY(), (long)ObjectMapOid, true);
            // Adds the six B-tree items under this prefix.
            RootTreeInfo.WriteTo(AppResources.Strings.ady(), swriter);
            swriter.AddItem(AppResources.Strings.adZ(), PrimaryFlags, true);
            swriter.AddItem(AppResources.Strings.adz(), SecondaryFlags, true);
            swriter.AddItem(AppResources.Strings.aEA(), TertiaryFlags, true);
            swriter.AddItem(AppResources.Strings.aEa(), (long)FileTreeOid, true);
            swriter.AddItem(AppResources.Strings.aEB(), (long)SnapshotTreeOid, true);
            swriter.AddItem(AppResources.Strings.aEb(), (long)DirectoryTreeOid, true);
            swriter.AddItem(AppResources.Strings.aEC(), (long)SnapshotMetadataOid, true);
            swriter.AddItem(AppResources.Strings.aEc(), (long)ReaperOid, true);
            swriter.AddItem(AppResources.Strings.aED(), (long)ObjectTreeOid, true);
            swriter.AddItem(AppResources.Strings.aEd(), (long)FsTreeOid, true);
            swriter.AddItem(AppResources.Strings.aEE(), (long)ExtendedMetaOid, true);
            swriter.AddItem(AppResources.Strings.aEe(), (long)SiblingMapOid, true);
            swriter.AddItem(AppResources.Strings.aEF(), (long)FileExtentOid, true);
            swriter.AddItem(AppResources.Strings.aEf(), (long)DataStreamOid, true);
            swriter.AddItem(AppResources.Strings.aEG(), (long)XattrOid, true);
            swriter.AddItem(AppResources.Strings.aEg(), (long)CryptoStateOid, true);
            swriter.AddItem(AppResources.Strings.aEH(), (long)ReservedOid, true);
            swriter.AddItem(AppResources.Strings.aEh(), Uuid.ToString());
            swriter.AddItem(AppResources.Strings.aEI(), UpdatedAt.ToString());
            swriter.AddItem(AppResources.Strings.aEi(), (long)NextObjectId, true);

            swriter.AddItem(AppResources.Strings.aEJ(), FsRole, true);
            swriter.AddItem(AppResources.Strings.aEj(), RoleCode, true);
            swriter.AddItem(AppResources.Strings.aEK(), (long)ExtentCount, true);
            swriter.AddItem(AppResources.Strings.aEk(), (long)ReservedTail, true);
        }
    }
}
