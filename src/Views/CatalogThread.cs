/*
 * Parses a thread record: 8 skipped bytes, a 4-byte ID and a length-prefixed name, 13 bytes at
 * minimum.
 */
using App.Core;
using FileSystems;
using System;

namespace Views;

public class CatalogThread : PartitionTableBase.LabelInfo
{
    public CatalogThread(byte[] data, int offset)
    {
        int pos = offset;
        pos += 8;
        Id = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos));
        pos += 4;
        Text = BTreeRecord.ReadPascalString(data, pos);
    }
}
