/*
 * Recognises contact cards and Windows metafiles by fixed header bytes, and for metafiles reads
 * header fields before decoding a preview image. VCardFormat only matches its header bytes and
 * reports a type. MetafileFormat maps an enhanced metafile to its first signature and both WMF
 * header layouts to its second. Its Read2 optionally calls ReadMetafileHeader, which retests the
 * same three layouts on an 88-byte read into the inherited SharedBuffer, then rewinds and builds a
 * Bitmap from the stream.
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
    #region Other Formats (Contacts, Metafiles)

    public class VCardFormat : FormatHandler
    {
        public VCardFormat()
        {
            Signatures().Add(new FormatSignature(this, FormatType.Other, true, AppResources.Strings.lc(), AppResources.Strings.vf()));

        }

        /// <summary>
        /// Compares fixed byte values at offsets 0–2, 5–7, 9 and 10. Offsets 3, 4 and 8 are not
        /// checked and may hold anything. bytes must hold at least 11 bytes.
        /// </summary>
        public override FormatSignature Detect(byte[] bytes, DiskVolume diskInteractionsController, long blockSourcePosition)
        {

            FormatSignature type = null;

            if (bytes[0] == 0x42 && bytes[1] == 0x45 && bytes[2] == 0x47 && bytes[5] == 0x3a && bytes[6] == 0x56 && bytes[7] == 0x43 && bytes[9] == 0x52 && bytes[10] == 0x44)
            {
                type = Signatures()[0];

            }

            return type;

        }

        /// <summary>
        /// Only the file type is set; no image, text or properties are produced.
        /// </summary>
        public override void Read2(Stream destinationStream, ref Image imageToPreview, ref string textToPreview, ref Variant fileType, InfoReport propertyList, bool headerOnly)
        {
            fileType = Variant.Zero;
        }
    }


    public class MetafileFormat : FormatHandler
    {

        public MetafileFormat()
        {
            // Index 0 is the EMF signature. Index 1 is shared by both WMF header layouts in
            // Detect.
            Signatures().Add(new FormatSignature(this, FormatType.Pictures, true, AppResources.Strings.Md(), AppResources.Strings.vH()));
            Signatures().Add(new FormatSignature(this, FormatType.Pictures, true, AppResources.Strings.Md(), AppResources.Strings.vh()));
        }

        /// <summary>
        /// Reads up to index 43, so bytes must hold at least 44 bytes. The EMF test runs first, and
        /// a buffer starting 01 00 that lacks the marker at 40 can still match the plain WMF test
        /// further down.
        /// </summary>
        public override FormatSignature Detect(byte[] bytes, DiskVolume diskInteractionsController, long blockSourcePosition)
        {

            FormatSignature type = null;

            // EMF
            if (bytes[0] == 1 && bytes[1] == 0
                && bytes[40] == (byte)' ' && bytes[41] == 'E' && bytes[42] == 'M' && bytes[43] == 'F'
                )
            {
                type = Signatures()[0];
            }
            else if (bytes[0] == 0xD7 && bytes[1] == 0xCD && bytes[2] == 0xC6 && bytes[3] == 0x9A
                && bytes[22] == 1 && bytes[23] == 0)
            {
                type = Signatures()[1];
            }
            else if (bytes[0] == 1 && bytes[1] == 0	// version
                && bytes[2] == 9 && bytes[3] == 0	// version again
                && bytes[5] < 9 && bytes[5] > 2	// header len
                && bytes[16] == 0 && bytes[17] == 0 // hres
                )
            {
                type = Signatures()[1];
            }


            return type;

        }

        public override void Read2(Stream destinationStream, ref Image imageToPreview, ref string textToPreview, ref Variant fileType, InfoReport propertyList, bool headerOnly)
        {
            imageToPreview = null;
            fileType = Variant.ZeroAlt;

            // Header parsing starts at the current position, so the stream should be at the file
            // start.
            if (!headerOnly)
            {
                long delta = 0;
                ReadMetafileHeader(destinationStream, ref delta, propertyList);
            }

            // The rewind is needed because ReadMetafileHeader leaves the position after whatever
            // header or description it read.
            destinationStream.Seek(0, SeekOrigin.Begin);

            imageToPreview = new Bitmap(destinationStream);

        }

        /// <summary>
        /// Sets delta to a size taken from the header and needs 88 readable bytes. For EMF it is
        /// the 32-bit value at offset 48. A placeable WMF with 1000 at offset 28 gives 22 + 18 +
        /// 2000 = 2040. A plain WMF with 500 at offset 6 gives 18 + 1000 = 1018. It returns without
        /// touching delta if the stream is already at its end or the EMF size checks fail.
        /// </summary>
        public void ReadMetafileHeader(Stream fs, ref long delta, InfoReport propertyList)
        {
            if (fs.Position >= fs.Length)
                return;

            fs.ReadExactly(SharedBuffer, 0, 88);

            if (SharedBuffer[0] == 1 && SharedBuffer[1] == 0	// version
                && SharedBuffer[40] == (byte)' ' && SharedBuffer[41] == 'E' && SharedBuffer[42] == 'M' && SharedBuffer[43] == 'F'
                )
            {

                // The value at offset 4 must be between 9 and 65536, otherwise the EMF header is
                // rejected before delta is set.
                int enhancedMetafileLength = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 4));
                if (enhancedMetafileLength > 65536)
                    return;

                if (enhancedMetafileLength <= 8)
                    return;

                delta = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 48));
                uint descriptionLength = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 60));
                // The stored offset counts from the file start, and subtracting the 88 bytes
                // already read makes it relative to the current position. For example, 108 gives a
                // 20-byte skip. Values under 88 wrap around as unsigned, exceed 65536 and cause a
                // return.
                uint descriptionOffset = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 64)) - 88;

                if (descriptionOffset > 65536)
                    return;

                if (descriptionLength > 65536)
                    return;

                // The description is read into SharedBuffer, so it must fit there.
                if (descriptionLength > SharedBuffer.Length)
                    return;

                if (descriptionOffset > 0)
                {
                    if (fs.Position >= fs.Length)
                        return;
                    fs.Seek(descriptionOffset, SeekOrigin.Current);
                }

                if (fs.Position >= fs.Length)
                    return;

                fs.ReadExactly(SharedBuffer, 0, (int)descriptionLength);

                // Decoded as UTF-16 little-endian, then every X() is replaced with ak() before the
                // text is stored under vI().
                string description = System.Text.Encoding.Unicode.GetString(SharedBuffer, 0, (int)descriptionLength);
                description = description.Replace(AppResources.Strings.X(), AppResources.Strings.ak());

                if (propertyList != null)
                    propertyList.AddItem(AppResources.Strings.vI(), description);
            }
            else if (SharedBuffer[0] == 0xD7 && SharedBuffer[1] == 0xCD && SharedBuffer[2] == 0xC6 && SharedBuffer[3] == 0x9A
                && SharedBuffer[22] == 1 && SharedBuffer[23] == 0)
            {
                //placeable WMF
                delta = 22 + 18 + CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 28)) * 2;
            }
            else if (SharedBuffer[0] == 1 && SharedBuffer[1] == 0	// version
                && SharedBuffer[2] == 9 && SharedBuffer[3] == 0	// version again
                && SharedBuffer[5] > 2 && SharedBuffer[5] < 9	// header len
                && SharedBuffer[16] == 0 && SharedBuffer[17] == 0 // hres
            )
            {
                // normal windows WMF
                delta = 18 + CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 6)) * 2;
            }

        }

    }
    #endregion

}
