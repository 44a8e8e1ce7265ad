/*
 * Detects one audio signature: the first four bytes must match a fixed tag and byte 7 must be 6,
 * so at least eight bytes are needed. Reading yields no image and an unknown variant.
 */
using System.Drawing;
using System.IO;
using App.Core;
using Imaging;

namespace FileSignatures
{
	public class MidiFormat : FormatHandler
	{
		public MidiFormat()
		{
			base.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Audio, true, AppResources.Strings.kJ(), AppResources.Strings.Oa()));
		}

		public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
		{
			FormatSignature result = null;
			if (bytes[0] == 77 && bytes[1] == 84 && bytes[2] == 104 && bytes[3] == 100 && bytes[7] == 6)
			{
				result = base.Signatures()[0];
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
