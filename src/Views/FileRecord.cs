/*
 * Builds a view record for one node by fetching it from the scanner cast to UnixFileSystemBase,
 * and exposes inherited entry fields under view-facing property names.
 */
namespace Views;

using System;
using App.Core;
using FileSystems;

public class FileRecord : App.FileDrop.DescribedEntry {
    public int Index;
    public Imaging.Category Meta;
    public DateTime DateChanged;

    /// <summary>The record of node nodeId, read through the scanner; null where it has none.</summary>
    public FileRecord(PartitionScanner scanner, long nodeId) : base(scanner, ((UnixFileSystemBase)scanner).GetRecord(nodeId)) {
        // Index matches nodeId only while the id fits in an int.
        Index = (int)nodeId;
    }

    /// <summary>
    /// These properties read and write the inherited fields directly, so both names see every
    /// change.
    /// </summary>
    public string RootName { get => entryName; set => entryName = value; }
    public long FileSize { get => fileSize; set => fileSize = value; }
    public DateTime DateModified { get => lastModifiedTime; set => lastModifiedTime = value; }
    public DateTime DateAccessed { get => lastAccessTime; set => lastAccessTime = value; }
}
