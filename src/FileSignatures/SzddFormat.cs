/*
 * Recognises SZDD-compressed files for classification only; Read2 yields no image or text.
 */
using App.Core;
using ObriRa.Formats;
using Imaging;

namespace FileSignatures
{
	public class SzddFormat : FormatHandler
	{
		public SzddFormat()
		{
			Signatures().Add(new FormatSignature(this, FormatType.Other, true, AppResources.Strings.str_Archives, AppResources.Strings.FORMAT_SZDD_SZDD));
		}

		public override FormatSignature Detect(byte[] bytes, DiskVolume record, long position)
		{
			FormatSignature result = null;
			// Requires the ASCII tag SZDD followed by three fixed bytes at offsets 4–6, so at
			// least seven bytes must be present.
			if (bytes[0] == 'S' && bytes[1] == 'Z' && bytes[2] == 'D' && bytes[3] == 'D' && bytes[4] == 0x88 && bytes[5] == 0xF0 && bytes[6] == 0x27)
			{
				result = Signatures()[0];
			}
			return result;
		}

		public override void Read2(System.IO.Stream stream, ref System.Drawing.Image image, ref string text, ref Variant thumbnailType, InfoReport context, bool highPriority)
		{
			image = null;
			thumbnailType = Variant.ZeroAlt;
		}
	}
}
