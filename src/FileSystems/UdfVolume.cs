/*
 * Parses a UDF file system on a disk volume and exposes its directory tree and file data through
 * the PartitionScanner interface. The constructor follows the on-disk chain: the anchor at sector
 * 256 points to the main volume descriptor sequence, whose partition and logical volume
 * descriptors lead to the file set descriptor, which locates the root directory's file entry. Each
 * nested class decodes one fixed little-endian structure from a byte buffer at an offset.
 * FileRecord turns a file entry into a list of extents or inline bytes, and WriteContent streams
 * those bytes. ReadDirectory feeds a directory's own content back through FileIdentifierDescriptor
 * to build child FileRecords. Every seek-and-read pair on the underlying volume runs under a lock
 * on that volume object.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using App.Core;
using Archive;

namespace FileSystems;

/// <summary>
/// Holds the descriptors decoded at construction. partitionDescriptors must hold at least one entry
/// before any partition-relative address is resolved, because directory and content reads address
/// partition 0.
/// </summary>
public class UdfVolume : PartitionScanner
{
  /// <summary>
  /// Invocation list grown by SetProgressHandler; handlers are added, never removed here.
  /// </summary>
  private PartitionScanner.ProgressHandler progressHandler;
  /// <summary>
  /// When the sequence holds several descriptors of one kind, this field keeps the last one read.
  /// It stays null if none was found, which is why AddReportFields calls it with a
  /// null-conditional.
  /// </summary>
  private UdfVolume.PrimaryVolumeDescriptor primaryVolumeDescriptor;
  private UdfVolume.LogicalVolumeDescriptor logicalVolumeDescriptor;
  private UdfVolume.FileSetDescriptor fileSetDescriptor;
  /// <summary>
  /// Root entry. Its name is assigned by the constructor, and ListEntries refills its children.
  /// </summary>
  private UdfVolume.FileRecord rootDirectory;
  /// <summary>
  /// Filled in sequence order. The list index is the partition reference that allocation
  /// descriptors carry, and GetPartitionBlock reads the start location from it.
  /// </summary>
  private List<UdfVolume.PartitionDescriptor> partitionDescriptors = new List<UdfVolume.PartitionDescriptor>();

  public UdfVolume(DiskVolume volume, long offset)
    : base(volume, offset)
  {
    this.SetPartitionType(ObriRa.PartitionType.UDF);
    // The block size is the volume's sector size, so every block number below is multiplied by it.
    // With 2048-byte sectors, block 10 lies 20480 bytes past its base.
    this.SetBlockSize(volume.GetSectorSize());
    byte[] buffer = new byte[this.GetBlockSize()];
    // UDF records an anchor volume descriptor pointer at sector 256, counted from this scanner's
    // start offset. The anchor constructor throws if the tag identifier there is not 2.
    this.ReadBlock(256L, buffer, this.GetBlockSize());
    UdfVolume.AnchorVolumeDescriptorPointer anchor = new UdfVolume.AnchorVolumeDescriptorPointer(this, buffer, 0);
    // At most 64 consecutive sectors of the main sequence are examined, whatever length the extent
    // states. The loop stops early at tag identifier 8, the terminating descriptor.
    for (long sector = anchor.MainSequenceExtent.Location; sector < anchor.MainSequenceExtent.Location + 64L; ++sector)
    {
      this.ReadBlock(sector, buffer, this.GetBlockSize());
      // The first two bytes of every descriptor tag hold the tag identifier, so the type can be
      // chosen before the full parse.
      int tagIdentifier = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(buffer, 0));
      if (tagIdentifier == 8)
        break;
      switch (tagIdentifier)
      {
        case 1:
          this.primaryVolumeDescriptor = new UdfVolume.PrimaryVolumeDescriptor(this, buffer, 0);
          break;
        case 5:
          // Partition descriptors are appended rather than overwritten, so their order matches the
          // order they appear in the sequence.
          this.partitionDescriptors.Add(new UdfVolume.PartitionDescriptor(this, buffer, 0));
          break;
        case 6:
          this.logicalVolumeDescriptor = new UdfVolume.LogicalVolumeDescriptor(this, buffer, 0);
          break;
      }
    }
    // With no partition descriptor, no partition-relative block can be resolved, so the volume is
    // rejected here before any such read.
    if (this.partitionDescriptors.Count == 0)
      throw new ApplicationException(AppResources.Strings.wh());
    // The logical volume descriptor's ContentsUse is a long allocation descriptor. Its location is
    // the block of the file set descriptor within partition 0, and one block is read from there.
    // This step needs a logical volume descriptor from the scan above.
    this.ReadPartitionBlocks(0, this.logicalVolumeDescriptor.ContentsUse.ExtentLocation, buffer, 0, this.GetBlockSize());
    this.fileSetDescriptor = new UdfVolume.FileSetDescriptor(this, buffer, 0);
    // The file set descriptor's root ICB gives the block holding the root directory's file entry.
    this.ReadPartitionBlocks(0, this.fileSetDescriptor.RootDirectoryIcb.ExtentLocation, buffer, 0, this.GetBlockSize());
    this.rootDirectory = new UdfVolume.FileRecord(this, buffer, 0);
    // A file entry carries no name of its own, so the root's name is assigned after it is parsed.
    this.rootDirectory.entryName = AppResources.Strings.l();
    // The root's children are read now, so the tree's first level is ready once construction
    // finishes.
    this.ReadDirectory(this.rootDirectory);
    if (this.logicalVolumeDescriptor == null)
      return;
    // The label comes from the logical volume identifier, already decoded and trimmed by
    // ReadUdfString.
    this.Label = this.logicalVolumeDescriptor.LogicalVolumeIdentifier;
  }

  /// <summary>
  /// Appends handler without a lock. The current delegate is read and combined with handler, and
  /// the result is stored by CompareExchange only if the field still holds the value read. If
  /// another thread changed it in between, the loop retries with the newer value, so concurrent
  /// additions are not lost. Existing handlers are kept.
  /// </summary>
  public override void SetProgressHandler(PartitionScanner.ProgressHandler handler)
  {
    PartitionScanner.ProgressHandler current = this.progressHandler;
    PartitionScanner.ProgressHandler previous;
    do
    {
      previous = current;
      PartitionScanner.ProgressHandler combined = (PartitionScanner.ProgressHandler) Delegate.Combine(previous, handler);
      current = System.Threading.Interlocked.CompareExchange<PartitionScanner.ProgressHandler>(ref this.progressHandler, combined, previous);
    }
    while (current != previous);
  }

  /// <summary>
  /// Addresses a raw sector counted from the start offset, not from a partition; only the
  /// constructor uses it. The lock keeps the seek and read paired when other threads use the same
  /// volume.
  /// </summary>
  private void ReadBlock(long sector, byte[] buffer, int count)
  {
    lock (this.GetVolume())
    {
      this.GetVolume().SeekTo(this.GetStartOffset() + sector * (long) this.GetBlockSize());
      this.GetVolume().ReadBytes(buffer, 0, count);
    }
  }

  /// <summary>
  /// Reads count bytes starting at a block that is relative to the given partition's start. The
  /// byte position comes from GetPartitionBlock times the block size.
  /// </summary>
  public void ReadPartitionBlocks(int partition, long block, byte[] buffer, int offset, int count)
  {
    lock (this.GetVolume())
    {
      this.GetVolume().SeekTo(this.GetPartitionBlock(block, partition) * (long) this.GetBlockSize());
      this.GetVolume().ReadBytes(buffer, offset, count);
    }
  }

  /// <summary>
  /// Returns an absolute block number: start offset in blocks, plus partition start, plus block.
  /// For example, start offset 0, block size 2048, partition start 257 and block 5 give 262, which
  /// is byte 536576. Integer division drops any remainder of the start offset.
  /// </summary>
  private long GetPartitionBlock(long block, int partition = 0)
  {
    return this.GetStartOffset() / (long) this.GetBlockSize() + this.partitionDescriptors[partition].PartitionStartingLocation + block;
  }

  /// <summary>
  /// Loads the children of a directory entry on demand. For other entries ReadDirectory returns
  /// without change.
  /// </summary>
  public override void PrepareEntry(EntryBase entry)
  {
    this.ReadDirectory((UdfVolume.FileRecord) entry);
  }

  /// <summary>
  /// Re-reads the root on every call, so the list returned is newly built each time.
  /// </summary>
  public override List<EntryBase> ListEntries()
  {
    this.ReadDirectory(this.rootDirectory);
    return this.rootDirectory.children;
  }

  /// <summary>
  /// Reads the directory's entire content into memory, then decodes consecutive file identifier
  /// descriptors. Each one points to an ICB whose first block is parsed as a child FileRecord.
  /// </summary>
  public void ReadDirectory(UdfVolume.FileRecord directory)
  {
    // For non-directories, any existing children list is left untouched.
    if (!this.IsContainer(directory))
      return;
    // The list is reset before the size check. A directory over the cap therefore ends up with no
    // children rather than stale ones.
    directory.children = new List<EntryBase>();
    // 268435456 bytes is 256 MiB. A directory larger than this is not read at all.
    if (directory.fileSize > 268435456L)
      return;
    byte[] buffer = new byte[directory.fileSize];
    // Content comes through WriteContent, which uses extents or inline data. It is capped at
    // fileSize, so the MemoryStream over the fixed buffer is not written past its end.
    using (MemoryStream memoryStream = new MemoryStream(buffer))
      this.WriteContent(directory, memoryStream, (ulong) directory.fileSize);
    int position = 0;
    try
    {
      // Each descriptor's TotalLength is at least 40 bytes: the 38-byte fixed part padded to a
      // multiple of 4. The position therefore always advances, and the loop ends.
      while (position < buffer.Length)
      {
        UdfVolume.FileIdentifierDescriptor identifier = new UdfVolume.FileIdentifierDescriptor(buffer, position);
        position += identifier.TotalLength;
        byte[] recordData = new byte[this.GetBlockSize()];
        // Reads one block of the child's file entry from partition 0. This is enough for the fixed
        // fields and the allocation descriptor area that FileRecord bounds-checks against the
        // buffer.
        this.ReadPartitionBlocks(0, identifier.Icb.ExtentLocation, recordData, 0, recordData.Length);
        UdfVolume.FileRecord record = new UdfVolume.FileRecord(this, recordData, 0)
        {
          entryName = identifier.FileName
        };
        // Children whose decoded name is empty are not added.
        if (record.entryName.Length > 0)
          directory.children.Add(record);
      }
    }
    catch (Exception ex)
    {
      // Any exception ends parsing of this directory. It is logged and not rethrown, and children
      // added before the failure remain in the list.
      CoreHelpers.Log(AppResources.Strings.wI() + ex.Message);
      CoreHelpers.Log(ex.StackTrace);
    }
  }

  /// <summary>
  /// Only partition 0 is counted. For example, 1000 blocks at 2048 bytes each give 2048000 bytes.
  /// </summary>
  public override long GetLength() => this.partitionDescriptors[0].PartitionLength * (long) this.GetBlockSize();

  public override void AddReportFields(InfoReport report)
  {
    base.AddReportFields(report);
    // Each descriptor adds its own section, and absent ones are skipped.
    this.primaryVolumeDescriptor?.WritePrimaryVolumeDetails(report);
    this.logicalVolumeDescriptor?.WriteLogicalVolumeDetails(report);
    this.fileSetDescriptor?.WriteFileSetDetails(report);
  }

  /// <summary>
  /// Adds ownership, permission, ICB flag and time fields for one entry, then one location and one
  /// length item per extent.
  /// </summary>
  public override void WriteDetails(EntryBase entry, InfoReport report)
  {
    UdfVolume.FileRecord record = (UdfVolume.FileRecord) entry;
    report.AddItem(AppResources.Strings.ez(), (long) record.Uid, true);
    report.AddItem(AppResources.Strings.FA(), (long) record.Gid, true);
    report.AddItem(AppResources.Strings.wi(), (long) record.Permissions, true);
    report.AddItem(AppResources.Strings.wJ(), (long) record.IcbTag.Flags, true);
    report.AddItem(AppResources.Strings.fo(), record.creationTime.ToString());
    report.AddItem(AppResources.Strings.fP(), record.lastModifiedTime.ToString());
    report.AddItem(AppResources.Strings.wa(), record.lastAccessTime.ToString());
    // The extent index is spliced into the item label. Inline-data entries have no extents and add
    // nothing here.
    for (int index = 0; index < record.Extents.Count; ++index)
    {
      report.AddItem(AppResources.Strings.wj() + index + AppResources.Strings.wK(), record.Extents[index].ExtentLocation, true);
      report.AddItem(AppResources.Strings.wj() + index + AppResources.Strings.wk(), record.Extents[index].ExtentLength, true);
    }
  }

  /// <summary>
  /// Copies up to maxLength bytes of the entry's data into stream, where 0 means no limit. The
  /// total available is computed first, then capped, then copied either from InlineData or extent
  /// by extent.
  /// </summary>
  public override void WriteContent(EntryBase entry, Stream stream, ulong maxLength)
  {
    UdfVolume.FileRecord record = (UdfVolume.FileRecord) entry;
    long remaining = 0;
    if (record.InlineData != null)
    {
      remaining = (long) record.InlineData.Length;
    }
    else
    {
      for (int index = 0; index < record.Extents.Count; ++index)
        remaining += record.Extents[index].ExtentLength;
    }
    // For example, extents of 2048 and 1000 bytes with maxLength 2500 leave remaining at 2500. The
    // first chunk copies 2048 bytes, and the second copies only the 452 bytes still due.
    if (maxLength > 0UL && remaining > (long) maxLength)
      remaining = (long) maxLength;
    if (record.InlineData != null)
    {
      // The cast to int holds because remaining never exceeds InlineData.Length here.
      stream.Write(record.InlineData, 0, (int) remaining);
    }
    else
    {
      // The lock is held across all extents, so another reader cannot move the volume position
      // between a seek and its copy.
      lock (this.GetVolume())
      {
        for (int index = 0; index < record.Extents.Count; ++index)
        {
          // Only the last extent needed is truncated; every earlier one is copied in full.
          long chunk = record.Extents[index].ExtentLength;
          if (chunk > remaining)
            chunk = remaining;
          // Each extent is addressed as a block within partition 0, converted to a byte offset.
          this.GetVolume().SeekTo(this.GetPartitionBlock(record.Extents[index].ExtentLocation, 0) * (long) this.GetBlockSize());
          this.GetVolume().CopyTo2(stream, chunk);
          remaining -= chunk;
          // Stops once the requested bytes have been written, so later extents are not read.
          if (remaining <= 0L)
            break;
        }
      }
    }
    stream.Flush();
  }

  public override string GetEntryPath(EntryBase entry) => ((UdfVolume.FileRecord) entry).fullPath;

  /// <summary>
  /// Returns the absolute byte offset of the first extent. An entry with no extents, such as one
  /// with inline data, yields 0.
  /// </summary>
  public override long GetDataOffset(EntryBase entry)
  {
    UdfVolume.FileRecord record = (UdfVolume.FileRecord) entry;
    return record.Extents.Count <= 0 ? 0L : this.GetPartitionBlock(record.Extents[0].ExtentLocation, 0) * (long) this.GetBlockSize();
  }

  /// <summary>
  /// In the ICB tag, file type 4 denotes a directory. ReadDirectory and PrepareEntry rely on this
  /// test.
  /// </summary>
  public override bool IsContainer(EntryBase entry) => ((UdfVolume.FileRecord) entry).IcbTag.FileType == 4;

  /// <summary>
  /// Decodes a 12-byte UDF timestamp. The first two bytes are skipped. The year is a little-endian
  /// 16-bit value at +2, month to second are single bytes at +4 to +8, and the centiseconds byte at
  /// +9 becomes milliseconds (45 gives 450). Any invalid value yields the Unix epoch in UTC; a
  /// valid result has unspecified kind.
  /// </summary>
  public static DateTime ParseTimestamp(byte[] data, int offset)
  {
    int year = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, offset + 2));
    int month = (int) data[offset + 4];
    int day = (int) data[offset + 5];
    int hour = (int) data[offset + 6];
    int minute = (int) data[offset + 7];
    int second = (int) data[offset + 8];
    try
    {
      // Range checks catch most bad fields. DaysInMonth or the constructor can still throw, for
      // example for year 0 or more than 99 centiseconds. The catch then falls through to the epoch
      // value.
      if (month >= 1 && month <= 12 && (day >= 1 && hour <= 23) && (minute <= 59 && second <= 59) && day <= DateTime.DaysInMonth(year, month))
        return new DateTime(year, month, day, hour, minute, second, (int) data[offset + 9] * 10);
    }
    catch
    {
    }
    return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
  }

  /// <summary>
  /// The first byte is a compression ID: 16 decodes as big-endian UTF-16, and any other value
  /// decodes as ASCII. With hasLengthByte, the field's last byte is excluded, so length-2 bytes are
  /// decoded. A 128-byte field decodes 126 bytes from offset+1, which is 63 characters in UTF-16.
  /// </summary>
  private static string ReadUdfString(byte[] data, int offset, int length, bool hasLengthByte = true)
  {
    string str;
    if (data[offset] == (byte) 16)
      str = Encoding.BigEndianUnicode.GetString(data, offset + 1, hasLengthByte ? length - 2 : length - 1);
    else if (data[offset] == (byte) 0)
      str = Encoding.ASCII.GetString(data, offset + 1, hasLengthByte ? length - 2 : length - 1);
    else
      str = Encoding.ASCII.GetString(data, offset + 1, hasLengthByte ? length - 2 : length - 1);
    // The decoded span is fixed by length rather than by the stored length byte, so padding inside
    // the field is included. It is then passed through the replacement and Trim.
    return str.Replace(AppResources.Strings.X(), AppResources.Strings.l()).Trim();
  }

  /// <summary>
  /// The 16-byte header at the start of every UDF descriptor. Fields are only decoded here; the
  /// checksum and CRC are not checked, and callers validate TagIdentifier themselves.
  /// </summary>
  public class DescriptorTag
  {
    public int TagIdentifier;
    public int DescriptorVersion;
    public int TagChecksum;
    public int TagSerialNumber;
    public int DescriptorCrc;
    public int DescriptorCrcLength;
    public long TagLocation;

    public DescriptorTag(byte[] data, int offset)
    {
      int position = offset;
      this.TagIdentifier = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
      position += 2;
      this.DescriptorVersion = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
      position += 2;
      this.TagChecksum = (int) data[position++];
      // Skips the reserved byte that follows the checksum.
      position++;
      this.TagSerialNumber = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
      position += 2;
      this.DescriptorCrc = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
      position += 2;
      this.DescriptorCrcLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
      position += 2;
      // Block number where the descriptor states it is recorded.
      this.TagLocation = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
    }
  }

  /// <summary>
  /// An 8-byte extent whose length comes before its location on disk.
  /// </summary>
  public class Extent
  {
    public long Location;
    public long Length;

    public Extent(byte[] data, int offset)
    {
      int position = offset;
      this.Length = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.Location = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
    }
  }

  /// <summary>
  /// Fields shared by the three allocation descriptor forms. ShortAllocationDescriptor leaves
  /// PartitionReference at 0, and only ExtendedAllocationDescriptor fills RecordedLength and
  /// InformationLength.
  /// </summary>
  public class AllocationDescriptor
  {
    public long ExtentLength;
    public long RecordedLength;
    public long InformationLength;
    public long ExtentLocation;
    public int PartitionReference;
    public bool IsNextExtent;
  }

  /// <summary>
  /// Eight bytes: length word, then block location.
  /// </summary>
  public class ShortAllocationDescriptor : UdfVolume.AllocationDescriptor
  {
    public ShortAllocationDescriptor(byte[] data, int offset)
    {
      int position = offset;
      this.ExtentLength = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      // The top two bits of the 32-bit length word give the extent type. Both bits set marks an
      // extent holding further allocation descriptors rather than file data. The mask keeps the
      // lower 30 bits, so 0xC0000800 gives IsNextExtent true and length 2048.
      this.IsNextExtent = (this.ExtentLength & 0xC0000000L) == 0xC0000000L;
      this.ExtentLength &= 0x3FFFFFFFL;
      this.ExtentLocation = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
    }
  }

  /// <summary>
  /// Sixteen bytes. The six implementation-use bytes after the partition reference are not read,
  /// and callers step by 16.
  /// </summary>
  public class LongAllocationDescriptor : UdfVolume.AllocationDescriptor
  {
    public LongAllocationDescriptor(byte[] data, int offset)
    {
      int position = offset;
      this.ExtentLength = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.IsNextExtent = (this.ExtentLength & 0xC0000000L) == 0xC0000000L;
      this.ExtentLength &= 0x3FFFFFFFL;
      this.ExtentLocation = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.PartitionReference = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
    }
  }

  /// <summary>
  /// ReadAllocationDescriptors steps over these in 20-byte strides.
  /// </summary>
  public class ExtendedAllocationDescriptor : UdfVolume.AllocationDescriptor
  {
    public ExtendedAllocationDescriptor(byte[] data, int offset)
    {
      int position = offset;
      this.ExtentLength = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.IsNextExtent = (this.ExtentLength & 0xC0000000L) == 0xC0000000L;
      this.ExtentLength &= 0x3FFFFFFFL;
      this.RecordedLength = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.InformationLength = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.ExtentLocation = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.PartitionReference = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
    }
  }

  /// <summary>
  /// Only the first (flags) byte is kept. Callers advance past the full 32-byte identifier
  /// themselves.
  /// </summary>
  public class EntityId
  {
    public int Flags;

    public EntityId(byte[] data, int offset)
    {
      this.Flags = (int) data[offset];
    }
  }

  /// <summary>
  /// The 20-byte ICB tag that opens each file entry.
  /// </summary>
  public class IcbTag
  {
    public uint PriorDirectCount;
    public int StrategyType;
    public int StrategyParameter;
    public int MaxEntries;
    public int FileType;
    public int Flags;
    public uint ParentIcbLocation;
    public int ParentIcbPartition;

    public IcbTag(byte[] data, int offset)
    {
      int position = offset;
      this.PriorDirectCount = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.StrategyType = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
      position += 2;
      this.StrategyParameter = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
      position += 2;
      this.MaxEntries = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
      position += 2;
      // Skips the reserved byte before the file type.
      position++;
      this.FileType = (int) data[position++];
      this.ParentIcbLocation = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.ParentIcbPartition = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
      position += 2;
      // The low two bits of Flags select the allocation descriptor form, or inline data, in
      // FileRecord.
      this.Flags = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
    }
  }

  /// <summary>
  /// Entry point of the volume structure. Its main extent gives the sector where the constructor's
  /// descriptor scan begins.
  /// </summary>
  public class AnchorVolumeDescriptorPointer
  {
    public UdfVolume.DescriptorTag Tag;
    public UdfVolume.Extent MainSequenceExtent;
    public UdfVolume.Extent ReserveSequenceExtent;

    public AnchorVolumeDescriptorPointer(UdfVolume volume, byte[] data, int offset)
    {
      int position = offset;
      this.Tag = new UdfVolume.DescriptorTag(data, position);
      position += 16;
      if (this.Tag.TagIdentifier != 2)
        throw new ApplicationException(AppResources.Strings.aBc());
      this.MainSequenceExtent = new UdfVolume.Extent(data, position);
      position += 8;
      this.ReserveSequenceExtent = new UdfVolume.Extent(data, position);
    }
  }

  /// <summary>
  /// Decodes a partition descriptor and throws unless its tag identifier is 5.
  /// </summary>
  public class PartitionDescriptor
  {
    public UdfVolume.DescriptorTag Tag;
    public uint VolumeDescriptorSequenceNumber;
    public int PartitionFlags;
    public int PartitionNumber;
    public UdfVolume.EntityId PartitionContents;
    public long AccessType;
    public long PartitionStartingLocation;
    public long PartitionLength;
    public UdfVolume.EntityId ImplementationId;

    public PartitionDescriptor(UdfVolume volume, byte[] data, int offset)
    {
      int position = offset;
      this.Tag = new UdfVolume.DescriptorTag(data, position);
      position += 16;
      if (this.Tag.TagIdentifier != 5)
        throw new ApplicationException(AppResources.Strings.aBD());
      this.VolumeDescriptorSequenceNumber = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.PartitionFlags = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
      position += 2;
      this.PartitionNumber = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
      position += 2;
      this.PartitionContents = new UdfVolume.EntityId(data, position);
      // Skips the rest of the 32-byte contents identifier plus the 128-byte contents-use area.
      position += 32 + 128;
      this.AccessType = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      // Block where the partition begins; GetPartitionBlock adds it to every partition-relative
      // block.
      this.PartitionStartingLocation = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.PartitionLength = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.ImplementationId = new UdfVolume.EntityId(data, position);
    }
  }

  /// <summary>
  /// Decodes a logical volume descriptor and throws unless its tag identifier is 6.
  /// </summary>
  public class LogicalVolumeDescriptor
  {
    public UdfVolume.DescriptorTag Tag;
    public uint VolumeDescriptorSequenceNumber;
    public string DescriptorCharacterSet;
    public string LogicalVolumeIdentifier;
    public long LogicalBlockSize;
    public UdfVolume.EntityId DomainIdentifier;
    public UdfVolume.LongAllocationDescriptor ContentsUse;
    public long MapTableLength;
    public long PartitionMapCount;
    public UdfVolume.EntityId ImplementationId;
    public UdfVolume.Extent IntegritySequenceExtent;

    public LogicalVolumeDescriptor(UdfVolume volume, byte[] data, int offset)
    {
      int position = offset;
      this.Tag = new UdfVolume.DescriptorTag(data, position);
      position += 16;
      if (this.Tag.TagIdentifier != 6)
        throw new ApplicationException(AppResources.Strings.aBd());
      this.VolumeDescriptorSequenceNumber = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      // The 64-byte character set specification is decoded as text through ReadUdfString.
      this.DescriptorCharacterSet = UdfVolume.ReadUdfString(data, position, 64, true);
      position += 64;
      this.LogicalVolumeIdentifier = UdfVolume.ReadUdfString(data, position, 128, true);
      position += 128;
      this.LogicalBlockSize = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.DomainIdentifier = new UdfVolume.EntityId(data, position);
      position += 32;
      // A 16-byte long allocation descriptor; the constructor reads the file set descriptor from
      // its location.
      this.ContentsUse = new UdfVolume.LongAllocationDescriptor(data, position);
      position += 16;
      this.MapTableLength = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.PartitionMapCount = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.ImplementationId = new UdfVolume.EntityId(data, position);
      // Skips the 32-byte implementation identifier and 128-byte implementation-use area to reach
      // the integrity sequence extent.
      position += 32 + 128;
      this.IntegritySequenceExtent = new UdfVolume.Extent(data, position);
    }

    public void WriteLogicalVolumeDetails(InfoReport report)
    {
      report.AddItem(AppResources.Strings.aBE(), this.LogicalVolumeIdentifier);
      report.AddItem(AppResources.Strings.aBe(), (long) this.VolumeDescriptorSequenceNumber, true);
      report.AddItem(AppResources.Strings.aBF(), this.LogicalBlockSize, true);
      report.AddItem(AppResources.Strings.aBf(), this.MapTableLength, true);
      report.AddItem(AppResources.Strings.aBG(), this.PartitionMapCount, true);
    }
  }

  /// <summary>
  /// Decodes a primary volume descriptor. Unlike the other descriptor classes it does not check its
  /// tag identifier; the UdfVolume constructor only builds it for tag 1.
  /// </summary>
  public class PrimaryVolumeDescriptor
  {
    public UdfVolume.DescriptorTag Tag;
    public uint VolumeDescriptorSequenceNumber;
    public uint PrimaryVolumeDescriptorNumber;
    public string VolumeIdentifier;
    public int VolumeSequenceNumber;
    public int MaximumVolumeSequenceNumber;
    public int InterchangeLevel;
    public int MaximumInterchangeLevel;
    public long CharacterSetList;
    public long MaximumCharacterSetList;
    public string VolumeSetIdentifier;
    public string DescriptorCharacterSet;
    public string ExplanatoryCharacterSet;
    public UdfVolume.Extent VolumeAbstract;
    public UdfVolume.Extent VolumeCopyrightNotice;
    public UdfVolume.EntityId ApplicationId;
    public DateTime RecordingTime;
    public UdfVolume.EntityId ImplementationId;
    public long PredecessorSequenceLocation;
    public uint Flags;

    public PrimaryVolumeDescriptor(UdfVolume volume, byte[] data, int offset)
    {
      int position = offset;
      this.Tag = new UdfVolume.DescriptorTag(data, position);
      position += 16;
      this.VolumeDescriptorSequenceNumber = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.PrimaryVolumeDescriptorNumber = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.VolumeIdentifier = UdfVolume.ReadUdfString(data, position, 32, true);
      position += 32;
      this.VolumeSequenceNumber = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
      position += 2;
      this.MaximumVolumeSequenceNumber = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
      position += 2;
      this.InterchangeLevel = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
      position += 2;
      this.MaximumInterchangeLevel = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
      position += 2;
      this.CharacterSetList = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.MaximumCharacterSetList = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.VolumeSetIdentifier = UdfVolume.ReadUdfString(data, position, 128, true);
      position += 128;
      this.DescriptorCharacterSet = UdfVolume.ReadUdfString(data, position, 64, true);
      position += 64;
      this.ExplanatoryCharacterSet = UdfVolume.ReadUdfString(data, position, 64, true);
      position += 64;
      this.VolumeAbstract = new UdfVolume.Extent(data, position);
      position += 8;
      this.VolumeCopyrightNotice = new UdfVolume.Extent(data, position);
      position += 8;
      this.ApplicationId = new UdfVolume.EntityId(data, position);
      position += 32;
      // Timestamp fields occupy 12 bytes; see ParseTimestamp for the layout.
      this.RecordingTime = UdfVolume.ParseTimestamp(data, position);
      position += 12;
      this.ImplementationId = new UdfVolume.EntityId(data, position);
      // Skips the 32-byte implementation identifier and the 64-byte implementation-use area.
      position += 32 + 64;
      this.PredecessorSequenceLocation = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.Flags = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
    }

    public void WritePrimaryVolumeDetails(InfoReport report)
    {
      report.AddItem(AppResources.Strings.aBg(), this.VolumeIdentifier);
      report.AddItem(AppResources.Strings.aBH(), (long) this.VolumeSequenceNumber, true);
      report.AddItem(AppResources.Strings.aBh(), (long) this.MaximumVolumeSequenceNumber, true);
      report.AddItem(AppResources.Strings.aBI(), (long) this.InterchangeLevel, true);
      report.AddItem(AppResources.Strings.aBi(), (long) this.MaximumInterchangeLevel, true);
      report.AddItem(AppResources.Strings.aBJ(), this.CharacterSetList, true);
      report.AddItem(AppResources.Strings.aBj(), this.MaximumCharacterSetList, true);
      report.AddItem(AppResources.Strings.aBK(), this.VolumeSetIdentifier);
      report.AddItem(AppResources.Strings.aBk(), this.DescriptorCharacterSet);
      report.AddItem(AppResources.Strings.aBL(), this.ExplanatoryCharacterSet);
      report.AddItem(AppResources.Strings.aBl(), this.RecordingTime.ToString());
      report.AddItem(AppResources.Strings.aBM(), (long) this.Flags, true);
    }
  }

  /// <summary>
  /// Decodes the file set descriptor and throws unless its tag identifier is 256.
  /// </summary>
  public class FileSetDescriptor
  {
    public UdfVolume.DescriptorTag Tag;
    public DateTime RecordingTime;
    public int InterchangeLevel;
    public int MaximumInterchangeLevel;
    public long CharacterSetList;
    public long MaximumCharacterSetList;
    public long FileSetNumber;
    public long FileSetDescriptorNumber;
    public string LogicalVolumeIdentifierCharacterSet;
    public string LogicalVolumeIdentifier;
    public string FileSetCharacterSet;
    public string FileSetIdentifier;
    public string CopyrightFileIdentifier;
    public string AbstractFileIdentifier;
    public UdfVolume.LongAllocationDescriptor RootDirectoryIcb;
    public UdfVolume.EntityId DomainIdentifier;
    public UdfVolume.LongAllocationDescriptor NextExtent;

    public FileSetDescriptor(UdfVolume volume, byte[] data, int offset)
    {
      int position = offset;
      this.Tag = new UdfVolume.DescriptorTag(data, position);
      position += 16;
      if (this.Tag.TagIdentifier != 256)
        throw new ApplicationException(AppResources.Strings.aBm());
      this.RecordingTime = UdfVolume.ParseTimestamp(data, position);
      position += 12;
      this.InterchangeLevel = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
      position += 2;
      this.MaximumInterchangeLevel = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
      position += 2;
      this.CharacterSetList = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.MaximumCharacterSetList = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.FileSetNumber = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.FileSetDescriptorNumber = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.LogicalVolumeIdentifierCharacterSet = UdfVolume.ReadUdfString(data, position, 64, true);
      position += 64;
      this.LogicalVolumeIdentifier = UdfVolume.ReadUdfString(data, position, 128, true);
      position += 128;
      this.FileSetCharacterSet = UdfVolume.ReadUdfString(data, position, 64, true);
      position += 64;
      this.FileSetIdentifier = UdfVolume.ReadUdfString(data, position, 32, true);
      position += 32;
      this.CopyrightFileIdentifier = UdfVolume.ReadUdfString(data, position, 32, true);
      position += 32;
      this.AbstractFileIdentifier = UdfVolume.ReadUdfString(data, position, 32, true);
      position += 32;
      // The constructor reads the root directory's file entry from this descriptor's location.
      this.RootDirectoryIcb = new UdfVolume.LongAllocationDescriptor(data, position);
      position += 16;
      this.DomainIdentifier = new UdfVolume.EntityId(data, position);
      position += 32;
      this.NextExtent = new UdfVolume.LongAllocationDescriptor(data, position);
    }

    public void WriteFileSetDetails(InfoReport report)
    {
      report.AddItem(AppResources.Strings.aBN(), this.LogicalVolumeIdentifier);
      report.AddItem(AppResources.Strings.aBn(), (long) this.InterchangeLevel, true);
      report.AddItem(AppResources.Strings.aBO(), (long) this.MaximumInterchangeLevel, true);
      report.AddItem(AppResources.Strings.aBo(), this.CharacterSetList, true);
      report.AddItem(AppResources.Strings.aBP(), this.MaximumCharacterSetList, true);
      report.AddItem(AppResources.Strings.aBp(), this.LogicalVolumeIdentifierCharacterSet);
      report.AddItem(AppResources.Strings.aBQ(), this.FileSetCharacterSet);
      report.AddItem(AppResources.Strings.aBq(), this.FileSetIdentifier);
      report.AddItem(AppResources.Strings.aBR(), this.CopyrightFileIdentifier);
      report.AddItem(AppResources.Strings.aBr(), this.AbstractFileIdentifier);
      report.AddItem(AppResources.Strings.aBS(), this.RecordingTime.ToString());
    }
  }

  /// <summary>
  /// A variable-length directory record that ties a name to the ICB of the file or subdirectory it
  /// names. TotalLength tells ReadDirectory where the next record begins.
  /// </summary>
  public class FileIdentifierDescriptor
  {
    public int TotalLength;
    public int FileVersionNumber;
    public int FileCharacteristics;
    public UdfVolume.LongAllocationDescriptor Icb;
    public string FileName;

    public FileIdentifierDescriptor(byte[] data, int offset)
    {
      int position = offset;
      UdfVolume.DescriptorTag tag = new UdfVolume.DescriptorTag(data, position);
      position += 16;
      if (tag.TagIdentifier != 257)
        throw new ApplicationException(AppResources.Strings.aBs());
      this.FileVersionNumber = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
      position += 2;
      this.FileCharacteristics = (int) data[position++];
      // Byte length of the name field, compression ID included.
      int nameLength = (int) data[position++];
      this.Icb = new UdfVolume.LongAllocationDescriptor(data, position);
      position += 16;
      int implementationUseLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
      position += 2;
      // The implementation-use area sits between the fixed part and the name, so it is skipped
      // first.
      position += implementationUseLength;
      // A name field of 0 or 1 bytes holds at most the compression ID, so it is not decoded.
      if (nameLength > 1)
        this.FileName = UdfVolume.ReadUdfString(data, position, nameLength, false);
      else
        this.FileName = AppResources.Strings.l();
      position += nameLength;
      // Pads the record to a multiple of 4 bytes, where 38 is the fixed part. For a name of 11
      // bytes and no implementation use, 49 rounds up to 52, so 3 padding bytes are added and
      // TotalLength is 52.
      position += 4 * ((nameLength + implementationUseLength + 38 + 3) / 4) - (nameLength + implementationUseLength + 38);
      this.TotalLength = position - offset;
    }
  }

  /// <summary>
  /// An entry built from one block holding a file entry (tag 261) or an extended file entry (tag
  /// 266). Its data is either a list of extents or InlineData, and fileSize is derived from
  /// whichever is present.
  /// </summary>
  public class FileRecord : EntryBase
  {
    public bool IsExtended = false;
    public UdfVolume.IcbTag IcbTag;
    public uint Uid;
    public uint Gid;
    public uint Permissions;
    public int FileLinkCount;
    public int RecordFormat;
    public int RecordDisplayAttributes;
    public long RecordLength;
    public long InformationLength;
    public long ObjectSize;
    public long LogicalBlocksRecorded;
    public uint Checkpoint;
    public UdfVolume.LongAllocationDescriptor ExtendedAttributeIcb;
    public UdfVolume.LongAllocationDescriptor StreamDirectoryIcb;
    public UdfVolume.EntityId ImplementationId;
    public long UniqueId;
    public byte[] InlineData;
    public List<UdfVolume.AllocationDescriptor> Extents = new List<UdfVolume.AllocationDescriptor>();

    public FileRecord(UdfVolume volume, byte[] data, int offset)
      : base(volume)
    {
      int position = offset;
      UdfVolume.DescriptorTag tag = new UdfVolume.DescriptorTag(data, position);
      position += 16;
      if (tag.TagIdentifier == 266)
        this.IsExtended = true;
      else if (tag.TagIdentifier != 261)
        throw new ApplicationException(AppResources.Strings.acC());
      this.IcbTag = new UdfVolume.IcbTag(data, position);
      // The ICB tag occupies 20 bytes.
      position += 20;
      this.Uid = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.Gid = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.Permissions = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.FileLinkCount = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position));
      position += 2;
      this.RecordFormat = (int) data[position++];
      this.RecordDisplayAttributes = (int) data[position++];
      this.RecordLength = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      this.InformationLength = (long) CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, position));
      position += 8;
      // Only the extended form stores an object size after the information length.
      if (this.IsExtended)
      {
        this.ObjectSize = (long) CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, position));
        position += 8;
      }
      this.LogicalBlocksRecorded = (long) CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, position));
      position += 8;
      // The first three timestamps are stored as access, modification and creation time, in that
      // order.
      this.lastAccessTime = UdfVolume.ParseTimestamp(data, position);
      position += 12;
      this.lastModifiedTime = UdfVolume.ParseTimestamp(data, position);
      position += 12;
      this.creationTime = UdfVolume.ParseTimestamp(data, position);
      position += 12;
      if (this.IsExtended)
      {
        // The extended form has a fourth timestamp, which is parsed and discarded to keep the
        // offsets right.
        UdfVolume.ParseTimestamp(data, position);
        position += 12;
      }
      this.Checkpoint = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      // The extended form has 4 reserved bytes after the checkpoint.
      if (this.IsExtended)
        position += 4;
      this.ExtendedAttributeIcb = new UdfVolume.LongAllocationDescriptor(data, position);
      position += 16;
      if (this.IsExtended)
      {
        this.StreamDirectoryIcb = new UdfVolume.LongAllocationDescriptor(data, position);
        position += 16;
      }
      this.ImplementationId = new UdfVolume.EntityId(data, position);
      position += 32;
      this.UniqueId = (long) CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, position));
      position += 8;
      // These are read as unsigned 32-bit values and cast to int. Values above int.MaxValue turn
      // negative and are rejected by the check below.
      int extendedAttributesLength = (int) CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      int allocationDescriptorsLength = (int) CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
      position += 4;
      // Both areas must fit inside the buffer after the fixed part. A plain file entry's fixed
      // part ends at byte 176, so in a 2048-byte block the extended attribute area can be at most
      // 1872 bytes, and the descriptor area at most 1872 minus that.
      if (extendedAttributesLength < 0 || allocationDescriptorsLength < 0 || extendedAttributesLength > data.Length - position || allocationDescriptorsLength > data.Length - position - extendedAttributesLength)
        throw new ApplicationException(AppResources.Strings.acC());
      position += extendedAttributesLength;
      // fileSize is then built up by ReadAllocationDescriptors or set from the inline length.
      this.fileSize = 0L;
      // Types 0, 1 and 2 are short, long and extended allocation descriptors; type 3 means the
      // data is embedded.
      int allocationType = this.IcbTag.Flags & 3;
      if (allocationType == 0 || allocationType == 1 || allocationType == 2)
      {
        this.ReadAllocationDescriptors(volume, data, position, allocationDescriptorsLength, false, allocationType, 0);
      }
      else
      {
        if (allocationType != 3)
          throw new ApplicationException(AppResources.Strings.acc());
        // For embedded data, the allocation descriptor area itself holds the file's bytes and is
        // copied whole.
        this.InlineData = new byte[allocationDescriptorsLength];
        Array.Copy(data, position, this.InlineData, 0, this.InlineData.Length);
        this.fileSize = (long) this.InlineData.Length;
      }
    }

    /// <summary>
    /// Appends data extents from a descriptor area to Extents. It follows continuation extents
    /// recursively, so extents keep the order in which they are listed.
    /// </summary>
    private void ReadAllocationDescriptors(UdfVolume volume, byte[] data, int offset, int length, bool hasHeader, int allocationType, int depth)
    {
      // The depth cap of 64 bounds recursion through chained or looping continuation extents.
      if (depth > 64)
        return;
      int position = offset;
      int totalLength = length;
      // A continuation block starts with a 16-byte tag (258), then 4 bytes of previous-extent
      // location, then the length of the descriptors that follow.
      if (hasHeader)
      {
        UdfVolume.DescriptorTag tag = new UdfVolume.DescriptorTag(data, position);
        position += 16;
        if (tag.TagIdentifier != 258)
          throw new ApplicationException(AppResources.Strings.acD());
        position += 4;
        totalLength = (int) CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, position));
        position += 4;
      }
      // A length that is negative or runs past the buffer is clamped to the bytes actually
      // available.
      if (totalLength < 0 || totalLength > data.Length - position)
        totalLength = Math.Max(0, data.Length - position);
      int descriptorSize;
      switch (allocationType)
      {
        case 0:
          descriptorSize = 8;
          break;
        case 1:
          descriptorSize = 16;
          break;
        default:
          descriptorSize = 20;
          break;
      }
      // Trailing bytes too short for a whole descriptor are ignored. For example, 40 bytes of
      // 16-byte descriptors yield 2.
      int count = totalLength / descriptorSize;
      for (int index = 0; index < count; ++index)
      {
        UdfVolume.AllocationDescriptor descriptor;
        if (allocationType == 0)
          descriptor = new UdfVolume.ShortAllocationDescriptor(data, position);
        else if (allocationType == 1)
          descriptor = new UdfVolume.LongAllocationDescriptor(data, position);
        else
          descriptor = new UdfVolume.ExtendedAllocationDescriptor(data, position);
        position += descriptorSize;
        if (descriptor.IsNextExtent)
        {
          // Continuation extents must name a known partition before they are read.
          if (descriptor.PartitionReference < 0 || descriptor.PartitionReference >= volume.partitionDescriptors.Count)
            throw new ApplicationException(AppResources.Strings.acD());
          // At most one block of the continuation extent is read, even if its length is larger.
          byte[] nextData = new byte[Math.Min(descriptor.ExtentLength, (long) volume.GetBlockSize())];
          volume.ReadPartitionBlocks(descriptor.PartitionReference, descriptor.ExtentLocation, nextData, 0, nextData.Length);
          // Recursing at this point inserts the continuation's extents between those listed before
          // and after it, preserving file order.
          this.ReadAllocationDescriptors(volume, nextData, 0, nextData.Length, true, allocationType, depth + 1);
        }
        else
        {
          // Only data extents are kept, and their masked lengths add up to fileSize.
          this.Extents.Add(descriptor);
          this.fileSize += descriptor.ExtentLength;
        }
      }
    }
  }
}
