/*
 * Browses a volume of chained blocks that sit after a fixed 66048-byte header. The first 1024
 * blocks are 2048 bytes and the rest are 512. ReadChain follows each block's Index to the next
 * block and joins the bytes after each 12-byte block header. ParseRecords splits that data into
 * records with a hex length prefix, fields separated by byte 254 and a terminator of byte 255. Two
 * synthetic roots are listed: a scan of all small blocks, and a catalog found by the constructor.
 * Their children load lazily through PrepareEntry.
 */
namespace FileSystems;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using App.Core;
using Archive;

public class ArchiveVolume : PartitionScanner
{
    private ProgressHandler progressHandler;

    /// <summary>
    /// A lock-free compare-and-swap loop, so handlers added concurrently are all kept.
    /// </summary>
    public override void SetProgressHandler(ProgressHandler handler)
    {
        ProgressHandler current = progressHandler;
        ProgressHandler previous;
        do
        {
            previous = current;
            ProgressHandler combined = (ProgressHandler)Delegate.Combine((Delegate)previous, (Delegate)handler);
            current = Interlocked.CompareExchange(ref progressHandler, combined, previous);
        }
        while (current != previous);
    }

    private readonly string volumeLabel;
    /// <summary>
    /// Blocks below largeBlockCount are large; blockCount counts only the small blocks after them.
    /// </summary>
    private readonly int blockCount, largeBlockSize = 2048, smallBlockSize = 512, largeBlockCount = 1024;
    private readonly long headerSize = 66048;
    private readonly Node scanRoot;
    private readonly Node catalogRoot;

    public ArchiveVolume(DiskVolume volume, long offset) : base(volume, offset)
    {
        SetPartitionType(ObriRa.PartitionType.PickR83);
        byte[] header = new byte[volume.GetSectorSize()];
        lock (volume)
        {
            volume.SeekTo(offset);
            volume.ReadBytes(header, 0, volume.GetSectorSize());
        }

        // The first sector must contain the resource signature, or the volume is rejected.
        if (CoreHelpers.FindAsciiBytes(header, AppResources.Strings.Xh(), 0, 0) < 0)
        {
            throw new ApplicationException(AppResources.Strings.XI());
        }

        volumeLabel = Encoding.ASCII.GetString(header, 8, 8).Trim();
        SetBlockSize(volume.GetSectorSize());
        // Counts the small blocks that fit after the header and the large blocks. For example, a
        // 10485760-byte volume at start 0 gives (10485760 - 66048 - 2097152) / 512 = 16255.
        blockCount = (int)((volume.GetSize() - base.GetStartOffset() - headerSize - largeBlockCount * largeBlockSize) / smallBlockSize);
        scanRoot = new Node(this);
        scanRoot.entryName = AppResources.Strings.Xi();
        catalogRoot = new Node(this);
        catalogRoot.entryName = AppResources.Strings.XJ();

        // Each small block is read on its own, and the first block holding a FileEntry with the
        // resource tag becomes the catalog's Location. If none matches, Location stays 0.
        lock (volume)
        {
            for (int block = largeBlockCount; block < largeBlockCount + blockCount; block++)
            {
                using MemoryStream stream = new MemoryStream();
                // A block whose header has a nonzero Next or an out-of-range Index yields nothing
                // and is skipped.
                if (ReadChain(stream, block, 1) == 0)
                {
                    continue;
                }

                stream.Seek(0, SeekOrigin.Begin);
                if (ParseRecords(stream, block).Find(node => node is FileEntry && node.Tag == AppResources.Strings.abB()) != null)
                {
                    catalogRoot.Location = block;
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Skips byte 0 and takes Kind from byte 1. Index (byte 2) and Next (byte 6) go through
    /// ToBigEndianUInt32, and Status comes from byte 10.
    /// </summary>
    public class EntryHeader
    {
        public int Kind, Status, Index, Next;

        public EntryHeader(byte[] data, int offset)
        {
            int position = offset + 1;
            Kind = data[position++];
            Index = (int)CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, position));
            position += 4;
            Next = (int)CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, position));
            position += 4;
            Status = data[position];
        }
    }

    /// <summary>
    /// Fields 2 to 6 and 13 give the slot range, owner, group and comment. Any missing field gets a
    /// default, but a non-numeric numeric field makes Convert.ToInt32 throw.
    /// </summary>
    public class FileEntry : Node
    {
        public int StartOffset, Divisor, Weight;
        public string Owner, Group, Comment;

