/*
 * Entry built from a PartitionScanner through EntryBase, holding a size, a kind byte, a name and a
 * list of record headers.
 */
using System.Collections.Generic;
using App.Core;
using App.Dialogs;
using Archive;

namespace Views
{
    public class ArchiveEntry : EntryBase
    {
        public long Size;
        public byte Kind;
        public string Name;
        public List<RecordHeader> Parts;
        public ArchiveEntry(PartitionScanner t) : base(t)
        {
        }
    }
}
