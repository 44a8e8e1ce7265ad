/*
 * Recognizes a FITS picture by fixed header characters and decodes it into a thumbnail through
 * FitsImageReader. The length and dimensions the reader reports are discarded.
 */
using App.Core;
using ObriRa.Formats;
using Imaging;
using System.IO;
using Strings = AppResources.Strings;

namespace FileFormats
{
    public class FitsFormat : FormatHandler
    {
        public FitsFormat()
        {
            Signatures().Add(new FormatSignature(this, FormatType.Pictures, true, Strings.BinaryPicture(), Strings.FitsImage()));
        }

        public override FormatSignature Detect(byte[] buffer, DiskVolume dirEntry, long clusterIndex)
        {
            FormatSignature fileTypeResult = null;

            // Bytes 0 to 5 must read SIMPLE, byte 8 must be '=' and byte 29 must be 'T', so the
            // buffer needs at least 30 bytes.
            if (buffer[0] == 'S' && buffer[1] == 'I' && buffer[2] == 'M' && buffer[3] == 'P' && buffer[4] == 'L' && buffer[5] == 'E' && buffer[8] == '=' && buffer[29] == 'T')
            {
                fileTypeResult = Signatures()[0];
            }

            return fileTypeResult;
        }

        public override void Read2(Stream stream, ref System.Drawing.Image thumbnail, ref string fileName, ref Variant thumbnailProcessingState, InfoReport propertyList, bool filenameOnly)
        {
            thumbnailProcessingState = Variant.Unknown;

            long length = 0;
            int width = 0;
            int height = 0;

            thumbnail = FitsImageReader.ReadImage(stream, ref length, propertyList, ref width, ref height, true);
        }
    }
}
