/*
 * Recognises font files from their first bytes and, when previewing one, walks the sfnt table
 * directories to collect name records and the end offset of the font data. Detect matches three
 * header layouts: a single font whose table directory fields agree, a collection starting with
 * 'ttcf' and version 1.0 or 2.0, and an 'OTTO' font that carries a marker string early on. It
 * returns the signature the constructor registered for that layout. Read2 calls MeasureFontData,
 * which dispatches on the same leading tags and, for collections and plain fonts, calls
 * ReadFontNameTable once per font directory. All of these read headers through the inherited
 * SharedBuffer, so each read overwrites the last one. Read2 then rewinds the stream and hands the
 * whole file to the text renderer to build the preview image.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;

using App.Core;
using Imaging;
using ObriRa.Formats;

namespace FileSignatures
{
    #region Fonts

    public class FontFormat : FormatHandler
    {
        /// <summary>
        /// Labels for name records, indexed by name ID. ReadFontNameTable uses entry n as the
        /// property label for name ID n and skips IDs at or past the array length, so these 23
        /// entries cover IDs 0 to 22.
        /// </summary>
        string[] PeStrings = new string[]
            {
                AppResources.Strings.Tx(),
                AppResources.Strings.Vr(),
                AppResources.Strings.VS(),
                AppResources.Strings.Vs(),
                AppResources.Strings.VT(),
                AppResources.Strings.fm(),
                AppResources.Strings.Vt(),
                AppResources.Strings.VU(),
                AppResources.Strings.Vu(),
                AppResources.Strings.VV(),
                AppResources.Strings.Vv(),
                AppResources.Strings.VW(),
                AppResources.Strings.Vw(),
                AppResources.Strings.VX(),
                AppResources.Strings.Vx(),
                AppResources.Strings.VY(),
                AppResources.Strings.Vy(),
                AppResources.Strings.VZ(),
                AppResources.Strings.Vz(),
                AppResources.Strings.vA(),
                AppResources.Strings.va(),
                AppResources.Strings.vB(),
                AppResources.Strings.vb()
            };

        /// <summary>
        /// Registers three signatures in a fixed order that Detect depends on: index 0 for a plain
        /// sfnt header, 1 for a collection and 2 for the OTTO case. Reordering entries here changes
        /// what those branches report.
        /// </summary>
        public FontFormat()
        {
            Signatures().Add(new FormatSignature(this, FormatType.Other, true, AppResources.Strings.vC(), AppResources.Strings.vc()));
            Signatures().Add(new FormatSignature(this, FormatType.Other, true, AppResources.Strings.vC(), AppResources.Strings.vD()));
            Signatures().Add(new FormatSignature(this, FormatType.Other, true, AppResources.Strings.vC(), AppResources.Strings.vd()));
        }

        /// <summary>
        /// Returns null when no branch matches. The first branch reads up to index 9, so bytes must
        /// hold at least 10 bytes. The OTTO branch also requires more than 384 bytes before it
        /// searches.
        /// </summary>
        public override FormatSignature Detect(byte[] bytes, DiskVolume diskInteractionsController, long blockSourcePosition)
        {

            FormatSignature type = null;

            if (bytes[0] == 0 && bytes[1] == 1 && bytes[2] == 0 && bytes[3] == 0 && bytes[4] == 0)
            {
                // Table directory fields are big-endian: table count at offset 4, searchRange at
                // 6, entrySelector at 8. Byte 4 has just been required to be zero, so the count
                // here is at most 255.
                ushort numTables = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(bytes, 4));
                ushort searchRange = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(bytes, 6));
                ushort entrySelector = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(bytes, 8));

                // according to spec!
                if ((ushort)Math.Log(numTables, 2) == entrySelector
                    && ((double)16) * Math.Pow(2, entrySelector) == searchRange
                    )
                {
                    // Reached only when entrySelector equals the truncated base-2 log of the table
                    // count and searchRange equals 16 times 2 to that power. For example, 11
                    // tables give log2 ≈ 3.46, so entrySelector must be 3 and searchRange 128.
                    type = Signatures()[0];
                }
            }
            else if (bytes[0] == 0x74 && bytes[1] == 0x74 && bytes[2] == 0x63 && bytes[3] == 0x66)
            {
                // A collection stores its version big-endian at offset 4. Only 0x00010000 and
                // 0x00020000 are accepted; any other value leaves type null.
                uint majorVersion = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(bytes, 4));

                if (majorVersion == 0x00010000 || majorVersion == 0x00020000)
                {
                    type = Signatures()[1];
                }

            }
            else if (bytes[0] == 0x4F && bytes[1] == 0x54 && bytes[2] == 0x54 && bytes[3] == 0x4F && bytes[4] == 0
                && bytes.Length > 384
                && CoreHelpers.FindAsciiBytes(bytes, AppResources.Strings.vE(), 0, 384) > 0)
            {
                // OpenType
                type = Signatures()[2];
            }

            // In the OTTO branch, FindAsciiBytes must report a match at a position above 0 within
            // the first 384 bytes, and buffers of 384 bytes or fewer never match that branch.
            return type;

        }

        /// <summary>
        /// MeasureFontData reads its 12-byte header from the current position, so the stream is
        /// expected to start at the font. The name records reach propertyList through that call,
        /// and the stream is rewound before the full copy.
        /// </summary>
        public override void Read2(Stream destinationStream, ref Image imageToPreview, ref string textToPreview, ref Variant fileType, InfoReport propertyList, bool headerOnly)
        {
            imageToPreview = null;
            fileType = Variant.ZeroAlt;
            long originalVirtualPosition = 0;
            string fileVersion = AppResources.Strings.l();
            MeasureFontData(destinationStream, ref originalVirtualPosition, propertyList, ref fileVersion);

            // The rewind is needed because MeasureFontData leaves the position wherever its last
            // table or header read stopped.
            destinationStream.Seek(0, SeekOrigin.Begin);

            byte[] iconbytes = new byte[destinationStream.Length];

            // The whole file is loaded because the renderer takes a byte array. The length is cast
            // to int for ReadExactly.
            destinationStream.ReadExactly(iconbytes, 0, (int)destinationStream.Length);

            float requestedIconSize = 36;
            // 36 is the size handed to the renderer, which writes the resulting image back through
            // the ref parameter.
            Imaging.ImageConverter.RenderText(iconbytes, requestedIconSize, ref imageToPreview);
        }

        /// <summary>
        /// Reads one sfnt table directory at the absolute offset peheaderPos and sets
        /// originalPosition from the table with the highest offset. If the table whose tag equals
        /// ve() is present and shorter than 100000 bytes, it decodes that table's records into
        /// propertyList. peVersion changes only when a name ID 1 record is found: it becomes that
        /// value, followed by ak() and the first ID 2 value when one exists. It returns early on
        /// more than 1000 tables, a table-format version above 2, or more than 1000 records.
        /// </summary>
        public void ReadFontNameTable(Stream fs, uint peheaderPos, ref long originalPosition, InfoReport propertyList, ref string peVersion)
        {
            fs.Seek(peheaderPos, SeekOrigin.Begin);

            originalPosition = 0;
            fs.ReadExactly(SharedBuffer, 0, 12);

            // The table count sits big-endian at offset 4 of the 12-byte header just read. More
            // than 1000 is rejected and leaves originalPosition at 0.
            ushort sections = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(SharedBuffer, 4));

            if (sections > 1000)
                return;

            // collection of: 4: tag, 4: checksum, 4: offset, 4: length
            uint highestOffset = 0;
            uint startResources = 0, lenResources = 0;

            int cnt = 0;
            for (cnt = 0; cnt < sections; cnt++)
            {
                fs.ReadExactly(SharedBuffer, 0, 16);

                string s = System.Text.Encoding.ASCII.GetString(SharedBuffer, 0, 4);

                uint fl;
                fl = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 8));
                uint tl = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 12));

                // The end is taken from the table with the largest offset, not the largest offset
                // plus length. For example, tables at 100 (length 500) and 400 (length 20) give
                // 420.
                if (highestOffset < fl)
                {
                    highestOffset = fl;
                    originalPosition = (uint)highestOffset + tl;
                }

                // If the tag appears more than once, the last record wins.
                if (s == AppResources.Strings.ve())
                {
                    startResources = fl;
                    lenResources = tl;
                }
            }

            // The 100000 limit bounds the allocation of the copied table below.
            if (startResources != 0 && lenResources < 100000)
            {

                byte[] resourceSection = new byte[lenResources];
                fs.Seek(startResources, SeekOrigin.Begin);
                fs.ReadExactly(resourceSection, 0, (int)lenResources);


                int resPosition = 0;
                // The table header holds version, record count and string storage offset, each
                // big-endian. The 12-byte records start right after it, at offset 6.
                ushort ver = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(resourceSection, resPosition));
                resPosition += 2;
                ushort numNamedEntries = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(resourceSection, resPosition));
                resPosition += 2;
                ushort stringStorageOffset = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(resourceSection, resPosition));
                resPosition += 2;

                if (ver > 2)
                    return;
                if (numNamedEntries > 1000)
                    return;


                ushort platformId, encodingId, nameId, length, offset;

                string strFileDescription = AppResources.Strings.l();
                string strInternalName = AppResources.Strings.l();

                string curName;
                for (int i = 0; i < numNamedEntries; i++)
                {
                    platformId = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(resourceSection, resPosition));
                    resPosition += 2;
                    encodingId = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(resourceSection, resPosition));
                    resPosition += 2;
                    // language id
                    resPosition += 2;
                    nameId = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(resourceSection, resPosition));
                    resPosition += 2;
                    length = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(resourceSection, resPosition));
                    resPosition += 2;
                    offset = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(resourceSection, resPosition));
                    resPosition += 2;

                    // A record longer than 1000 bytes is only skipped. A record whose offset lies
                    // past the table length stops the whole loop, so later records are never read.
                    if (length > 1000)
                        continue;
                    if (offset > lenResources)
                        break;

                    // Name IDs with no label in PeStrings are dropped.
                    if (nameId >= PeStrings.Length)
                        continue;

                    string val = AppResources.Strings.l();

                    // Platform 3 with encoding 1, and every platform 0 record, are decoded as
                    // UTF-16 big-endian; platform 1 with encoding 0 is decoded as Windows-1252.
                    // Other platform 3 encodings and all other platforms are skipped. Text starts
                    // at stringStorageOffset + offset inside the copied table.
                    if (platformId == 3 && encodingId == 1)
                    {
                        val = System.Text.Encoding.BigEndianUnicode.GetString(resourceSection, stringStorageOffset + offset, length);
                    }
                    else if (platformId == 1 && encodingId == 0)
                    {
                        val = CoreHelpers.Windows1252Encoding.GetString(resourceSection, stringStorageOffset + offset, length);
                    }
                    else
                    {
                        if (platformId != 0)
                            continue;
                        val = System.Text.Encoding.BigEndianUnicode.GetString(resourceSection, stringStorageOffset + offset, length);
                    }

                    curName = PeStrings[nameId];

                    // Only the first ID 1 and ID 2 values are kept for peVersion, but every
                    // decoded record, duplicates included, still goes to propertyList.
                    if (nameId == 1 && strFileDescription == AppResources.Strings.l())
                        strFileDescription = val;

                    if (nameId == 2 && strInternalName == AppResources.Strings.l())
                        strInternalName = val;

                    propertyList?.AddItem(curName, val);

                }

                // Without an ID 1 record, peVersion keeps its incoming value even when an ID 2
                // record exists.
                if (strFileDescription != AppResources.Strings.l())
                {
                    peVersion = strFileDescription;
                    if (strInternalName != AppResources.Strings.l())
                        peVersion = peVersion + AppResources.Strings.ak() + strInternalName;
                }
            }
        }


        /// <summary>
        /// Reads a 12-byte header from the current position and sets originalPosition to the
        /// furthest end offset it finds, choosing a path by the first four bytes. A 'ttcf'
        /// collection reads each member's directory through ReadFontNameTable. An 'OTTO' font scans
        /// its own table records without reading names. Any other header goes to ReadFontNameTable
        /// as a single font at absolute offset 0.
        /// </summary>
        public void MeasureFontData(Stream fs, ref long originalPosition, InfoReport propertyList, ref string peVersion)
        {
            originalPosition = 0;
            fs.ReadExactly(SharedBuffer, 0, 12);
            if (SharedBuffer[0] == 't' // ('t', 't', 'c', 'f')
                && SharedBuffer[1] == 't'
                    && SharedBuffer[2] == 'c'
                    && SharedBuffer[3] == 'f')
            {
                uint majorVersion = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 4));
                uint numFonts = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 8));
                // More than 256 member fonts is rejected, leaving originalPosition at 0 and
                // reporting nothing.
                if (numFonts > 256)
                    return;

                // Reads the member offsets plus three more 32-bit fields after them: a tag, a
                // length and an offset. For example, 2 fonts read 20 bytes, with offsets at 0 and
                // 4, the tag at 8, the length at 12 and the offset at 16.
                byte[] offsets = new byte[(numFonts + 3) * 4];
                fs.ReadExactly(offsets, 0, (int)(numFonts + 3) * 4);

                long localLastPosition = 0;
                int cnt = 0;
                for (int i = 0; i < numFonts; i++)
                {
                    uint peheaderPos = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(offsets, cnt));
                    cnt += 4;
                    // ReadFontNameTable resets its output to 0 first, so localLastPosition holds
                    // only this member's end, and the largest across members is kept. All members
                    // share propertyList and peVersion, so a later member with an ID 1 record
                    // overwrites peVersion.
                    ReadFontNameTable(fs, peheaderPos, ref localLastPosition, propertyList, ref peVersion);
                    if (localLastPosition > originalPosition)
                        originalPosition = localLastPosition;
                }

                string tag = System.Text.Encoding.ASCII.GetString(offsets, cnt, 4);
                cnt += 4;

                // When the tag equals vF(), the block from offset to offset + length extends the
                // end if it reaches further.
                if (tag == AppResources.Strings.vF())
                {
                    uint length = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(offsets, cnt));
                    cnt += 4;
                    uint offset = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(offsets, cnt));
                    cnt += 4;

                    if ((uint)(offset + length) > originalPosition)
                    {
                        originalPosition = offset + length;
                        return;
                    }
                }
            }
            else if (SharedBuffer[0] == 0x4F // "OTTO"
               && SharedBuffer[1] == 0x54
               && SharedBuffer[2] == 0x54
               && SharedBuffer[3] == 0x4F
                )
            {
                // The OTTO table count is big-endian at offset 4, and above 100 the header is
                // ignored.
                int numTables = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(SharedBuffer, 4));

                if (numTables > 100)
                    return;

                for (int i = 0; i < numTables; i++)
                {
                    fs.ReadExactly(SharedBuffer, 0, 16);

                    uint fl = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 8));
                    uint tl = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 12));

                    // Here the end is the largest offset plus length over all tables, unlike the
                    // highest-offset rule in ReadFontNameTable.
                    if (originalPosition < (uint)(fl + tl))
                        originalPosition = (uint)(fl + tl);
                }

                return;
            }
            else
            {
                // ReadFontNameTable seeks to absolute offset 0, so this fallback rereads the
                // header from the file start.
                ReadFontNameTable(fs, 0, ref originalPosition, propertyList, ref peVersion);
            }
        }
    }

    #endregion


}
