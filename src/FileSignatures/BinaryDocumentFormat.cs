/*
 * Identifies two variants of a binary document format from a fixed 28-byte header. Read2 clears
 * the image and marks the variant unknown, so nothing is read beyond detection.
 */
using System.IO;
using App.Core;
using Imaging;

namespace FileSignatures
{
	public class BinaryDocumentFormat : FormatHandler
	{
		public BinaryDocumentFormat()
		{
			base.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Documents, false, AppResources.Strings.Mc(), AppResources.Strings.nz()));
			base.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Documents, false, AppResources.Strings.Mc(), AppResources.Strings.OA()));
		}

		public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
		{
			FormatSignature result = null;
			// Requires at least 28 bytes. After the shared four-byte prefix, both variants need
			// bytes 8–21, 23 and 25–27 to be zero and byte 24 to be 99. Only byte 22 differs: 1
			// picks the first signature and 2 the second.
			if (bytes[0] == 1 && bytes[1] == 15 && bytes[2] == 0 && bytes[3] == 0)
			{
				if (bytes[8] == 0 && bytes[9] == 0 && bytes[10] == 0 && bytes[11] == 0 && bytes[12] == 0 && bytes[13] == 0 && bytes[14] == 0 && bytes[15] == 0 && bytes[16] == 0 && bytes[17] == 0 && bytes[18] == 0 && bytes[19] == 0 && bytes[20] == 0 && bytes[21] == 0 && bytes[22] == 1 && bytes[23] == 0 && bytes[24] == 99 && bytes[25] == 0 && bytes[26] == 0 && bytes[27] == 0)
				{
					result = base.Signatures()[0];
				}
				else if (bytes[8] == 0 && bytes[9] == 0 && bytes[10] == 0 && bytes[11] == 0 && bytes[12] == 0 && bytes[13] == 0 && bytes[14] == 0 && bytes[15] == 0 && bytes[16] == 0 && bytes[17] == 0 && bytes[18] == 0 && bytes[19] == 0 && bytes[20] == 0 && bytes[21] == 0 && bytes[22] == 2 && bytes[23] == 0 && bytes[24] == 99 && bytes[25] == 0 && bytes[26] == 0 && bytes[27] == 0)
				{
					result = base.Signatures()[1];
				}
			}
			return result;
		}

		public override void Read2(Stream stream, ref System.Drawing.Image image, ref string fileName, ref Variant variant, InfoReport report, bool thumbnailOnly)
		{
			// No image or report data is produced for this format.
			image = null;
			variant = Variant.Unknown;
		}
	}
}
