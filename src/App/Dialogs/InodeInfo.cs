using System;

namespace App.Dialogs
{
	/// <summary>
	/// Inode attributes with times already converted to DateTime.
	/// </summary>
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
	}
}
