/*
 * Parses one catalog B-tree node: the 14-byte descriptor, then each record found through the
 * offset table at the end of the node. Records in index nodes (kind None) are parsed as child
 * pointers and all others as leaf records.
 */
using App.Core;
using Ext4;
using FileSystems;
using System;

namespace Views;

public class BTreeNode : PartitionTableBase.PartitionInfoBase
{
    public int NodeId;

    public NodeDescriptor Descriptor;

    public BTreeNode(PartitionScanner owner, int nodeId, byte[] data, int offset, int nodeSize)
    {
        NodeId = nodeId;
        int pos = offset;
        Descriptor = new NodeDescriptor(data, pos);
        pos += 14;
        if (Descriptor.Kind == PartitionTableBase.PartitionKind.Primary || Descriptor.Kind == PartitionTableBase.PartitionKind.Extended)
        {
            Extents = Array.Empty<PartitionTableBase.PartitionNode>();
            return;
        }
        // Each record needs a 2-byte table slot; a count above nodeSize / 6 leaves the node empty.
        // For example, 512-byte nodes allow at most 85 records.
        if (Descriptor.RecordCount * 6 > nodeSize)
        {
            Extents = Array.Empty<PartitionTableBase.PartitionNode>();
            return;
        }
        Extents = new PartitionTableBase.PartitionNode[Descriptor.RecordCount];
        for (int j = 0; j < Descriptor.RecordCount; j++)
        {
            // Record j's offset is stored backwards from the node end: in a 512-byte node, record
            // 0's sits at bytes 510-511 and record 1's at 508-509. Offsets inside the descriptor
            // or past the node leave a null slot.
            int recordOffset = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, offset + nodeSize - (j + 1) * 2));
            if (recordOffset >= 14 && recordOffset < nodeSize)
            {
                Extents[j] = new BTreeRecord(owner, nodeId, data, offset + recordOffset, Descriptor.Kind == PartitionTableBase.PartitionKind.None);
            }
        }
    }

    public override PartitionTableBase.PartitionKind GetKind()
    {
        return Descriptor.Kind;
    }
}
