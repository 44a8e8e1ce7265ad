/*
 * Declares two int-backed enums, PixelFormat and SortOrder, in which several names share one
 * value.
 */
namespace App.Core;

public enum PixelFormat : int {
    Read=65536, ReadLink=131072, Write=262144, WriteLink=524288, Execute=1048576, ExecuteLink=2097152,
    None=0, NoneAlt=0, Hidden=196865, HiddenAlt=197634, System=198659, SystemAlt=1052676,
    Archive=135173, ArchiveAlt=135174, Temporary=397319, TemporaryAlt=137224,
    Compressed=139273, CompressedAlt=2498570, Encrypted=925707, EncryptedAlt=1060876,
    Sparse=3424269, SparseAlt=1851406, Mask=15,
    /// <summary>
    /// Each name here aliases an earlier member, so Bgra32 equals Format32bppRgb, and ToString may
    /// return either name.
    /// </summary>
    Undefined=None, Bgra32=Compressed, Rgb5652=Archive, Format32bppRgb=Compressed, Format32bppArgb=CompressedAlt
}

public enum SortOrder : int { Descending=-1, DescendingAlt=0, Ascending=1, AscendingAlt=2, Natural=3 }
