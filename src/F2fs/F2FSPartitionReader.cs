/*
 * Opens an F2FS partition for browsing. The constructor reads the superblock 1024 bytes into the
 * partition, then one block decoded as a checkpoint, then a table that maps node ids to block
 * numbers, and finally loads the root directory. GetRecord turns a node id into a parsed Inode
 * through that table and caches it. LoadDirectory and LoadDirectoryEntries turn directory blocks
 * into FileRecord children, PrepareEntry loads further directories on demand, and WriteContent
 * copies a file's inline data or direct blocks to a stream. Each seek-and-read pair runs under a
 * lock on the shared volume reader, so another thread can't move its position between the two
 * calls.
 */
using App.Core;
using Archive;
using ObriRa;
using FileSystems;
using Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Views;

namespace F2fs
{
	public class F2fsVolume : UnixFileSystemBase
	{
		/// <summary>
		/// Multicast delegate that SetProgressHandler extends; it is only written through
		/// Interlocked.CompareExchange.
		/// </summary>
		PartitionScanner.ProgressHandler progressHandler;
		readonly Superblock sb;
		Checkpoint cp;

		/// <summary>
		/// Maps a table slot index, which serves as the node id, to the block number holding that
		/// node. Slots whose value is zero are not stored, so a missing key means the node cannot
		/// be located.
		/// </summary>
		readonly Dictionary<int, int> nat;
		readonly FileRecord rootEntry;

		/// <summary>
		/// Appends handler without a lock. It combines against the value last read and retries
		/// whenever CompareExchange finds that another thread replaced the field in between, so
		/// concurrent additions are not lost.
		/// </summary>
		public override void SetProgressHandler(PartitionScanner.ProgressHandler handler)
		{
			PartitionScanner.ProgressHandler current = progressHandler;
			PartitionScanner.ProgressHandler previous;
			do {
				previous = current;
				PartitionScanner.ProgressHandler combined = (PartitionScanner.ProgressHandler)Delegate.Combine(previous, handler);
				current = Interlocked.CompareExchange(ref progressHandler, combined, previous);
			} while (!ReferenceEquals(current, previous));
		}

		public F2fsVolume(DiskVolume diskReader, long partitionOffset)
				: base(diskReader, partitionOffset)
		{
			SetPartitionType(PartitionType.F2FS);
			base.SetReady(false);

			// Four kilobytes cover the superblock fields plus the 512-byte volume name that
			// Superblock.Read takes from offset 124.
			byte[] buf = new byte[4096];

			lock (diskReader) {
				diskReader.SeekTo(base.GetStartOffset() + 1024);
				diskReader.ReadBytes(buf, 0, buf.Length);
			}

			// Throws when the magic or the block size exponent (12 to 16) does not match, so
			// construction fails for a partition that is not F2FS.
			sb = Superblock.Read(buf, 0);
			Label = sb.VolumeName;

			SetBlockSize(sb.BlockSize);

			byte[] cpBuf = new byte[sb.BlockSize];

			lock (diskReader) {
				// The block at SitBlockAddress is read here and decoded as the checkpoint.
				diskReader.SeekTo(base.GetStartOffset() + sb.SitBlockAddress * sb.BlockSize);
				diskReader.ReadBytes(cpBuf, 0, cpBuf.Length);
			}

			cp = Checkpoint.Read(cpBuf, 0);

			nat = new Dictionary<int, int>();

			// Must run before the root is loaded, because LoadDirectory reaches the root inode
			// through GetRecord, which looks nodes up in this map.
			BuildNatMap();

			FileRecord root = new FileRecord(this, sb.RootInodeNumber);
			root.RootName = CoreHelpers.DirectorySeparator.ToString();
			// Category.Image is the value IsContainer tests, so this marks the root as a container
			// that PrepareEntry will expand.
			root.Meta = Category.Image;
			rootEntry = root;
			LoadDirectory(rootEntry);
		}

