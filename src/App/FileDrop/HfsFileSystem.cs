/*
 * Reads a big-endian volume header 1024 bytes into the partition, then walks the catalog B-tree
 * through NodeCache to list folder and file records and to copy file contents. The constructor
 * must keep its order: the header supplies the block size and data offset that NodeCache needs to
 * find the catalog, and the root listing needs both. Children are found by parent ID: LoadChildren
 * starts at the root node each time, and CollectChildren descends index nodes and gathers matching
 * leaf records. Volume seeks and reads happen under a lock on the volume object, the same lock
 * NodeCache takes.
 */
using App.Core;
using Archive;
using Ext4;
using FileRecords;
using FileSystems;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Views;
using Strings = AppResources.Strings;

namespace App.FileDrop;

public class HfsFileSystem : PartitionTableBase
{
    public VolumeHeader Header;

    public NodeCache Nodes;

    private PartitionScanner.ProgressHandler progressHandler;

    /// <summary>
    /// Appends a handler without a lock. The combined delegate is swapped in only if the field
    /// still holds the value it was built from. If another thread changed the field meanwhile, the
    /// loop rebuilds from the newer value and retries.
    /// </summary>
    public override void SetProgressHandler(PartitionScanner.ProgressHandler handler)
    {
        PartitionScanner.ProgressHandler current = progressHandler;
        PartitionScanner.ProgressHandler previous;
        do
        {
            previous = current;
            PartitionScanner.ProgressHandler combined = (PartitionScanner.ProgressHandler)Delegate.Combine(previous, handler);
            current = Interlocked.CompareExchange(ref progressHandler, combined, previous);
        }
        while ((object)current != (object)previous);
    }

