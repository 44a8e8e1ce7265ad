/*
 * Holds one inode's attributes as plain public fields and does no parsing of its own. The
 * properties at the end give several fields a second name that reads and writes the same storage.
 */
using System;

namespace App.Dialogs
{
	internal class InodeInfo
	{
		public ulong Oid;

		public ulong ParentOid;

		public ulong PrivateId;

		public long Size;

		public uint Mode;

		public uint Uid;

		public uint Gid;

		public ulong LinkCount;

		public ulong DataId;

		public uint Flags1;

		public uint Flags2;

		public ushort Reserved;

		public ulong DeviceId;

		public DateTime CreatedAt;

		public DateTime ModifiedAt;

		public DateTime ChangedAt;

		public DateTime AccessedAt;

		public ulong InternalFlags;

		public uint ProtectionClass;

		public uint WriteGeneration;

		public uint BsdFlags;

		public ulong UncompressedSize;

		// The names under which the APFS scanner sets and reads these fields.
		public DateTime Created { get => CreatedAt; set => CreatedAt = value; }

		public DateTime Modified { get => ModifiedAt; set => ModifiedAt = value; }

		public DateTime Changed { get => ChangedAt; set => ChangedAt = value; }

		public DateTime Accessed { get => AccessedAt; set => AccessedAt = value; }

		/// <summary>
		/// ChildCount has no field of its own: it stores into LinkCount, so setting either name
		/// overwrites the other.
		/// </summary>
		public ulong ChildCount { get => LinkCount; set => LinkCount = value; }

		public uint Owner { get => Uid; set => Uid = value; }

		public uint Group { get => Gid; set => Gid = value; }
	}
}
