/*
 * Identifies two variants of one video kind. After four fixed leading bytes match, a search for
 * one of two resource strings picks signature 0 or 1. BuildFileName passes a fixed resource string
 * to ComposeFileName.
 */
using App.Core;
using App.Views;
using ObriRa.Formats;
using Imaging;
using System.IO;

namespace FileFormats
{
	public class MatroskaSignature : FormatHandler
	{
		public MatroskaSignature()
		{
			base.Signatures().Add(new FormatSignature(this, FormatType.Video, true, AppResources.Strings.kc(), AppResources.Strings.Mz()));
			base.Signatures().Add(new FormatSignature(this, FormatType.Video, true, AppResources.Strings.kc(), AppResources.Strings.mA()));
		}

		public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
		{
			FormatSignature result = null;
			if (bytes[0] == 26 && bytes[1] == 69 && bytes[2] == 223 && bytes[3] == 163)
			{
				// Only results above 0 count, so a hit at index 0 is treated like no hit; the
				// first string is checked before the second.
				if (CoreHelpers.FindAsciiBytes(bytes, AppResources.Strings.ma(), 0, 0) > 0)
				{
					result = base.Signatures()[0];
				}
				else if (CoreHelpers.FindAsciiBytes(bytes, AppResources.Strings.mB(), 0, 64) > 0)
				{
					result = base.Signatures()[1];
				}
			}
			return result;
		}

		public override string BuildFileName(EntryFlags entry)
		{
			return ComposeFileName(entry, AppResources.Strings.mb());
		}

		public override void Read2(Stream stream, ref System.Drawing.Image image, ref string text, ref Variant variant, InfoReport report, bool flag)
		{
			image = null;
			variant = Variant.Unknown;
		}
	}
}
