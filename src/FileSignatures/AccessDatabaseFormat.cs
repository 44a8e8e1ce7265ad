/*
 * Recognises two related database signatures from a file's first bytes and reports which one
 * matched. Reading yields no image and no details, so detection is all this handler does.
 */
using System.Drawing;
using System.IO;
using App.Core;
using Imaging;

namespace FileSignatures
{
	public class AccessDatabaseFormat : FormatHandler
	{
		public AccessDatabaseFormat()
		{
			base.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Documents, false, AppResources.Strings.kZ(), AppResources.Strings.ny()));
			base.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Documents, false, AppResources.Strings.kZ(), AppResources.Strings.nZ()));
		}

		public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
		{
			FormatSignature result = null;
			// Requires at least 19 bytes. Bytes 0–3 and 16–18 form the shared header, then bytes
			// 13–15 choose between the two registered signatures; any other value there leaves the
			// result null.
			if (bytes[0] == 0 && bytes[1] == 1 && bytes[2] == 0 && bytes[3] == 0 && bytes[16] == 32 && bytes[17] == 68 && bytes[18] == 66)
			{
				if (bytes[13] == 74 && bytes[14] == 101 && bytes[15] == 116)
				{
					result = base.Signatures()[0];
				}
				else if (bytes[13] == 65 && bytes[14] == 67 && bytes[15] == 69)
				{
					result = base.Signatures()[1];
				}
			}
			return result;
		}

		public override void Read2(Stream stream, ref System.Drawing.Image image, ref string fileName, ref Variant variant, InfoReport report, bool thumbnailOnly)
		{
			image = null;
			variant = Variant.Unknown;
		}
	}
}
