using System.Collections;

namespace App.Core
{
    /// <summary>One bit for each cluster of a volume: set where the cluster is in use.</summary>
    public class BitMap
    {
        private readonly BitArray bits;

        public BitMap(long count)
        {
            bits = new BitArray((int)count);
        }

        public void SetBit(long index, bool value)
        {
            bits[(int)index] = value;
        }
    }

    /// <summary>A piece of a carved item's data (Report.Chunks); nothing reads its parts yet.</summary>
    public class Segment
    {
    }
}
