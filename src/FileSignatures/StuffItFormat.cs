/*
 * Recognises StuffIt archives for classification only; Read2 clears the image and produces nothing
 * else.
 */
using App.Core;
using ObriRa.Formats;
using Imaging;

namespace FileSignatures
{
	public class StuffItFormat : FormatHandler
	{
		public StuffItFormat()
		{
			Signatures().Add(new FormatSignature(this, FormatType.Other, true, AppResources.Strings.str_Archives, AppResources.Strings.FORMAT_StuffIt_StuffIt));
		}

		public override FormatSignature Detect(byte[] bytes, DiskVolume record, long position)
		{
			FormatSignature result = null;
			// Matches Stuff in bytes 0–4 and (c at bytes 8–9; bytes 5–7 are not checked, so any
			// values there are accepted.
			if (bytes[0] == 'S' && bytes[1] == 't' && bytes[2] == 'u' && bytes[3] == 'f' && bytes[4] == 'f' && bytes[8] == '(' && bytes[9] == 'c')
			{
				result = Signatures()[0];
			}
			return result;
		}

		public override void Read2(System.IO.Stream stream, ref System.Drawing.Image image, ref string text, ref Variant thumbnailType, InfoReport context, bool highPriority)
		{
			thumbnailType = Variant.ZeroAlt;
			image = null;
		}
	}
}
