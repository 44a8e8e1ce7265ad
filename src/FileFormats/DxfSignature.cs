/*
 * Recognizes a text-based file kind by searching the first 512 bytes for either of two marker byte
 * sequences together with a resource string; reading extracts nothing.
 */
using App.Core;
using Imaging;
using System.IO;

namespace FileFormats
{
	public class DxfSignature : FormatHandler
	{
		private byte[] crLfSectionMarker = new byte[12]
		{
			48,
			13,
			10,
			83,
			69,
			67,
			84,
			73,
			79,
			78,
			13,
			10
		};

		/// <summary>
		/// Holds the same bytes as crLfSectionMarker with both 13 bytes removed, so either
		/// separator style matches.
		/// </summary>
		private byte[] lfSectionMarker = new byte[10]
		{
			48,
			10,
			83,
			69,
			67,
			84,
			73,
			79,
			78,
			10
		};

		public DxfSignature()
		{
			Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Other, true, AppResources.Strings.Md(), AppResources.Strings.My()));
		}

		public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
		{
			FormatSignature signature = null;
			// The search window is 512 bytes or the buffer length, whichever is smaller, and a
			// negative result is treated as not found.
			int num = CoreHelpers.FindBytes(bytes, crLfSectionMarker, 0, System.Math.Min(bytes.Length, 512));
			int num2 = CoreHelpers.FindBytes(bytes, lfSectionMarker, 0, System.Math.Min(bytes.Length, 512));
			if ((num >= 0 || num2 >= 0) && CoreHelpers.FindAsciiBytes(bytes, AppResources.Strings.MZ(), 0, System.Math.Min(bytes.Length, 512)) >= 0)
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
