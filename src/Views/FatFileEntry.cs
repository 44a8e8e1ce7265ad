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
		/// <summary>Set from the stream extension's flags (both low bits): the data has no FAT chain.</summary>
		public bool buf;
		public global::Ext4.Mode Attributes = global::Ext4.Mode.Full;

		public FatFileEntry(PartitionScanner scanner) : base(scanner)
		{
		}
	}
}