        public FileEntry(ArchiveVolume volume, int block, List<string> fields) : base(volume, block, fields)
        {
            StartOffset = fields.Count > 2 ? Convert.ToInt32(fields[2]) : 0;
            Divisor = fields.Count > 3 ? Convert.ToInt32(fields[3]) : 0;
            Weight = fields.Count > 4 ? Convert.ToInt32(fields[4]) : 0;
            Owner = fields.Count > 5 ? fields[5] : AppResources.Strings.l();
            Group = fields.Count > 6 ? fields[6] : AppResources.Strings.l();
            Comment = fields.Count > 13 ? fields[13] : AppResources.Strings.l();
            // Location becomes StartOffset rather than the block the record came from, though the
            // scan root resets it to that block.
            base.Location = StartOffset;
        }

        /// <summary>
        /// Builds a hash by multiplying by 10 and adding each character code, then adds its
        /// remainder by Divisor to StartOffset. For example, Tag "AB" gives 65*10+66 = 716, and
        /// with Divisor 7 and StartOffset 100 the slot is 102. Divisor 0 would throw, which
        /// WriteDetails avoids.
        /// </summary>
        public int ComputeSlot()
        {
            int hash = 0;
            int length = Tag.Length;
            for (int i = 0; i < length; i++)
            {
                hash = hash * 10 + Tag[i];
            }

            var remainder = hash % Divisor;
            return StartOffset + remainder;
        }
    }

    /// <summary>
    /// Takes owner, group, permissions and checksum from fields 2, 3, 5 and 6.
    /// </summary>
    public class LinkEntry(ArchiveVolume volume, int block, List<string> fields) : Node(volume, block, fields)
    {
        public string Owner = fields.Count > 2 ? fields[2] : AppResources.Strings.l(), Group = fields.Count > 3 ? fields[3] : AppResources.Strings.l(), Permissions = fields.Count > 5 ? fields[5] : AppResources.Strings.l(), Checksum = fields.Count > 6 ? fields[6] : AppResources.Strings.l();
    }

    /// <summary>
    /// Takes owner, group, mode and digest from fields 2, 3, 4 and 8.
    /// </summary>
    public class DirectoryEntry(ArchiveVolume volume, int block, List<string> fields) : Node(volume, block, fields)
    {
        public string Owner = fields.Count > 2 ? fields[2] : AppResources.Strings.l(), Group = fields.Count > 3 ? fields[3] : AppResources.Strings.l(), Mode = fields.Count > 4 ? fields[4] : AppResources.Strings.l(), Digest = fields.Count > 8 ? fields[8] : AppResources.Strings.l();
    }

    /// <summary>
    /// Field 0 is both Tag and the display name, and fields 7, 9 and 10 fill Detail, Note and
    /// Remark.
    /// </summary>
    public class Node : EntryBase
    {
        public int Location;
        public string Tag, Detail, Note, Remark;
        public List<string> Fields = [];

        /// <summary>
        /// Used for the synthetic roots, which start with an empty child list and Location 0.
        /// </summary>
        public Node(ArchiveVolume volume) : base(volume)
        {
            children = [];
        }

        public Node(ArchiveVolume volume, int block, List<string> fields) : base(volume)
        {
            Location = block;
            Fields = fields;
            Tag = fields.Count > 0 ? fields[0] : AppResources.Strings.l();
            Detail = fields.Count > 7 ? fields[7] : AppResources.Strings.l();
            Note = fields.Count > 9 ? fields[9] : AppResources.Strings.l();
            Remark = fields.Count > 10 ? fields[10] : AppResources.Strings.l();
            entryName = Tag;
        }
    }

    public int GetBlockCount()
    {
        return largeBlockCount + blockCount;
    }

    /// <summary>
    /// For example, block 1000 is at start + 66048 + 2048000, and block 1030 is at start + 66048 +
    /// 2097152 + 3072.
    /// </summary>
    public long GetBlockOffset(long block)
    {
        if (block < largeBlockCount)
        {
            return base.GetStartOffset() + headerSize + block * largeBlockSize;
        }

        return base.GetStartOffset() + headerSize + largeBlockCount * largeBlockSize + (block - largeBlockCount) * smallBlockSize;
    }