		/// <summary>
		/// Quick check on a partition's first 2048 bytes. Bytes 1024 to 1027 must hold, in
		/// little-endian order, the magic that Superblock.Read compares against. The next two bytes
		/// are the major version, whose low byte must be under 16 and whose high byte must be zero.
		/// </summary>
		public static bool IsSuperblockPresent(byte[] firstBytes)
		{
			if (firstBytes == null || firstBytes.Length < 2048)
				return false;

			if (firstBytes[1024] == 0x10 && firstBytes[1025] == 0x20 &&
				firstBytes[1026] == 0xF5 && firstBytes[1027] == 0xF2 &&
				firstBytes[1028] < 16 && firstBytes[1029] == 0x00)
				return true;

			return false;
		}

		/// <summary>
		/// The inode range is the table size that GetMaxBlockIndex computes from the superblock.
		/// </summary>
		public override int GetInodeCount() { return sb.GetMaxBlockIndex(); }

		/// <summary>
		/// Builds a nameless record for an arbitrary node index, using the orphan name and
		/// Category.Unknown. When the node resolves to an entry, its size and times are copied
		/// over.
		/// </summary>
		public override EntryBase ReadBlock(long index)
		{
			FileRecord record = new FileRecord(this, (int)index);
			record.RootName = AppResources.Strings.OrphanEntryName();
			record.Meta = Category.Unknown;

			if (record.GetEntry() != null) {
				record.FileSize = record.GetEntry().FileSize;
				record.DateChanged = record.GetEntry().ChangeTime;
				record.DateAccessed = record.GetEntry().AccessTime;
				record.DateModified = record.GetEntry().ModifyTime;

				Inode inode = (Inode)record.GetEntry();
				if (inode.DirectBlockAddresses != null && inode.DirectBlockAddresses.Length != 0 &&
					inode.DirectBlockAddresses[0] != 0) {
					// Only the first direct address is checked here. If it is zero, RefDiskData
					// stays unset even when later addresses are in use.
					record.RefDiskData = base.GetStartOffset() + (long)inode.DirectBlockAddresses[0] * sb.BlockSize;
				}
			}

			return record;
		}

		/// <summary>
		/// Fills nat from a buffer read at SsaBlockAddress and capped at 1 MiB. Slot i maps to the
		/// NodeId of the 9-byte SitEntry stored there.
		/// </summary>
		void BuildNatMap()
		{
			long nat_offset = sb.SsaBlockAddress * sb.BlockSize;

			// For example, with 4096-byte blocks and SsaSegmentCount times BlocksPerSegment equal
			// to 1024, the area is 4 MiB, so the 1 MiB cap applies and 256 blocks are read.
			byte[] readBuf = new byte[Math.Min((int)(sb.SsaSegmentCount * sb.BlocksPerSegment) * sb.BlockSize, 1048576)];
			lock (GetVolume()) {
				GetVolume().SeekTo(base.GetStartOffset() + nat_offset);
				GetVolume().ReadBytes(readBuf, 0, readBuf.Length);
			}

			// Each NAT block holds as many 9-byte entries as fit; the rest of the block is padding.
			int perBlock = sb.BlockSize / 9;
			// With 4096-byte blocks, perBlock is 455 (4095 bytes used, 1 byte of padding). Index
			// 456 therefore maps to block 1, slot 1, at byte offset 4096 + 9 = 4105. A 256-block
			// buffer yields 116480 slots.
			for (int i = 0; i < readBuf.Length / sb.BlockSize * perBlock; i++) {
				SitEntry ne = SitEntry.Read(readBuf, i / perBlock * sb.BlockSize + i % perBlock * 9);
				if (ne.NodeId != 0)
					nat[i] = ne.NodeId;
			}

			CoreHelpers.Log(AppResources.Strings.StatusMapParsed() + nat.Count + AppResources.Strings.StatusEntriesFound());
		}

