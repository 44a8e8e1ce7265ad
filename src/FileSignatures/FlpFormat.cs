/*
 * Matches a single picture signature when the first four bytes equal a fixed prefix. Detect needs
 * at least four bytes, and Read2 returns no image with an unknown variant.
 */
using System.IO;
using App.Core;
using Imaging;

namespace FileSignatures
{
	public class FlpFormat : FormatHandler
	{
		public FlpFormat()
		{
			base.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Pictures, true, AppResources.Strings.nG(), AppResources.Strings.nX()));
		}

		public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
		{
			FormatSignature result = null;
			if (bytes[0] == 137 && bytes[1] == 76 && bytes[2] == 70 && bytes[3] == 80)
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
