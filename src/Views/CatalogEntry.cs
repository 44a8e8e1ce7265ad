/*
 * Catalog record base shared by files and folders; only FolderEntry fills in the layout and
 * position.
 */
using App.Core;
using Ext4;
using FileSystems;

namespace Views;

public class CatalogEntry : PartitionTableBase.PartitionEntry
{
    public ItemLayout Layout;

    public ItemPosition Position;

    public CatalogEntry(PartitionScanner owner)
        : base(owner)
    {
    }
}
