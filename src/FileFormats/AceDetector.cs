/*
 * Recognizes one kind of file from six fixed header bytes and supplies no image, preview or
 * properties for it.
 */
using ObriRa.Formats;
using App.Core;
using Imaging;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace FileFormats
{
    public class AceDetector : FormatHandler
    {
        public AceDetector()
        {
            this.Signatures().Add(new FormatSignature(this, FormatType.Other, true,
                AppResources.Strings.ArchiveColumnHeader(), AppResources.Strings.AceDescription()));
        }

        public override FormatSignature Detect(byte[] bytes, DiskVolume imageHandler, long index)
        {
            FormatSignature match = null;
            // Offsets 7 through 12 are compared, so the caller must pass at least 13 bytes or an
            // IndexOutOfRangeException is thrown; on any mismatch null is returned.
            if (bytes[7] == 0x2A &&
                bytes[8] == 0x2A &&
                bytes[9] == 0x41 &&
                bytes[10] == 0x43 &&
                bytes[11] == 0x45 &&
                bytes[12] == 0x2A)
                match = Signatures()[0];
            return match;
        }

        public override void Read2(Stream stream, ref System.Drawing.Image output, ref string error, ref Variant preview, InfoReport propertyList, bool abortIfPreview)
        {
            // The stream is never read, and error and propertyList are left unchanged.
            output = null;
            preview = Variant.Unknown;
        }
    }
}
