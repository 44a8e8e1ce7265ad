/*
 * Recognises two document database types by an eight-byte code at offset 60. When read, it reports
 * the database name and estimates the file's size. ReadPalmHeader reads a 78-byte header, then one
 * 8-byte entry per record, all through SharedBuffer.
 */
using System;
using System.Drawing;
using System.IO;
using App.Core;
using Imaging;

namespace FileSignatures
{
	public class PalmDocFormat : FormatHandler
	{
		private string[] typeCodes = new string[]
		{
			AppResources.Strings.OB(),
			AppResources.Strings.Ob(),
			AppResources.Strings.OC(),
			AppResources.Strings.Oc(),
			AppResources.Strings.OD(),
			AppResources.Strings.Od(),
			AppResources.Strings.OE(),
			AppResources.Strings.Oe(),
			AppResources.Strings.OF(),
			AppResources.Strings.Of(),
			AppResources.Strings.OG(),
			AppResources.Strings.Og(),
			AppResources.Strings.OH(),
			AppResources.Strings.Oh(),
			AppResources.Strings.OI(),
			AppResources.Strings.Oi(),
			AppResources.Strings.OJ(),
			AppResources.Strings.Oj(),
			AppResources.Strings.OK(),
			AppResources.Strings.Ok(),
			AppResources.Strings.OL(),
			AppResources.Strings.Ol(),
			AppResources.Strings.OM(),
			AppResources.Strings.Om(),
			AppResources.Strings.ON(),
			AppResources.Strings.On(),
			AppResources.Strings.OO(),
			AppResources.Strings.Oo()
		};

		public PalmDocFormat()
		{
			base.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Documents, true, AppResources.Strings.lc(), AppResources.Strings.OP()));
			base.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Documents, true, AppResources.Strings.lc(), AppResources.Strings.Op()));
		}

		public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
		{
			FormatSignature result = null;
			// Requires at least 68 bytes. Bytes 60–67 are the two four-character fields that
			// ReadPalmHeader reads at header offsets 60 and 64.
			if (bytes[60] == 66 && bytes[61] == 79 && bytes[62] == 79 && bytes[63] == 75 && bytes[64] == 77 && bytes[65] == 79 && bytes[66] == 66 && bytes[67] == 73)
			{
				result = base.Signatures()[0];
			}
			if (bytes[60] == 80 && bytes[61] == 78 && bytes[62] == 82 && bytes[63] == 100 && bytes[64] == 80 && bytes[65] == 80 && bytes[66] == 114 && bytes[67] == 115)
			{
				result = base.Signatures()[1];
			}
			return result;
		}

		public override void Read2(Stream stream, ref System.Drawing.Image image, ref string fileName, ref Variant variant, InfoReport report, bool thumbnailOnly)
		{
			image = null;
			variant = Variant.Unknown;
			long size = 0L;
			string title = AppResources.Strings.l();
			this.ReadPalmHeader(stream, ref size, ref title, report);
		}

		public void ReadPalmHeader(Stream stream, ref long size, ref string title, InfoReport report)
		{
			// If the stream is already at its end, size stays 0, title is untouched and nothing is
			// reported.
			size = 0L;
			if (stream.Position >= stream.Length)
			{
				return;
			}
			stream.ReadExactly(SharedBuffer, 0, 78);
			int pos = 0;
			// The name field is a fixed 32 bytes, cut at the first NUL; with no NUL all 32
			// characters are kept.
			string dbName = CoreHelpers.Windows1252Encoding.GetString(SharedBuffer, pos, 32);
			pos += 32;
			int nullIndex = dbName.IndexOf('\0');
			if (nullIndex >= 0)
			{
				dbName = dbName.Substring(0, nullIndex);
			}
			ushort attributes = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(SharedBuffer, pos));
			pos += 2;
			ushort version = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(SharedBuffer, pos));
			pos += 2;
			uint creationTime = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, pos));
			pos += 4;
			uint modificationTime = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, pos));
			pos += 4;
			uint backupTime = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, pos));
			pos += 4;
			uint modificationNumber = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, pos));
			pos += 4;
			uint appInfoOffset = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, pos));
			pos += 4;
			uint sortInfoOffset = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, pos));
			pos += 4;
			// The fields at offsets 60 and 64 are decoded but discarded; reading them only moves
			// pos on to 68.
			System.Text.Encoding.ASCII.GetString(SharedBuffer, pos, 4);
			pos += 4;
			System.Text.Encoding.ASCII.GetString(SharedBuffer, pos, 4);
			pos += 4;
			uint uniqueIdSeed = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, pos));
			pos += 4;
			uint nextRecordList = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, pos));
			pos += 4;
			// The record count is at offset 76, after which pos is 78, the full header length.
			ushort recordCount = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(SharedBuffer, pos));
			pos += 2;
			uint maxOffset = 0u;
			uint previousOffset = 0u;
			uint totalGap = 0u;
			// Each entry's first four bytes hold a big-endian record offset. Reaching end of
			// stream ends the loop, so a truncated list gives the largest offset seen so far.
			for (int i = 0; i < (int)recordCount; i++)
			{
				if (stream.Position >= stream.Length)
				{
					break;
				}
				stream.ReadExactly(SharedBuffer, 0, 8);
				uint recordOffset = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 0));
				_ = SharedBuffer[4];
				if (recordOffset > maxOffset)
				{
					maxOffset = recordOffset;
				}
				if (previousOffset > 0u)
				{
					totalGap += recordOffset - previousOffset;
				}
				previousOffset = recordOffset;
			}
			report.AddItem(AppResources.Strings.OQ(), dbName);
			title = dbName;
			// The size is the largest record offset, so entries at 120, 4216 and 8312 give 8312.
			size = (long)((ulong)maxOffset);
			if (maxOffset > 0u)
			{
				stream.Seek((long)((ulong)maxOffset), SeekOrigin.Begin);
				if (stream.Position >= stream.Length)
				{
					return;
				}
				stream.ReadExactly(SharedBuffer, 0, 4);
				// If the four bytes at that offset match a fixed marker, they are added to size.
				// Otherwise, or at end of stream, size stays the bare offset.
				if (SharedBuffer[0] == 233 && SharedBuffer[1] == 142 && SharedBuffer[2] == 13 && SharedBuffer[3] == 10)
				{
					size += 4L;
				}
			}
		}
	}
}
