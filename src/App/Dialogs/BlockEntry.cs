/*
 * Decodes one fixed 40-byte record from a byte array: two 16-bit fields, three 32-bit fields and
 * three 64-bit fields, read in that order, each through CoreHelpers' little-endian conversion.
 */
using App.Core;
using System;
using ObriRa.FileSystem.Apfs;

namespace App.Dialogs
{
	public class BlockEntry
	{
		/// <summary>
		/// The caller must supply at least 40 bytes from offset, or BitConverter throws when a read
		/// runs past the array. ObjectMapNode steps exactly 40 bytes between successive entries.
		/// </summary>
		public BlockEntry(byte[] data, int offset)
		{
			int position = offset;
			this.Type = (BlockType)CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
			position += 2;
			this.Subtype = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
			position += 2;
			this.Checksum = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
			position += 4;
			this.Version = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
			position += 4;
			this.Flags = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
			position += 4;
			this.Address = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, position));
			position += 8;
			this.Length = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, position));
			position += 8;
			this.Count = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, position));
			position += 8;
		}

		public BlockType Type;

		public ushort Subtype;

		public uint Checksum;

		public uint Version;

		public uint Flags;

		public ulong Address;

		public ulong Length;

		public ulong Count;
	}
}
