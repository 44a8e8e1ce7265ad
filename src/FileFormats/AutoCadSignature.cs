/*
 * Recognizes one file kind from its first six bytes and registers one signature for it; reading
 * yields only a null image and an Unknown variant.
 */
using App.Core;
using Imaging;

namespace FileFormats
{
	public class AutoCadSignature : FormatHandler
	{
		public AutoCadSignature()
		{
			Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Other, false, AppResources.Strings.Md(), AppResources.Strings.MY()));
		}

		public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
		{
			FormatSignature signature = null;
			// Bytes 4 and 5 may each be any value from 48 through 57, and at least six bytes are
			// indexed.
			if (bytes[0] == 65 && bytes[1] == 67 && bytes[2] == 49 && bytes[3] == 48 && bytes[4] >= 48 && bytes[4] <= 57 && bytes[5] >= 48 && bytes[5] <= 57)
			{
				signature = Signatures()[0];
			}
			return signature;
		}

		public override void Read2(System.IO.Stream stream, ref System.Drawing.Image image, ref string text, ref Variant variant, 
			InfoReport report, bool flag)
		{
			image = null;
			variant = Variant.Unknown;
		}
	}
}
