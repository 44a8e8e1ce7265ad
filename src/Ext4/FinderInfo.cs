/*
 * Parses 16 bytes of file display data. Two four-character ASCII codes come first, cleaned with
 * the same character replacement used for other names. Big-endian flags, a signed location pair
 * and a folder value follow.
 */
using App.Core;
using FileSystems;
using System;
using Strings = AppResources.Strings;

namespace Ext4;

public class FinderInfo
{
    private string fileType;

    private string creator;

    private ushort flags;

    private ushort folder;

    private PartitionTableBase.Pair location;

    public FinderInfo(byte[] data, int offset)
    {
        int pos = offset;
        fileType = System.Text.Encoding.ASCII.GetString(data, pos, 4).Replace(Strings.X(), Strings.l());
        pos += 4;
        creator = System.Text.Encoding.ASCII.GetString(data, pos, 4).Replace(Strings.X(), Strings.l());
        pos += 4;
        flags = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
        // The short cast makes values of 0x8000 and above negative, so 0xFFFF reads as -1.
        location.Low = (short)CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
        location.High = (short)CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
        folder = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
    }
}
