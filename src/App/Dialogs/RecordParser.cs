/*
 * Walks record tables inside raw node buffers and passes each record's absolute offsets to a
 * caller's delegate instead of copying bytes. Entries whose key, value or data would fall outside
 * the stated bounds are skipped rather than passed on.
 */
using App.Core;
using System;
using System.Text;
using Views;

namespace App.Dialogs
{
	internal static class RecordParser
	{
		public static void WalkRecords(byte[] array, int headerStart, TreeNode node, bool isRootType, ParseCallback processor)
		{
			int entryCount = (int)node.EntryCount;
			bool lookup8 = (node.Flags3 & 4) != 0;
			// With KeyRange.Offset 0 and Length 64, the table starts at 56 and the keys at 120, so
			// a key offset of 10 gives keyStart 130.
			int tocStart = 56 + node.KeyRange.Offset;
			int arrayOffset = 56 + node.KeyRange.Offset + node.KeyRange.Length;
			// Values count backward from valueEnd. With headerStart 4096, a value offset of 16
			// gives 4080, or 4040 for a root, which keeps 40 bytes at the end.
			int valueEnd = isRootType ? (headerStart - 40) : headerStart;
			// The value 4 in Flags3 selects 4-byte entries that hold only the key and value
			// offsets, with both lengths fixed at 8. Otherwise each entry is 8 bytes and carries
			// explicit lengths.
			int entrySize = lookup8 ? 4 : 8;
			for (int i = 0; i < entryCount; i++)
			{
				int entryOffset = tocStart + i * entrySize;
				if (entryOffset + entrySize > array.Length)
				{
					break;
				}
				ushort keyOffset;
				ushort keyLength;
				ushort valueOffset;
				ushort valueLength;
				if (lookup8)
				{
					keyOffset = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(array, entryOffset));
					valueOffset = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(array, entryOffset + 2));
					keyLength = 8;
					valueLength = 8;
				}
				else
				{
					keyOffset = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(array, entryOffset));
					keyLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(array, entryOffset + 2));
					valueOffset = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(array, entryOffset + 4));
					valueLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(array, entryOffset + 6));
				}
				int keyStart = arrayOffset + (int)keyOffset;
				int valueStart = valueEnd - (int)valueOffset;
				// Records with an empty key or with parts out of range are skipped; an empty value
				// is not range-checked.
				if (keyLength != 0 && keyStart >= arrayOffset && keyStart + (int)keyLength <= array.Length && (valueLength == 0 || (valueStart >= 0 && valueStart + (int)valueLength <= array.Length)))
				{
					processor(array, keyStart, (int)keyLength, valueStart, (int)valueLength);
				}
			}
		}

		public static string ReadName(byte[] array, int tocOffset, int tocEntrySize)
		{
			// A 20-byte entry leaves at most 8 name bytes after its 12-byte prefix, and the name
			// is cut at the first zero byte.
			int nameStart = tocOffset + 12;
			int nameLength = tocEntrySize - 12;
			if (nameLength <= 0 || nameStart + nameLength > array.Length)
			{
				return AppResources.Strings.l();
			}
			int end;
			for (end = nameStart; end < nameStart + nameLength; end++)
			{
				if (array[end] == 0)
				{
					break;
				}
			}
			if (end <= nameStart)
			{
				return AppResources.Strings.l();
			}
			string text = Encoding.UTF8.GetString(array, nameStart, end - nameStart);
			if (text.Length != 0 && !text.Equals(AppResources.Strings.CD()) && !text.Equals(AppResources.Strings.bP()))
			{
				return text;
			}
			return AppResources.Strings.l();
		}

		public static void EnumerateEntries(byte[] array, int headerStart, int blockLength, Action<byte, int, int> isRecordProc)
		{
			int countOffset = headerStart + 92;
			int blockEnd = headerStart + blockLength;
			if (countOffset + 4 > blockEnd)
			{
				return;
			}
			ushort count = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(array, countOffset));
			// A count of 0 or above 100 yields no callbacks.
			if (count == 0 || count > 100)
			{
				return;
			}
			int tableStart = countOffset + 4;
			int dataOffset = tableStart + (int)count * 4;
			for (int i = 0; i < (int)count; i++)
			{
				int entryOffset = tableStart + i * 4;
				if (entryOffset + 4 > blockEnd)
				{
					break;
				}
				byte kind = array[entryOffset];
				ushort length = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(array, entryOffset + 2));
				if (length > 0 && dataOffset + (int)length <= blockEnd)
				{
					isRecordProc(kind, dataOffset, (int)length);
				}
				// Data starts on 8-byte boundaries: a length of 5 advances 8 and a length of 9
				// advances 16, even when the callback was skipped.
				dataOffset += (int)length + 7 & -8;
			}
		}

		/// <summary>
		/// Returns the first nonzero value from a kind-8 entry of at least 8 bytes, or 0 if there
		/// is none. A zero value lets a later kind-8 entry replace it.
		/// </summary>
		public static ulong ReadFirstValue(byte[] array, int blockStart, int blockLength)
		{
			var capture = new ValueCapture();
			capture.Data = array;
			capture.Value = 0UL;
			RecordParser.EnumerateEntries(array, blockStart, blockLength, new Action<byte, int, int>(capture.Capture));
			return capture.Value;
		}

		private sealed class ValueCapture
		{
			internal void Capture(byte kind, int offset, int length)
			{
				if (kind == 8 && length >= 8 && Value == 0)
				{
					Value = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(Data, offset));
				}
			}

			public ulong Value;

			public byte[] Data;
		}

		public delegate void ParseCallback(byte[] data, int keyOffset, int keyLength, int valueOffset, int valueLength);
	}
}
