/*
 * Detects Lucam video files by a six-byte prefix and reports header metadata to the property list:
 * title, artist, comment, frame size, block count and an optional timestamp. No thumbnail image is
 * produced. ReadVideoHeader parses a fixed 178-byte header held in SharedBuffer and computes the
 * expected file size into its index argument.
 */
using App.Core;
using ObriRa.Formats;
using Imaging;

namespace FileSignatures
{
	public class LucamVideoFormat : FormatHandler
	{
		public LucamVideoFormat()
		{
			Signatures().Add(new FormatSignature(this, FormatType.Video, true, AppResources.Strings.str_VideoMusic, AppResources.Strings.FORMAT_Lucam_Video));
		}

		public override FormatSignature Detect(byte[] bytes, DiskVolume record, long index)
		{
			FormatSignature result = null;
			if (bytes[0] == 'L' && bytes[1] == 'U' && bytes[2] == 'C' && bytes[3] == 'A' && bytes[4] == 'M' && bytes[5] == '-')
			{
				result = Signatures()[0];
			}
			return result;
		}

		public override void Read2(System.IO.Stream stream, ref System.Drawing.Image image, ref string text, ref Variant thumbnailType, InfoReport context, bool highPriority)
		{
			image = null;
			thumbnailType = Variant.ZeroAlt;
			long totalBytes = stream.Length;
			int width = 0, height = 0;
			string format = AppResources.Strings.FORMAT_Camera_generic;
			ReadVideoHeader(stream, ref totalBytes, context, ref width, ref height, ref format);
		}

		public void ReadVideoHeader(System.IO.Stream inputStream, ref long index, InfoReport propertyList, ref int width, ref int height, ref string format)
		{
			index = 0;
			// Header layout is a 14-byte magic, 4 skipped, then type, 4 skipped, width, height,
			// depth and channel count at 4 bytes each, three 40-byte ASCII strings, an 8-byte time
			// and 8 skipped: 14+28+120+16 = 178.
			inputStream.ReadExactly(SharedBuffer, 0, 178);
			int offset = 0;
			string txt = System.Text.Encoding.ASCII.GetString(SharedBuffer, offset, 14);
			offset += 14;
			// On a magic mismatch nothing is reported and index stays 0.
			if (txt != AppResources.Strings.FORMAT_Lucam_Magic)
			{
				return;
			}
			offset += 4;
			uint type = CoreHelpers.ToLittleEndianUInt32(System.BitConverter.ToUInt32(SharedBuffer, offset));
			offset += 4;
			offset += 4;
			width = (int)CoreHelpers.ToLittleEndianUInt32(System.BitConverter.ToUInt32(SharedBuffer, offset));
			offset += 4;
			height = (int)CoreHelpers.ToLittleEndianUInt32(System.BitConverter.ToUInt32(SharedBuffer, offset));
			offset += 4;
			int depth = (int)CoreHelpers.ToLittleEndianUInt32(System.BitConverter.ToUInt32(SharedBuffer, offset));
			offset += 4;
			uint numchannels = CoreHelpers.ToLittleEndianUInt32(System.BitConverter.ToUInt32(SharedBuffer, offset));
			offset += 4;
			string title = CoreHelpers.TrimAtNull(System.Text.Encoding.ASCII.GetString(SharedBuffer, offset, 40));
			offset += 40;
			string artist = CoreHelpers.TrimAtNull(System.Text.Encoding.ASCII.GetString(SharedBuffer, offset, 40));
			offset += 40;
			string comment = CoreHelpers.TrimAtNull(System.Text.Encoding.ASCII.GetString(SharedBuffer, offset, 40));
			offset += 40;
			long fileTime = (long)CoreHelpers.ToLittleEndianUInt64(System.BitConverter.ToUInt64(SharedBuffer, offset));
			offset += 8;
			offset += 8;
			// Type 100 or higher gives three samples per pixel. Example: type 100, depth 8, 2
			// channels and 640x480 give blockAlign 3 and index 178 + 2*640*480*3 = 1843378.
			int bitsPerSample = (type >= 100 ? 3 : 1);
			int blockAlign = bitsPerSample * (depth / 8);
			index = 178 + (numchannels * width * height * blockAlign);
			// A positive time adds 8 bytes per channel to the size and is shown as DateTime ticks;
			// out-of-range values throw and are skipped.
			if (fileTime > 0)
			{
				index += numchannels * 8;
				try
				{
					propertyList?.AddItem(AppResources.Strings.PROPERTY_Time, new System.DateTime(fileTime).ToString());
				}
				catch
				{
				}
			}
			propertyList?.AddItem(AppResources.Strings.PROPERTY_Video_Title, title);
			propertyList?.AddItem(AppResources.Strings.PROPERTY_Video_Artist, artist);
			propertyList?.AddItem(AppResources.Strings.PROPERTY_Video_Comment, comment);
			propertyList?.AddItem(Localization.Translate(AppResources.Strings.str_PropertyWidth), width.ToString());
			propertyList?.AddItem(Localization.Translate(AppResources.Strings.str_PropertyHeight), height.ToString());
			propertyList?.AddItem(AppResources.Strings.PROPERTY_Video_Blocks, numchannels.ToString());
		}
	}
}
