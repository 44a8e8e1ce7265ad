/*
 * Recognizes an audio format by five fixed bytes at the start of the data and yields a match but
 * no image or properties.
 */
using ObriRa.Formats;
using App.Core;
using Imaging;
using System.IO;

namespace FileFormats
{
    public class AmrDetector : FormatHandler
    {
        private readonly int[] amrFrameSizes = new int[] {
            12, 13, 15, 17, 19,
            20, 26, 31, 5, 6,
            5, 5, -1, -1, -1, 0
        };
        private readonly int[] amrWbFrameSizes = new int[] {
            18, 23, 33, 37, 41,
            47, 51, 59, 61, 6,
            -1, -1, -1, -1, 0, 0
        };

        public AmrDetector()
        {
            // Adds the only signature this handler owns, typed FormatType.Audio, which Detect
            // returns as Signatures()[0].
            this.Signatures().Add(new FormatSignature(this, FormatType.Audio, true,
                AppResources.Strings.AudioColumnHeader(), AppResources.Strings.AmrDescription()));
        }

        public override FormatSignature Detect(byte[] bytes, DiskVolume imageHandler, long index)
        {
            FormatSignature match = null;
            // Only offsets 0 through 4 are checked, so at least 5 bytes are needed; imageHandler
            // and index play no part in the match.
            if (bytes[0] == 0x23 &&
                bytes[1] == 0x21 &&
                bytes[2] == 0x41 &&
                bytes[3] == 0x4D &&
                bytes[4] == 0x52)
                match = Signatures()[0];
            return match;
        }


        public override void Read2(Stream stream, ref System.Drawing.Image output, ref string error, ref Variant preview, InfoReport propertyList, bool abortIfPreview)
        {
            // Nothing is read from the stream.
            output = null;
            preview = Variant.Unknown;
        }
    }
}
