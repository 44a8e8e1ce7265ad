/*
 * Entry holding a kind, a length, a payload and status flags, with Created, Modified and Accessed
 * mapped onto the base class date fields. Name starts as the Strings.l() value and Category as
 * Phase.Finish.
 */
using System;
using App.Core;
using Archive;
using Ext4;
using Strings = AppResources.Strings;

namespace Views;

public class FileSystemEntry : EntryBase
{
    public byte Kind;

    public long Length;

    public byte[] Payload;

    public bool IsPacked;

    public byte Status;

    public byte Mode;

    public string Name = Strings.l();

    public Phase Category = Phase.Finish;

    public DateTime Created { get => creationTime; set => creationTime = value; }

    public DateTime Modified { get => lastModifiedTime; set => lastModifiedTime = value; }

    public DateTime Accessed { get => lastAccessTime; set => lastAccessTime = value; }

    public FileSystemEntry(PartitionScanner owner)
        : base(owner)
    {
    }
}
