/*
 * Reads an ext4 volume from a DiskVolume at a byte offset. The constructor loads the primary
 * superblock and the group descriptor table, then builds the root entry from the inode number that
 * GetAlignment returns. To find an inode, the code splits its number into a block group and an
 * index within that group's inode table, and caches the record it reads. Directory listings come
 * from joining a directory's extents into one buffer and parsing its variable-length records,
 * while file content is streamed extent by extent. Every read seeks and then reads while holding a
 * lock on the volume, because the seek position is shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Core;
using App.Dialogs;
using Archive;
using Ext4;
using FileSystems;
using Imaging;

namespace App.FileDrop
{
    public class Ext4Volume : UnixFileSystemBase
    {
		public Ext4Superblock Superblock;

		public GroupDescriptor[] GroupDescriptors;

		private PartitionScanner.ProgressHandler progressHandler;

		public DescribedEntry RootNode;

		/// <summary>
		/// Appends the handler without taking a lock. If another thread replaced the field between
		/// the read and the exchange, CompareExchange returns that newer value and the combine is
		/// retried against it.
		/// </summary>
		public override void SetProgressHandler(PartitionScanner.ProgressHandler handler)
		{
			PartitionScanner.ProgressHandler current = this.progressHandler;
			PartitionScanner.ProgressHandler previous;
			do
			{
				previous = current;
				PartitionScanner.ProgressHandler combined = (PartitionScanner.ProgressHandler)Delegate.Combine(previous, handler);
				current = System.Threading.Interlocked.CompareExchange(ref this.progressHandler, combined, previous);
			}
			while ((object)current != previous);
		}

		public Ext4Volume(DiskVolume volume, long offset) : base(volume, offset)
        {
            this.SetPartitionType(ObriRa.PartitionType.Ext4);
			lock (volume)
			{
				this.Superblock = this.ReadSuperblock(0);
				this.Label = this.Superblock.VolumeName;
				SetBlockSize((int)this.Superblock.BlockSize);
				long groupCount = this.Superblock.GetGroupCount();
				this.GroupDescriptors = new GroupDescriptor[groupCount];
				// Each descriptor record is at least 32 bytes; a larger DescriptorSize from the
				// superblock, such as 64, widens every read.
				byte[] descriptor = new byte[(this.Superblock.DescriptorSize > 32) ? this.Superblock.DescriptorSize : 32];
				// The descriptor table starts in the block after the superblock. With 4096-byte
				// blocks that is offset 4096. With 1024-byte blocks it is block 2, and with
				// 2048-byte blocks it is block 1, so both come to 2048.
				if (this.Superblock.BlockSize > 2048L)
				{
					volume.SeekTo(this.GetStartOffset() + this.Superblock.BlockSize);
				}
				else
				{
					volume.SeekTo(this.GetStartOffset() + 2048L);
				}
				// Descriptors are read back to back, relying on the position each ReadBytes leaves
				// behind.
				for (int i = 0; i < (int)groupCount; i++)
				{
					volume.ReadBytes(descriptor, 0, descriptor.Length);
					this.GroupDescriptors[i] = new GroupDescriptor(descriptor, 0);
				}
			}
			// Read outside the lock, since ReadInode takes the lock itself.
			this.RootNode = (DescribedEntry)this.ReadBlock((uint)this.GetAlignment());
			this.RootNode.entryName = CoreHelpers.DirectorySeparator.ToString();
		}
		public override List<EntryBase> ListEntries()
		{
			this.ReadDirectoryEntries(this.RootNode);
			DescribedEntry root = this.RootNode;
			if (root.children == null)
			{
				root.children = new List<EntryBase>();
			}
			return this.RootNode.children;
		}
		public override void PrepareEntry(EntryBase entry)
		{
			this.ReadDirectoryEntries((DescribedEntry)entry);
		}
		public override EntryBase ReadBlock(long inode)
		{
			InodeRecord record = this.ReadInode(inode);
			if (record == null)
			{
				return null;
			}
			DescribedEntry entry = new DescribedEntry(this, record);
			this.ReadDirectoryEntries(entry);
			return entry;
		}
		public void ReadDirectoryEntries(DescribedEntry directory)
		{
			InodeRecord record = (InodeRecord)directory.GetEntry();
			// Entries without extents, or that are not containers, return early and keep their
			// existing children.
			if (record.Extents == null || record.Extents.Count == 0 || !this.IsContainer(directory))
			{
				return;
			}
			directory.children = new List<EntryBase>();
			long length = 0L;
			foreach (Extent2 extent in record.Extents)
			{
				// For example, extents of 1 and 3 blocks with 4096-byte blocks give a 16384-byte
				// buffer.
				length += extent.BlockCount * this.Superblock.BlockSize;
			}
			byte[] data = new byte[length];
			int pos;
			lock (this.GetVolume())
			{
				pos = 0;
				foreach (Extent2 extent in record.Extents)
				{
					this.GetVolume().SeekTo(this.GetBlockOffset(extent.StartBlock));
					this.GetVolume().ReadBytes(data, pos, (int)(extent.BlockCount * this.Superblock.BlockSize));
					pos += (int)(extent.BlockCount * this.Superblock.BlockSize);
				}
			}
			// Parsing stops at the directory's recorded size rather than at the end of its last
			// block.
			if (length > record.FileSize)
			{
				length = record.FileSize;
			}
			pos = 0;
			while (pos < (int)length)
			{
				// Each record holds a 4-byte inode and a 2-byte record length. Next comes either a
				// 1-byte name length plus a 1-byte file type, or a 2-byte name length, giving 8
				// header bytes, and then the name.
				uint inode = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
				pos += 4;
				// An out-of-range inode, a record length below the 8 header bytes, or a name over
				// 255 bytes ends the whole parse.
				if ((long)inode > this.Superblock.InodesCount)
				{
					break;
				}
				ushort recordLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
				pos += 2;
				if (recordLength < 8)
				{
					break;
				}
				ushort nameLength;
				if (this.Superblock.HasFileTypes())
				{
					nameLength = (ushort)data[pos++];
					pos++;
				}
				else
				{
					nameLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
					pos += 2;
				}
				if (nameLength > 255)
				{
					break;
				}
				int nameStart = pos;
				// Skips the name and any padding. For example, a record length of 12 moves 4 bytes
				// past the name start, whatever the name length.
				pos += (int)(recordLength - 8);
				// Inode 0 marks an unused record; no entry is made for it, but its length still
				// advances the position.
				InodeRecord child = (inode > 0U) ? this.ReadInode((long)inode) : null;
				if (child != null)
				{
					DescribedEntry entry = new DescribedEntry(this, child);
					// Keeps the name inside its record body.
					if (recordLength - 8 < (int)nameLength)
					{
						nameLength = (ushort)(recordLength - 8);
					}
					if (nameLength > 0)
					{
						entry.entryName = global::System.Text.Encoding.UTF8.GetString(data, nameStart, (int)nameLength).Replace(AppResources.Strings.X(), AppResources.Strings.l());
					}
					if (inode > 0U && !entry.entryName.Equals(AppResources.Strings.CD()) && !entry.entryName.Equals(AppResources.Strings.bP()))
					{
						directory.children.Add(entry);
					}
				}
			}
			// Fills each child from its inode; creationTime takes ChangeTime.
			foreach (DescribedEntry child in directory.children)
			{
				child.fileSize = child.GetEntry().FileSize;
				child.lastAccessTime = child.GetEntry().AccessTime;
				child.creationTime = child.GetEntry().ChangeTime;
				child.lastModifiedTime = child.GetEntry().ModifyTime;
			}
		}
		/// <summary>
		/// Group 0's copy sits 1024 bytes into the volume. Other groups are found at group ×
		/// BlocksPerGroup × BlockSize, which needs Superblock to be set already.
		/// </summary>
		private Ext4Superblock ReadSuperblock(int group)
		{
			byte[] data;
			Ext4Superblock result;
			lock (this.GetVolume())
			{
				data = new byte[1024];
				if (group == 0)
				{
					this.GetVolume().SeekTo(this.GetStartOffset() + 1024L);
					this.GetVolume().ReadBytes(data, 0, 1024);
					result = new Ext4Superblock(data, 0);
				}
				else
				{
					long offset = this.Superblock.BlocksPerGroup * this.Superblock.BlockSize * (long)group;
					this.GetVolume().SeekTo(this.GetStartOffset() + offset);
					this.GetVolume().ReadBytes(data, 0, 1024);
					result = new Ext4Superblock(data, 0);
				}
			}
			return result;
		}
		public override int GetInodeCount()
		{
			return (int)this.Superblock.InodesCount;
		}
		public override FileEntry GetRecord(long inode)
		{
			return this.ReadInode(inode);
		}
		/// <summary>
		/// Records are cached by inode number, and the cache stops growing at 65536 entries. A zero
		/// offset means the group lies beyond the descriptor table, so the inode is logged and null
		/// is returned.
		/// </summary>
		public InodeRecord ReadInode(long inode)
		{
			if (this.RecordCache.ContainsKey(inode))
			{
				return (InodeRecord)this.RecordCache[inode];
			}
			long offset = this.GetInodeOffset(inode);
			if (offset == 0L)
			{
				CoreHelpers.Log(AppResources.Strings.aCW() + inode.ToString(AppResources.Strings.ae()));
				return null;
			}
			byte[] data = new byte[this.Superblock.InodeSize];
			lock (this.GetVolume())
			{
				this.GetVolume().SeekTo(offset);
				this.GetVolume().ReadBytes(data, 0, this.Superblock.InodeSize);
			}
			InodeRecord record = new InodeRecord(inode, data, 0, this);
			if (this.RecordCache.Count < 65536)
			{
				this.RecordCache[inode] = record;
			}
			return record;
		}
		/// <summary>
		/// For example, with 8192 inodes per group and 256-byte inodes, inode 8194 is in group 1 at
		/// index 1, which is the group's inode table start plus 256.
		/// </summary>
		public long GetInodeOffset(long inode)
		{
			int group = (int)((inode - 1L) / this.Superblock.InodesPerGroup);
			if (group >= this.GroupDescriptors.Length)
			{
				return 0L;
			}
			long offsetInTable = (inode - 1L) % this.Superblock.InodesPerGroup * this.Superblock.InodeSize;
			return this.GetBlockOffset(this.GroupDescriptors[group].InodeTable) + offsetInTable;
		}
		public int GetGroupIndex(long inode)
		{
			return (int)((inode - 1L) / this.Superblock.InodesPerGroup);
		}
		public long GetBlockOffset(long block)
		{
			return this.GetStartOffset() + block * this.GetBlockSize();
		}
		/// <summary>
		/// A link's target is read once, up to 4096 bytes, and stored, so later calls reuse it.
		/// </summary>
		public override string GetDisplayName(EntryBase item)
		{
			DescribedEntry entry = (DescribedEntry)item;
			if (this.IsLink(entry) && entry.LinkTarget == null)
			{
				entry.LinkTarget = this.ReadEntryText(entry, 4096u);
			}
			return entry.LinkTarget ?? AppResources.Strings.l();
		}
		/// <summary>
		/// Inline data is written whole. Otherwise the byte count is the total of all extents,
		/// capped by fileSize and then by maxBytes, where 0 means no cap. For example, 8192 extent
		/// bytes, a fileSize of 5000 and maxBytes of 1000 copy 1000 bytes, all from the first
		/// extent.
		/// </summary>
		public override void WriteContent(EntryBase item, Stream stream, ulong maxBytes)
		{
			DescribedEntry entry = (DescribedEntry)item;
			InodeRecord record = (InodeRecord)entry.GetEntry();
			if (record.InlineData != null)
			{
				stream.Write(record.InlineData, 0, record.InlineData.Length);
				return;
			}
			if (record.Extents == null || record.Extents.Count == 0)
			{
				return;
			}
			long remaining = 0L;
			for (int i = 0; i < record.Extents.Count; i++)
			{
				if (record.Extents[i].BlockCount > 0L)
				{
					remaining += record.Extents[i].BlockCount * this.Superblock.BlockSize;
				}
			}
			if (remaining > entry.fileSize)
			{
				remaining = entry.fileSize;
			}
			if (maxBytes > 0UL && remaining > (long)maxBytes)
			{
				remaining = (long)maxBytes;
			}
			lock (this.GetVolume())
			{
				int k = 0;
				// Each extent is copied from its own start block, and the loop ends once the
				// budget is used up.
				while (k < record.Extents.Count)
				{
					long offset = this.GetBlockOffset(record.Extents[k].StartBlock);
					this.GetVolume().SeekTo(offset);
					long count = record.Extents[k].BlockCount * this.Superblock.BlockSize;
					if (count > remaining)
					{
						count = remaining;
					}
					this.GetVolume().CopyTo2(stream, count);
					remaining -= count;
					if (remaining <= 0L)
					{
						break;
					}
					k++;
				}
			}
			stream.Flush();
		}

        /// <summary>
        /// Returns where the first extent starts, or the inode's own location when there are no
        /// extents.
        /// </summary>
        public override long GetDataOffset(EntryBase item)
		{
			InodeRecord record = (InodeRecord)((DescribedEntry)item).GetEntry();
			if (record.Extents != null && record.Extents.Count > 0)
			{
				return this.GetBlockOffset(record.Extents[0].StartBlock);
			}
			return this.GetInodeOffset(record.InodeNumber);
		}
		public override string GetEntryPath(EntryBase item)
		{
			return item.fullPath;
		}
		public override long GetLength()
		{
			return this.Superblock.BlocksCount * this.Superblock.BlockSize;
		}
		public override void AddReportFields(InfoReport report)
		{
			base.AddReportFields(report);
			this.Superblock.WriteProperties(report);
		}
		public override void WriteDetails(EntryBase item, InfoReport report)
		{
			DescribedEntry entry = (DescribedEntry)item;
			if (entry != null)
			{
				if (this.IsLink(entry))
				{
					// Called only to fill LinkTarget before the metadata is written.
					this.GetDisplayName(entry);
				}
				entry.WriteMetadata(report);
				if (entry.GetEntry() != null)
				{
					// Adds the block group that holds the entry's inode.
					report.AddItem(AppResources.Strings.aCX(), (long)this.GetGroupIndex(entry.GetEntry().InodeNumber), true);
				}
			}
		}
	}
}