    public HfsFileSystem(DiskVolume volume, long offset)
        : base(volume, offset)
    {
        SetPartitionType(ObriRa.PartitionType.HFS);
        byte[] buffer = new byte[512];
        // The header sits 1024 bytes past the partition start. The 512 here is also passed as the
        // sector size that scales DataOffset.
        volume.SeekTo(base.GetStartOffset() + 1024L);
        volume.ReadBytes(buffer, 0, 512);
        Header = new VolumeHeader(buffer, 0, 512);
        Label = Header.VolumeName;
        SetBlockSize((int)Header.BlockSize);
        // NodeCache reads Header.CatalogFork and calls GetBlockOffset, so Header and the block
        // size must be set before this line.
        Nodes = new NodeCache(volume, this);
        BTreeNode root = Nodes.GetNode((int)Nodes.Header.RootNode);
        // Collects the records keyed under parent ID 1 into Entries; the first of them then names
        // the volume.
        CollectChildren(1u, Entries, root, 0);
        if (Entries.Count > 0)
        {
            Label = Entries[0].entryName;
        }
        // With a single top-level entry, its own children replace the list, so the top level shows
        // that folder's contents. If loading throws or the folder is empty, Entries keeps the
        // single entry.
        if (Entries.Count == 1)
        {
            try
            {
                LoadChildren((CatalogEntry)Entries[0]);
                if (Entries[0].children != null && Entries[0].children.Count > 0)
                {
                    Entries = Entries[0].children;
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Returns the byte offset, relative to the partition start, of a volume embedded in this one.
    /// It returns 0 when the embedded signature is not one of the two accepted values. Example:
    /// embedded start block 10, BlockSize 4096 and DataOffset 2560 give 40960 + 2560 = 43520.
    /// </summary>
    public long GetEmbeddedVolumeOffset()
    {
        if (!Header.IsValid())
        {
            return 0L;
        }
        return Header.GetAllocationSize() + Header.DataOffset;
    }

    public override void PrepareEntry(EntryBase entry)
    {
        LoadChildren((CatalogEntry)entry);
    }

    /// <summary>
    /// B-tree nodes are exposed as the partition list: the count is the header's total node count,
    /// and GetPartition(index) returns node index through the cache.
    /// </summary>
    public override int GetPartitionCount()
    {
        return Nodes.Header.TotalNodes;
    }

    public override PartitionInfoBase GetPartition(int index)
    {
        return Nodes.GetNode(index);
    }

    /// <summary>
    /// Replaces entry.children with a fresh list on every call. The search starts at the root and
    /// uses the entry's StartOffset as the parent ID; for folders that field holds the folder's own
    /// ID.
    /// </summary>
    public void LoadChildren(CatalogEntry entry)
    {
        BTreeNode root = Nodes.GetNode((int)Nodes.Header.RootNode);
        entry.children = new List<EntryBase>();
        CollectChildren(entry.StartOffset, entry.children, root, 0);
    }

    /// <summary>
    /// Depth above 64 stops the recursion, guarding against node loops. Nodes of kind Primary or
    /// Extended carry no records, since BTreeNode leaves them empty, and end the walk.
    /// </summary>
    private void CollectChildren(uint parentId, List<EntryBase> children, BTreeNode node, int depth)
    {
        if (depth > 64 || node.Descriptor.Kind == PartitionKind.Primary || node.Descriptor.Kind == PartitionKind.Extended)
        {
            return;
        }
        // Kind None is an index node. Every record whose key parent ID is at or below parentId is
        // followed, not only the last one, so matching leaf records spread over several subtrees
        // are all found. Example: keys 1, 5 and 9 with parentId 5 descend into the first two
        // children. Child numbers at or past TotalNodes are skipped.
        if (node.Descriptor.Kind == PartitionKind.None)
        {
            for (int i = 0; i < node.Extents.Length; i++)
            {
                if (node.Extents[i] != null && node.Extents[i].StartLba <= parentId && node.Extents[i].EndLba < (uint)Nodes.Header.TotalNodes)
                {
                    BTreeNode child = Nodes.GetNode((int)node.Extents[i].EndLba);
                    CollectChildren(parentId, children, child, depth + 1);
                }
            }
            return;
        }
        // Leaf records are sorted by parent ID, so the scan stops at the first larger key. Folder
        // records (RightChild) win over file records (LeftChild). Thread records have neither and
        // add nothing, and null slots come from record offsets BTreeNode rejected.
        foreach (PartitionNode record in node.Extents)
        {
            if (record == null)
            {
                continue;
            }
            if (record.StartLba > parentId)
            {
                break;
            }
            if (record.StartLba == parentId)
            {
                if (record.RightChild != null)
                {
                    children.Add(record.RightChild);
                }
                else if (record.LeftChild != null)
                {
                    children.Add(record.LeftChild);
                }
            }
        }
    }

    /// <summary>
    /// The length is the active fork's allocated bytes, capped by the file size and by maxLength
    /// when that is nonzero. Example: extents of 3 and 2 blocks of 512 bytes give 2560, which is
    /// cut to a file size of 2000. The first extent then copies 1536 bytes, the second copies the
    /// remaining 464, and the loop stops.
    /// </summary>
    public override void WriteContent(EntryBase entry, Stream output, ulong maxLength)
    {
        FileEntry file = (FileEntry)entry;
        ForkData fork = file.GetActiveFork();
        long remaining = 0L;
        for (int i = 0; i < fork.Extents.Length; i++)
        {
            if (fork.Extents[i].BlockCount > 0)
            {
                remaining += fork.Extents[i].BlockCount * Header.BlockSize;
            }
        }
        if (remaining > file.fileSize)
        {
            remaining = file.fileSize;
        }
        if (maxLength > 0 && remaining > (long)maxLength)
        {
            remaining = (long)maxLength;
        }
        // The seek and the copy must not interleave with other readers of the volume, so both run
        // under the volume lock.
        lock (GetVolume())
        {
            for (int l = 0; l < fork.Extents.Length; l++)
            {
                long position = GetBlockOffset(fork.Extents[l].StartBlock);
                GetVolume().SeekTo(position);
                long chunk = fork.Extents[l].BlockCount * Header.BlockSize;
                if (chunk > remaining)
                {
                    chunk = remaining;
                }
                GetVolume().CopyTo2(output, chunk);
                remaining -= chunk;
                if (remaining <= 0)
                {
                    break;
                }
            }
        }
        output.Flush();
    }

    /// <summary>
    /// Gives the absolute byte offset of the active fork's first extent, or 0 for anything that is
    /// not a file.
    /// </summary>
    public override long GetDataOffset(EntryBase entry)
    {
        if (!(entry is FileEntry))
        {
            return 0L;
        }
        ForkData fork = ((FileEntry)entry).GetActiveFork();
        if (fork.Extents.Length == 0)
        {
            return 0L;
        }
        return GetBlockOffset(fork.Extents[0].StartBlock);
    }

    /// <summary>
    /// Volume size in bytes: block size times block count.
    /// </summary>
    public override long GetLength()
    {
        return Header.BlockSize * Header.BlockCount;
    }

    public override bool IsContainer(EntryBase entry)
    {
        return entry is FolderEntry;
    }

    public override void AddReportFields(InfoReport report)
    {
        base.AddReportFields(report);
        Header.WriteFields(report);
        // B-tree header fields follow only when the node cache exists.
        Nodes?.Header.WriteFields(report);
    }

    /// <summary>
    /// FolderEntry sets Layout and Position while FileEntry leaves them null, so the bracketed
    /// layout and position rows appear only for folders. The Attributes value is shown through the
    /// Mac-epoch date conversion.
    /// </summary>
    public override void WriteDetails(EntryBase entry, InfoReport report)
    {
        CatalogEntry item = (CatalogEntry)entry;
        report.AddItem(Strings.fo(), item.creationTime.ToString());
        report.AddItem(Strings.fP(), item.lastModifiedTime.ToString());
        report.AddItem(Strings.wa(), item.lastAccessTime.ToString());
        report.AddItem(Strings.fp(), CoreHelpers.FromMacEpochSeconds(item.Attributes).ToString());
        report.AddItem(Strings.Yr(), item.StartOffset, true);
        if (item.Layout != null)
        {
            report.AddItem(Strings.abT(), Strings.abt() + item.Layout.Offset.Low.ToString() + Strings.aP() + item.Layout.Offset.High.ToString() + Strings.ag());
            report.AddItem(Strings.abU(), Strings.abt() + item.Layout.Bounds.Head.ToString() + Strings.aP() + item.Layout.Bounds.Sector.ToString() + Strings.abu() + item.Layout.Bounds.Cylinder.ToString() + Strings.aP() + item.Layout.Bounds.Extra.ToString() + Strings.ag());
            report.AddItem(Strings.abV(), item.Layout.Index, true);
        }
        if (item.Position != null)
        {
            report.AddItem(Strings.abv(), item.Position.Index, true);
            report.AddItem(Strings.abW(), item.Position.Size, true);
            report.AddItem(Strings.abT(), Strings.abt() + item.Position.Offset.Low.ToString() + Strings.aP() + item.Position.Offset.High.ToString() + Strings.ag());
        }
    }

    /// <summary>
    /// Absolute byte offset of an allocation block: partition start plus DataOffset plus block
    /// times block size. Example: start 0, DataOffset 2560 and 4096-byte blocks put block 3 at 2560
    /// + 12288 = 14848.
    /// </summary>
    public long GetBlockOffset(long block)
    {
        return base.GetStartOffset() + Header.DataOffset + block * Header.BlockSize;
    }
}
