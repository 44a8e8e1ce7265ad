/*
 * Decodes a record header from the start of a buffer. Two 64-bit fields come first, then two bytes
 * and a 16-bit field, then a storage byte at 20 that decides what follows. Storage 0 means a
 * payload of Length bytes follows inline from byte 21 and is copied out. Any other value means
 * four 64-bit fields are read from 21 instead, which needs 53 bytes.
 */
using App.Core;
using System;

namespace App.Dialogs
{
	public struct RecordHeader
	{
		public static RecordHeader Read(byte[] data)
		{
			int offset = 0;
			var header = default(RecordHeader);
			header.Offset = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset));
			header.Length = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 8));
			header.Kind = data[offset + 16];
			header.Flags = data[offset + 17];
			header.Reserved = (short)CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, offset + 18));
			header.Storage = data[offset + 20];
			if (header.IsEmbedded())
			{
				// A 30-byte buffer leaves 9 bytes after the header, so a Length of 9 is copied,
				// while a Length of 10 or a negative Length throws.
				if (header.Length < 0L || header.Length > (long)data.Length - (long)(offset + 21))
				{
					throw new ArgumentException("Embedded payload length exceeds the record data.", nameof(data));
				}
				header.Payload = new byte[header.Length];
				Array.Copy(data, offset + 21, header.Payload, 0, header.Payload.Length);
			}
			else
			{
				header.Address = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 21));
				header.Span = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 29));
				header.Owner = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 37));
				header.Generation = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 45));
			}
			return header;
		}

		public readonly bool IsEmbedded()
		{
			return this.Storage == 0;
		}

		public readonly bool IsExternal()
		{
			return this.Storage == 1;
		}

		public long Offset;

		public long Length;

		public byte Kind;

		public byte Flags;

		public short Reserved;

		public byte Storage;

		public long Address;

		public long Span;

		public long Owner;

		public long Generation;

		public byte[] Payload;
	}
}
