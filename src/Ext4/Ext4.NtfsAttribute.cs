/*
 * Parses one attribute record from a byte buffer, starting at a given offset, into public fields.
 * The fixed header is read first. The attribute is then either resident, whose value bytes are
 * copied out, or non-resident, whose size fields and run list are decoded into a list of ranges. A
 * type value of -1 stops parsing early and clears isValid. Each header value can also be written
 * to an optional InfoReport; every report call is null-conditional, so parsing works the same
 * without one.
 */
using System;
using System.Collections.Generic;
using System.Text;
using App.Core;
using Archive;
using Range = Imaging.Range;

namespace Ext4
{
    internal class NtfsAttribute
    {
        public RecordKind attributeType;

        public int attributeId;

        public Option dataFlags;

        /// <summary>
        /// Total record length as stored in the header; the parser reads it but does not use it to
        /// bound any later read.
        /// </summary>
        public uint length;

        /// <summary>
        /// Set only for resident attributes; for non-resident ones it stays null, and dataRuns,
        /// dataSize and clusterSize are set instead.
        /// </summary>
        public byte[] residentData;

        /// <summary>
        /// Absolute index into the caller's buffer where the resident value starts, not an offset
        /// within this attribute.
        /// </summary>
        public int dataOffset;

        /// <summary>
        /// Each Range holds the run length in clusters in Start and the absolute starting cluster
        /// in End; End is -1 when the run has no offset field.
        /// </summary>
        public List<Range> dataRuns;

        public long dataSize;

        /// <summary>
        /// Two raised to the header's compression unit field, e.g. a unit of 4 gives 16 and a unit
        /// of 0 gives 1.
        /// </summary>
        public int clusterSize;

        public bool isValid = true;

        public string name = AppResources.Strings.l();

        public NtfsAttribute(byte[] data, int offset, InfoReport report = null)
        {
            int pos = offset;
            attributeType = (RecordKind)(int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
            pos += 4;
            // An all-ones type word marks the end of the list; the method returns with only
            // attributeType and isValid set.
            if (attributeType == (RecordKind)(-1))
            {
                isValid = false;
                return;
            }
            report?.AddItem(AppResources.Strings.Fw(), AppResources.Strings.Fw());
            report?.AddItem(AppResources.Strings.FX(), attributeType.ToString(), (int)attributeType, true);
            length = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
            pos += 4;
            byte nonResident = data[pos++];
            byte nameLength = data[pos++];
            int nameOffset = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
            pos += 2;
            int flags = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
            pos += 2;
            dataFlags = (Option)flags;
            attributeId = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
            pos += 2;
            report?.AddItem(AppResources.Strings.Fx(), length, true);
            report?.AddItem(AppResources.Strings.FY(), nonResident, true);
            report?.AddItem(AppResources.Strings.Fy(), flags, true);
            report?.AddItem(AppResources.Strings.FZ(), attributeId, true);
            if (nameLength > 0)
            {
                // nameLength counts UTF-16 characters, so the byte count is doubled. nameOffset is
                // relative to the attribute start, not to pos.
                name = Encoding.Unicode.GetString(data, offset + nameOffset, 2 * nameLength);
                int nullIndex = name.IndexOf('\0');
                // The name is cut at the first NUL character, so any padding inside the name field
                // is dropped.
                if (nullIndex >= 0)
                {
                    name = name.Substring(0, nullIndex);
                }
                report?.AddItem(AppResources.Strings.Fz(), name);
            }
            if (nonResident == 0)
            {
                uint valueLength = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
                pos += 4;
                int valueOffset = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
                pos += 2;
                byte indexedFlag = data[pos++];
                report?.AddItem(AppResources.Strings.fA(), valueLength, true);
                report?.AddItem(AppResources.Strings.fa(), valueOffset, true);
                report?.AddItem(AppResources.Strings.fB(), indexedFlag, true);
                residentData = new byte[valueLength];
                // valueOffset is relative to the attribute start, so it is added to offset rather
                // than to pos.
                dataOffset = offset + valueOffset;
                Array.Copy(data, dataOffset, residentData, 0L, valueLength);
            }
            else
            {
                ulong startingVcn = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, pos));
                pos += 8;
                ulong lastVcn = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, pos));
                pos += 8;
                int runsOffset = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
                pos += 2;
                int compressionUnit = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
                pos += 2;
                clusterSize = 1 << compressionUnit;
                // Skips the four bytes between the compression unit field and the allocated size.
                pos += 4;
                ulong allocatedSize = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, pos));
                pos += 8;
                dataSize = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, pos));
                pos += 8;
                ulong initializedSize = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, pos));
                pos += 8;
                report?.AddItem(AppResources.Strings.fb(), (long)startingVcn, true);
                report?.AddItem(AppResources.Strings.fC(), (long)lastVcn, true);
                report?.AddItem(AppResources.Strings.fc(), runsOffset, true);
                report?.AddItem(AppResources.Strings.fD(), compressionUnit, true);
                report?.AddItem(AppResources.Strings.fd(), (long)allocatedSize, true);
                report?.AddItem(AppResources.Strings.fE(), dataSize, true);
                report?.AddItem(AppResources.Strings.fe(), (long)initializedSize, true);
                // The run list is located from the attribute start through runsOffset; pos from
                // the header walk is discarded.
                pos = offset + runsOffset;
                dataRuns = new List<Range>();
                long previousCluster = 0L;
                // Each run begins with a header byte, and a zero header byte ends the list.
                for (byte runHeader = data[pos++]; runHeader != 0; runHeader = data[pos++])
                {
                    Range run = default(Range);
                    run.IsOpen = false;
                    // The low nibble is the byte count of the length and the high nibble the byte
                    // count of the offset. For example, header 0x21 followed by 0x10, 0x00, 0x01
                    // gives a length of 16 and an offset of 0x0100 = 256.
                    int lengthSize = runHeader & 0xF;
                    int offsetSize = (runHeader & 0xF0) >> 4;
                    for (int i = 0; i < lengthSize; i++)
                    {
                        run.Start |= (long)data[pos++] << 8 * i;
                    }
                    long clusterOffset = 0L;
                    if (offsetSize > 0)
                    {
                        for (int i = 0; i < offsetSize; i++)
                        {
                            clusterOffset |= (long)data[pos++] << 8 * i;
                        }
                        // If the top bit of the last offset byte is set, the value is
                        // sign-extended. For example, a single byte 0xF0 becomes -16, moving the
                        // run 16 clusters back from the previous one.
                        if ((clusterOffset & (1L << offsetSize * 8 - 1)) != 0L)
                        {
                            clusterOffset |= ~((1L << offsetSize * 8) - 1);
                        }
                        // Offsets are deltas, so each run's absolute cluster builds on the
                        // previous run that had an offset.
                        run.End = previousCluster + clusterOffset;
                        previousCluster = run.End;
                    }
                    else
                    {
                        // A run with no offset field gets End = -1 and leaves previousCluster
                        // unchanged for the next delta.
                        run.End = -1L;
                    }
                    dataRuns.Add(run);
                    report?.AddItem(AppResources.Strings.fF(), run.End, true);
                    report?.AddItem(AppResources.Strings.ff(), run.Start, true);
                }
            }
        }
    }
}
