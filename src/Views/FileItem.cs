using App.Dialogs;
using System.Collections.Generic;

namespace Views
{
	/// <summary>
	/// One listed file system item; Extents starts empty so callers can add to it without a null
	/// check.
	/// </summary>
	internal class FileItem : Archive.EntryBase
	{
		public ulong ObjectId;

		public ulong ParentId;

		public ObriRa.FileSystem.Apfs.ItemType Kind;

		public List<Extent> Extents = new List<Extent>();

		public ulong InternalFlags;

		// The names under which the APFS scanner sets and reads ObjectId and the times.
		public ulong Id { get => ObjectId; set => ObjectId = value; }

		public System.DateTime Created { get => creationTime; set => creationTime = value; }

		public System.DateTime Modified { get => lastModifiedTime; set => lastModifiedTime = value; }

		public System.DateTime Accessed { get => lastAccessTime; set => lastAccessTime = value; }
	}
}
