/*
 * Parses the B-tree header record that follows the 14-byte node descriptor of the catalog's first
 * node, and lists its fields in a report. NodeCache uses NodeSize to size node reads and
 * TotalNodes to bound node numbers. HfsFileSystem starts every catalog walk at RootNode.
 */
using App.Core;
using System;
using Strings = AppResources.Strings;

namespace Ext4;

public class BTreeHeader
{
    public uint RootNode;

    public int NodeSize;

    public int TotalNodes;

    private int depth;

    private uint leafRecords;

    private uint firstLeafNode;

    private uint lastLeafNode;

    private int maxKeyLength;

    private long freeNodes;

    /// <summary>
    /// Fields are big-endian and contiguous, 30 bytes in all: depth, root, leaf record count, first
    /// and last leaf, node size, maximum key length, total nodes and free nodes.
    /// </summary>
    public BTreeHeader(byte[] data, int offset)
    {
        int pos = offset;
        depth = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
        RootNode = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos));
        pos += 4;
        leafRecords = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos));
        pos += 4;
        firstLeafNode = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos));
        pos += 4;
        lastLeafNode = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos));
        pos += 4;
        NodeSize = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
        maxKeyLength = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
        TotalNodes = (int)CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos));
        pos += 4;
        // A count with the top bit set turns negative in the int cast. Clamping to 0 keeps the
        // node-number bound checks and the partition count from going negative.
        if (TotalNodes < 0)
        {
            TotalNodes = 0;
        }
        freeNodes = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos));
        pos += 4;
    }

    public void WriteFields(InfoReport report)
    {
        report.AddItem(Strings.fV(), depth, true);
        report.AddItem(Strings.fv(), RootNode, true);
        report.AddItem(Strings.fW(), leafRecords, true);
        report.AddItem(Strings.fw(), firstLeafNode, true);
        report.AddItem(Strings.fX(), lastLeafNode, true);
        report.AddItem(Strings.fx(), NodeSize, true);
        report.AddItem(Strings.fY(), maxKeyLength, true);
        report.AddItem(Strings.fy(), TotalNodes, true);
        report.AddItem(Strings.fZ(), freeNodes, true);
    }
}
