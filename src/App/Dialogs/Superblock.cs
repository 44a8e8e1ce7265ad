/*
 * Decodes the 160-byte object header that opens a superblock buffer, reading each field at a fixed
 * offset from 0 through CoreHelpers' little-endian conversion. ContainerSuperblock.Read calls this
 * first and begins its own fields at byte 160, so this layout fixes where that one starts.
 */
using App.Core;
using System;

namespace App.Dialogs
{
	public struct Superblock
	{
		public static Superblock Read(byte[] data)
		{
			int offset = 0;
			var superblock = default(Superblock);
			superblock.Checksum = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset));
			superblock.ObjectId = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 8));
			superblock.TransactionId = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 16));
			superblock.NextObjectId = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 24));
			superblock.CheckpointStart = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 32));
			// The 32-bit fields are cast from uint to int, so a stored value above int.MaxValue
			// reads back as negative.
			superblock.BlockSize = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, offset + 40));
			superblock.MaxVolumeCount = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, offset + 44));
			superblock.CheckpointAreaBlocks = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, offset + 48));
			superblock.Flags = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, offset + 52));
			superblock.ReaperId = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 56));
			superblock.SpaceManagerId = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 64));
			superblock.OmapId = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 72));
			// The four 64-bit values at bytes 80 to 111 go into a new array on each call.
			superblock.ReservedIds = new long[]
			{
				(long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 80)),
				(long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 88)),
				(long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 96)),
				(long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 104))
			};
			// Four 12-byte timestamps at 112, 124, 136 and 148 end the header at 160, so data
			// needs at least 160 bytes.
			superblock.CreatedTime = Timestamp.Read(data, offset + 112);
			superblock.ModifiedTime = Timestamp.Read(data, offset + 124);
			superblock.MountTime = Timestamp.Read(data, offset + 136);
			superblock.UnmountTime = Timestamp.Read(data, offset + 148);
			return superblock;
		}

		public readonly bool IsEphemeral()
		{
			// Tests bit 15 alone: Flags 0x8001 returns true and 0x7FFF returns false.
			return (this.Flags & 32768) != 0;
		}

		public long Checksum;

		public long ObjectId;

		public long TransactionId;

		public long NextObjectId;

		public long CheckpointStart;

		public int BlockSize;

		public int MaxVolumeCount;

		public int CheckpointAreaBlocks;

		public int Flags;

		public long ReaperId;

		public long SpaceManagerId;

		public long OmapId;

		public long[] ReservedIds;

		public Timestamp CreatedTime;

		public Timestamp ModifiedTime;

		public Timestamp MountTime;

		public Timestamp UnmountTime;
	}
}
