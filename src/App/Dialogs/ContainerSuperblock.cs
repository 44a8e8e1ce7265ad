/*
 * Parses a container superblock from the start of a buffer. Superblock.Read decodes the shared
 * 160-byte header, and the container fields are then read at fixed offsets counted from byte 160.
 * The buffer must hold at least 367 bytes, because the last timestamp starts at 160 + 195 and
 * spans 12 bytes.
 */
using App.Core;
using System;

namespace App.Dialogs
{
	public struct ContainerSuperblock
	{
		public static ContainerSuperblock Read(byte[] data)
		{
			int offset = 0;
			var header = Superblock.Read(data);
			// 160 is where Superblock.Read stops: its last timestamp sits at 148 and is 12 bytes
			// long.
			offset += 160;
			var container = default(ContainerSuperblock);
			container.Header = header;
			// Unsigned 64-bit values are cast to long, so a stored value of 2^63 or more reads
			// back as negative.
			container.ObjectCount = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset));
			container.Generation = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 8));
			container.Epoch = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 16));
			container.ReaperOid = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 24));
			container.FreeBlockCount = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 32));
			container.SpaceManagerOid = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 40));
			container.FileSystemCount = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, offset + 48));
			container.ContainerUuid = RecordKey.Read(data, offset + 52);
			// From 69 on, fields sit at unaligned offsets such as 71 and 127, so this layout is
			// packed byte by byte with no padding between fields.
			container.EncryptionVersion = data[offset + 69];
			container.EncryptionKind = data[offset + 70];
			container.Reserved = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 71));
			// The three 16-byte arrays are new copies, so later changes to data do not reach them.
			container.WrappedKey = new byte[16];
			Array.Copy(data, offset + 79, container.WrappedKey, 0, 16);
			container.Iv = new byte[16];
			Array.Copy(data, offset + 95, container.Iv, 0, 16);
			container.Tag = new byte[16];
			Array.Copy(data, offset + 111, container.Tag, 0, 16);
			container.ReaperTimestamp = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 127));
			container.EphemeralCount = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 135));
			container.OmapOid = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 143));
			container.PolicyOid = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset + 151));
			// Each Timestamp takes 12 bytes, which is why these four reads are 12 apart.
			container.CreatedTime = Timestamp.Read(data, offset + 159);
			container.ModifiedTime = Timestamp.Read(data, offset + 171);
			container.MountedTime = Timestamp.Read(data, offset + 183);
			container.UnmountedTime = Timestamp.Read(data, offset + 195);
			return container;
		}

		public Superblock Header;

		public long ObjectCount;

		public long Generation;

		public long Epoch;

		public long ReaperOid;

		public long FreeBlockCount;

		public long SpaceManagerOid;

		public int FileSystemCount;

		public RecordKey ContainerUuid;

		public byte EncryptionVersion;

		public byte EncryptionKind;

		public long Reserved;

		public byte[] WrappedKey;

		public byte[] Iv;

		public byte[] Tag;

		public long ReaperTimestamp;

		public long EphemeralCount;

		public long OmapOid;

		public long PolicyOid;

		public Timestamp CreatedTime;

		public Timestamp ModifiedTime;

		public Timestamp MountedTime;

		public Timestamp UnmountedTime;
	}
}
