/*
 * Decodes an F2FS inode from a node block into the shared FileEntry fields (mode, owner, size,
 * times) and its own fields. It reads the fixed header first and then the address area.
 * InlineFlags bits decide where that area starts and how many addresses it holds, or whether the
 * rest of the block is kept as inline data instead. Timestamps are converted from Unix seconds and
 * nanoseconds.
 */
using App.Core;
using Imaging;
using System;

namespace FileSystems
{
	#region f2fs_inode
	/// <summary>
	/// An inode entry, read from a node block.
	/// </summary>
	public class Inode : FileEntry
	{
		public byte Advise;
		public byte InlineFlags;
		public long BlockCount;
		public int Generation;
		public int XattrNodeId;
		public int CurrentDepth;
		public int Flags;
		public int ExtraAttributeSize;

		public int[] DirectBlockAddresses;
		public int[] IndirectBlockAddresses;

		public byte[] InlineData;

		public bool HasInlineData()
		{
			return (InlineFlags & 2) != 0;
		}

		/// <summary>
		/// Declared with new, so it only runs through an Inode-typed reference. It tests the same
		/// bit as HasInlineData.
		/// </summary>
		public new bool IsDirectory()
		{
			return (InlineFlags & 2) != 0;
		}

		/// <summary>
		/// Creates an Inode instance with all values read from an inode at the given position.
		/// </summary>
		public static Inode Read(long fileNodeId, byte[] data, int offset)
		{
			var partEnt = new Inode();
			partEnt.InodeNumber = fileNodeId;
			int currentOffset = offset;

			partEnt.Mode = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, currentOffset));
			currentOffset += 2;

			partEnt.Advise = data[currentOffset];
			currentOffset += 1;
			partEnt.InlineFlags = data[currentOffset];
			currentOffset += 1;
			partEnt.OwnerId = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			partEnt.GroupId = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			partEnt.LinkCount = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			partEnt.FileSize = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, currentOffset));
			currentOffset += 8;
			partEnt.BlockCount = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, currentOffset));
			currentOffset += 8;

			long accessSeconds = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, currentOffset));
			currentOffset += 8;
			long changeSeconds = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, currentOffset));
			currentOffset += 8;
			long modifySeconds = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, currentOffset));
			currentOffset += 8;

			int accessSubsec = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			int changeSubsec = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			int modifySubsec = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;

			partEnt.AccessTime = UnixSecondsToDateTime(accessSeconds, accessSubsec);
			partEnt.ChangeTime = UnixSecondsToDateTime(changeSeconds, changeSubsec);
			partEnt.ModifyTime = UnixSecondsToDateTime(modifySeconds, modifySubsec);

			partEnt.Generation = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			partEnt.XattrNodeId = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			partEnt.CurrentDepth = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			partEnt.Flags = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;

			// The 2-byte extra attribute size at offset 84 is read only when bit 16 is set; the
			// following 2 bytes are skipped.
			if ((partEnt.InlineFlags & 16) != 0)
			{
				partEnt.ExtraAttributeSize = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, currentOffset));
				currentOffset += 2;
				currentOffset += 2;
			}
			else
			{
				partEnt.ExtraAttributeSize = 0;
			}

			// The address area always restarts at offset 100 from the inode, regardless of how
			// many header bytes were consumed.
			currentOffset = offset + 100;
			int addressCount = 923;
			if ((partEnt.InlineFlags & 32) != 0)
			{
				addressCount -= 50;
			}
			if ((partEnt.InlineFlags & 16) != 0 && partEnt.ExtraAttributeSize > 0)
			{
				addressCount -= partEnt.ExtraAttributeSize - 50;
			}
			// Bits 1 or 2 move the start to offset 360 and remove 65 slots. With bit 2 alone, 858
			// addresses are read from offset 360.
			if ((partEnt.InlineFlags & 1) != 0 || (partEnt.InlineFlags & 2) != 0)
			{
				currentOffset = offset + 360;
				addressCount -= 65;
			}

			// Inline content skips 4 bytes and copies everything up to the end of data. For a
			// 4096-byte block read at offset 0, that is 3732 bytes.
			if (partEnt.HasInlineData() && partEnt.BlockCount < 2L)
			{
				currentOffset += 4;
				partEnt.InlineData = new byte[data.Length - currentOffset];
				Array.Copy(data, currentOffset, partEnt.InlineData, 0, partEnt.InlineData.Length);
			}
			else
			{
				partEnt.DirectBlockAddresses = new int[addressCount];
				// Stops at the end of the buffer, leaving any unread slots at zero. For example,
				// 923 addresses from offset 100 end at 3792, and the 5 indirect addresses follow
				// up to 3812.
				for (int i = 0; i < addressCount && currentOffset + 4 <= data.Length; currentOffset += 4, i++)
				{
					partEnt.DirectBlockAddresses[i] = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
				}
				partEnt.IndirectBlockAddresses = new int[5];
				for (int i = 0; i < 5 && currentOffset + 4 <= data.Length; currentOffset += 4, i++)
				{
					partEnt.IndirectBlockAddresses[i] = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
				}
			}

			return partEnt;
		}

		/// <summary>
		/// A tick is 100 ns, so the subsecond part is divided by 100; for example, 999999999 ns
		/// adds 9999999 ticks. Out-of-range values fall back to the Unix epoch instead of throwing.
		/// </summary>
		public static DateTime UnixSecondsToDateTime(long seconds, int nanoseconds)
		{
			DateTime result;
			try {
				DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
				result = epoch.AddSeconds(seconds);
				result = result.AddTicks(nanoseconds / 100);
			} catch {
				result = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			}
			return result;
		}
	}
	#endregion
}
