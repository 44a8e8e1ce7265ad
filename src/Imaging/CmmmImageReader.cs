/*
 * Reads a CMMM container. The constructor parses the header and walks a chain of records, each
 * starting with CMMM and a 4-byte total size, and records each record's start offset. GetImage
 * later seeks to one recorded offset and decodes the image stored at the tail of that record. The
 * stream and the 64 KB buffer are shared across calls, so calls must not overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Imaging
{
	public class CmmmImageReader : IDisposable
	{
		private Stream stream;
		private bool ownsStream;
		private uint version;
		private uint[] offsets;
		private byte[] buffer = new byte[65536];

		public int Count
		{
			get { return offsets.Length; }
		}

		public long MaxPosition { get; private set; }

		public CmmmImageReader(Stream stream)
		{
			this.stream = stream;
			ReadHeader(stream);
		}

		public void Dispose()
		{
			if (ownsStream && stream != null)
			{
				try
				{
					stream.Close();
				}
				catch
				{
				}
				stream = null;
			}
		}

		private void ReadHeader(Stream input)
		{
			input.ReadExactly(buffer, 0, 32);
			if (!Encoding.ASCII.GetString(buffer, 0, 4).Equals(AppResources.Strings.CMMM_Magic))
			{
				throw new ApplicationException(AppResources.Strings.CMMM_InvalidHeader);
			}
			version = BitConverter.ToUInt32(buffer, 4);
			uint firstOffset = 0;
			uint maxPosition = 0;
			// Versions below 28 keep the first record offset and a max position at 12 and 16;
			// later versions keep them at 16 and 20.
			if (version < 28)
			{
				firstOffset = BitConverter.ToUInt32(buffer, 12);
				maxPosition = BitConverter.ToUInt32(buffer, 16);
			}
			else
			{
				firstOffset = BitConverter.ToUInt32(buffer, 16);
				maxPosition = BitConverter.ToUInt32(buffer, 20);
			}
			MaxPosition = maxPosition;
			input.Seek(firstOffset, SeekOrigin.Begin);
			List<uint> entries = new List<uint>();
			try
			{
				while (input.Position < input.Length)
				{
					// The position is stored before the magic check, so the last entry can point
					// at a non-record; GetImage rechecks the magic and returns null for it. A read
					// past the end ends the walk through the catch.
					entries.Add((uint)input.Position);
					input.ReadExactly(buffer, 0, 8);
					if (buffer[0] != 'C' || buffer[1] != 'M' || buffer[2] != 'M' || buffer[3] != 'M')
					{
						break;
					}
					uint size = BitConverter.ToUInt32(buffer, 4);
					input.Seek(size - 8u, SeekOrigin.Current);
					if (input.Position > MaxPosition)
					{
						MaxPosition = input.Position;
					}
				}
			}
			catch
			{
			}
			offsets = entries.ToArray();
		}

		public System.Drawing.Image GetImage(int index)
		{
			System.Drawing.Image result = null;
			if (offsets.Length == 0)
			{
				return result;
			}
			if (index < 0 || index >= offsets.Length)
			{
				return result;
			}
			if (stream.Length - offsets[index] < 64)
			{
				return result;
			}
			stream.Seek(offsets[index], SeekOrigin.Begin);
			stream.ReadExactly(buffer, 0, 64);
			if (!Encoding.ASCII.GetString(buffer, 0, 4).Equals(AppResources.Strings.CMMM_Magic))
			{
				return result;
			}
			uint size = BitConverter.ToUInt32(buffer, 4);
			// The image occupies the last imageSize bytes of the record. Example: offset 100, size
			// 5000 and imageSize 4000 give imageStart 1100.
			uint imageSize = version == 20 ? BitConverter.ToUInt32(buffer, 32) : BitConverter.ToUInt32(buffer, 24);
			if (imageSize == 0)
			{
				return result;
			}
			long imageStart = (long)offsets[index] + size - imageSize;
			if (imageSize > size || imageSize > int.MaxValue || imageStart + imageSize > stream.Length)
			{
				return result;
			}
			stream.Seek(imageStart, SeekOrigin.Begin);
			if (imageSize > buffer.Length)
			{
				buffer = new byte[(int)imageSize];
			}
			stream.ReadExactly(buffer, 0, (int)imageSize);
			result = new System.Drawing.Bitmap(new MemoryStream(buffer));
			return result;
		}
	}
}
