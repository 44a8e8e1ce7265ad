/*
 * Abstract base for partition-table scanners. Subclasses supply the partition count and a
 * PartitionInfoBase for each index, and the base hands out a protected entry list. Nested types
 * hold per-partition data: extents as PartitionNode arrays with start and end LBAs and two child
 * entries, label records, a kind enum, and two small structs of short fields.
 */
using System.Collections.Generic;
using App.Core;
using Archive;
using AppResources;

namespace FileSystems
{
    public abstract class PartitionTableBase : PartitionScanner
    {
        public abstract class PartitionInfoBase
        {
            public PartitionNode[] Extents;

            public abstract PartitionKind GetKind();

            protected PartitionInfoBase()
            {
            }
        }

        public class PartitionEntry : EntryBase
        {
            public int Number;

            public uint StartOffset;

            public long Length;

            public int Kind;

            public uint Attributes;

            protected int Status;

            public PartitionEntry(PartitionScanner scanner)
                : base(scanner)
            {
            }
        }

        public class PartitionNode
        {
            public uint StartLba;

            public uint EndLba;

            public PartitionEntry LeftChild;

            public PartitionEntry RightChild;

            public LabelInfo Label;

            public string Title = Strings.l();
        }

        public class LabelInfo
        {
            public uint Id;

            public string Text;
        }

        public enum PartitionKind : int
        {
            /// <summary>
            /// Unknown is -1, so it stays distinct from None (0) and from the two kinds that name a
            /// partition type.
            /// </summary>
            Unknown = -1,
            None = 0,
            Primary = 1,
            Extended = 2
        }

        public struct Geometry2
        {
            public short Head;

            public short Sector;

            public short Cylinder;

            public short Extra;
        }

        public struct Pair
        {
            public short Low;

            public short High;
        }

        /// <summary>
        /// This is the list that ListEntries hands out. The base never adds to it, so whatever a
        /// subclass puts here is what gets listed.
        /// </summary>
        protected List<EntryBase> Entries = new List<EntryBase>();

        public abstract int GetPartitionCount();

        public abstract PartitionInfoBase GetPartition(int treeNumber);

        protected PartitionTableBase(DiskVolume volume, long offset)
            : base(volume, offset)
        {
        }

        /// <summary>
        /// Returns the field itself, not a copy, so a caller that changes the returned list changes
        /// what the scanner lists.
        /// </summary>
        public override List<EntryBase> ListEntries()
        {
            return Entries;
        }

        /// <summary>
        /// The path is read straight from the entry's fullPath field. No lookup through the table
        /// takes place.
        /// </summary>
        public override string GetEntryPath(EntryBase entry)
        {
            return entry.fullPath;
        }
    }
}
