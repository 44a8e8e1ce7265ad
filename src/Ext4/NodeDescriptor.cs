/*
 * Parses the start of a B-tree node: forward and backward links, kind, height and record count, 12
 * bytes in all. Callers skip 14 bytes to reach the records.
 */
using App.Core;
using FileSystems;
using System;

namespace Ext4;

public class NodeDescriptor
{
    public uint ForwardLink;

    public uint BackwardLink;

    public PartitionTableBase.PartitionKind Kind;

    public byte Height;

    public int RecordCount;

    public NodeDescriptor(byte[] data, int offset)
    {
        int pos = offset;
        ForwardLink = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos));
        pos += 4;
        BackwardLink = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos));
        pos += 4;
        // The kind byte is read as signed, so 0xFF becomes -1 before the enum cast.
        Kind = (PartitionTableBase.PartitionKind)(sbyte)data[pos++];
        Height = data[pos++];
        RecordCount = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
    }
}
