/*
 * Recognizes a picture format from a five-byte signature and, when read, reports width and height
 * taken from a 64-byte header instead of producing an image or preview.
 */
using ObriRa.Formats;
using App.Core;
using Imaging;
using System;
using System.IO;

namespace FileFormats
{
    public class JgImageDetector : FormatHandler
    {
        public JgImageDetector()
        {
            this.Signatures().Add(new FormatSignature(this, FormatType.Pictures, true,
                AppResources.Strings.JgColumnHeader(), AppResources.Strings.JgDescription()));
        }

        public override FormatSignature Detect(byte[] bytes, DiskVolume imageHandler, long index)
        {
            FormatSignature match = null;
            // Byte 2 may be 3 or 4 and the other four bytes are fixed, so an array of at least 5
            // bytes is required.
            if (
                bytes[0] == 0x4A &&
                bytes[1] == 0x47 &&
                (bytes[2] == 4 || bytes[2] == 3) &&
                bytes[3] == 14 &&
                bytes[4] == 0
                )
                match = Signatures()[0];
            return match;
        }

        public override void Read2(Stream stream, ref System.Drawing.Image output, ref string error, ref Variant preview, InfoReport propertyList, bool abortIfPreview)
        {
            output = null;
            preview = Variant.Unknown;
            ReadHeaderProperties(stream, propertyList);
        }

        public void ReadHeaderProperties(Stream stream, InfoReport propertyList)
        {
            // Reads from the stream's current position into the inherited SharedBuffer;
            // ReadExactly throws EndOfStreamException when fewer than 64 bytes remain, and then no
            // property is added.
            stream.ReadExactly(SharedBuffer, 0, 64);
            // Width is the two bytes at offset 13 and height the two at offset 15, each passed
            // through CoreHelpers.ToLittleEndianUInt16.
            ushort width = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, 13));
            ushort height = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, 15));
            // With a null propertyList the 64 header bytes are still consumed, but nothing is
            // reported.
            propertyList?.AddItem(Localization.Translate(AppResources.Strings.WidthLabel()), width.ToString());
            propertyList?.AddItem(Localization.Translate(AppResources.Strings.HeightLabel()), height.ToString());
        }
    }
}
