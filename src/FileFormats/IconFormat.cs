/*
 * Recognises icon files by their 6-byte header and by sanity checks on each 16-byte directory
 * entry, then hands decoding to Imaging.ImageConverter.ReadIcon. Detect works on a byte array and
 * rejects the whole file if any single entry fails. Read2 reads only the header from the stream
 * before passing the stream on.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;
using App.Core;
using ObriRa.Formats;
using Imaging;

namespace FileFormats
{
    /// <summary>
    /// icon
    /// </summary>
    public class IconFormat : FormatHandler
    {
        public IconFormat()
            : base()
        {
            Signatures().Add(new FormatSignature(this, FormatType.Pictures, true, AppResources.Strings.GetPicturesSettingsDescriptionText(), AppResources.Strings.GetIconDescription()));
        }
        public override FormatSignature Detect(byte[] bytes, DiskVolume p, long sectorIndex)
        {
            // Bytes 0 to 3 are a fixed header and byte 5 must be zero, so the entry count fits in
            // byte 4 alone.
            if (bytes[0] == 0x00
                && bytes[1] == 0x00
                && bytes[2] == 0x01
                && bytes[3] == 0x00
                && bytes[5] == 0x00
               )
            {
                int numEntries = bytes[4];
                // Each accepted entry is read in full, so 32 entries need bytes to be at least 518
                // long (6 + 32 × 16).
                if (numEntries <= 0 || numEntries > 32) return null;

                // Each entry is 16 bytes long. Only three fields are checked: the bit count at
                // entry offset 6, the data size at 8 and the image offset at 12.
                int pos = 6;
                for (int i = 0; i < numEntries; i++)
                {
                    pos++; // skip width
                    pos++; // skip height
                    pos++; // skip colorCount
                    pos++; // skip reserved
                    pos += 2; // skip planes
                    ushort iconBitCount = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, pos));
                    pos += 2;
                    // Bytes In Resource
                    uint resDataInBytes = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bytes, pos));
                    pos += 4;
                    // Image Offset
                    uint offset = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bytes, pos));
                    pos += 4;

                    if (iconBitCount != 32 && iconBitCount != 24 && iconBitCount != 16 && iconBitCount != 8 && iconBitCount != 4 &&
                        iconBitCount != 2 && iconBitCount != 1 && iconBitCount != 0)
                        return null;

                    // Data sizes must lie between 128 bytes and 1 MiB, and offsets between 16 and
                    // 2 MiB; anything outside these ranges means the file is not treated as an
                    // icon.
                    if (resDataInBytes > 1024 * 1024) return null;
                    if (resDataInBytes < 16 * 8) return null;
                    if (offset > 1024 * 1024 * 2) return null;
                    if (offset < 16) return null;

                    // The image header is checked only when its offset leaves room for a 4-byte
                    // read inside bytes. A one-entry icon whose image starts at 22, right after
                    // the directory, must hold 40 there or pass the isPng check.
                    if (offset < bytes.Length - 8) // do a mini-check of header if legit
                    {
                        uint headerSize = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bytes, (int)offset));
                        bool isPng = bytes[offset] == 0x89 && bytes[offset + 1] == 0x50 && bytes[offset + 2] == 0x4E && bytes[offset + 3] == 0x47;
                        if (headerSize != 40 && !isPng) return null; // 40 is the BITMAPINFOHEADER size
                    }
                }
                return Signatures()[0];
            }
            return null;
        }

        public override void Read2(Stream stream, ref Image image, ref String associatedText, ref Variant extraFileExtension, InfoReport propertyList, bool getAllProperties)
        {
            image = null;
            extraFileExtension = Variant.ZeroAlt;

            byte[] fileData = new byte[32];
            // Only the 6-byte header is consumed, leaving the stream at the first directory entry
            // for ReadIcon. The count is read as a 16-bit value from bytes 4 and 5, and
            // ReadExactly throws if fewer than 6 bytes remain.
            stream.ReadExactly(fileData, 0, 6);

            uint numEntries = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(fileData, 4));
            if (propertyList != null) propertyList.AddItem(Localization.Translate(AppResources.Strings.GetImageCount()), numEntries.ToString());

            image = Imaging.ImageConverter.ReadIcon(stream, (int)numEntries, fileData);
        }
    }
}
