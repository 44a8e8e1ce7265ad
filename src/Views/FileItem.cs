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

		public ulong Size;

		public List<Extent> Extents = new List<Extent>();
	}
}
