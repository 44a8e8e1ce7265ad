/*
 * Parses the fields that follow the 32-byte object header of a checkpoint map block and lists them
 * after the header fields in a report. The constructor lets ObjectHeader read the header from the
 * same bytes. It then reads four 32-bit and five 64-bit values in order through BitConverter and
 * the CoreHelpers byte-order helpers, 56 bytes in all.
 */
using App.Core;
using System;

namespace Views
{
    public class CheckpointMap : ObjectHeader
    {
        public uint MapType;
        public uint MapSubtype;
        public uint MapCount;
        public uint Reserved;
        public ulong FirstBlock;
        public ulong LastBlock;
        public ulong SnapshotId;
        public ulong OldestBlock;
        public ulong NewestBlock;

        // The name under which the APFS scanner reads om_tree_oid, the field at +48 (FirstBlock).
        public ulong TreeOid => FirstBlock;

        public CheckpointMap(long blockNum, byte[] fileBytes, int sectorStart)
            : base(blockNum, fileBytes, sectorStart)
        {
            // Offsets are relative to sectorStart, so the array must hold 88 bytes from there: 32
            // for the header plus 56.
            int pos = sectorStart + 32; // start of data 

            MapType = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(fileBytes, pos)); pos += 4;
            MapSubtype = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(fileBytes, pos)); pos += 4;
            MapCount = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(fileBytes, pos)); pos += 4;
            Reserved = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(fileBytes, pos)); pos += 4;
            FirstBlock = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            LastBlock = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            SnapshotId = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            OldestBlock = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            NewestBlock = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
        }

        /// <summary>
        /// The header fields come first; 64-bit values are cast to long for the report, so values
        /// above long.MaxValue show as negative.
        /// </summary>
        public override void WriteFields(InfoReport swriter)
        {
            base.WriteFields(swriter);
            swriter.AddItem(AppResources.Strings.adO(), MapType, true);
            swriter.AddItem(AppResources.Strings.ado(), MapSubtype, true);
            swriter.AddItem(AppResources.Strings.adP(), MapCount, true);
            swriter.AddItem(AppResources.Strings.adp(), Reserved, true);
            swriter.AddItem(AppResources.Strings.adQ(), (long)FirstBlock, true);
            swriter.AddItem(AppResources.Strings.adq(), (long)LastBlock, true);

            swriter.AddItem(AppResources.Strings.adR(), (long)SnapshotId, true);
            swriter.AddItem(AppResources.Strings.adr(), (long)OldestBlock, true);
            swriter.AddItem(AppResources.Strings.adS(), (long)NewestBlock, true);
        }
    }
}
