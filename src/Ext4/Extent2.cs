namespace Ext4;

/// <summary>
/// A run of an ext4 file's data: the first physical block (bwy) and the number of blocks (B).
/// </summary>
public class Extent2
{
    public long bwy;

    public long B;

    public Extent2(long startBlock, long blockCount)
    {
        bwy = startBlock;
        B = blockCount;
    }
}
