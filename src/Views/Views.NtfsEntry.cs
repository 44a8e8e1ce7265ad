using System;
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

        public List<EntryBase> files { get => children; set => children = value; }
        public long dataSize { get => fileSize; set => fileSize = value; }
        public string name { get => entryName; set => entryName = value; }
        public long offset { get => entryOffset; set => entryOffset = value; }
        public string path { get => fullPath; set => fullPath = value; }
        public DateTime createTime { get => creationTime; set => creationTime = value; }
        public DateTime modifyTime { get => lastModifiedTime; set => lastModifiedTime = value; }
        public DateTime accessTime { get => lastAccessTime; set => lastAccessTime = value; }

        /// <summary>The data size, as the MFT list shows it in kilobytes.</summary>
        public long PartialPath => fileSize;

        /// <summary>The creation time, as the MFT list shows it in its Created column.</summary>
        public DateTime ChildrenFileCount => creationTime;

        public NtfsEntry(PartitionScanner scanner, long recordOffset, long vcn)
            : base(scanner)
        {
            entryOffset = recordOffset;
            fullPath = string.Empty;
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
                if (attributesByName.ContainsKey(AppResources.Strings.l()))
                {
                    list = attributesByName[AppResources.Strings.l()].Items;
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
