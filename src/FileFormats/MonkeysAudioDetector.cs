/*
 * Recognizes an audio format by four fixed leading bytes plus a 16-bit version number, and
 * produces no image or properties.
 */
using ObriRa.Formats;
using App.Core;
using Imaging;
using System;
using System.IO;
using System.Drawing;

namespace FileFormats
{
    public class MonkeysAudioDetector : FormatHandler
    {
        public MonkeysAudioDetector()
        {
            this.Signatures().Add(new FormatSignature(this, FormatType.Audio, true,
                AppResources.Strings.AudioColumnHeader(), AppResources.Strings.MonkeysAudioDescription()));
        }

        public override FormatSignature Detect(byte[] bytes, DiskVolume imageHandler, long index)
        {
            FormatSignature match = null;
            if (bytes[0] == 0x4D &&
                bytes[1] == 0x41 &&
                bytes[2] == 0x43 &&
                bytes[3] == 0x20)
            {
                // Bytes 4 and 5 form the version, which must lie strictly between 3000 and 8000,
                // so 3990 matches while 3000 and 8000 do not; at least 6 bytes must be supplied.
                ushort version = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, 4));
                if (version > 3000 && version < 8000)        // valid version
                    match = Signatures()[0];
            }
            return match;
        }

        public override void Read2(Stream stream, ref System.Drawing.Image output, ref string error, ref Variant preview, InfoReport propertyList, bool abortIfPreview)
        {
            // The stream is left unread.
            output = null;
            preview = Variant.Unknown;
        }
    }
}
