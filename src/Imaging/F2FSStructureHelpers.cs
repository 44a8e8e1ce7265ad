/*
 * Fixed-layout readers for F2FS on-disk records: a checkpoint header, the 9-byte table entries,
 * the 24-byte node footer, 11-byte directory entries, and a directory block holding a slot bitmap,
 * entries and names. Each Read decodes little-endian fields at set offsets from the given
 * position. The F2FS volume reader depends on these sizes when it steps through table blocks,
 * locates a footer at the block end, and parses directory blocks.
 */
using App.Core;
using System;
using System.Text;

namespace Imaging
{
	public struct Checkpoint
	{
		public long CheckpointVersion;
		public long UserBlockCount;
		public long ValidBlockCount;
		public int FreeSegmentCount;
		public int DirtySegmentCount;
		public int ActiveSegmentCount;
		public int[] ActiveNodeSegments;
		public ushort[] ActiveNodeOffsets;
		public int[] ActiveDataSegments;
		public ushort[] ActiveDataOffsets;

		/// <summary>
		/// Reads 72 bytes: three 64-bit counters, three 32-bit counters, then three 32-bit segment
		/// numbers and three 16-bit offsets for node segments, followed by the same pair for data
		/// segments.
		/// </summary>
		public static Checkpoint Read(byte[] data, int offset)
		{
			Checkpoint instance = new Checkpoint();

			int currentOffset = offset;

			instance.CheckpointVersion = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, currentOffset));
			currentOffset += 8;
			instance.UserBlockCount = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, currentOffset));
			currentOffset += 8;
			instance.ValidBlockCount = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, currentOffset));
			currentOffset += 8;
			instance.FreeSegmentCount = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			instance.DirtySegmentCount = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			instance.ActiveSegmentCount = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;

			instance.ActiveNodeSegments = new int[3];
			for (int i = 0; i < 3; i++) {
				instance.ActiveNodeSegments[i] = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
				currentOffset += 4;
			}
			instance.ActiveNodeOffsets = new ushort[3];
			for (int i = 0; i < 3; i++) {
				instance.ActiveNodeOffsets[i] = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, currentOffset));
				currentOffset += 2;
			}
			instance.ActiveDataSegments = new int[3];
			for (int i = 0; i < 3; i++) {
				instance.ActiveDataSegments[i] = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
				currentOffset += 4;
			}
			instance.ActiveDataOffsets = new ushort[3];
			for (int i = 0; i < 3; i++) {
				instance.ActiveDataOffsets[i] = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, currentOffset));
				currentOffset += 2;
			}

			return instance;
		}
	}

	/// <summary>
	/// A 9-byte record: a type byte, a 32-bit value at +1, and the node id at +5. BuildNatMap's
	/// BlockSize / 9 slot count depends on this size.
	/// </summary>
	public struct SitEntry
	{
		public byte SegmentType;
		public int ValidBlockVersion;
		public int NodeId;

		public static SitEntry Read(byte[] data, int offset)
		{
			SitEntry instance = new SitEntry();

			instance.SegmentType = data[offset];
			instance.ValidBlockVersion = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, offset + 1));
			instance.NodeId = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, offset + 5));

			return instance;
		}
	}

	/// <summary>
	/// 24 bytes in all (4 + 4 + 4 + 8 + 4), which is why GetRecord reads it from BlockSize − 24.
	/// </summary>
	public struct NodeFooter
	{
		public int NodeIdentifier;
		public int InodeId;
		public int FooterFlags;
		public long FooterCheckpointVersion;
		public int NextNodeId;

		public static NodeFooter Read(byte[] data, int offset)
		{
			NodeFooter instance = new NodeFooter();

			instance.NodeIdentifier = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, offset));
			instance.InodeId = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, offset + 4));
			instance.FooterFlags = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, offset + 8));
			instance.FooterCheckpointVersion = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 12));
			instance.NextNodeId = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, offset + 20));

			return instance;
		}
	}

	/// <summary>
	/// An 11-byte entry: name hash at +0, node id at +4, name length at +8, and a file type byte at
	/// +10 cast directly to Category.
	/// </summary>
	public struct DirectoryEntry
	{
		public uint NameHash;
		public int NodeId;
		public ushort NameLength;
		public Category FileType;

		public static DirectoryEntry Read(byte[] data, int offset)
		{
			DirectoryEntry instance = new DirectoryEntry();

			instance.NameHash = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, offset));
			instance.NodeId = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, offset + 4));
			instance.NameLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, offset + 8));
			instance.FileType = (Category)data[offset + 10];

			return instance;
		}
	}

	public class DirectoryBlock
	{
		/// <summary>
		/// one bit per slot, marking the slots in use
		/// </summary>
		public byte[] SlotBitmap;
		public DirectoryEntry[] Entries;
		public string[] Names;
		public int SlotCount;

		public static DirectoryBlock Parse(byte[] data, int offset)
		{
			return ParseWithSlots(data, offset, 214);
		}

		/// <summary>
		/// Layout from offset: a 27-byte bitmap, 3 skipped bytes, then cx entries of 11 bytes, then
		/// names in 8-byte slots. With 214 slots at offset 0, entries start at 30 and names at
		/// 2384, so slot 5's name begins at 2424. The bitmap's 216 bits cover the 214-slot maximum.
		/// </summary>
		public static DirectoryBlock ParseWithSlots(byte[] data, int offset, int maxcount)
		{
			DirectoryBlock instance = new DirectoryBlock();

			int currentOffset = offset;

			instance.SlotBitmap = new byte[27];
			Array.Copy(data, currentOffset, instance.SlotBitmap, 0, 27);
			currentOffset += 27;
			currentOffset += 3;

			int cx = Math.Min(maxcount, 214);
			instance.SlotCount = cx;

			instance.Entries = new DirectoryEntry[cx];
			int sbeginsix = currentOffset;
			for (int i = 0; i < cx; i++) {
				instance.Entries[i] = DirectoryEntry.Read(data, currentOffset);
				currentOffset += 11;
			}

			instance.Names = new string[cx];
			int dataSectionOffset = sbeginsix + (cx * 11);

			for (int i = 0; i < cx; i++) {
				int byteIndex = i / 8;
				int bitIndex = i % 8;

				// Slots whose bit is clear or whose node id is zero get the NotAvailable text
				// rather than a name.
				if ((instance.SlotBitmap[byteIndex] & (1 << bitIndex)) == 0 ||
					 instance.Entries[i].NodeId == 0) {
					instance.Names[i] = AppResources.Strings.NotAvailable();
					continue;
				}

				int nameLen = instance.Entries[i].NameLength;
				if (nameLen <= 0 || nameLen > 255) {
					instance.Names[i] = AppResources.Strings.NotAvailable();
					continue;
				}

				// A name longer than 8 bytes is read straight on into the following slots' name
				// space. It is decoded as UTF-8 with trailing nulls removed. Lengths outside 1 to
				// 255, or names running past the buffer end, yield NotAvailable.
				int absoluteNameOffset = dataSectionOffset + (i * 8);
				if (absoluteNameOffset + nameLen <= data.Length) {
					byte[] nameBytesRaw = new byte[nameLen];
					Array.Copy(data, absoluteNameOffset, nameBytesRaw, 0, nameLen);
					instance.Names[i] = Encoding.UTF8.GetString(nameBytesRaw).TrimEnd('\0');
				} else {
					instance.Names[i] = AppResources.Strings.NotAvailable();
				}
			}

			return instance;
		}

		/// <summary>
		/// Checks if the slot at the given index is in use
		/// </summary>
		public bool IsSlotUsed(int index)
		{
			if (index < 0 || index >= SlotCount)
				return false;

			int byteIndex = index / 8;
			int bitIndex = index % 8;
			return (SlotBitmap[byteIndex] & (1 << bitIndex)) != 0;
		}
	}
}
