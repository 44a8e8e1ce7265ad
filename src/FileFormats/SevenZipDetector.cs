/*
 * Recognizes a format typed FormatType.Other by six fixed leading bytes and supplies no image or
 * properties.
 */
using ObriRa.Formats;
using App.Core;
using Imaging;
using System.IO;

namespace FileFormats
{
    public class SevenZipDetector : FormatHandler
    {
        public SevenZipDetector()
        {
            this.Signatures().Add(new FormatSignature(this, FormatType.Other, true,
                AppResources.Strings.ArchiveColumnHeader(), AppResources.Strings.SevenZipDescription()));
        }

        public override FormatSignature Detect(byte[] bytes, DiskVolume imageHandler, long index)
        {
            FormatSignature match = null;
            // Offsets 0 through 5 are compared, so the array must hold at least 6 bytes; any
            // mismatch returns null, meaning no match.
            if (bytes[0] == 0x37 &&
                bytes[1] == 0x7A &&
                bytes[2] == 0xBC &&
                bytes[3] == 0xAF &&
                bytes[4] == 0x27 &&
                bytes[5] == 0x1C)
                match = Signatures()[0];
            return match;
        }

        public override void Read2(Stream stream, ref System.Drawing.Image output, ref string error, ref Variant preview, InfoReport propertyList, bool abortIfPreview)
        {
            // No data is taken from the stream.
            output = null;
            preview = Variant.Unknown;
        }
    }
}
