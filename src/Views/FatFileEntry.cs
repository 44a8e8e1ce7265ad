using System;
using App.Core;
using Archive;

namespace Views
{
	public class FatFileEntry : EntryBase
	{
		public int Index;

		/// <summary>
		/// Kept separate from Index; the shown code sets neither.
		/// </summary>
		public long Length;
		public bool IsSelected;
		public global::Ext4.Mode Attributes = global::Ext4.Mode.Full;

		public FatFileEntry(PartitionScanner scanner) : base(scanner)
		{
		}
	}
}
