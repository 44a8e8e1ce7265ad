/*
 * Parses a node that follows ObjectHeader's 32-byte header: a record count, an entry count, then
 * that many 40-byte BlockEntry records. WriteFields adds the base fields, then the record count,
 * then six labelled values per entry to an InfoReport.
 */
using App.Core;
using App.Dialogs;
using System;

namespace Views
{
	public class ObjectMapNode : ObjectHeader
	{
		public ObjectMapNode(long address, byte[] data, int offset) : base(address, data, offset)
		{
			int position = offset + 32;
			this.RecordCount = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
			position += 4;
			long count = (long)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
			position += 4;
			// The whole table must fit in data, or the constructor stops here with Entries null
			// and IsLoaded false. With 4096 bytes and offset 0, 101 entries fit (40 + 4040 bytes)
			// but 102 do not. The long arithmetic keeps a large count from overflowing.
			if (count * 40L + (long)position > (long)data.Length)
			{
				return;
			}
			this.Entries = new BlockEntry[count];
			for (int i = 0; i < (int)count; i++)
			{
				this.Entries[i] = new BlockEntry(data, position);
				position += 40;
			}
			this.IsLoaded = true;
		}

		public override void WriteFields(InfoReport report)
		{
			base.WriteFields(report);
			report.AddItem(AppResources.Strings.Fy(), (long)this.RecordCount, true);
			if (this.Entries == null)
			{
				return;
			}
			for (int i = 0; i < this.Entries.Length; i++)
			{
				// Each label joins a prefix, the entry index and a field suffix, so the entries
				// stay distinct in the report.
				report.AddItem(AppResources.Strings.aDq() + i.ToString() + AppResources.Strings.aDR(), (long)this.Entries[i].Address, true);
				report.AddItem(AppResources.Strings.aDq() + i.ToString() + AppResources.Strings.aDr(), (long)this.Entries[i].Length, true);
				report.AddItem(AppResources.Strings.aDq() + i.ToString() + AppResources.Strings.aDS(), (long)this.Entries[i].Count, true);
				report.AddItem(AppResources.Strings.aDq() + i.ToString() + AppResources.Strings.aDs(), (long)this.Entries[i].Version, true);
				report.AddItem(AppResources.Strings.aDq() + i.ToString() + AppResources.Strings.aDT(), this.Entries[i].Type.ToString());
				report.AddItem(AppResources.Strings.aDq() + i.ToString() + AppResources.Strings.aDt(), (long)this.Entries[i].Checksum, true);
			}
		}

		public bool IsLoaded;

		public uint RecordCount;

		public BlockEntry[] Entries;

		// The name under which the APFS scanner reads IsLoaded.
		public bool IsValid => this.IsLoaded;
	}
}
