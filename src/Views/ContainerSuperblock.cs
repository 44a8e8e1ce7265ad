/*
 * Parses a container superblock from a block buffer and writes its fields to a report. The
 * constructor relies on ObjectHeader for the first 32 bytes, then checks a 4-byte ASCII magic
 * against a resource string and a volume count range. Failing either returns early with IsParsed
 * still false and the later fields at their defaults. Otherwise it reads every field in order,
 * including fixed arrays of 100 volume ids, 32 ephemeral values and 4 extra flag values, and sets
 * IsParsed last.
 */
using App.Core;
using System;
using System.Text;

namespace Views
{
    public class ContainerSuperblock : ObjectHeader
    {
        /// <summary>
        /// Set only on the constructor's last line, after the magic and count checks have passed
        /// and every field is read.
        /// </summary>
        public bool IsParsed = false;
        public string Magic;
        public uint BlockSize;
        public long BlockCount;
        public ulong Features;
        public ulong ReadOnlyFeatures;
        public ulong IncompatFeatures;
        public Guid Uuid;
        public ulong NextObjectId;
        public ulong NextTransactionId;
        public uint CheckpointDescBlocks;
        public uint CheckpointDataBlocks;
        public ulong CheckpointDescBase;
        public ulong CheckpointDataBase;
        public uint CheckpointDescIndex;
        public uint CheckpointDescLength;
        public uint CheckpointDataIndex;
        public uint CheckpointDataLength;
        public uint SpaceManagerId;
        public uint ObjectMapId;
        public long ReaperId;
        public long TestType;
        public long MaxFileSystems;
        public uint Reserved;
        public uint FileSystemCount;
        /// <summary>
        /// Always 100 slots when set, whatever FileSystemCount says; slots past the count hold
        /// whatever the block contains there.
        /// </summary>
        public long[] FileSystemOids;
        /// <summary>
        /// Always 32 slots when set.
        /// </summary>
        public long[] EphemeralInfo;
        public ulong ObjectMapBlock;
        public ulong ReaperBlock;
        public ulong ChecksumSeed;
        public ulong ReservedBlock;
        public ulong ContainerFlags;
        public Guid VolumeUuid;
        public ulong LastCommittedTransaction;
        public ulong MaxTransactionId;
        public ulong[] ExtraFlags;
        public ulong SpaceCapacity;
        public ulong SpaceUsed;
        public ulong FreeBlocks;
        public ulong ReservedBlocks;
        public ulong ContainerDepth;

        // The names under which the APFS scanner and the object list read these fields. By their
        // offsets, nx_omap_oid (+160) is read here as TestType and nx_keylocker (+1296, start and
        // block count) as LastCommittedTransaction and MaxTransactionId.
        public bool IsValid => IsParsed;
        public long ObjectMapOid => TestType;
        public long[] VolumeOids => FileSystemOids;
        public ulong KeylockerStart => LastCommittedTransaction;
        public ulong KeylockerBlockCount => MaxTransactionId;

