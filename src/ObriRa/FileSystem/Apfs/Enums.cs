/*
 * Declares APFS block types and directory item types as int enums.
 */
namespace ObriRa.FileSystem.Apfs;

/// <summary>
/// The values are not contiguous: 4 and 21 through 254 have no name.
/// </summary>
public enum BlockType : int {
    Invalid=0, ContainerSuperblock=1, BTree=2, BTreeNode=3, SpaceManager=5, SpaceManagerCAB=6,
    SpaceManagerCIB=7, SpaceManagerBitmap=8, SpaceManagerFreeQueue=9, ExtentListTree=10, OMap=11,
    CheckpointMap=12, FS=13, FSTree=14, BlockRefTree=15, SnapMetaTree=16, Reaper=17, ReapList=18,
    OMapSnapshot=19, EFIJumpstart=20, Test=255
}

/// <summary>
/// Casting an unlisted int still succeeds and yields an unnamed value.
/// </summary>
public enum ItemType : int { NamedPipe=1, CharSpecial=2, Directory=4, BlockSpecial=6, File=8, SymLink=10, Socket=12, Whiteout=14 }