    public EntryHeader ReadEntryHeader(int block)
    {
        // Only the first 11 of the 32 bytes are decoded by EntryHeader.
        byte[] buffer = new byte[32];

        lock (GetVolume())
        {
            GetVolume().SeekTo(GetBlockOffset(block));
            GetVolume().ReadBytes(buffer, 0, buffer.Length);
        }

        return new EntryHeader(buffer, 0);
    }


    public override long GetLength()
    {
        // Excludes the 66048-byte header. The sum is done in long so large block counts don't
        // overflow int.
        return (long)largeBlockCount * largeBlockSize + (long)blockCount * smallBlockSize;
    }

    public override List<EntryBase> ListEntries()
    {
        return [scanRoot, catalogRoot];
    }

    public override void AddReportFields(InfoReport report)
    {
        base.AddReportFields(report);
        report.AddItem(AppResources.Strings.vI(), volumeLabel);
    }

    public override void WriteDetails(EntryBase entry, InfoReport report)
    {
        Node node = (Node)entry;
        // The slot is shown only for file records with a nonzero Divisor. Every raw field is then
        // listed under a resource prefix plus its index.
        if (node is FileEntry file && file.Divisor != 0)
        {
            report.AddItem(AppResources.Strings.Xj(), file.ComputeSlot(), true);
        }

        for (int i = 0, count = node.Fields.Count; i < count; i++)
        {
            report.AddItem(AppResources.Strings.XK() + i.ToString(), node.Fields[i]);
        }
    }

    public override void PrepareEntry(EntryBase entry)
    {
        var node = (Node)entry;
        if (node.children is { Count: > 0 })
        {
            return;
        }

        LoadChildren(node);
    }

    public override bool IsContainer(EntryBase entry)
    {
        Node node = (Node)entry;
        // Only the two roots and FileEntry records hold children; link, directory and plain
        // records do not.
        return node == scanRoot || node == catalogRoot || node is FileEntry;
    }

    public int GetBlockIndex(EntryBase entry)
    {
        return ((Node)entry).Location;
    }

    /// <summary>
    /// Follows a chain under the volume lock and writes each block's bytes after its 12-byte
    /// header, returning how many blocks were written. For example, block 1100 with Index 1101,
    /// then block 1101 with Index 0, writes two blocks. The visited list ends cycles, and output is
    /// capped at GetLength.
    /// </summary>
    private int ReadChain(Stream output, int block, long maxBlocks = 0)
    {
        byte[] buffer = new byte[GetVolume().GetSectorSize()];
        List<int> visited = new();
        int count = 0;

        lock (GetVolume())
        {
            while (output.Length < GetLength())
            {
                GetVolume().SeekTo(GetBlockOffset(block));
                GetVolume().ReadBytes(buffer, 0, buffer.Length);
                visited.Add(block);
                EntryHeader header = new EntryHeader(buffer, 0);
                // Groups as (count == 0 && Next != 0) || Index < 0, so Next is checked only on the
                // first block.
                if (count == 0 && header.Next != 0 || header.Index < 0)
                {
                    break;
                }

                if (header.Index >= blockCount + largeBlockCount)
                {
                    break;
                }

                count++;
                output.Write(buffer, 12, buffer.Length - 12);
                // An Index that points into the large blocks ends the chain after the current
                // block is written.
                if (header.Index < largeBlockCount || header.Index >= largeBlockCount + blockCount)
                {
                    break;
                }

                block = header.Index;
                if (visited.Contains(block))
                {
                    break;
                }

                // maxBlocks 0 means no limit; 1 reads just the starting block.
                if (maxBlocks > 0 && visited.Count >= maxBlocks)
                {
                    break;
                }
            }
        }

        return count;
    }

    public override void WriteContent(EntryBase entry, Stream output, ulong length)
    {
        Node node = (Node)entry;
        // The block limit is length divided by sector size. For example, 1536 with 512-byte
        // sectors reads at most 3 blocks, and a length below one sector means no limit.
        ReadChain(output, node.Location, (long)length / GetVolume().GetSectorSize());
    }

    public override string GetEntryPath(EntryBase entry)
    {
        return AppResources.Strings.l();
    }

    public override long GetDataOffset(EntryBase entry)
    {
        Node node = (Node)entry;
        return GetBlockOffset(node.Location);
    }

