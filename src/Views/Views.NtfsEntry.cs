using System.Collections.Generic;
using App.Core;
using Archive;
using Imaging;
using Range = Imaging.Range;

namespace Views
{
    public class NtfsEntry : EntryBase
    {
        public bool isLoaded = true;

        public bool isCompressed;

        public ushort recordNumber;

        public byte nameLength;

        public uint recordFlags;

        public bool hasIndex;

        public string fileName;

        public bool isEncrypted;

        public bool isSparse;

        public byte[] rawData;

        public byte runCount;

        public byte attributeTypeCode = 16;

        public long firstVcn;

        public long lastVcn;

        public Dictionary<string, Batch> attributesByName;

        public Range? singleRun;

        public NtfsEntry(PartitionScanner scanner, long recordOffset, long vcn)
            : base(scanner)
        {
            ako = recordOffset;
            firstVcn = vcn;
        }

        public List<Range> GetDataRuns()
        {
            List<Range> list = new List<Range>();
            if (singleRun.HasValue)
            {
                list.Add(singleRun.Value);
            }
            else if (attributesByName != null)
            {
                if (attributesByName.ContainsKey(bw.ajz.l()))
                {
                    list = attributesByName[bw.ajz.l()].Items;
                }
                else
                {
                    foreach (Batch value in attributesByName.Values)
                    {
                        list = value.Items;
                        break;
                    }
                }
            }
            return list;
        }
    }
}
