/*
 * Represents a partition detected as a BitLocker container, which exposes no files. The
 * constructor reads the first 512 bytes at the partition offset under a lock on the volume. It
 * picks a version string from three header bytes and computes the length from the sector count.
 * The report adds the label and that version string. Entry methods return nothing, do nothing, or
 * return the partition offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using App.Core;
using Archive;

namespace FileSystems
{
    public class BitLockerVolume : PartitionScanner
    {

        private ProgressHandler progressHandler;

        private readonly long partitionOffset;

        private long length;

        private readonly string versionText = AppResources.Strings.l();

        /// <summary>
        /// Adds the handler without a lock. If another thread changes the field between the read
        /// and the compare-exchange, the loop retries using the newer value.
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

        public BitLockerVolume(DiskVolume volume, long offset, long sectorCount = 0L)
            : base(volume, offset)
        {
            SetPartitionType(ObriRa.PartitionType.BitLockerContainer);
            SetBlockSize(volume.GetSectorSize());
            byte[] bootSector = new byte[512];
            // Locking the shared volume keeps the seek and read together, so another caller that
            // locks the same object cannot move the position between them.
            lock (volume)
            {
                try
                {
                    volume.SeekTo(offset);
                    volume.ReadBytes(bootSector, 0, bootSector.Length);
                }
                catch (Exception exception)
                {
                    // After a failed read the buffer stays all zeros, which falls through to the
                    // third version branch below.
                    CoreHelpers.Log(AppResources.Strings.Xs() + exception.Message);
                }
            }
            // Both recognised patterns share the bytes at offsets 173 and 174 and differ only in
            // the byte at 175. Any other value selects the fallback string.
            if (bootSector[173] == 227 && bootSector[174] == 208 && bootSector[175] == 1)
            {
                versionText = AppResources.Strings.XT();
            }
            else if (bootSector[173] == 227 && bootSector[174] == 208 && bootSector[175] == 0)
            {
                versionText = AppResources.Strings.Xt();
            }
            else
            {
                versionText = AppResources.Strings.XU();
            }
            partitionOffset = offset;
            // Since sectorCount defaults to 0, length is 0 unless a count is given or
            // OnOffsetChanged later overwrites it.
            length = sectorCount * volume.GetSectorSize();
        }

        public override long GetLength()
        {
            return length;
        }

        /// <summary>
        /// Overwrites the byte length with the given value.
        /// </summary>
        public override void OnOffsetChanged(long value)
        {
            length = value;
        }

        public override List<EntryBase> ListEntries()
        {
            return new List<EntryBase>();
        }

        public override void AddReportFields(InfoReport report)
        {
            base.AddReportFields(report);
            report.AddItem(AppResources.Strings.GE(), Label);
            report.AddItem(AppResources.Strings.Xu(), versionText);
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
        /// Returns the partition start for any entry, because the container has no entries of its
        /// own.
        /// </summary>
        public override long GetDataOffset(EntryBase entry)
        {
            return partitionOffset;
        }
    }
}
