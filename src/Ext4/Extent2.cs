namespace Ext4;

/// <summary>
/// A run of an ext4 file's data: the first physical block and the number of blocks.
/// </summary>
public class Extent2
{
    public long StartBlock;

    public long BlockCount;

    public Extent2(long startBlock, long blockCount)
    {
        StartBlock = startBlock;
        BlockCount = blockCount;
    }
}
