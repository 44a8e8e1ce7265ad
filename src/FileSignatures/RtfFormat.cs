/*
 * Detects RTF documents by their {\rtf prefix and returns the whole stream as text rather than an
 * image.
 */
using App.Core;
using ObriRa.Formats;
using Imaging;

namespace FileSignatures
{
	public class RtfFormat : FormatHandler
	{
		public RtfFormat()
		{
			Signatures().Add(new FormatSignature(this, FormatType.Documents, true, AppResources.Strings.str_Documents, AppResources.Strings.FORMAT_RTF_RTF));
		}

		public override FormatSignature Detect(byte[] bytes, DiskVolume record, long position)
		{
			FormatSignature result = null;
			if (bytes[0] == '{' && bytes[1] == '\\' && bytes[2] == 'r' && bytes[3] == 't' && bytes[4] == 'f')
			{
				result = Signatures()[0];
			}
			return result;
		}

		public override void Read2(System.IO.Stream stream, ref System.Drawing.Image image, ref string text, ref Variant thumbnailType, InfoReport context, bool highPriority)
		{
			thumbnailType = Variant.Two;
			// ReadToEnd decodes from the current stream position to the end, so a large file is
			// loaded into text in full.
			System.IO.StreamReader sr = new System.IO.StreamReader(stream);
			text = sr.ReadToEnd();
		}
	}
}