		/// <summary>
		/// Resolves a node id to a parsed Inode. It looks the id up in nat, reads that block, and
		/// checks the 24-byte footer at the end of the block. Only successful results go into
		/// RecordCache, so a failed id is looked up again on every call.
		/// </summary>
		public override FileEntry GetRecord(long fileNodeId)
		{
			FileEntry cachedEntry;
			if (RecordCache.TryGetValue(fileNodeId, out cachedEntry))
				return cachedEntry;

			int nid = (int)fileNodeId;
			int blk;

			if (!nat.TryGetValue(nid, out blk)) {
				CoreHelpers.Log(AppResources.Strings.StatusInodeNotInNat() + nid);
				return null;
			}

			long offset = base.GetStartOffset() + (long)blk * sb.BlockSize;
			byte[] buf = new byte[sb.BlockSize];

			lock (GetVolume()) {
				GetVolume().SeekTo(offset);
				GetVolume().ReadBytes(buf, 0, buf.Length);
			}

			var inodeFooter = NodeFooter.Read(buf, sb.BlockSize - 24);
			// The footer's node id and inode id must both equal the requested id, which accepts
			// only blocks that hold the inode itself.
			if (inodeFooter.NodeIdentifier != inodeFooter.InodeId || inodeFooter.NodeIdentifier != nid) {
				CoreHelpers.Log(AppResources.Strings.StatusInodeMismatch() + nid);
				return null;
			}

			var entry = Inode.Read(fileNodeId, buf, 0);
			RecordCache.Add(fileNodeId, entry);
			return entry;
		}

		/// <summary>
		/// Fills pe.Children from the directory's blocks, appending to any list already present. It
		/// returns quietly when the inode cannot be found or is not a directory, and any exception
		/// during parsing is logged, leaving the children added so far in place.
		/// </summary>
		private void LoadDirectory(FileRecord pe)
		{
			Inode desc = (Inode)GetRecord(pe.Index);
			if (desc == null) {
				return;
			}
			// The cast makes this call FileEntry.IsDirectory. Inode.IsDirectory is declared with
			// new, so it does not override the base method, and this test can differ from the one
			// on the next branch.
			if (!((FileEntry)desc).IsDirectory()) {
				return;
			}

			FileRecord rootDir = pe;
			if (rootDir.Children == null)
				rootDir.Children = new List<EntryBase>();

			try {
				CoreHelpers.Log(AppResources.Strings.Status_LoadDir() +
					pe.Index + AppResources.Strings.StatusDirInfoMapped() +
					desc.InlineFlags.ToString(AppResources.Strings.HexByteFormat()) + AppResources.Strings.Status_Size() + desc.FileSize);

				// This branch is taken when InlineFlags bit 2 is set. Here the entries live inside
				// the inode's own block, so that block is read again through nat.
				if (desc.IsDirectory() || desc.HasInlineData() && ((FileEntry)desc).IsDirectory()) {
					CoreHelpers.Log(AppResources.Strings.Status_LoadDirByte() + pe.Index);
					int inodeBlk = nat[pe.Index];
					byte[] dirData = new byte[sb.BlockSize];
					lock (GetVolume()) {
						GetVolume().SeekTo(base.GetStartOffset() + (long)inodeBlk * sb.BlockSize);
						GetVolume().ReadBytes(dirData, 0, dirData.Length);
					}

					int koff;
					int adirents;
					if (desc.HasInlineData() && !desc.IsDirectory()) {
						koff = 364;
						adirents = 182;
					} else {
						koff = 100;
						adirents = 214;
					}

					// Parses the bitmap, entries and names starting at koff within the inode
					// block; ParseWithSlots uses at most 214 slots whatever adirents is.
					DirectoryBlock dentblk = DirectoryBlock.ParseWithSlots(dirData, koff, adirents);
					LoadDirectoryEntries(dentblk, rootDir);
				} else {
					// Without inline entries, each nonzero direct address is a full directory
					// block parsed from offset 0 with 214 slots. All of these blocks feed the same
					// children list.
					int nonInlineDirPtrs = 0;
					if (desc.DirectBlockAddresses != null) {
						foreach (int ptr in desc.DirectBlockAddresses) {
							if (ptr != 0) {
								nonInlineDirPtrs++;
								CoreHelpers.Log(AppResources.Strings.StatusNonInlineLoadBlk() + ptr);
								byte[] dirBlkData = new byte[sb.BlockSize];
								lock (GetVolume()) {
									GetVolume().SeekTo(base.GetStartOffset() + (long)ptr * sb.BlockSize);
									GetVolume().ReadBytes(dirBlkData, 0, dirBlkData.Length);
								}
								DirectoryBlock dentblk = DirectoryBlock.Parse(dirBlkData, 0);
								LoadDirectoryEntries(dentblk, rootDir);
							}
						}
					}
					// A directory with a positive size but no direct blocks gets no children; the
					// case is only logged.
					if (nonInlineDirPtrs == 0 && desc.FileSize > 0) {
						CoreHelpers.Log(AppResources.Strings.StatusKernelAssumptionBroken() + desc.FileSize + AppResources.Strings.StatusKernelAssumptionEnd());
					}
				}

				CoreHelpers.Log(AppResources.Strings.Status_LoadDirDone() +
					pe.Index + AppResources.Strings.Status_Found() +
					pe.Children.Count + AppResources.Strings.Status_ChildEnt());
			} catch (Exception ex) {
				CoreHelpers.Log(AppResources.Strings.Status_LoadDirFailed() +
					pe.RootName + AppResources.Strings.Separator() + ex.Message);
			}
		}