        public ContainerSuperblock(long blockNum, byte[] fileBytes, int sectorStart)
            : base(blockNum, fileBytes, sectorStart)
        {
            // Offsets below are relative to sectorStart; a full parse reads through byte 1384, so
            // the array must reach sectorStart + 1384 or BitConverter throws.
            int pos = sectorStart + 32; // start of data

            Magic = Encoding.ASCII.GetString(fileBytes, pos, 4);
            pos += 4;

            // A mismatch leaves every field after Magic at its default and IsParsed false.
            if (!Magic.Equals(AppResources.Strings.aDU()))
            {
                return; // structure parsing error detected
            }

            // Each line reads at pos and advances pos by the field's size, so line order fixes the
            // layout; resizing or inserting one field shifts every later offset.
            BlockSize = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(fileBytes, pos)); pos += 4;
            BlockCount = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            Features = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            ReadOnlyFeatures = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            IncompatFeatures = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            Uuid = CoreHelpers.ReadGuid(fileBytes, pos); pos += 16;
            NextObjectId = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            NextTransactionId = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            CheckpointDescBlocks = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(fileBytes, pos)); pos += 4;
            CheckpointDataBlocks = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(fileBytes, pos)); pos += 4;
            CheckpointDescBase = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            CheckpointDataBase = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            CheckpointDescIndex = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(fileBytes, pos)); pos += 4;
            CheckpointDescLength = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(fileBytes, pos)); pos += 4;
            CheckpointDataIndex = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(fileBytes, pos)); pos += 4;
            CheckpointDataLength = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(fileBytes, pos)); pos += 4;
            // These two ids are read as 32-bit values, so ReaperId starts at offset 152 and
            // TestType at 160, the offset the ObjectMapOid alias depends on.
            SpaceManagerId = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(fileBytes, pos)); pos += 4;
            ObjectMapId = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(fileBytes, pos)); pos += 4;
            ReaperId = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            TestType = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            MaxFileSystems = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            Reserved = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(fileBytes, pos)); pos += 4;
            FileSystemCount = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(fileBytes, pos)); pos += 4;

            // A count of 0 or above 100 is logged and stops parsing, leaving the arrays null and
            // IsParsed false; 100 matches the fixed array size below.
            if (FileSystemCount < 1 || FileSystemCount > 100)
            {
                CoreHelpers.Log(AppResources.Strings.aDu());
                return;
            }

            // All 100 slots are read regardless of the count: 800 bytes, offsets 184 to 984.
            FileSystemOids = new long[100];
            for (int i = 0; 100 > i; i++)
            {
                FileSystemOids[i] = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            }

            // 32 values of 8 bytes, offsets 984 to 1240.
            EphemeralInfo = new long[32];
            for (int i = 0; 32 > i; i++)
            {
                EphemeralInfo[i] = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            }

            ObjectMapBlock = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            ReaperBlock = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            ChecksumSeed = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            ReservedBlock = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            ContainerFlags = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            // VolumeUuid spans offsets 1280 to 1296, so LastCommittedTransaction is at 1296 and
            // MaxTransactionId at 1304, the pair the Keylocker aliases read.
            VolumeUuid = CoreHelpers.ReadGuid(fileBytes, pos); pos += 16;
            LastCommittedTransaction = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            MaxTransactionId = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;

            // Four values of 8 bytes, offsets 1312 to 1344.
            ExtraFlags = new ulong[4];
            for (int i = 0; 4 > i; i++)
            {
                ExtraFlags[i] = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            }

            SpaceCapacity = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            SpaceUsed = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            FreeBlocks = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            ReservedBlocks = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            // The last field ends at offset 1384.
            ContainerDepth = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;

            IsParsed = true; // sucessfully parsed the page
        }

        /// <summary>
        /// Needs a block that passed both checks: the three loops below read the arrays' lengths,
        /// and the arrays are only allocated after those checks.
        /// </summary>
        public override void WriteFields(InfoReport swriter)
        {
            base.WriteFields(swriter);
            swriter.AddItem(AppResources.Strings.Ft(), Magic);
            swriter.AddItem(AppResources.Strings.aDV(), BlockSize, true);
            // Unsigned 64-bit fields are cast to long, so values above long.MaxValue show as
            // negative; fields already stored as long pass through unchanged.
            swriter.AddItem(AppResources.Strings.aDv(), BlockCount, true);
            swriter.AddItem(AppResources.Strings.aDW(), (long)Features, true);
            swriter.AddItem(AppResources.Strings.aDw(), (long)ReadOnlyFeatures, true);
            swriter.AddItem(AppResources.Strings.aDX(), (long)IncompatFeatures, true);
            swriter.AddItem(AppResources.Strings.LN(), Uuid.ToString());
            swriter.AddItem(AppResources.Strings.aDx(), (long)NextObjectId, true);
            swriter.AddItem(AppResources.Strings.aDY(), (long)NextTransactionId, true);
            swriter.AddItem(AppResources.Strings.aDy(), CheckpointDescBlocks, true);
            swriter.AddItem(AppResources.Strings.aDZ(), CheckpointDataBlocks, true);
            swriter.AddItem(AppResources.Strings.aDz(), (long)CheckpointDescBase, true);
            swriter.AddItem(AppResources.Strings.adA(), (long)CheckpointDataBase, true);
            swriter.AddItem(AppResources.Strings.ada(), CheckpointDescIndex, true);
            swriter.AddItem(AppResources.Strings.adB(), CheckpointDescLength, true);
            swriter.AddItem(AppResources.Strings.adb(), CheckpointDataIndex, true);
            swriter.AddItem(AppResources.Strings.adC(), CheckpointDataLength, true);
            swriter.AddItem(AppResources.Strings.adc(), SpaceManagerId, true);
            swriter.AddItem(AppResources.Strings.adD(), ObjectMapId, true);
            swriter.AddItem(AppResources.Strings.@add(), ReaperId, true);
            swriter.AddItem(AppResources.Strings.adE(), TestType, true);
            swriter.AddItem(AppResources.Strings.ade(), MaxFileSystems, true);
            swriter.AddItem(AppResources.Strings.adF(), Reserved, true);
            swriter.AddItem(AppResources.Strings.adf(), FileSystemCount, true);

            for (int i = 0; i < FileSystemOids.Length; i++)
            {
                // Each label is a resource string followed by the index, 0 to 99.
                swriter.AddItem(AppResources.Strings.adG() + i, FileSystemOids[i], true);
            }
            for (int i = 0; i < EphemeralInfo.Length; i++)
            {
                // Indexes run 0 to 31.
                swriter.AddItem(AppResources.Strings.adg() + i, EphemeralInfo[i], true);
            }

            swriter.AddItem(AppResources.Strings.adH(), (long)ObjectMapBlock, true);
            swriter.AddItem(AppResources.Strings.adh(), (long)ReaperBlock, true);
            swriter.AddItem(AppResources.Strings.adI(), (long)ChecksumSeed, true);
            swriter.AddItem(AppResources.Strings.adi(), (long)ReservedBlock, true);
            swriter.AddItem(AppResources.Strings.adJ(), (long)ContainerFlags, true);
            swriter.AddItem(AppResources.Strings.adj(), VolumeUuid.ToString());
            swriter.AddItem(AppResources.Strings.adK(), (long)LastCommittedTransaction, true);
            swriter.AddItem(AppResources.Strings.adk(), (long)MaxTransactionId, true);

            for (int i = 0; i < ExtraFlags.Length; i++)
            {
                // Indexes run 0 to 3.
                swriter.AddItem(AppResources.Strings.adL() + i, (long)ExtraFlags[i], true);
            }

            swriter.AddItem(AppResources.Strings.adl(), (long)SpaceCapacity, true);
            swriter.AddItem(AppResources.Strings.adM(), (long)SpaceUsed, true);
            swriter.AddItem(AppResources.Strings.adm(), (long)FreeBlocks, true);
            swriter.AddItem(AppResources.Strings.adN(), (long)ReservedBlocks, true);
            swriter.AddItem(AppResources.Strings.adn(), (long)ContainerDepth, true);
        }
    }
}
