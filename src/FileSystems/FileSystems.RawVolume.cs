/*
 * Stands in the scanner hierarchy for a partition of unknown type. It records its start offset and
 * a fixed byte length of sector count times sector size. It lists no entries, and its content and
 * detail methods do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using App.Core;
using Archive;

namespace FileSystems
{
    public class RawVolume : PartitionScanner
    {
        private ProgressHandler progressHandler;

        private readonly long partitionOffset;

        private readonly long length;

        /// <summary>
        /// Adds the handler with a compare-exchange loop that retries if another thread replaced
        /// the field between the read and the exchange.
        /// </summary>
        public override void SetProgressHandler(ProgressHandler handler)
        {
            ProgressHandler current = progressHandler;
            ProgressHandler previous;
            do
            {
                previous = current;
                ProgressHandler combined = (ProgressHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref progressHandler, combined, previous);
            }
            while ((object)current != previous);
        }

        public RawVolume(DiskVolume volume, long offset, long sectorCount)
            : base(volume, offset)
        {
            SetPartitionType(ObriRa.PartitionType.Unknown);
            SetBlockSize(volume.GetSectorSize());
            partitionOffset = offset;
            // Length in bytes is fixed here. For example, 2048 sectors of 512 bytes give
            // 1,048,576.
            length = sectorCount * volume.GetSectorSize();
        }

        public override long GetLength()
        {
            return length;
        }

        public override List<EntryBase> ListEntries()
        {
            return new List<EntryBase>();
        }

        public override void AddReportFields(InfoReport report)
        {
            base.AddReportFields(report);
            report.AddItem(AppResources.Strings.GE(), Label);
        }

        public override void WriteDetails(EntryBase entry, InfoReport report)
        {
        }

        public override void WriteContent(EntryBase entry, Stream output, ulong length)
        {
        }

        public override string GetEntryPath(EntryBase entry)
        {
            return AppResources.Strings.l();
        }

        /// <summary>
        /// Returns the partition start regardless of which entry is passed.
        /// </summary>
        public override long GetDataOffset(EntryBase entry)
        {
            return partitionOffset;
        }
    }
}