    private void LoadChildren(Node node)
    {
        if (node.children is { Count: > 0 } || !IsContainer(node))
        {
            return;
        }

        // The list is created before reading, so an empty result leaves it empty and a later
        // PrepareEntry call tries again.
        node.children = new List<EntryBase>();
        // Each small block read alone adds at most one child: its first file, link or directory
        // record, with Location reset to that block. That child is named by joining all record
        // names in the block with the resource separator.
        if (node == scanRoot)
        {
            for (int block = largeBlockCount; block < largeBlockCount + blockCount; block++)
            {
                using MemoryStream stream = new MemoryStream();
                if (ReadChain(stream, block, 1) == 0)
                {
                    continue;
                }

                stream.Seek(0, SeekOrigin.Begin);
                List<Node> records = ParseRecords(stream, block);
                Node first = null;
                string name = AppResources.Strings.l();
                foreach (Node record in records)
                {
                    if (record is FileEntry or LinkEntry or DirectoryEntry)
                    {
                        if (first == null)
                        {
                            first = record;
                            first.Location = block;
                            node.children.Add(first);
                        }
                    }

                    if (name.Length > 0)
                    {
                        name += AppResources.Strings.aP();
                    }

                    name += record.entryName;
                }

                if (first == null)
                {
                    continue;
                }

                first.entryName = name;
            }

            return;
        }

        using MemoryStream content = new MemoryStream();
        if (ReadChain(content, node.Location) == 0)
        {
            return;
        }

        content.Seek(0, SeekOrigin.Begin);
        List<Node> children = ParseRecords(content, node.Location);
        foreach (Node child in children)
        {
            node.children.Add(child);
        }
    }

    /// <summary>
    /// Each record begins with 4 ASCII hex digits giving its length, including those digits. For
    /// example, "0010" means 12 more bytes follow.
    /// </summary>
    private List<Node> ParseRecords(Stream input, int block, int maxRecords = 0)
    {
        List<Node> records = new();
        byte[] buffer = new byte[512];
        // Parsing needs more than 4 bytes left, so the last four bytes never start a record.
        while (input.Position < input.Length - 4)
        {
            if (maxRecords > 0 && records.Count >= maxRecords)
            {
                break;
            }

            input.ReadExactly(buffer, 0, 4);
            int value;
            string lengthText = Encoding.ASCII.GetString(buffer, 0, 4);
            // A first byte of 255, non-hex digits or a length over 32767 ends parsing and returns
            // what was read so far.
            if (buffer[0] == 255)
            {
                return records;
            }

            foreach (char c in lengthText)
            {
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f') && (c < 'A' || c > 'F'))
                {
                    return records;
                }
            }

            int recordLength = Convert.ToInt32(lengthText, 16);
            if (recordLength > 32767)
            {
                return records;
            }

            List<string> fields = new();
            int read = 4;
            bool terminated = false;
            System.Text.StringBuilder field = new();
            // Byte 254 closes a field and byte 255 marks the record as complete. Text after the
            // last 254 is dropped, and bytes after the 255 are still consumed up to the length.
            while (read < recordLength && input.Position < input.Length)
            {
                value = input.ReadByte();
                read++;
                if (value == 255)
                {
                    terminated = true;
                }
                else if (value == 254)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                {
                    field.Append((char)value);
                }
            }

            // Only complete records with at least one field are kept. Field 1 chooses the subtype,
            // and a constructor that throws drops just that record.
            if (terminated && fields.Count > 0)
            {
                try
                {
                    Node record = null;
                    string kind = fields.Count > 1 ? fields[1] : AppResources.Strings.l();
                    if (kind == AppResources.Strings.XL() || kind == AppResources.Strings.Xl() || kind == AppResources.Strings.XM() || kind == AppResources.Strings.Xm() || kind == AppResources.Strings.XN() || kind == AppResources.Strings.Xn())
                    {
                        record = new FileEntry(this, block, fields);
                    }
                    else if (kind == AppResources.Strings.XO())
                    {
                        record = new LinkEntry(this, block, fields);
                    }
                    else if (kind == AppResources.Strings.Xo() || kind == AppResources.Strings.ae())
                    {
                        record = new DirectoryEntry(this, block, fields);
                    }
                    else
                    {
                        record = new Node(this, block, fields);
                    }

                    records.Add(record);
                }
                catch
                {
                }
            }
        }

        return records;
    }
}
