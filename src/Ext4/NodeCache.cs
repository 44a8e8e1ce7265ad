/*
 * Reads the catalog B-tree's header node and serves nodes by number, keeping parsed nodes in a
 * list ordered from least to most recently used. Node numbers become byte offsets through the
 * catalog fork's three extents. Reads share one buffer sized to a node and a lock on the volume
 * that HfsFileSystem also takes.
 */
using App.Core;
using App.FileDrop;
using System;
using System.Collections.Generic;
using Views;

namespace Ext4;

public class NodeCache
{
    private readonly HfsFileSystem fileSystem;

    private readonly ForkData catalogFork;

    private byte[] buffer;

    public BTreeHeader Header;

    private List<BTreeNode> nodes = new List<BTreeNode>();

    /// <summary>
    /// Node 0, at the start of the catalog's first extent, holds the header. The code reads 4096
    /// bytes, skips the 14-byte descriptor and parses the header, then resizes the buffer to one
    /// node for GetNode.
    /// </summary>
    public NodeCache(DiskVolume volume, HfsFileSystem owner)
    {
        fileSystem = owner;
        catalogFork = owner.Header.CatalogFork;
        volume.SeekTo(owner.GetBlockOffset(catalogFork.Extents[0].StartBlock));
        buffer = new byte[4096];
        volume.ReadBytes(buffer, 0, buffer.Length);
        int pos = 0;
        new NodeDescriptor(buffer, pos);
        pos += 14;
        Header = new BTreeHeader(buffer, pos);
        buffer = new byte[Header.NodeSize];
    }

    public BTreeNode GetNode(int nodeId)
    {
        NodeIdFilter filter = new NodeIdFilter();
        filter.NodeId = nodeId;
        BTreeNode node = nodes.Find(new Predicate<BTreeNode>(filter.Matches));
        if (node != null)
        {
            nodes.Remove(node);
            nodes.Add(node);
            return node;
        }
        lock (fileSystem.GetVolume())
        {
            long position = -1L;
            // A node's byte offset in the catalog file is mapped onto the extents in turn.
            // Example: node 5 of size 512 is byte 2560. With a 2048-byte first extent that is byte
            // 512 of the second extent. If no extent reaches it, the node cannot be read.
            long remaining = (long)filter.NodeId * Header.NodeSize;
            long extentLength = 0L;
            Extent[] extents = catalogFork.Extents;
            foreach (Extent extent in extents)
            {
                extentLength = extent.BlockCount * fileSystem.Header.BlockSize;
                if (extentLength > remaining)
                {
                    position = fileSystem.GetBlockOffset(extent.StartBlock) + remaining;
                    break;
                }
                remaining -= extentLength;
            }
            if (position < 0L)
            {
                throw new InvalidOperationException("Catalog node " + filter.NodeId + " lies outside the catalog fork extents.");
            }
            fileSystem.GetVolume().SeekTo(position);
            fileSystem.GetVolume().ReadBytes(buffer, 0, Header.NodeSize);
        }
        // The node is parsed from the shared buffer right after the read. Past 65535 cached nodes,
        // the first entry, which is the least recently used, is evicted.
        node = new BTreeNode(fileSystem, filter.NodeId, buffer, 0, Header.NodeSize);
        nodes.Add(node);
        if (nodes.Count > 65535)
        {
            nodes.RemoveAt(0);
        }
        return node;
    }

    /// <summary>
    /// Holds a node number so List.Find can match cached nodes against it.
    /// </summary>
    private sealed class NodeIdFilter
    {
        public int NodeId;

        internal bool Matches(BTreeNode node)
        {
            return node.NodeId == NodeId;
        }
    }
}
