/*
 * Holds the parsed state of one file record for display and extraction. It keeps flags, names,
 * timestamps and the record index, and resolves which cluster ranges hold the file's data. The
 * lower-case properties forward directly to EntryBase fields. GetDataRuns prefers a single stored
 * run, then a named attribute's run list, then any attribute's list.
 */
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

        public ushort mftFlags;

        public byte nameLength;

        public uint recordFlags;

        public bool hasIndex;

        public string fileName;

        public bool isEncrypted;

        public bool isSparse;

        public byte[] rawData;

        public byte runCount;

        public byte attributeTypeCode = 16;

        public long mftIndex;

        public long parentReference;

        public Dictionary<string, Batch> attributesByName;

        /// <summary>
        /// When set, this one run takes priority over attributesByName in GetDataRuns.
        /// </summary>
        public Range? singleRun;

        /// <summary>
        /// Each property reads and writes the base class field directly, so either name sees the
        /// same value.
        /// </summary>
        public List<EntryBase> files { get => children; set => children = value; }
        public long dataSize { get => fileSize; set => fileSize = value; }
        public string name { get => entryName; set => entryName = value; }
        public long offset { get => entryOffset; set => entryOffset = value; }
        public string path { get => fullPath; set => fullPath = value; }
        public DateTime createTime { get => creationTime; set => creationTime = value; }
        public DateTime modifyTime { get => lastModifiedTime; set => lastModifiedTime = value; }
        public DateTime accessTime { get => lastAccessTime; set => lastAccessTime = value; }

        public NtfsEntry(PartitionScanner scanner, long recordOffset, long mftIndex)
            : base(scanner)
        {
            // Path starts empty; the record offset and index come from the caller.
            entryOffset = recordOffset;
            fullPath = string.Empty;
            this.mftIndex = mftIndex;
        }

        /// <summary>
        /// Returns an empty new list when there is neither a single run nor an attribute map.
        /// </summary>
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
                    // With no entry under the preferred key, takes the run list of whichever value
                    // the dictionary enumerates first.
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
