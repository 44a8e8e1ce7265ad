/*
 * Holds the three 4-byte extents of a fork, 12 bytes in all. GetTotalLength sums their block
 * counts, giving blocks rather than bytes; FileEntry uses it to see whether the data fork is
 * empty.
 */
namespace Ext4;

public class ForkData
{
    public Extent[] Extents = new Extent[3];

    public ForkData(byte[] data, int offset)
    {
        int pos = offset;
        for (int i = 0; i < 3; i++)
        {
            Extents[i] = new Extent(data, pos);
            pos += 4;
        }
    }

    public long GetTotalLength()
    {
        long total = 0L;
        for (int i = 0; i < 3; i++)
        {
            total += Extents[i].BlockCount;
        }
        return total;
    }
}