		/// <summary>
		/// Turns the used slots of one parsed directory block into FileRecord children of dir. It
		/// skips slots with node id zero, empty names and the current or parent directory names. A
		/// name the parser could not read carries the NotAvailable text and is still added.
		/// </summary>
		void LoadDirectoryEntries(DirectoryBlock dentry, FileRecord dir)
		{
			for (int i = 0; i < dentry.SlotCount; i++) {
				if (!dentry.IsSlotUsed(i)) continue;

				Imaging.DirectoryEntry de = dentry.Entries[i];
				if (de.NodeId == 0) continue;

				string name = dentry.Names[i];

				if (string.IsNullOrEmpty(name) || name == AppResources.Strings.CurrentDir() || name == AppResources.Strings.ParentDir()) continue;

				var pe = new FileRecord(this, de.NodeId);
				pe.RootName = name;
				pe.Meta = de.FileType;

				FileRecord f2fsPe = pe;
				if (f2fsPe.GetEntry() != null) {
					f2fsPe.FileSize = f2fsPe.GetEntry().FileSize;
					f2fsPe.DateChanged = f2fsPe.GetEntry().ChangeTime;
					f2fsPe.DateAccessed = f2fsPe.GetEntry().AccessTime;
					f2fsPe.DateModified = f2fsPe.GetEntry().ModifyTime;

					Inode inode = (Inode)f2fsPe.GetEntry();
					// Unlike ReadBlock, the data offset comes from the first nonzero direct
					// address rather than only the first slot.
					if (inode.DirectBlockAddresses != null) {
						foreach (int address in inode.DirectBlockAddresses) {
							if (address != 0) {
								f2fsPe.RefDiskData = base.GetStartOffset() + (long)address * sb.BlockSize;
								break;
							}
						}
					}
				}

				// If dir.Children is null the record is dropped; LoadDirectory creates the list
				// before calling here.
				dir.Children?.Add(f2fsPe);
			}
		}

		/// <summary>
		/// Lazily loads a container the first time it is prepared. A directory that loaded with
		/// zero children is loaded again on every call.
		/// </summary>
		public override void PrepareEntry(EntryBase entry)
		{
			if (IsContainer(entry)) {
				if (entry.Children == null || entry.Children.Count == 0) {
					LoadDirectory((FileRecord)entry);
				}
			}
		}

		public override List<EntryBase> ListEntries()
		{
			// Returns a fresh empty list when the root has no children list, so callers never
			// receive null.
			return rootEntry.Children ?? new List<EntryBase>();
		}

		public override void AddReportFields(InfoReport objectToView)
		{
			base.AddReportFields(objectToView);

			// The int-typed superblock fields are widened to long for AddItem; the long fields
			// pass straight through.
			objectToView.AddItem(AppResources.Strings.DetailMajorVersion(), (long)sb.MajorVersion, true);
			objectToView.AddItem(AppResources.Strings.DetailMinorVersion(), (long)sb.MinorVersion, true);
			objectToView.AddItem(AppResources.Strings.DetailbytesPerSector(), (long)sb.SectorSize, true);
			objectToView.AddItem(AppResources.Strings.DetailBlockSize(), (long)sb.BlockSize, true);
			objectToView.AddItem(AppResources.Strings.DetailBlocksPerSeg(), (long)sb.BlocksPerSegment, true);
			objectToView.AddItem(AppResources.Strings.DetailSegsPerSec(), (long)sb.SegmentsPerSection, true);
			objectToView.AddItem(AppResources.Strings.DetailSecsPerZone(), (long)sb.SectionsPerZone, true);
			objectToView.AddItem(AppResources.Strings.DetailBlockCount(), sb.BlockCount, true);
			objectToView.AddItem(AppResources.Strings.DetailSegCountCP(), sb.CheckpointSegmentCount, true);
			objectToView.AddItem(AppResources.Strings.DetailRootInode(), (long)sb.RootInodeNumber, true);
		}

