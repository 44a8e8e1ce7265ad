/*
 * Parses the first 162 bytes of the volume header: Mac-epoch dates, block size and count, the data
 * area offset, the volume name, counts, an embedded-volume signature and extent, and the extents
 * and catalog forks. All integers are big-endian. HfsFileSystem uses the block size, data offset
 * and catalog fork to locate everything else. IsValid and GetAllocationSize together give the
 * position of an embedded volume.
 */
using App.Core;
using System;
using System.Text;
using Strings = AppResources.Strings;

namespace Ext4;

public class VolumeHeader
{
    private string signature;

    public string VolumeName;

    private uint attributes;

    private DateTime createdDate;

    private DateTime modifiedDate;

    private DateTime backupDate;

    private long fileCount;

    private long folderCount;

    private uint[] finderInfo = new uint[8];

    private int embeddedSignature;

    private Extent embeddedExtent;

    public long BlockSize;

    public long BlockCount;

    private long freeBlocks;

    public long ClumpSize;

    public long CatalogSize;

    public long AttributesSize;

    private long nextCatalogId;

    private long writeCount;

    public long DataOffset;

    private long extentsFileSize;

    private ForkData extentsFork;

    public long Reserved;

    public ForkData CatalogFork;

    /// <summary>
    /// sectorSize is used only to scale the first-block field into DataOffset; HfsFileSystem passes
    /// 512.
    /// </summary>
    public VolumeHeader(byte[] data, int offset, int sectorSize)
    {
        int pos = offset;
        signature = Encoding.ASCII.GetString(data, pos, 2).Replace(Strings.X(), Strings.l());
        pos += 2;
        createdDate = CoreHelpers.FromMacEpochSeconds(CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos)));
        pos += 4;
        modifiedDate = CoreHelpers.FromMacEpochSeconds(CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos)));
        pos += 4;
        attributes = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
        // Bytes 12 to 17 are skipped or read and discarded, which keeps the cursor on BlockCount
        // at byte 18.
        pos += 2;
        CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
        pos += 2;
        BlockCount = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
        BlockSize = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos));
        pos += 4;
        ClumpSize = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos));
        pos += 4;
        ushort firstBlock = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
        // Example: first block 5 with 512-byte sectors gives a DataOffset of 2560 bytes from the
        // partition start.
        DataOffset = firstBlock * sectorSize;
        nextCatalogId = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos));
        pos += 4;
        freeBlocks = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
        // The name is a length byte followed by 27 fixed bytes. Lengths up to 27 trim it, while
        // larger values keep all 27 bytes including padding. Example: length 5 keeps the first 5
        // characters.
        int nameLength = data[pos++];
        VolumeName = Encoding.ASCII.GetString(data, pos, 27);
        pos += 27;
        if (nameLength < 28)
        {
            VolumeName = VolumeName.Substring(0, nameLength);
        }
        // The backup date starts at byte 64, right after the fixed name field.
        backupDate = CoreHelpers.FromMacEpochSeconds(CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos)));
        pos += 4;
        pos += 2;
        writeCount = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos));
        pos += 4;
        CatalogSize = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos));
        pos += 4;
        AttributesSize = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos));
        pos += 4;
        pos += 2;
        fileCount = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos));
        pos += 4;
        folderCount = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos));
        pos += 4;
        // Eight 32-bit values fill bytes 92 to 123.
        for (int i = 0; i < 8; i++)
        {
            finderInfo[i] = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos));
            pos += 4;
        }
        // Byte 124 holds the embedded signature that IsValid checks, followed by the embedded
        // extent.
        embeddedSignature = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(data, pos));
        pos += 2;
        embeddedExtent = new Extent(data, pos);
        pos += 4;
        extentsFileSize = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos));
        pos += 4;
        extentsFork = new ForkData(data, pos);
        pos += 12;
        Reserved = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos));
        pos += 4;
        // The catalog fork's three extents start at byte 150; NodeCache follows them to find every
        // catalog node.
        CatalogFork = new ForkData(data, pos);
        pos += 12;
    }

    /// <summary>
    /// True only when the embedded signature equals one of the two accepted values;
    /// GetEmbeddedVolumeOffset returns 0 otherwise.
    /// </summary>
    public bool IsValid()
    {
        if (embeddedSignature != 18475)
        {
            return embeddedSignature == 18520;
        }
        return true;
    }

    /// <summary>
    /// Bytes from the start of the data area to the embedded volume: start block times block size.
    /// For example, block 10 with 4096-byte blocks gives 40960.
    /// </summary>
    public long GetAllocationSize()
    {
        return embeddedExtent.StartBlock * BlockSize;
    }

    /// <summary>
    /// Adds fourteen header values to the report; the signature, name and fork data are left out.
    /// </summary>
    public void WriteFields(InfoReport report)
    {
        report.AddItem(Strings.fN(), attributes, true);
        report.AddItem(Strings.fo(), createdDate.ToString());
        report.AddItem(Strings.fP(), modifiedDate.ToString());
        report.AddItem(Strings.fp(), backupDate.ToString());
        report.AddItem(Strings.fq(), fileCount, true);
        report.AddItem(Strings.fR(), folderCount, true);
        report.AddItem(Strings.FU(), BlockSize, true);
        report.AddItem(Strings.FJ(), BlockCount, true);
        report.AddItem(Strings.fr(), freeBlocks, true);
        report.AddItem(Strings.GC(), ClumpSize, true);
        report.AddItem(Strings.Gc(), CatalogSize, true);
        report.AddItem(Strings.GD(), AttributesSize, true);
        report.AddItem(Strings.ft(), nextCatalogId, true);
        report.AddItem(Strings.fU(), writeCount, true);
    }
}
