/*
 * Presents a volume tagged with the HPFS partition type that has no contents. It has length 0, an
 * empty entry list, no output from WriteContent and data offset 0 for every entry. Only the base
 * report fields are added.
 */
namespace FileSystems;

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using App.Core;
using Archive;

public class EmptyVolume : PartitionScanner
{
    private ProgressHandler progressHandler;

    /// <summary>
    /// Adds the handler through a compare-and-swap retry loop, so concurrent registrations are
    /// combined rather than overwritten.
    /// </summary>
    public override void SetProgressHandler(ProgressHandler handler)
    {
        ProgressHandler current = progressHandler;
        ProgressHandler previous;
        do
        {
            previous = current;
            ProgressHandler combined = (ProgressHandler)Delegate.Combine((Delegate)previous, (Delegate)handler);
            current = Interlocked.CompareExchange(ref progressHandler, combined, previous);
        }
        while (current != previous);
    }

    private readonly long entryOffset;

    public EmptyVolume(DiskVolume volume, long offset) : base(volume, offset)
    {
        SetPartitionType(ObriRa.PartitionType.HPFS);
        byte[] bootSector = new byte[volume.GetSectorSize()];
        // The seek and the read happen under the volume lock so that another reader cannot move
        // the position between them.
        lock (volume)
        {
            volume.SeekTo(offset);
            volume.ReadBytes(bootSector, 0, volume.GetSectorSize());
        }

        entryOffset = 0;
    }

    public override long GetLength()
    {
        return 0;
    }

    public override List<EntryBase> ListEntries()
    {
        return [];
    }

    public override void AddReportFields(InfoReport report)
    {
        base.AddReportFields(report);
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

    public override long GetDataOffset(EntryBase entry)
    {
        return entryOffset;
    }
}
