/*
 * Recognises SQLite database files for classification only; Read2 returns no image or text.
 */
using App.Core;
using ObriRa.Formats;
using Imaging;

namespace FileSignatures
{
	public class SqliteFormat : FormatHandler
	{
		public SqliteFormat()
		{
			Signatures().Add(new FormatSignature(this, FormatType.Other, true, AppResources.Strings.str_Databases, AppResources.Strings.FORMAT_SQLite_SQLite));
		}

		public override FormatSignature Detect(byte[] bytes, DiskVolume record, long position)
		{
			FormatSignature result = null;
			// Requires the ASCII prefix SQLite and the character '3' (0x33) at offset 14, so the
			// buffer needs at least 15 bytes.
			if (bytes[0] == 'S' && bytes[1] == 'Q' && bytes[2] == 'L' && bytes[3] == 'i' && bytes[4] == 't' && bytes[5] == 'e' && bytes[14] == 0x33)
			{
				result = Signatures()[0];
			}
			return result;
		}

		public override void Read2(System.IO.Stream stream, ref System.Drawing.Image image, ref string text, ref Variant thumbnailType, InfoReport context, bool highPriority)
		{
			// No preview is built; only the detected signature is used.
			thumbnailType = Variant.ZeroAlt;
			image = null;

		}
	}
}
