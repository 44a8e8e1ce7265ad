/*
 * Recognizes a file kind from bytes 0 to 2 and 8 to 11. When read, it pulls six big-endian numbers
 * from the first 992 bytes into the info report. Read2 keeps nothing but the report: the length,
 * counters and label it passes to ReadProperties are discarded afterwards.
 */
using App.Core;
using Imaging;
using System;
using System.IO;
using System.Text;

namespace FileFormats
{
	public class DvdVideoSignature : FormatHandler
	{
		public DvdVideoSignature()
		{
			base.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Other, true, AppResources.Strings.lc(), AppResources.Strings.Mt()));
			base.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Video, true, AppResources.Strings.kc(), AppResources.Strings.MU()));
		}

		public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
		{
			FormatSignature result = null;
			// Bytes 3 through 7 are not examined, and only the first of the two registered
			// signatures is ever returned here.
			if (bytes[0] == 68 && bytes[1] == 86 && bytes[2] == 68 && bytes[8] == 45 && bytes[9] == 86 && bytes[10] == 84 && bytes[11] == 83)
			{
				result = base.Signatures()[0];
			}
			return result;
		}

		public override void Read2(Stream stream, ref System.Drawing.Image image, ref string text, ref Variant variant, InfoReport report, bool flag)
		{
			image = null;
			variant = Variant.Unknown;
			long length = stream.Length;
			int first = 0;
			int second = 0;
			string label = AppResources.Strings.l();
			ReadProperties(stream, ref length, report, ref first, ref second, ref label);
		}

		public void ReadProperties(Stream stream, ref long length, InfoReport propertyList, ref int first, ref int second, ref string label)
		{
			length = 992L;
			// Reads from the stream's current position into the shared buffer, so the stream must
			// hold at least 992 more bytes or ReadExactly throws.
			stream.ReadExactly(SharedBuffer, 0, 992);
			// On a mismatch the method returns with length already set to 992 and nothing added to
			// the report.
			if (Encoding.ASCII.GetString(SharedBuffer, 0, 12) != AppResources.Strings.Mu())
			{
				return;
			}
			// Each field comes from a fixed offset (12, 28, 34, 192 and 196 as 32-bit, 32 as
			// 16-bit) and is passed through the big-endian helpers.
			uint value = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 12));
			uint value2 = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 28));
			uint value3 = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(SharedBuffer, 32));
			uint value4 = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 34));
			uint value5 = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 192));
			uint value6 = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 196));
			length = 992L;
			propertyList?.AddItem(AppResources.Strings.MV(), value.ToString());
			propertyList?.AddItem(AppResources.Strings.Mv(), value2.ToString());
			propertyList?.AddItem(AppResources.Strings.MW(), value3.ToString());
			propertyList?.AddItem(AppResources.Strings.Mw(), value4.ToString());
			propertyList?.AddItem(AppResources.Strings.MX(), value5.ToString());
			propertyList?.AddItem(AppResources.Strings.Mx(), value6.ToString());
		}
	}
}