		public override void WriteDetails(EntryBase fe, InfoReport properties)
		{
			FileRecord f2fsEntry = fe as FileRecord;
			if (f2fsEntry != null) {
				properties.AddItem(AppResources.Strings.DetailInode(), f2fsEntry.Index.ToString());
				properties.AddItem(AppResources.Strings.DetailFull_Type(), f2fsEntry.Meta.ToString());
			}
		}

		/// <summary>
		/// Copies a regular file's content to streamToSave, up to a byte limit. Containers,
		/// non-FileRecord entries and unresolvable inodes write nothing. Errors are logged rather
		/// than thrown, so the stream may hold partial data.
		/// </summary>
		public override void WriteContent(EntryBase objectToSaveData, Stream streamToSave, ulong bytesPerSector)
		{
			FileRecord f2Entry = objectToSaveData as FileRecord;
			if (f2Entry == null || IsContainer(f2Entry))
			{
				return;
			}
			try
			{
				Inode file = (Inode)GetRecord(f2Entry.Index);
				if (file == null)
				{
					return;
				}
				// A positive bytesPerSector caps the byte count. For example, a FileSize of 10000
				// with bytesPerSector 4096 gives 4096, while 0 gives 10000.
				long numBytesToReadLeft = bytesPerSector > 0 ? (long)Math.Min((ulong)file.FileSize, bytesPerSector) : file.FileSize;
				if (file.HasInlineData() && file.InlineData != null)
				{
					// Inline files write at most the inline buffer's length, even when FileSize is
					// larger.
					int inlineLen = (int)Math.Min((long)file.InlineData.Length, numBytesToReadLeft);
					streamToSave.Write(file.InlineData, 0, inlineLen);
				}
				else
				{
					long currentBytesRead = 0L;
					byte[] blockBuf = new byte[sb.BlockSize];
					if (file.DirectBlockAddresses != null)
					{
						int[] block = file.DirectBlockAddresses;
						// Walks only the direct addresses, in order; the indirect addresses are
						// not followed. With 4096-byte blocks and a 10000-byte limit, the reads
						// are 4096, 4096 and then 1808 bytes.
						foreach (int blockPointer in block)
						{
							if (currentBytesRead >= numBytesToReadLeft)
							{
								break;
							}
							// A zero pointer is skipped without writing anything, so it adds no
							// bytes to the output.
							if (blockPointer != 0)
							{
								lock (GetVolume())
								{
									GetVolume().SeekTo(base.GetStartOffset() + (long)blockPointer * sb.BlockSize);
									int toRead = (int)Math.Min((long)sb.BlockSize, numBytesToReadLeft - currentBytesRead);
									GetVolume().ReadBytes(blockBuf, 0, toRead);
									streamToSave.Write(blockBuf, 0, toRead);
									currentBytesRead += toRead;
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				CoreHelpers.Log(AppResources.Strings.Status_LoadData() + f2Entry.RootName + AppResources.Strings.Separator() + ex.Message);
			}
		}

		public override string GetEntryPath(EntryBase fe)
		{
			return fe.FullPath;
		}

		public override long GetDataOffset(EntryBase fe)
		{
			return fe.RefDiskData;
		}

		public override long GetLength()
		{
			// Size in bytes of the whole volume, as the superblock's block count times the block
			// size.
			return sb.BlockCount * sb.BlockSize;
		}

		public override bool IsContainer(EntryBase re)
		{
			// The cast throws for an entry that is not a FileRecord; only Category.Image counts as
			// a container.
			return ((FileRecord)re).Meta == Category.Image;
		}

		public override string GetDisplayName(EntryBase re)
		{
			FileRecord record = (FileRecord)re;
			// Reads a link's target text at most once (up to 4096 bytes) and caches it on the
			// record. Entries with no target show the NotAvailable text.
			if (IsLink(record) && record.LinkTarget == null) {
				record.LinkTarget = ReadEntryText(record, 4096u);
			}
			return record.LinkTarget ?? AppResources.Strings.NotAvailable();
		}
	}
}

namespace Imaging
{
	#region superblock and on-disk structures
	/// <summary>
	/// Superblock structure.
	/// </summary>
	public struct Superblock
	{
		public uint Magic;
		public int MajorVersion;
		public int MinorVersion;
		public int SectorSize;
		public int SectorsPerBlock;
		public int BlockSize;
		public int BlocksPerSegment;
		public int SegmentsPerSection;
		public int SectionsPerZone;
		public long BlockCount;
		public long SegmentCount;
		public long CheckpointSegmentCount;
		public long SitSegmentCount;
		public long NatSegmentCount;
		public long SsaSegmentCount;
		public long MainSegmentCount;
		public long Segment0BlockAddress;
		public long CheckpointBlockAddress;
		public long SitBlockAddress;
		public long NatBlockAddress;
		public long SsaBlockAddress;
		public long MainBlockAddress;
		public long ReservedSegmentCount;
		public int RootInodeNumber;
		public int MetaInodeNumber;
		public int NodeInodeNumber;
		public string VolumeName;

		/// <summary>
		/// Decodes the superblock fields in order from offset: magic at 0, versions at 4 and 6,
		/// size exponents from 8 to 20, block count at 36, segment counts from 44, block addresses
		/// from 68, root inode at 96. Sizes stored as exponents become powers of two.
		/// </summary>
		public static Superblock Read(byte[] data, int offset)
		{
			Superblock instance = new Superblock();

			int currentOffset = offset;

			instance.Magic = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			if (instance.Magic != 0xF2F52010)
			{
				throw new Exception(AppResources.Strings.ExceptionNotF2FS());
			}
			instance.MajorVersion = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, currentOffset));
			currentOffset += 2;
			instance.MinorVersion = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, currentOffset));
			currentOffset += 2;
			int sector_power = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			instance.SectorSize = 1 << sector_power;
			int sec_block_power = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			instance.SectorsPerBlock = 1 << sec_block_power;
			int block_power = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			// An exponent of 12 to 16 allows block sizes of 4096 to 65536 bytes; anything else is
			// rejected as not F2FS.
			if (block_power < 12 || block_power > 16)
			{
				throw new Exception(AppResources.Strings.ExceptionNotF2FS());
			}
			instance.BlockSize = 1 << block_power;
			int sec_blk_pow = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			instance.BlocksPerSegment = 1 << sec_blk_pow;
			instance.SegmentsPerSection = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			instance.SectionsPerZone = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			// The 4 bytes at offset 32 are skipped, so BlockCount is read from offset 36.
			currentOffset += 4;
			instance.BlockCount = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, currentOffset));
			currentOffset += 8;
			instance.SegmentCount = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			instance.CheckpointSegmentCount = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			instance.SitSegmentCount = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			instance.NatSegmentCount = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			instance.SsaSegmentCount = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			instance.MainSegmentCount = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			instance.Segment0BlockAddress = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			instance.CheckpointBlockAddress = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			instance.SitBlockAddress = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			instance.NatBlockAddress = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			instance.SsaBlockAddress = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			instance.MainBlockAddress = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			instance.ReservedSegmentCount = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;

			instance.RootInodeNumber = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			instance.MetaInodeNumber = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;
			instance.NodeInodeNumber = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, currentOffset));
			currentOffset += 4;

			// The name sits at a fixed offset of 124 as UTF-16 text of up to 512 bytes, cut at the
			// first null character.
			currentOffset = offset + 124;
			instance.VolumeName = CoreHelpers.TrimAtNull(Encoding.Unicode.GetString(data, currentOffset, Math.Min(512, data.Length - currentOffset)));

			return instance;
		}

		/// <summary>
		/// Matches BuildNatMap's 9-byte slot layout but does not apply its 1 MiB cap. For example,
		/// 2 segments of 512 blocks at 4096 bytes give 1024 × 455 − 1 = 465919.
		/// </summary>
		public int GetMaxBlockIndex()
		{
			long segmentBlocks = SsaSegmentCount * BlocksPerSegment;
			int entriesPerBlock = BlockSize / 9;
			return (int)(segmentBlocks * entriesPerBlock) - 1;
		}
	}
	#endregion
}
