/*
 * Parses the 24 bytes that follow ObjectHeader's 32-byte header: flags, a second 16-bit field, an
 * entry count and four offset and length pairs, ending at byte 56. RecordParser.WalkRecords relies
 * on that 56 to find the table of contents, and it reads Flags3 and KeyRange from this node.
 */
using App.Core;
using App.Dialogs;
using System;

namespace Views
{
	public class TreeNode : ObjectHeader
	{
		public TreeNode(long address, byte[] data, int offset) : base(address, data, offset)
		{
			int position = offset + 32;
			// The value 4 in Flags3 makes RecordParser treat table entries as 4 bytes with fixed
			// 8-byte keys and values.
			this.Flags3 = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
			position += 2;
			this.Padding = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
			position += 2;
			this.EntryCount = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
			position += 4;
			this.KeyRange = new OffsetPair(data, position);
			position += 4;
			this.ValueRange = new OffsetPair(data, position);
			position += 4;
			this.DataRange = new OffsetPair(data, position);
			position += 4;
			this.IndexRange = new OffsetPair(data, position);
			position += 4;
		}

		public override void WriteFields(InfoReport report)
		{
			base.WriteFields(report);
		}

		public ushort Flags3;

		public ushort Padding;

		public uint EntryCount;

		public OffsetPair KeyRange;

		public OffsetPair ValueRange;

		public OffsetPair DataRange;

		public OffsetPair IndexRange;

		// The names under which the APFS scanner reads the node header. By its offset, btn_level
		// (+34) is read here as Padding.
		public ushort Level => this.Padding;

		public uint KeyCount => this.EntryCount;

		public OffsetPair TableSpace => this.KeyRange;
	}
}
