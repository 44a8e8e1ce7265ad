/*
 * Reads a 16-bit offset followed by a 16-bit length, four bytes in all, starting at the given
 * position; TreeNode holds four such pairs.
 */
using App.Core;
using System;

namespace App.Dialogs
{
	public struct OffsetPair
	{
		public OffsetPair(byte[] data, int offset)
		{
			int position = offset;
			this.Offset = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
			position += 2;
			this.Length = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
			position += 2;
		}

		public ushort Offset;

		public ushort Length;
	}
}
