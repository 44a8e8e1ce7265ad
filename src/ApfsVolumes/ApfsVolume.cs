/*
 * Reads files from an APFS container on a disk volume. The constructor reads block 0 as the
 * container superblock and takes its block size from it. It then finds a volume superblock: either
 * at a given block, or by searching the checkpoint area, with a raw scan of the first blocks when
 * scanAll is set or nothing was found. OpenVolumes runs one scanning instance only to collect
 * candidate superblock blocks, then opens each candidate as a separate instance. Listing builds a
 * sorted index of filesystem-tree leaf nodes, by walking the tree through the object map or by
 * scanning every block, then loads directories lazily into shared dictionaries of entries, inodes,
 * extents and link targets. For an encrypted volume, a password unlocks a 32-byte volume key
 * through two keybags, and that key decrypts tree nodes and file content in 512-byte AES-XTS
 * units; TryUnlock clears every cache so the index is rebuilt with the new key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using App.Core;
using App.Dialogs;
using ObriRa;
using ObriRa.FileSystem.Apfs;
using Archive;
using Views;
using ContainerSuperblock = Views.ContainerSuperblock;

namespace FileSystems
{
	/// <summary>
	/// One instance covers one volume superblock of the container; all dictionaries and caches
	/// below belong to that volume and are filled on demand, not in the constructor.
	/// </summary>
	public class ApfsScanner : PartitionScanner
	{
		/// <summary>
		/// Handlers return false to cancel a tree walk or block scan; with no handler attached the
		/// null-conditional call yields null, which never compares equal to false.
		/// </summary>
		private event ProgressHandler ProgressChanged;

		/// <summary>
		/// Starts at 4096 so that block 0 can be read before the real size is known; the
		/// constructor then replaces it with the container's size when that lies between 4096 and
		/// 65536.
		/// </summary>
		private int blockSize;
		private byte[] headerBuffer;
		/// <summary>
		/// Directory id tried first as the root; LoadItems can switch it to 1, and BuildRootItems
		/// to any loaded directory.
		/// </summary>
		private ulong rootId = 2ul;
		/// <summary>
		/// Inode attributes keyed by object id, filled from type-3 records of the second
		/// LoadDirectory pass.
		/// </summary>
		private Dictionary<ulong, InodeInfo> inodes = new Dictionary<ulong, InodeInfo>();
		/// <summary>
		/// Parent id to its children keyed by file id, so a second record with the same file id
		/// under one parent replaces the first.
		/// </summary>
		private Dictionary<ulong, Dictionary<ulong, Entry>> directories = new Dictionary<ulong, Dictionary<ulong, Entry>>();
		/// <summary>
		/// Data extents per object id, in the order their records are visited, with duplicates by
		/// physical block dropped.
		/// </summary>
		private Dictionary<ulong, List<Extent>> extents = new Dictionary<ulong, List<Extent>>();
		private Dictionary<ulong, string> symlinkTargets = new Dictionary<ulong, string>();
		/// <summary>
		/// Parents whose records were already gathered, so LoadDirectory and PrepareEntry do the
		/// two-pass walk only once per directory.
		/// </summary>
		private HashSet<ulong> loadedDirectories = new HashSet<ulong>();
		/// <summary>
		/// One span per indexed leaf node with the smallest and largest object id among its keys;
		/// VisitNodesForKeys uses these ranges to pick the nodes to read.
		/// </summary>
		private List<ExtentSpan> leafNodes = new List<ExtentSpan>();
		/// <summary>
		/// True only when, after sorting by first key, the last keys are also non-decreasing; only
		/// then may VisitNodesForKeys use its forward-moving merge instead of testing every span.
		/// </summary>
		private bool leafNodesSorted;
		/// <summary>
		/// Holds up to 512 decrypted leaf-node blocks, while the 64-entry cache below holds
		/// object-map nodes read without decryption.
		/// </summary>
		private LruCache nodeCache = new LruCache(512);
		private LruCache omapNodeCache = new LruCache(64);
		/// <summary>
		/// Object id to physical block, including -1 for ids that were not found, so a missing id
		/// is not searched again.
		/// </summary>
		private Dictionary<ulong, long> objectMapCache = new Dictionary<ulong, long>();
		/// <summary>
		/// An empty list doubles as the not-loaded marker for LoadItems.
		/// </summary>
		private List<EntryBase> rootItems = new List<EntryBase>();
		private string password;
		private bool isEncrypted;
		private bool isUnlocked;
		private string lockedReason;
		private ContainerSuperblock container;
		/// <summary>The container superblock, as the object list reads its block count.</summary>
		public ContainerSuperblock Container => container;
		/// <summary>
		/// Every valid volume superblock block seen during the search, in discovery order until
		/// FindVolumeSuperblock sorts it; the set below keeps each block in the list once.
		/// </summary>
		private List<long> volumeBlocks = new List<long>();
		private HashSet<long> knownVolumeBlocks = new HashSet<long>();
		private VolumeSuperblock volume;
		/// <summary>
		/// -1 until ResolveObject first reads the volume's object map and stores its tree root
		/// block here.
		/// </summary>
		private long objectMapTree = -1L;
		/// <summary>
		/// 32 bytes once unlocked: the first 16 are the XTS data key, the last 16 the tweak key.
		/// </summary>
		private byte[] volumeKey;
		/// <summary>
		/// Raw 16-byte UUIDs as stored on disk; they select keybag entries and act as the XTS key
		/// for the keybags themselves.
		/// </summary>
		private byte[] containerUuid;
		private byte[] volumeUuid;

		/// <summary>
		/// Adding with += keeps earlier handlers; for a multicast delegate the invocation result is
		/// the value returned by the last handler.
		/// </summary>
		public override void SetProgressHandler(ProgressHandler handler)
		{
			ProgressChanged += handler;
		}

		private long lastProgressReport;

		/// <summary>True at most every 100 ms, so that a long walk does not flood the handler.</summary>
		private bool ShouldReportProgress()
		{
			long now = Environment.TickCount64;
			if (now - lastProgressReport < 100L)
			{
				return false;
			}
			lastProgressReport = now;
			return true;
		}

		public bool IsEncrypted
		{
			get { return isEncrypted; }
			private set { isEncrypted = value; }
		}

		public bool IsUnlocked
		{
			get { return isUnlocked; }
			private set { isUnlocked = value; }
		}

		/// <summary>Human-readable reason when a volume is encrypted and unusable.</summary>
		public string LockedReason
		{
			get { return lockedReason; }
			private set { lockedReason = value; }
		}

		/// <summary>
		/// Opens every volume superblock copy found in the container as its own scanner. A failing
		/// candidate, including one whose constructor left no volume, throws when its label is
		/// built and is skipped by the empty catch, so one bad block does not stop the rest.
		/// </summary>
		public static List<ApfsScanner> OpenVolumes(DiskVolume source, long startOffset, string password = null)
		{
			List<ApfsScanner> volumes = new List<ApfsScanner>();
			// This instance runs the full search with scanAll set; only its collected, sorted
			// block list is used.
			List<long> candidates = new ApfsScanner(source, startOffset, -1L, password, true).volumeBlocks;
			ApfsScanner newest = null;
			foreach (long block in candidates)
			{
				try
				{
					ApfsScanner candidate = new ApfsScanner(source, startOffset, block, password, false);
					// The label joins the volume name, when it has one, with the volume index and
					// transaction id, so copies of the same volume from different transactions can
					// be told apart.
					candidate.Label = string.Concat(new string[]
					{
						candidate.Label == null || candidate.Label == AppResources.Strings.l() ? AppResources.Strings.l() : string.Concat(candidate.Label, AppResources.Strings.aA()),
						AppResources.Strings.WQ(),
						candidate.volume.VolumeIndex.ToString(),
						AppResources.Strings.ZD(),
						candidate.volume.TransactionId.ToString()
					});
					volumes.Add(candidate);
					// Strict comparison, so of two copies with equal transaction ids the one at
					// the lower block keeps the newest mark.
					if (newest == null || candidate.volume.TransactionId > newest.volume.TransactionId)
					{
						newest = candidate;
					}
				}
				catch
				{
				}
			}
			if (newest != null)
			{
				newest.Label += AppResources.Strings.WR();
			}
			return volumes;
		}

		/// <summary>
		/// The order of steps matters: block 0 must be read with a 4096-byte guess before the real
		/// block size is known, and the superblock must be set before the UUIDs and the encryption
		/// flag can be read from it.
		/// </summary>
		public ApfsScanner(DiskVolume source, long startOffset, long volumeBlock = -1L, string password = null, bool scanAll = false)
			: base(source, startOffset)
		{
			SetPartitionType(PartitionType.APFS);
			blockSize = 4096;
			headerBuffer = new byte[4096];
			ReadBlock(0L, headerBuffer);
			container = new ContainerSuperblock(0L, headerBuffer, 0);
			// A container reporting 16384 is used as is; one reporting 2048 or 131072 falls back
			// to 4096.
			blockSize = container.BlockSize >= 4096u && container.BlockSize <= 65536u ? (int)container.BlockSize : 4096;
			headerBuffer = new byte[blockSize];
			SetBlockSize(blockSize);

			// When a block is given, a block that parses as another object type makes the cast
			// throw, and one that fails validation yields null.
			VolumeSuperblock superblock = volumeBlock >= 0L ? (VolumeSuperblock)ReadObject(volumeBlock) : FindVolumeSuperblock(scanAll);
			if (superblock == null)
			{
				try
				{
					// Last resort: the block just before the container's object map id, clamped to
					// 0; any failure is swallowed and leaves superblock null.
					superblock = (VolumeSuperblock)ReadObject(Math.Max(0L, container.ObjectMapOid - 1L));
				}
				catch
				{
				}
			}
			// Without a superblock the instance keeps volume null and stays unlocked state unset;
			// methods that check volume for null return empty results.
			if (superblock == null)
			{
				Label = AppResources.Strings.Zd();
				return;
			}
			volume = superblock;
			// UUIDs are taken from fixed byte offsets of block 0 and the volume block, keeping the
			// on-disk byte order; if the read fails, the parsed Guid is converted instead.
			containerUuid = ReadUuidBytes(0L, 72, container.Uuid);
			volumeUuid = ReadUuidBytes((long)volume.Address, 240, volume.Uuid);
			this.password = password;

			// With no password, EnsureUnlocked only records why the volume stays locked.
			DetectEncryption();
			if (IsEncrypted)
			{
				EnsureUnlocked();
			}
			Label = volume.VolumeName;
		}

		/// <summary>
		/// The lock on the shared volume object keeps the seek and the read together when several
		/// readers use the same device; the buffer must hold at least blockSize bytes.
		/// </summary>
		private void ReadBlock(long block, byte[] buffer)
		{
			lock (GetVolume())
			{
				GetVolume().SeekTo(GetBlockOffset(block));
				GetVolume().ReadBytes(buffer, 0, blockSize);
			}
		}

		/// <summary>
		/// Clears everything that was built from decrypted data, but leaves the container, volume
		/// superblock and encryption flags in place; a fresh rootItems list makes the next
		/// LoadItems rebuild.
		/// </summary>
		private void ResetState()
		{
			rootItems = new List<EntryBase>();
			rootId = 2ul;
			inodes.Clear();
			directories.Clear();
			extents.Clear();
			symlinkTargets.Clear();
			loadedDirectories.Clear();
			leafNodes.Clear();
			nodeCache.Clear();
			omapNodeCache.Clear();
			objectMapCache.Clear();
			objectMapTree = -1L;
		}

		/// <summary>
		/// Builds the node index and the root listing once. An empty root listing leaves rootItems
		/// empty, so the whole build runs again on the next call.
		/// </summary>
		private void LoadItems()
		{
			if ((IsEncrypted && !IsUnlocked) || rootItems.Count > 0)
			{
				return;
			}
			BuildNodeIndex();
			rootItems = new List<EntryBase>();
			// Directory 2 is tried first; when it has no entries, directory 1 is loaded and
			// becomes the root only if it has some.
			LoadDirectory(rootId);
			if (!directories.ContainsKey(rootId) || directories[rootId].Count == 0)
			{
				LoadDirectory(1ul);
				if (directories.ContainsKey(1ul) && directories[1ul].Count > 0)
				{
					rootId = 1ul;
				}
			}
			rootItems = BuildRootItems();
		}

		public override List<EntryBase> ListEntries()
		{
			LoadItems();
			return rootItems;
		}

		/// <summary>
		/// Size taken from the container's block count, not from the device, for example 1,000,000
		/// blocks of 4096 bytes give 4,096,000,000 bytes.
		/// </summary>
		public override long GetLength()
		{
			return container.BlockCount * GetBlockSize();
		}

		public override void AddReportFields(InfoReport writer)
		{
			base.AddReportFields(writer);
			// Views.ContainerSuperblock writes its tables only once parsed (ReadObject drops an unparsed one).
			if (container.IsValid)
			{
				container.WriteFields(writer);
			}
			volume?.WriteFields(writer);
			writer.AddItem(AppResources.Strings.xC(), IsEncrypted ? AppResources.Strings.xD() : AppResources.Strings.xc());
			writer.AddItem(AppResources.Strings.ZE(), IsUnlocked ? AppResources.Strings.xD() : AppResources.Strings.xc());
			if (!string.IsNullOrEmpty(LockedReason))
			{
				writer.AddItem(AppResources.Strings.Ze(), LockedReason);
			}
		}

		/// <summary>
		/// Raw object headers write their own fields; any other item is cast to FileItem, so an
		/// item of another type throws.
		/// </summary>
		public override void WriteDetails(EntryBase item, InfoReport writer)
		{
			if (item is ObjectHeader)
			{
				((ObjectHeader)item).WriteFields(writer);
				return;
			}
			FileItem entry = (FileItem)item;
			writer.AddItem(AppResources.Strings.ZC(), (long)entry.Id, true);
			writer.AddItem(AppResources.Strings.ZF(), (long)entry.ParentId, true);
			writer.AddItem(AppResources.Strings.Zc(), entry.Kind.ToString());
			writer.AddItem(AppResources.Strings.Fy(), (long)entry.InternalFlags, true);
			writer.AddItem(AppResources.Strings.fo(), entry.Created.ToString());
			writer.AddItem(AppResources.Strings.fP(), entry.Modified.ToString());
			writer.AddItem(AppResources.Strings.wa(), entry.Accessed.ToString());
			InodeInfo inode;
			// Inode fields are added only when the inode record was loaded by LoadDirectory.
			inodes.TryGetValue(entry.Id, out inode);
			if (inode != null)
			{
				writer.AddItem(AppResources.Strings.wB(), inode.Changed.ToString());
				// Shows the symbolic mode and the low nine permission bits in octal; mode 0x81A4
				// gives permission bits 644.
				writer.AddItem(AppResources.Strings.ex(),
				           string.Concat(UnixFileSystemBase.FormatMode((int)inode.Mode), AppResources.Strings.aO(), Convert.ToString(inode.Mode & 511, 8), AppResources.Strings.ag()),
				           (long)inode.Mode, true);
				writer.AddItem(AppResources.Strings.Zf(), (long)inode.PrivateId, true);
				writer.AddItem(AppResources.Strings.ZG(), inode.ChildCount, true);
				writer.AddItem(AppResources.Strings.Zg(), (long)inode.ProtectionClass, true);
				writer.AddItem(AppResources.Strings.ZH(), (long)inode.WriteGeneration, true);
				writer.AddItem(AppResources.Strings.Zh(), (long)inode.BsdFlags, true);
				writer.AddItem(AppResources.Strings.xO(), (long)inode.Owner, true);
				writer.AddItem(AppResources.Strings.ZI(), (long)inode.Group, true);
				writer.AddItem(AppResources.Strings.Zi(), (long)inode.UncompressedSize, true);
			}
		}

		/// <summary>
		/// Streams a file's extents in list order, capped at the file size and at maxBytes when
		/// that is non-zero; directories and items without extents write nothing.
		/// </summary>
		public override void WriteContent(EntryBase item, Stream output, ulong maxBytes)
		{
			FileItem entry = item as FileItem;
			if (entry == null || IsContainer(entry) || entry.Extents == null || entry.Extents.Count == 0)
			{
				return;
			}
			long remaining = entry.Size;
			if (maxBytes > 0ul && remaining > (long)maxBytes)
			{
				remaining = (long)maxBytes;
			}
			// Reads up to 64 KiB per call: 16 blocks of 4096 bytes, or a single block when the
			// block size is 65536.
			int blocksPerChunk = Math.Max(1, Math.Min(65536, blockSize * 16) / blockSize);
			byte[] chunk = new byte[blockSize * blocksPerChunk];
			// Decrypts only when the volume is encrypted, unlocked and holds a 32-byte key;
			// otherwise raw blocks are copied out.
			bool decrypt = IsEncrypted && IsUnlocked && volumeKey != null && volumeKey.Length == 32;
			byte[] dataKey = null;
			byte[] tweakKey = null;
			if (decrypt && volumeKey != null)
			{
				dataKey = new byte[16];
				tweakKey = new byte[16];
				Array.Copy(volumeKey, 0, dataKey, 0, 16);
				Array.Copy(volumeKey, 16, tweakKey, 0, 16);
			}
			lock (GetVolume())
			{
				foreach (Extent extent in entry.Extents)
				{
					if (remaining <= 0L)
					{
						break;
					}
					// Extents give physical block numbers, converted to a byte position on the
					// device.
					long offset = GetStartOffset() + extent.PhysicalBlock * blockSize;
					long extentRemaining = extent.Length;
					if (extentRemaining > 0L)
					{
						if (extentRemaining > remaining)
						{
							extentRemaining = remaining;
						}
						long extentLength = extentRemaining;
						// One seek per extent; the chunks of that extent are then read one after
						// another.
						GetVolume().SeekTo(offset);
						while (extentRemaining > 0L)
						{
							// several blocks per read, and one bulk decryption per chunk
							long blockCount = Math.Min((long)blocksPerChunk, (extentRemaining + blockSize - 1L) / blockSize);
							int readLength = (int)(blockCount * blockSize);
							int writeLength = (int)Math.Min(extentRemaining, (long)readLength);
							GetVolume().ReadBytes(chunk, 0, readLength);
							if (decrypt)
							{
								// The XTS tweak depends on the physical block, so the chunk's
								// first block is the extent start plus the whole blocks already
								// consumed; with 4096-byte blocks and 16-block chunks, the second
								// chunk of an extent at block 1000 starts at block 1016.
								long firstBlock = extent.PhysicalBlock + (extentLength - extentRemaining) / blockSize;
								DecryptXts(chunk, firstBlock, blockCount, dataKey, tweakKey);
							}
							output.Write(chunk, 0, writeLength);
							extentRemaining -= writeLength;
							remaining -= writeLength;
						}
					}
				}
			}
			output.Flush();
		}

		public override string GetEntryPath(EntryBase item)
		{
			return item.FullPath;
		}

		/// <summary>
		/// Byte position of the first extent on the device, or 0 when the item has no data.
		/// </summary>
		public override long GetDataOffset(EntryBase item)
		{
			FileItem entry = item as FileItem;
			if (entry != null && entry.Extents != null && entry.Extents.Count > 0)
			{
				return GetStartOffset() + entry.Extents[0].PhysicalBlock * blockSize;
			}
			return 0L;
		}

		public override bool IsContainer(EntryBase item)
		{
			FileItem entry = item as FileItem;
			return entry != null && entry.Kind == ItemType.Directory;
		}

		public override bool IsLink(EntryBase item)
		{
			FileItem entry = item as FileItem;
			return entry != null && entry.Kind == ItemType.SymLink;
		}

		/// <summary>
		/// Only links get a target: the cached extended-attribute value if one was found, otherwise
		/// up to 4096 bytes of the link's own content; other items get the resource string l().
		/// </summary>
		public override string GetDisplayName(EntryBase item)
		{
			FileItem entry = item as FileItem;
			if (entry != null && IsLink(item))
			{
				string target;
				if (symlinkTargets.TryGetValue(entry.Id, out target))
				{
					return target;
				}
				return base.ReadEntryText(entry, 4096u);
			}
			return AppResources.Strings.l();
		}

		/// <summary>
		/// Loads a directory's children when it is expanded, and does nothing while the volume is
		/// locked.
		/// </summary>
		public override void PrepareEntry(EntryBase item)
		{
			if (!IsUnlocked)
			{
				return;
			}
			FileItem entry = item as FileItem;
			if (entry == null || !IsContainer(entry))
			{
				return;
			}
			if (!loadedDirectories.Contains(entry.Id))
			{
				LoadDirectory(entry.Id);
			}
			if (entry.Children == null || entry.Children.Count == 0)
			{
				// The child path is the parent's path, its name and the separator, so a folder
				// Users at the root gives children whose path is Users followed by the separator.
				entry.Children = BuildItems(entry.Id, entry.FullPath + entry.Name + CoreHelpers.DirectorySeparator);
			}
		}

		/// <summary>
		/// Converts nanoseconds since the Unix epoch to UTC, truncated to whole milliseconds:
		/// 1,500,000,000,123,456,789 ns gives 1,500,000,000,123 ms. Zero yields the epoch, which
		/// BuildItems uses for items without an inode.
		/// </summary>
		public static DateTime ConvertTimestamp(ulong nanoseconds)
		{
			DateTime result = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			try
			{
				result = result.AddMilliseconds((double)(nanoseconds / 1000000ul));
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Parses one block by its header type; invalid superblocks and invalid maps become null,
		/// and unknown types come back as a plain ObjectHeader.
		/// </summary>
		public ObjectHeader ReadObject(long block)
		{
			byte[] buffer = new byte[blockSize];
			ReadBlock(block, buffer);
			ObjectHeader header = new ObjectHeader(block, buffer, 0);
			if (header.Type == BlockType.ContainerSuperblock)
			{
				header = new ContainerSuperblock(block, buffer, 0);
				if (!((ContainerSuperblock)header).IsValid)
				{
					header = null;
				}
			}
			else if (header.Type == BlockType.FS)
			{
				header = new VolumeSuperblock(block, buffer, 0);
				if (!((VolumeSuperblock)header).IsValid)
				{
					header = null;
				}
			}
			else if (header.Type == BlockType.BTree)
			{
				header = new TreeNode(block, buffer, 0);
			}
			// ObjectMapNode has the layout of a checkpoint map (40-byte mappings from +40), and
			// CheckpointMap that of an object map (the tree OID at +48).
			else if (header.Type == BlockType.CheckpointMap)
			{
				header = new ObjectMapNode(block, buffer, 0);
				if (!((ObjectMapNode)header).IsValid)
				{
					header = null;
				}
			}
			else if (header.Type == BlockType.OMap)
			{
				header = new CheckpointMap(block, buffer, 0);
			}
			return header;
		}

		/// <summary>
		/// For example, with 4096-byte blocks, block 10 lies 40,960 bytes after the partition
		/// start.
		/// </summary>
		public long GetBlockOffset(long block)
		{
			return GetStartOffset() + block * blockSize;
		}

		/// <summary>
		/// The checkpoint search comes first; the raw scan only runs when it found nothing or every
		/// copy is wanted, and Newer keeps whichever has the higher transaction id.
		/// </summary>
		private VolumeSuperblock FindVolumeSuperblock(bool scanAll)
		{
			VolumeSuperblock found = FindLatestFromCheckpoints();
			if (found == null || scanAll)
			{
				found = Newer(found, ScanForVolumeSuperblocks());
			}
			// Sorted so that OpenVolumes opens the candidates in ascending block order.
			volumeBlocks.Sort();
			return found;
		}

		// The newest volume superblock reachable from the container's checkpoint area.
		private VolumeSuperblock FindLatestFromCheckpoints()
		{
			// Without a valid container there is no checkpoint area to read.
			if (container == null || !container.IsValid)
			{
				return null;
			}
			VolumeSuperblock latest = null;
			List<ContainerSuperblock> candidates = new List<ContainerSuperblock>();
			candidates.Add(container);
			HashSet<long> seenObjectMaps;
			// The descriptor area is walked only when the top bit of its block count is clear;
			// otherwise only the current container superblock is used as a candidate.
			if ((container.CheckpointDescBlocks & 0x80000000u) == 0u)
			{
				ulong descBase = container.CheckpointDescBase;
				// A base of 1 and a count of 8 give blocks 1 to 8; the loop also stops at block 0
				// or at the first block outside the container or device.
				long descEnd = (long)descBase + container.CheckpointDescBlocks;
				byte[] buffer = new byte[blockSize];
				for (long block = (long)descBase; block > 0L && block < descEnd && IsBlockInRange(block); block++)
				{
					try
					{
						ReadBlock(block, buffer);
						// Blocks with a bad checksum are skipped rather than parsed.
						if (!ObjectHeader.ValidateChecksum(buffer, 0, blockSize))
						{
							continue;
						}
						ObjectHeader header = new ObjectHeader(block, buffer, 0);
						if (header.Type == BlockType.ContainerSuperblock)
						{
							ContainerSuperblock candidate = new ContainerSuperblock(block, buffer, 0);
							if (candidate.IsValid)
							{
								candidates.Add(candidate);
							}
						}
						else if (header.Type == BlockType.CheckpointMap)
						{
							ObjectMapNode map = new ObjectMapNode(block, buffer, 0);
							if (map.IsValid && map.Entries != null)
							{
								foreach (BlockEntry mapEntry in map.Entries)
								{
									if (mapEntry.Type == BlockType.FS)
									{
										// cpm_paddr, the 8 bytes at +32 of a mapping, is read by BlockEntry as Count.
										latest = Newer(latest, ReadVolumeSuperblock((long)mapEntry.Count));
									}
								}
							}
						}
					}
					catch
					{
					}
				}
			}
			// The container becomes the candidate with the highest transaction id whose block size
			// matches the one already in use, since every buffer is sized by it.
			foreach (ContainerSuperblock candidate in candidates)
			{
				if (candidate.TransactionId > container.TransactionId && (long)candidate.BlockSize == blockSize)
				{
					container = candidate;
				}
			}
			// Each distinct object map is resolved once; every volume id listed by a container is
			// looked up in that map's tree and read as a superblock.
			seenObjectMaps = new HashSet<long>();
			foreach (ContainerSuperblock candidate in candidates)
			{
				if (candidate.VolumeOids != null && seenObjectMaps.Add(candidate.ObjectMapOid))
				{
					long tree = ReadObjectMapTree(candidate.ObjectMapOid);
					if (tree > 0L)
					{
						foreach (long oid in candidate.VolumeOids)
						{
							if (oid > 0L)
							{
								try
								{
									// A lookup failure for one volume id is swallowed so the other
									// ids are still tried.
									latest = Newer(latest, ReadVolumeSuperblock(LookupObjectMap(tree, (ulong)oid)));
								}
								catch
								{
								}
							}
						}
					}
				}
			}
			return latest;
		}

		/// <summary>Fallback: scans the start of the container for volume superblocks.</summary>
		private VolumeSuperblock ScanForVolumeSuperblocks()
		{
			// Scans at most 65,536 blocks, which is 256 MiB with 4096-byte blocks, and never past
			// the device end.
			long limit = Math.Min(Math.Min(container.BlockCount, GetAvailableBlockCount()), 65536L);
			if (limit <= 0L)
			{
				return null;
			}
			// With 4096-byte blocks each read covers 256 blocks, that is 1 MiB.
			int blocksPerRead = Math.Max(1, 1048576 / blockSize);
			byte[] buffer = new byte[blocksPerRead * blockSize];
			VolumeSuperblock result = null;
			for (long first = 0L; first < limit; first += blocksPerRead)
			{
				int count = (int)Math.Min((long)blocksPerRead, limit - first);
				try
				{
					lock (GetVolume())
					{
						GetVolume().SeekTo(GetBlockOffset(first));
						GetVolume().ReadBytes(buffer, 0, count * blockSize);
					}
				}
				catch
				{
					continue;
				}
				for (int i = 0; i < count; i++)
				{
					int offset = i * blockSize;
					// The 16-bit type at byte 24 must equal 13 before the checksum is computed, so
					// most blocks are rejected without checksumming.
					if (CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(buffer, offset + 24)) == 13 && ObjectHeader.ValidateChecksum(buffer, offset, blockSize))
					{
						VolumeSuperblock superblock = new VolumeSuperblock(first + i, buffer, offset);
						if (superblock.IsValid)
						{
							// Every valid copy is recorded, not only the newest, which is what
							// OpenVolumes relies on.
							AddVolumeBlock(superblock.Address);
							result = Newer(result, superblock);
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Returns null for a block outside the container or device, a bad checksum, an invalid
		/// superblock or another object type; a valid one is recorded in volumeBlocks.
		/// </summary>
		private VolumeSuperblock ReadVolumeSuperblock(long block)
		{
			if (block <= 0L || !IsBlockInRange(block))
			{
				return null;
			}
			try
			{
				byte[] buffer = new byte[blockSize];
				ReadBlock(block, buffer);
				if (!ObjectHeader.ValidateChecksum(buffer, 0, blockSize))
				{
					return null;
				}
				VolumeSuperblock superblock = new VolumeSuperblock(block, buffer, 0);
				if (!superblock.IsValid || superblock.Type != BlockType.FS)
				{
					return null;
				}
				AddVolumeBlock(block);
				return superblock;
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Returns the object map's tree root block, or -1 when the map block is out of range,
		/// fails its checksum, has another type or points outside the container.
		/// </summary>
		private long ReadObjectMapTree(long block)
		{
			if (!IsBlockInRange(block))
			{
				return -1L;
			}
			try
			{
				byte[] buffer = new byte[blockSize];
				ReadBlock(block, buffer);
				if (!ObjectHeader.ValidateChecksum(buffer, 0, blockSize))
				{
					return -1L;
				}
				CheckpointMap omap = new CheckpointMap(block, buffer, 0);
				if (omap.Type != BlockType.OMap)
				{
					return -1L;
				}
				long tree = (long)omap.TreeOid;
				return IsBlockInRange(tree) ? tree : -1L;
			}
			catch
			{
			}
			return -1L;
		}

		private void AddVolumeBlock(long block)
		{
			if (knownVolumeBlocks.Add(block))
			{
				volumeBlocks.Add(block);
			}
		}

		/// <summary>
		/// A tie keeps best, so the first copy found wins among equal transaction ids.
		/// </summary>
		private static VolumeSuperblock Newer(VolumeSuperblock best, VolumeSuperblock candidate)
		{
			if (best == null)
			{
				return candidate;
			}
			if (candidate == null)
			{
				return best;
			}
			if (candidate.TransactionId <= best.TransactionId)
			{
				return best;
			}
			return candidate;
		}

		/// <summary>
		/// Whole blocks that fit on the device after the partition start, rounded down.
		/// </summary>
		private long GetAvailableBlockCount()
		{
			return (GetVolume().GetSize() - GetStartOffset()) / blockSize;
		}

		/// <summary>
		/// A block must lie inside both the container's declared size and the physical device.
		/// </summary>
		private bool IsBlockInRange(long block)
		{
			return block >= 0L && block < container.BlockCount && block < GetAvailableBlockCount();
		}

		/// <summary>
		/// Finds an object id's physical block in an object-map tree read without decryption. Each
		/// node's table of contents starts after its table-space offset from byte 56, keys follow
		/// it, and values are addressed back from the end. Index nodes descend to the child of the
		/// last key not above the id; leaves return the match with the highest transaction id. The
		/// walk gives up after 32 levels and returns -1 for a bad block, an empty node or no match.
		/// </summary>
		private long LookupObjectMap(long treeBlock, ulong objectId)
		{
			long block = treeBlock;
			for (int depth = 0; depth < 32; depth++)
			{
				if (block < 0L || block >= container.BlockCount)
				{
					return -1L;
				}
				// Object-map nodes come through their own raw cache, separate from the decrypted
				// leaf-node cache.
				byte[] data = GetOmapNode(block);
				TreeNode node = new TreeNode(block, data, 0);
				if (node.KeyCount == 0u)
				{
					return -1L;
				}
				// A node counts as a leaf at level 0 or when flag bit 2 is set.
				bool isLeaf = node.Level == 0 || (node.Flags3 & 2) != 0;
				bool isRoot = (node.Flags3 & 1) != 0;
				int tocStart = 56 + node.TableSpace.Offset;
				int keyStart = 56 + node.TableSpace.Offset + node.TableSpace.Length;
				// Root nodes keep their last 40 bytes for other data, so their values are
				// addressed back from blockSize minus 40.
				int valueEnd = isRoot ? blockSize - 40 : blockSize;
				int count = (int)node.KeyCount;
				if (isLeaf)
				{
					long found = -1L;
					ulong foundXid = 0ul;
					for (int i = 0; i < count; i++)
					{
						int tocEntry = tocStart + i * 4;
						if (tocEntry + 4 > data.Length)
						{
							break;
						}
						ushort keyOffset = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, tocEntry));
						ushort valueOffset = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, tocEntry + 2));
						int keyPosition = keyStart + keyOffset;
						int valuePosition = valueEnd - valueOffset;
						// Keys are 16 bytes, the object id then the transaction id; the value's
						// second 8 bytes hold the physical block.
						if (keyPosition >= 0 && keyPosition + 16 <= data.Length && valuePosition >= 0 && valuePosition + 16 <= data.Length && CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, keyPosition)) == objectId)
						{
							ulong xid = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, keyPosition + 8));
							ulong address = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, valuePosition + 8));
							// For keys (1026, xid 5, block 300) and (1026, xid 9, block 412), id
							// 1026 resolves to 412.
							if (found == -1L || xid > foundXid)
							{
								foundXid = xid;
								found = (long)address;
							}
						}
					}
					return found;
				}
				long child = -1L;
				for (int i = 0; i < count; i++)
				{
					int tocEntry = tocStart + i * 4;
					if (tocEntry + 4 > data.Length)
					{
						break;
					}
					ushort keyOffset = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, tocEntry));
					ushort valueOffset = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, tocEntry + 2));
					int keyPosition = keyStart + keyOffset;
					int valuePosition = valueEnd - valueOffset;
					// Keys are in ascending order, so the first key above the id ends the scan;
					// with keys 10, 50 and 90, id 60 follows the child stored under 50.
					if (keyPosition < 0 || keyPosition + 16 > data.Length || valuePosition < 0 || valuePosition + 8 > data.Length || CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, keyPosition)) > objectId)
					{
						break;
					}
					// In index nodes the value's first 8 bytes are the child's block number.
					child = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, valuePosition));
				}
				if (child < 0L)
				{
					return -1L;
				}
				block = child;
			}
			return -1L;
		}

		/// <summary>
		/// Maps a virtual object id to a block through the volume's object map. The map's tree root
		/// is read once, without checksum check, and kept in objectMapTree; every lookup result,
		/// including -1, is cached per id.
		/// </summary>
		public long ResolveObject(ulong objectId)
		{
			if (volume == null)
			{
				return -1L;
			}
			long cached;
			if (objectMapCache.TryGetValue(objectId, out cached))
			{
				return cached;
			}
			long block;
			if (objectMapTree < 0L)
			{
				// apfs_omap_oid, the field at +128, is read by VolumeSuperblock as FileTreeOid.
				long omapBlock = (long)volume.FileTreeOid;
				if (omapBlock <= 0L || omapBlock >= container.BlockCount)
				{
					return -1L;
				}
				try
				{
					byte[] buffer = new byte[blockSize];
					ReadBlock(omapBlock, buffer);
					CheckpointMap omap = new CheckpointMap(omapBlock, buffer, 0);
					objectMapTree = (long)omap.TreeOid;
				}
				catch
				{
					return -1L;
				}
			}
			if (objectMapTree <= 0L || objectMapTree >= container.BlockCount)
			{
				return -1L;
			}
			block = LookupObjectMap(objectMapTree, objectId);
			// Misses are cached as -1 as well, so repeated lookups of an absent id do not walk the
			// tree again.
			objectMapCache[objectId] = block;
			return block;
		}

		/// <summary>
		/// Prefers walking the filesystem tree from its resolved root; a linear scan of every block
		/// is used when the root cannot be resolved, the walk is cancelled or it finds no leaf.
		/// </summary>
		private void BuildNodeIndex()
		{
			leafNodes.Clear();
			if (volume != null)
			{
				// apfs_root_tree_oid, the field at +136, is read by VolumeSuperblock as SnapshotTreeOid.
				long rootBlock = ResolveObject(volume.SnapshotTreeOid);
				// The root id is resolved through the object map before the walk can start.
				if (rootBlock > 0L && rootBlock < container.BlockCount && WalkTree(rootBlock) && leafNodes.Count > 0)
				{
					SortLeafNodes();
					return;
				}
			}
			// The scan appends to leafNodes, after any leaves the walk had already added.
			ScanLeafNodes();
			SortLeafNodes();
		}

		/// <summary>
		/// Breadth-first walk over decrypted filesystem-tree nodes. The visited set stops cycles;
		/// leaves are indexed and cached, and index nodes queue their children after resolving each
		/// child's virtual id. Returns false when cancelled, otherwise whether any leaf was found.
		/// An exception on one block skips that block.
		/// </summary>
		private bool WalkTree(long rootBlock)
		{
			byte[] buffer = new byte[blockSize];
			Queue<long> pending = new Queue<long>();
			HashSet<long> visited = new HashSet<long>();
			pending.Enqueue(rootBlock);
			while (pending.Count > 0)
			{
				long block = pending.Dequeue();
				long available = (GetVolume().GetSize() - GetStartOffset()) / blockSize;
				// The device size is checked for every block, not only the container's count.
				if (block >= 0L && block < container.BlockCount && block < available && visited.Add(block))
				{
					try
					{
						if (ShouldReportProgress())
						{
							// A false reply from the handler ends the walk at once.
							if (ProgressChanged?.Invoke(string.Concat(AppResources.Strings.ZK(), block.ToString()), 10d, Priority.Normal) == false)
							{
								return false;
							}
						}
						ReadBlockDecrypted(block, buffer);
						ObjectHeader header = new ObjectHeader(block, buffer, 0);
						// Only B-tree nodes whose subtype marks them as filesystem-tree nodes are
						// followed.
						if (header.Type != BlockType.BTree && header.Type != BlockType.BTreeNode || header.Subtype != BlockType.FSTree)
						{
							continue;
						}
						TreeNode node = new TreeNode(block, buffer, 0);
						if (node.KeyCount == 0u)
						{
							continue;
						}
						if (node.Level == 0 || (node.Flags3 & 2) != 0)
						{
							AddLeafNode(block, buffer, node);
							continue;
						}
						ForEachRecord(buffer, node, (node.Flags3 & 1) != 0, (data, keyOffset, keyLength, valueOffset, valueLength) =>
						{
							ulong childId;
							if (valueLength >= 8)
							{
								childId = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, valueOffset));
							}
							else if (keyLength >= 8)
							{
								childId = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, keyOffset));
							}
							else
							{
								return;
							}
							// Only the low 60 bits are an object id: 0x3000000000000402 gives
							// 0x402.
							ulong objectId = childId & 0x0FFFFFFFFFFFFFFFul;
							long childBlock = ResolveObject(objectId);
							if (childBlock > 0L && childBlock < container.BlockCount)
							{
								pending.Enqueue(childBlock);
							}
						});
					}
					catch
					{
					}
				}
			}
			return leafNodes.Count > 0;
		}

		/// <summary>
		/// Indexes every block with a filesystem-tree leaf header, whether or not the current tree
		/// references it. Cancelling keeps the leaves found so far, and a block that fails to read
		/// or parse is skipped.
		/// </summary>
		private void ScanLeafNodes()
		{
			byte[] buffer = new byte[blockSize];
			long available = (GetVolume().GetSize() - GetStartOffset()) / blockSize;
			for (long limit = Math.Min(container.BlockCount, available), block = 0L; block < limit; block++)
			{
				try
				{
					if (ShouldReportProgress())
					{
						if (ProgressChanged?.Invoke(string.Concat(AppResources.Strings.ZK(), block.ToString()), 10d, Priority.Normal) == false)
						{
							break;
						}
					}
					ReadBlockDecrypted(block, buffer);
					ObjectHeader header = new ObjectHeader(block, buffer, 0);
					if (header.Type != BlockType.BTree && header.Type != BlockType.BTreeNode || header.Subtype != BlockType.FSTree)
					{
						continue;
					}
					TreeNode node = new TreeNode(block, buffer, 0);
					// Only level-0 nodes are taken here; index nodes are not followed.
					if (node.Level != 0 || node.KeyCount == 0u)
					{
						continue;
					}
					AddLeafNode(block, buffer, node);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Records the range of object ids found in a leaf's keys. Keys for ids 0x10, 0x10 and 0x25
		/// give the span 0x10 to 0x25.
		/// </summary>
		private void AddLeafNode(long block, byte[] data, TreeNode node)
		{
			ulong firstKey = ulong.MaxValue;
			ulong lastKey = 0ul;
			bool isRoot = (node.Flags3 & 1) != 0;
			ForEachRecord(data, node, isRoot, (recordData, keyOffset, keyLength, valueOffset, valueLength) =>
			{
				if (keyLength < 8)
				{
					return;
				}
				ulong key = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(recordData, keyOffset)) & 0x0FFFFFFFFFFFFFFFul;
				if (key < firstKey)
				{
					firstKey = key;
				}
				if (key > lastKey)
				{
					lastKey = key;
				}
			});
			// No key of at least 8 bytes means firstKey stays above lastKey, and the node is not
			// indexed.
			if (firstKey > lastKey)
			{
				return;
			}
			leafNodes.Add(new ExtentSpan
			{
				BlockNumber = block,
				IsRoot = isRoot,
				FirstKey = firstKey,
				LastKey = lastKey
			});
			// A copy is cached because the caller reuses its buffer for the next block.
			nodeCache.Put(block, (byte[])data.Clone());
		}

		/// <summary>
		/// Sorts spans by first key, then last key. The sorted flag is cleared when a later span
		/// ends before an earlier one; spans 5..9 followed by 6..8 clear it and force the linear
		/// path.
		/// </summary>
		private void SortLeafNodes()
		{
			leafNodes.Sort((left, right) =>
			{
				int result = left.FirstKey.CompareTo(right.FirstKey);
				if (result == 0)
				{
					return left.LastKey.CompareTo(right.LastKey);
				}
				return result;
			});
			leafNodesSorted = true;
			for (int i = 1; i < leafNodes.Count; i++)
			{
				if (leafNodes[i - 1].LastKey > leafNodes[i].LastKey)
				{
					leafNodesSorted = false;
					return;
				}
			}
		}

		/// <summary>
		/// Calls back for every record of each leaf whose span covers one of the keys; the keys
		/// must be in ascending order, as both LoadDirectory passes provide.
		/// </summary>
		private void VisitNodesForKeys(ulong[] keys, Action<byte[], int, int, int, int> callback)
		{
			if (keys.Length == 0)
			{
				return;
			}
			long lastVisited;
			int start;
			// With overlapping spans the merge cannot be used, so every span is tested with a
			// binary search over the keys.
			if (!leafNodesSorted)
			{
				foreach (ExtentSpan span in leafNodes)
				{
					if (SpanContainsAny(span, keys))
					{
						VisitNode(span, callback);
					}
				}
				return;
			}
			lastVisited = -1L;
			start = 0;
			foreach (ulong key in keys)
			{
				// Spans ending before the key are passed for good; this is valid only because both
				// keys and last keys are ascending.
				while (start < leafNodes.Count && leafNodes[start].LastKey < key)
				{
					start++;
				}
				for (int i = start; i < leafNodes.Count && leafNodes[i].FirstKey <= key; i++)
				{
					// lastVisited only skips the node visited just before, so a node can be read
					// twice; the record handlers tolerate this through dictionary overwrites and
					// extent de-duplication.
					if (leafNodes[i].LastKey >= key && leafNodes[i].BlockNumber != lastVisited)
					{
						VisitNode(leafNodes[i], callback);
						lastVisited = leafNodes[i].BlockNumber;
					}
				}
			}
		}

		/// <summary>
		/// A node that fails to read or parse is skipped without stopping the other visits.
		/// </summary>
		private void VisitNode(ExtentSpan span, Action<byte[], int, int, int, int> callback)
		{
			try
			{
				byte[] data = GetNode(span.BlockNumber);
				TreeNode node = new TreeNode(span.BlockNumber, data, 0);
				ForEachRecord(data, node, span.IsRoot, callback);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Binary search for the first key not below FirstKey, then a check that it is within
		/// LastKey. For keys 3, 8, 20 and span 10..15 it stops at 20, which is above 15, so the
		/// span is not used.
		/// </summary>
		private static bool SpanContainsAny(ExtentSpan span, ulong[] keys)
		{
			int low = 0;
			int high = keys.Length;
			while (low < high)
			{
				int middle = low + (high - low) / 2;
				if (keys[middle] < span.FirstKey)
				{
					low = middle + 1;
				}
				else
				{
					high = middle;
				}
			}
			return low < keys.Length && keys[low] <= span.LastKey;
		}

		/// <summary>
		/// Leaf nodes are decrypted when the volume is unlocked; object-map nodes below are read as
		/// stored.
		/// </summary>
		private byte[] GetNode(long block)
		{
			return nodeCache.GetOrAdd(block, new Func<long, byte[]>(ReadDecryptedBlock));
		}

		private byte[] GetOmapNode(long block)
		{
			return omapNodeCache.GetOrAdd(block, new Func<long, byte[]>(ReadRawBlock));
		}

		/// <summary>
		/// Gathers a directory in two passes over the index. The first takes records of type 9
		/// keyed by the parent id, adding directory entries and collecting child ids. The second
		/// takes records keyed by those child ids: inodes, extents and extended attributes. The
		/// directory's own inode is not loaded here.
		/// </summary>
		private void LoadDirectory(ulong parentId)
		{
			if (loadedDirectories.Contains(parentId))
			{
				return;
			}
			if (!directories.ContainsKey(parentId))
			{
				directories[parentId] = new Dictionary<ulong, Entry>();
			}
			HashSet<ulong> childIds = new HashSet<ulong>();
			// The record type sits in the top 4 bits of the key header and the object id in the
			// low 60: 0x9000000000000002 is a type-9 record for id 2.
			VisitNodesForKeys(new ulong[] { parentId }, (data, keyOffset, keyLength, valueOffset, valueLength) =>
			{
				if (keyLength < 8)
				{
					return;
				}
				ulong header = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, keyOffset));
				ulong id = header & 0x0FFFFFFFFFFFFFFFul;
				if ((int)(header >> 60) != 9 || id != parentId)
				{
					return;
				}
				AddDirectoryRecord(data, keyOffset, keyLength, valueOffset, valueLength, id);
				if (valueLength >= 8)
				{
					ulong childId = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, valueOffset));
					if (childId != 0ul)
					{
						childIds.Add(childId);
					}
				}
			});
			// Sorted because VisitNodesForKeys needs ascending keys.
			if (childIds.Count > 0)
			{
				ulong[] keys = new ulong[childIds.Count];
				childIds.CopyTo(keys);
				Array.Sort<ulong>(keys);
				// An inode record only counts extents already collected into its size; extents
				// visited after it in this pass do not change it.
				VisitNodesForKeys(keys, (data, keyOffset, keyLength, valueOffset, valueLength) =>
				{
					if (keyLength < 8)
					{
						return;
					}
					ulong header = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, keyOffset));
					ulong id = header & 0x0FFFFFFFFFFFFFFFul;
					if (!childIds.Contains(id))
					{
						return;
					}
					switch ((int)(header >> 60))
					{
						case 3:
							AddInodeRecord(data, valueOffset, valueLength, id);
							return;
						case 8:
							AddExtentRecord(data, keyOffset, keyLength, valueOffset, valueLength, id);
							return;
						case 4:
							AddXattrRecord(data, keyOffset, keyLength, valueOffset, valueLength, id);
							return;
					}
				});
			}
			// Marked as loaded even when nothing was found, so an empty directory is not searched
			// again.
			loadedDirectories.Add(parentId);
		}

		/// <summary>
		/// Adapts the five-argument callback to the delegate type that RecordParser expects.
		/// </summary>
		private void ForEachRecord(byte[] data, TreeNode node, bool isRoot, Action<byte[], int, int, int, int> callback)
		{
			RecordParser.WalkRecords(data, blockSize, node, isRoot, new RecordParser.ParseCallback(callback.Invoke));
		}

		/// <summary>
		/// Needs at least 18 value bytes: the file id at 0 and flags at 16, whose low 4 bits give
		/// the kind. Records with file id 0 or a blank name are dropped.
		/// </summary>
		private void AddDirectoryRecord(byte[] data, int keyOffset, int keyLength, int valueOffset, int valueLength, ulong parentId)
		{
			if (valueLength < 18)
			{
				return;
			}
			ulong fileId = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, valueOffset));
			if (fileId == 0ul)
			{
				return;
			}
			string name = RecordParser.ReadName(data, keyOffset, keyLength);
			if (string.IsNullOrWhiteSpace(name))
			{
				return;
			}
			ItemType kind = ToItemType(CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, valueOffset + 16)));
			Dictionary<ulong, Entry> entries;
			if (!directories.TryGetValue(parentId, out entries))
			{
				entries = new Dictionary<ulong, Entry>();
				directories[parentId] = entries;
			}
			// Keyed by file id, so a second entry for the same id in one directory replaces the
			// first.
			entries[fileId] = new Entry
			{
				ParentId = parentId,
				FileId = fileId,
				Name = name,
				Kind = kind
			};
		}

		/// <summary>
		/// Needs the 92-byte fixed part of an inode value; fields are read at fixed offsets, and
		/// the size comes from the first value RecordParser finds after it.
		/// </summary>
		private void AddInodeRecord(byte[] data, int valueOffset, int valueLength, ulong id)
		{
			if (valueLength < 92)
			{
				return;
			}
			InodeInfo inode = new InodeInfo();
			inode.Oid = id;
			inode.ParentOid = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, valueOffset));
			inode.PrivateId = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, valueOffset + 8));
			inode.Created = ConvertTimestamp(CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, valueOffset + 16)));
			inode.Modified = ConvertTimestamp(CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, valueOffset + 24)));
			inode.Changed = ConvertTimestamp(CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, valueOffset + 32)));
			inode.Accessed = ConvertTimestamp(CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, valueOffset + 40)));
			inode.InternalFlags = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, valueOffset + 48));
			inode.ChildCount = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, valueOffset + 56));
			inode.ProtectionClass = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, valueOffset + 60));
			inode.WriteGeneration = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, valueOffset + 64));
			inode.BsdFlags = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, valueOffset + 68));
			inode.Owner = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, valueOffset + 72));
			inode.Group = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, valueOffset + 76));
			inode.Mode = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, valueOffset + 80));
			inode.UncompressedSize = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, valueOffset + 84));
			inode.Size = 0L;
			// A stream size counts only when it is non-zero and below the container's byte size;
			// with 1,000,000 blocks of 4096 bytes the limit is 4,096,000,000.
			ulong streamSize = RecordParser.ReadFirstValue(data, valueOffset, valueLength);
			if (streamSize > 0ul && streamSize < (ulong)(container.BlockCount * blockSize))
			{
				inode.Size = (long)streamSize;
			}
			List<Extent> fileExtents;
			// Without a usable stream size, the size is the sum of the extents collected so far
			// for this id.
			if (inode.Size == 0L && extents.TryGetValue(id, out fileExtents))
			{
				long total = 0L;
				foreach (Extent extent in fileExtents)
				{
					total += extent.Length;
				}
				inode.Size = total;
			}
			inodes[id] = inode;
		}

		/// <summary>
		/// Adds one data extent: the low 56 bits of the first 8 value bytes are the length in
		/// bytes, the next 8 the physical block. The key's logical offset is not read, so extents
		/// keep the order their records are visited in.
		/// </summary>
		private void AddExtentRecord(byte[] data, int keyOffset, int keyLength, int valueOffset, int valueLength, ulong id)
		{
			if (valueLength < 16)
			{
				return;
			}
			// The mask keeps the low 56 bits, so the top byte of the field is ignored.
			long length = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, valueOffset)) & 0x00FFFFFFFFFFFFFFL;
			long physicalBlock = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, valueOffset + 8));
			// Records with no physical block or no length are dropped.
			if (physicalBlock <= 0L || length <= 0L)
			{
				return;
			}
			List<Extent> fileExtents;
			if (!extents.TryGetValue(id, out fileExtents))
			{
				fileExtents = new List<Extent>();
				extents[id] = fileExtents;
			}
			else
			{
				// An extent already known by physical block is not added twice, which covers
				// leaves visited more than once.
				bool known = false;
				foreach (Extent extent in fileExtents)
				{
					if (extent.PhysicalBlock == physicalBlock)
					{
						known = true;
						break;
					}
				}
				if (known)
				{
					return;
				}
			}
			fileExtents.Add(new Extent { PhysicalBlock = physicalBlock, Length = length });
		}

		/// <summary>
		/// Stores a link target from the extended attribute whose name equals the resource string
		/// Zk; any other attribute is ignored.
		/// </summary>
		private void AddXattrRecord(byte[] data, int keyOffset, int keyLength, int valueOffset, int valueLength, ulong id)
		{
			// The name starts 10 bytes into the key and ends at the first NUL or the key end.
			int nameStart = keyOffset + 10;
			int nameLength = keyLength - 10;
			if (nameLength <= 0 || nameStart + nameLength > data.Length)
			{
				return;
			}
			int nameEnd = nameStart;
			for (; nameEnd < nameStart + nameLength && data[nameEnd] != 0; nameEnd++)
			{
			}
			if (Encoding.UTF8.GetString(data, nameStart, nameEnd - nameStart) != AppResources.Strings.Zk())
			{
				return;
			}
			if (valueLength < 4)
			{
				return;
			}
			// The value's length is the 16-bit field at +2 and its bytes start at +4; the target
			// ends at the first NUL within that length.
			ushort length = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, valueOffset + 2));
			int start = valueOffset + 4;
			if (length == 0 || start + length > data.Length)
			{
				return;
			}
			int end = start;
			for (; end < start + length && data[end] != 0; end++)
			{
			}
			string target = Encoding.UTF8.GetString(data, start, end - start);
			if (!string.IsNullOrEmpty(target))
			{
				symlinkTargets[id] = target;
			}
		}

		/// <summary>
		/// Uses the low 4 bits of the directory-entry flags; a value with no ItemType member
		/// becomes File.
		/// </summary>
		private static ItemType ToItemType(ushort flags)
		{
			int type = flags & 15;
			if (Enum.IsDefined(typeof(ItemType), type))
			{
				return (ItemType)type;
			}
			return ItemType.File;
		}

		/// <summary>
		/// Falls back to the first directory in the dictionary's enumeration order when the root id
		/// was not loaded.
		/// </summary>
		private List<EntryBase> BuildRootItems()
		{
			ulong id = rootId;
			if (!directories.ContainsKey(id) && directories.Count > 0)
			{
				foreach (ulong key in directories.Keys)
				{
					id = key;
					break;
				}
			}
			rootId = id;
			return BuildItems(id, AppResources.Strings.l());
		}

		/// <summary>
		/// Makes one FileItem per directory entry; an item without a loaded inode gets size 0 and
		/// epoch times.
		/// </summary>
		private List<EntryBase> BuildItems(ulong parentId, string path)
		{
			List<EntryBase> result = new List<EntryBase>();
			Dictionary<ulong, Entry> entries;
			if (!directories.TryGetValue(parentId, out entries))
			{
				return result;
			}
			foreach (Entry entry in entries.Values)
			{
				InodeInfo inode;
				inodes.TryGetValue(entry.FileId, out inode);
				FileItem file = new FileItem();
				file.owner = this;
				file.Id = entry.FileId;
				file.ParentId = parentId;
				file.Name = entry.Name;
				file.FullPath = path;
				file.Kind = ResolveItemType(entry, inode);
				// Extents are copied into the item, and its offset points at the first extent's
				// physical block.
				file.Size = inode != null ? (long)inode.Size : 0L;
				file.Created = inode != null ? inode.Created : ConvertTimestamp(0ul);
				file.Modified = inode != null ? inode.Modified : ConvertTimestamp(0ul);
				file.Accessed = inode != null ? inode.Accessed : ConvertTimestamp(0ul);
				file.InternalFlags = inode != null ? inode.InternalFlags : 0ul;
				List<Extent> fileExtents;
				if (extents.TryGetValue(file.Id, out fileExtents))
				{
					file.Extents.AddRange(fileExtents);
					if (file.Extents.Count > 0)
					{
						file.Offset = GetStartOffset() + file.Extents[0].PhysicalBlock * blockSize;
					}
				}
				result.Add(file);
			}
			return result;
		}

		/// <summary>
		/// The inode's file-type bits win over the directory entry's kind when they say directory
		/// or link.
		/// </summary>
		private static ItemType ResolveItemType(Entry entry, InodeInfo inode)
		{
			if (inode != null)
			{
				// Bits 12 to 15 of the POSIX mode: 0x41ED gives 4, a directory, and 0xA1ED gives
				// 10, a symbolic link.
				int type = (int)(inode.Mode >> 12 & 15);
				if (type == 4)
				{
					return ItemType.Directory;
				}
				if (type == 10)
				{
					return ItemType.SymLink;
				}
			}
			return entry.Kind;
		}

		/// <summary>
		/// Decrypts the block in place as one XTS block when a 32-byte key is present; it returns
		/// true in every case that does not throw.
		/// </summary>
		private bool ReadBlockDecrypted(long block, byte[] buffer)
		{
			ReadBlock(block, buffer);
			if (!IsEncrypted || !IsUnlocked || volumeKey == null || volumeKey.Length != 32)
			{
				return true;
			}
			byte[] dataKey = new byte[16];
			byte[] tweakKey = new byte[16];
			Array.Copy(volumeKey, 0, dataKey, 0, 16);
			Array.Copy(volumeKey, 16, tweakKey, 0, 16);
			DecryptXts(buffer, block, 1L, dataKey, tweakKey);
			return true;
		}

		/// <summary>
		/// The password replaces the stored one and every cache is cleared before the key is
		/// derived, so the next listing is rebuilt with the new key or stays locked.
		/// </summary>
		public bool TryUnlock(string passwordValue)
		{
			password = passwordValue;
			ResetState();
			return EnsureUnlocked();
		}

		private void DetectEncryption()
		{
			// Bit value 8 of the volume flags marks encryption; an unencrypted volume counts as
			// unlocked from the start.
			bool encrypted = (volume.FsFlags & 8ul) != 0ul;
			IsEncrypted = encrypted;
			IsUnlocked = !IsEncrypted;
			LockedReason = null;
		}

		/// <summary>
		/// Sets the unlocked flag, key and locked reason together; on any failure the key is
		/// cleared and the reason is set.
		/// </summary>
		private bool EnsureUnlocked()
		{
			if (!IsEncrypted)
			{
				IsUnlocked = true;
				LockedReason = null;
				volumeKey = null;
				return true;
			}
			// With no password, the volume stays locked with a fixed reason and no key derivation
			// is tried.
			if (string.IsNullOrEmpty(password))
			{
				IsUnlocked = false;
				LockedReason = AppResources.Strings.ZL();
				volumeKey = null;
				return false;
			}
			byte[] key;
			string error;
			if (TryDeriveVolumeKey(password, out key, out error) && key != null)
			{
				volumeKey = key;
				IsUnlocked = true;
				LockedReason = null;
				return true;
			}
			IsUnlocked = false;
			volumeKey = null;
			LockedReason = string.IsNullOrEmpty(error) ? AppResources.Strings.Zl() : error;
			return false;
		}

		/// <summary>
		/// The fallback Guid is converted to on-disk byte order; it is used only when the block
		/// cannot be read, since a read always fills at least 4096 bytes.
		/// </summary>
		private byte[] ReadUuidBytes(long block, int offset, Guid fallback)
		{
			try
			{
				if (block >= 0L)
				{
					byte[] buffer = new byte[blockSize];
					ReadBlock(block, buffer);
					if (offset >= 0 && offset + 16 <= buffer.Length)
					{
						byte[] uuid = new byte[16];
						Array.Copy(buffer, offset, uuid, 0, 16);
						return uuid;
					}
				}
			}
			catch
			{
			}
			return UuidToBytes(fallback);
		}

		/// <summary>
		/// Derives the volume key in a fixed chain: read the container keybag; find the volume's
		/// tag-3 entry, which locates the volume keybag; read that keybag; unwrap a key-encryption
		/// key with the password; find the volume's tag-2 entry in the container keybag; unwrap the
		/// volume key with it. Each failed step sets its own error string.
		/// </summary>
		private bool TryDeriveVolumeKey(string passwordValue, out byte[] key, out string error)
		{
			key = null;
			error = null;
			if (container.KeylockerBlockCount <= 0ul)
			{
				error = AppResources.Strings.ZM();
				return false;
			}
			List<KeybagEntry> containerEntries;
			// The container keybag is decrypted with the container UUID.
			if (!ReadKeybag(1801812339u, container.KeylockerStart, container.KeylockerBlockCount, containerUuid, out containerEntries) || containerEntries == null)
			{
				error = AppResources.Strings.Zm();
				return false;
			}
			KeybagEntry unlockEntry;
			// The entry must hold at least 16 bytes, the block start and block count read below.
			if (!FindKeybagEntry(containerEntries, volumeUuid, (ushort)3, out unlockEntry) || unlockEntry == null || unlockEntry.Data == null || unlockEntry.Data.Length < 16)
			{
				error = AppResources.Strings.ZN();
				return false;
			}
			ulong keybagStart = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(unlockEntry.Data, 0));
			ulong keybagBlocks = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(unlockEntry.Data, 8));
			if (keybagBlocks == 0ul)
			{
				error = AppResources.Strings.Zn();
				return false;
			}
			List<KeybagEntry> volumeEntries;
			// The volume keybag is decrypted with the UUID stored in the tag-3 entry itself.
			if (!ReadKeybag(1919247219u, keybagStart, keybagBlocks, unlockEntry.Uuid, out volumeEntries) || volumeEntries == null)
			{
				error = AppResources.Strings.ZO();
				return false;
			}
			byte[] kek;
			string kekError;
			if (!TryUnwrapKek(volumeEntries, passwordValue, out kek, out kekError))
			{
				error = string.IsNullOrEmpty(kekError) ? AppResources.Strings.Zo() : kekError;
				return false;
			}
			KeybagEntry vekEntry;
			if (!FindKeybagEntry(containerEntries, volumeUuid, (ushort)2, out vekEntry) || vekEntry == null)
			{
				error = AppResources.Strings.ZP();
				return false;
			}
			VolumeKeyBlob vekBlob;
			if (!TryParseVolumeKeyBlob(vekEntry.Data, out vekBlob) || vekBlob == null)
			{
				error = AppResources.Strings.Zp();
				return false;
			}
			// The wrapped volume key is taken from the container keybag, while the key-encryption
			// key came from the volume keybag.
			if (!TryUnwrapVek(vekBlob, kek, out key))
			{
				error = AppResources.Strings.ZQ();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Tries every tag-3 password entry in the volume keybag and returns the first one that
		/// unwraps. A wrong password fails the integrity check on every entry, which ends in the ZR
		/// error.
		/// </summary>
		private bool TryUnwrapKek(List<KeybagEntry> entries, string passwordValue, out byte[] kek, out string error)
		{
			kek = null;
			error = AppResources.Strings.Zq();
			for (int i = 0; i < entries.Count; i++)
			{
				KeybagEntry entry = entries[i];
				PasswordKeyBlob blob;
				if (entry.Tag == 3 && TryParsePasswordBlob(entry.Data, out blob) && blob != null)
				{
					// PBKDF2 with SHA-256 yields a 32-byte key for each entry's own salt and
					// iteration count.
					byte[] derived = DeriveKey(passwordValue, blob.Salt, (int)blob.Iterations, 32);
					// Flag bit 2 selects a 128-bit wrapped key, so only the first 24 of the 40
					// wrapped bytes are unwrapped and 16 bytes kept; otherwise 32 bytes are kept.
					if ((blob.Flags & 2u) != 0u)
					{
						byte[] unwrapped;
						ulong check;
						if (TryUnwrapKey(blob.WrappedKey, derived, 128, out unwrapped, out check) && unwrapped != null)
						{
							kek = new byte[16];
							Array.Copy(unwrapped, 0, kek, 0, 16);
							return true;
						}
					}
					else
					{
						byte[] unwrapped;
						ulong check;
						if (TryUnwrapKey(blob.WrappedKey, derived, 256, out unwrapped, out check) && unwrapped != null)
						{
							kek = new byte[32];
							Array.Copy(unwrapped, 0, kek, 0, 32);
							return true;
						}
					}
				}
			}
			error = AppResources.Strings.ZR();
			return false;
		}

		private bool TryUnwrapVek(VolumeKeyBlob vekBlob, byte[] kek, out byte[] key)
		{
			key = null;
			byte[] unwrapped;
			ulong check;
			// A 128-bit volume key is extended to 32 bytes: the first half is the key itself.
			if ((vekBlob.Flags & 2u) != 0u)
			{
				byte[] shortKey;
				ulong shortCheck;
				if (!TryUnwrapKey(vekBlob.WrappedKey, kek, 128, out shortKey, out shortCheck) || shortKey == null)
				{
					return false;
				}
				byte[] fullKey = new byte[32];
				Array.Copy(shortKey, 0, fullKey, 0, 16);
				// The second half is the first 16 bytes of SHA-256 over the key followed by the
				// blob's UUID.
				using (SHA256 sha = SHA256.Create())
				{
					byte[] input = new byte[32];
					Array.Copy(shortKey, 0, input, 0, 16);
					Array.Copy(vekBlob.Uuid, 0, input, 16, 16);
					Array.Copy(sha.ComputeHash(input), 0, fullKey, 16, 16);
				}
				key = fullKey;
				return true;
			}
			if (!TryUnwrapKey(vekBlob.WrappedKey, kek, 256, out unwrapped, out check))
			{
				return false;
			}
			key = unwrapped;
			return true;
		}

		/// <summary>
		/// Reads a keybag's whole block span and accepts it as stored when its type field matches;
		/// otherwise it tries decrypting it with the given UUID and checks the type again.
		/// </summary>
		private bool ReadKeybag(uint expectedType, ulong start, ulong blockCount, byte[] uuid, out List<KeybagEntry> entries)
		{
			entries = null;
			if (blockCount == 0ul)
			{
				return false;
			}
			// Block count times block size must fit an int: 2 blocks of 4096 bytes give an
			// 8192-byte buffer.
			long size = (long)blockCount * blockSize;
			if (size <= 0L || size > 2147483647L)
			{
				return false;
			}
			byte[] data = new byte[(int)size];
			lock (GetVolume())
			{
				GetVolume().SeekTo(GetBlockOffset((long)start));
				GetVolume().ReadBytes(data, 0, data.Length);
			}
			uint type;
			if (!TryGetObjectType(data, out type) || type != expectedType)
			{
				if (!TryDecryptKeybag(data, (long)start, (long)blockCount, uuid))
				{
					return false;
				}
				if (!TryGetObjectType(data, out type) || type != expectedType)
				{
					return false;
				}
			}
			return ParseKeybag(data, out entries);
		}

		/// <summary>
		/// Tries the UUID in stored byte order and with its first three fields reversed, using it
		/// as both XTS keys. Each try works on a copy, so data is replaced only when a try yields
		/// either keybag type.
		/// </summary>
		private bool TryDecryptKeybag(byte[] data, long start, long blockCount, byte[] uuid)
		{
			foreach (byte[] key in GetUuidVariants(uuid))
			{
				byte[] copy = new byte[data.Length];
				Array.Copy(data, copy, data.Length);
				DecryptXts(copy, start, blockCount, key, key);
				uint type;
				if (TryGetObjectType(copy, out type))
				{
					if (type == 1801812339u || type == 1919247219u)
					{
						Array.Copy(copy, data, data.Length);
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// The object type is the 32-bit field at byte 24; fewer than 28 bytes fail.
		/// </summary>
		private static bool TryGetObjectType(byte[] data, out uint type)
		{
			type = 0u;
			if (data == null || data.Length < 28)
			{
				return false;
			}
			type = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, 24));
			return true;
		}

		/// <summary>
		/// Parses keybag entries from byte 48 after a header at byte 32 holding version, entry
		/// count and data size. Each entry has a 16-byte UUID, a tag at +16, a length at +18 and
		/// its value at +24. Parsing stops at the count or at the data end, and false is returned
		/// when no entry was read.
		/// </summary>
		private static bool ParseKeybag(byte[] data, out List<KeybagEntry> entries)
		{
			entries = new List<KeybagEntry>();
			if (data == null || data.Length < 48)
			{
				return false;
			}
			int header = 32;
			// Only version 2 is accepted.
			if (CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, header)) != 2)
			{
				return false;
			}
			ushort count = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, header + 2));
			uint dataSize = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, header + 4));
			if (dataSize < 16u)
			{
				return false;
			}
			int end = header + 16 + (int)dataSize;
			if (end > data.Length)
			{
				end = data.Length;
			}
			for (int position = header + 16, index = 0; index < count && position + 24 <= end; index++)
			{
				byte[] uuid = new byte[16];
				Array.Copy(data, position, uuid, 0, 16);
				ushort tag = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position + 16));
				ushort length = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, position + 18));
				int valueStart = position + 24;
				if (valueStart + length > end)
				{
					break;
				}
				byte[] value = new byte[(int)length];
				Array.Copy(data, valueStart, value, 0, (int)length);
				KeybagEntry entry = new KeybagEntry();
				entry.Uuid = uuid;
				entry.Tag = tag;
				entry.Data = value;
				entries.Add(entry);
				// Entries are padded to 16 bytes: a 40-byte value gives 24 + 40 = 64, and a
				// 10-byte value gives (24 + 10 + 15) & -16 = 48.
				int entrySize = (24 + length + 15) & -16;
				position += entrySize;
			}
			return entries.Count > 0;
		}

		/// <summary>
		/// Matches on tag and on the UUID in either byte order. When no UUID matches, or no usable
		/// UUID is given, the first entry with the tag is returned regardless of its UUID.
		/// </summary>
		private static bool FindKeybagEntry(List<KeybagEntry> entries, byte[] uuid, ushort tag, out KeybagEntry entry)
		{
			entry = null;
			if (entries == null)
			{
				return false;
			}
			if (uuid != null && uuid.Length == 16)
			{
				List<byte[]> variants = new List<byte[]>();
				byte[] asIs = new byte[16];
				Array.Copy(uuid, asIs, 16);
				variants.Add(asIs);
				byte[] swapped = new byte[16];
				Array.Copy(uuid, swapped, 16);
				// Reversing bytes 0-3, 4-5 and 6-7 converts between Guid.ToByteArray order and
				// on-disk order.
				Array.Reverse<byte>(swapped, 0, 4);
				Array.Reverse<byte>(swapped, 4, 2);
				Array.Reverse<byte>(swapped, 6, 2);
				variants.Add(swapped);
				foreach (KeybagEntry candidate in entries)
				{
					if (candidate.Tag == tag && candidate.Uuid != null && candidate.Uuid.Length == 16)
					{
						for (int i = 0; i < variants.Count; i++)
						{
							if (BytesEqual(candidate.Uuid, variants[i]))
							{
								entry = candidate;
								return true;
							}
						}
					}
				}
			}
			for (int i = 0; i < entries.Count; i++)
			{
				if (entries[i].Tag == tag)
				{
					entry = entries[i];
					return true;
				}
			}
			return false;
		}

		private static bool BytesEqual(byte[] left, byte[] right)
		{
			if (left == null || right == null || left.Length != right.Length)
			{
				return false;
			}
			for (int i = 0; i < left.Length; i++)
			{
				if (left[i] != right[i])
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// PBKDF2 with HMAC-SHA256; a zero or negative iteration count is raised to 1.
		/// </summary>
		private static byte[] DeriveKey(string passwordValue, byte[] salt, int iterations, int length)
		{
			if (iterations <= 0)
			{
				iterations = 1;
			}
			return Rfc2898DeriveBytes.Pbkdf2(passwordValue, salt, iterations, HashAlgorithmName.SHA256, length);
		}

		/// <summary>
		/// Reads a DER sequence and, inside its first element tagged 163, collects flags, a 40-byte
		/// wrapped key, the iteration count and a 16-byte salt. Missing wrapped key or salt, or a
		/// zero count, fails.
		/// </summary>
		private static bool TryParsePasswordBlob(byte[] data, out PasswordKeyBlob blob)
		{
			blob = null;
			int offset = 0;
			byte tag;
			int start, length;
			if (!TryReadDer(data, ref offset, out tag, out start, out length) || tag != 48)
			{
				return false;
			}
			int position = start;
			int end = start + length;
			int firstLength;
			byte firstTag;
			int firstStart;
			if (!TryReadDer(data, ref position, out firstTag, out firstStart, out firstLength))
			{
				return false;
			}
			position = start;
			int contentStart = -1;
			int contentLength = -1;
			while (position < end)
			{
				byte elementTag;
				int elementStart, elementLength;
				if (!TryReadDer(data, ref position, out elementTag, out elementStart, out elementLength))
				{
					break;
				}
				if (elementTag == 163)
				{
					contentStart = elementStart;
					contentLength = elementLength;
					break;
				}
			}
			if (contentStart < 0)
			{
				return false;
			}
			byte[] wrapped = null;
			byte[] salt = null;
			uint iterations = 0u;
			uint flags = 0u;
			int fieldPosition = contentStart;
			int fieldEnd = contentStart + contentLength;
			while (fieldPosition < fieldEnd)
			{
				byte fieldTag;
				int fieldStart, fieldLength;
				if (!TryReadDer(data, ref fieldPosition, out fieldTag, out fieldStart, out fieldLength))
				{
					break;
				}
				if (fieldTag == 130 && fieldLength >= 4)
				{
					// Flags are read with BitConverter in host byte order, while the iteration
					// count below is assembled big-endian.
					flags = BitConverter.ToUInt32(data, fieldStart);
				}
				else if (fieldTag == 131 && fieldLength == 40)
				{
					wrapped = new byte[40];
					Array.Copy(data, fieldStart, wrapped, 0, 40);
				}
				else if (fieldTag == 132 && fieldLength >= 1 && fieldLength <= 8)
				{
					// Bytes 01 86 A0 give 100,000; up to 8 bytes are read, and larger values are
					// clamped to the uint maximum.
					ulong value = 0ul;
					for (int i = 0; i < fieldLength; i++)
					{
						value = value << 8 | data[fieldStart + i];
					}
					iterations = (uint)Math.Min(value, 4294967295ul);
				}
				else if (fieldTag == 133 && fieldLength == 16)
				{
					salt = new byte[16];
					Array.Copy(data, fieldStart, salt, 0, 16);
				}
			}
			if (wrapped == null || salt == null || iterations == 0u)
			{
				return false;
			}
			PasswordKeyBlob result = new PasswordKeyBlob();
			result.Flags = flags;
			result.WrappedKey = wrapped;
			result.Iterations = iterations;
			result.Salt = salt;
			blob = result;
			return true;
		}

		/// <summary>
		/// Same DER walk as the password blob, collecting a 16-byte UUID, flags and a 40-byte
		/// wrapped key; both the UUID and the key are required.
		/// </summary>
		private static bool TryParseVolumeKeyBlob(byte[] data, out VolumeKeyBlob blob)
		{
			blob = null;
			int offset = 0;
			byte tag;
			int start, length;
			if (!TryReadDer(data, ref offset, out tag, out start, out length) || tag != 48)
			{
				return false;
			}
			int position = start;
			int end = start + length;
			int contentStart = -1;
			int contentLength = -1;
			byte[] wrapped, uuid;
			uint flags;
			int fieldPosition, fieldEnd;
			while (position < end)
			{
				byte elementTag;
				int elementStart, elementLength;
				if (!TryReadDer(data, ref position, out elementTag, out elementStart, out elementLength))
				{
					break;
				}
				if (elementTag == 163)
				{
					contentStart = elementStart;
					contentLength = elementLength;
					break;
				}
			}
			if (contentStart < 0)
			{
				return false;
			}
			wrapped = null;
			uuid = null;
			flags = 0u;
			fieldPosition = contentStart;
			fieldEnd = contentStart + contentLength;
			while (fieldPosition < fieldEnd)
			{
				byte fieldTag;
				int fieldStart, fieldLength;
				if (!TryReadDer(data, ref fieldPosition, out fieldTag, out fieldStart, out fieldLength))
				{
					break;
				}
				// The UUID here feeds the SHA-256 extension of a 128-bit volume key.
				if (fieldTag == 129 && fieldLength == 16)
				{
					uuid = new byte[16];
					Array.Copy(data, fieldStart, uuid, 0, 16);
				}
				else if (fieldTag == 130 && fieldLength >= 4)
				{
					flags = BitConverter.ToUInt32(data, fieldStart);
				}
				else if (fieldTag == 131 && fieldLength == 40)
				{
					wrapped = new byte[40];
					Array.Copy(data, fieldStart, wrapped, 0, 40);
				}
			}
			if (wrapped == null || uuid == null)
			{
				return false;
			}
			VolumeKeyBlob result = new VolumeKeyBlob();
			result.Flags = flags;
			result.Uuid = uuid;
			result.WrappedKey = wrapped;
			blob = result;
			return true;
		}

		/// <summary>
		/// Reads one DER tag and length header. On success valueOffset points at the content and
		/// offset moves past it, so repeated calls step through sibling elements.
		/// </summary>
		private static bool TryReadDer(byte[] data, ref int offset, out byte tag, out int valueOffset, out int length)
		{
			tag = 0;
			valueOffset = 0;
			length = 0;
			if (data == null || offset < 0 || offset >= data.Length)
			{
				return false;
			}
			tag = data[offset++];
			if (offset >= data.Length)
			{
				return false;
			}
			int first = data[offset++];
			// Short form: a first byte below 128 is the length itself.
			if ((first & 128) == 0)
			{
				length = first;
			}
			else
			{
				// Long form: 1 to 4 big-endian length bytes follow, so 82 01 2C gives 300.
				int byteCount = first & 127;
				if (byteCount < 1 || byteCount > 4 || offset + byteCount > data.Length)
				{
					return false;
				}
				int value = 0;
				for (int i = 0; i < byteCount; i++)
				{
					value = value << 8 | data[offset++];
				}
				length = value;
			}
			valueOffset = offset;
			// A length that overflowed to a negative value, or content running past the buffer, is
			// rejected.
			if (length < 0 || valueOffset + length > data.Length)
			{
				return false;
			}
			offset = valueOffset + length;
			return true;
		}

		/// <summary>
		/// Guid.ToByteArray stores the first three fields little-endian; this reverses them, so
		/// 00112233-4455-6677-... comes out as 00 11 22 33 44 55 66 77 followed by the last eight
		/// bytes unchanged.
		/// </summary>
		private static byte[] UuidToBytes(Guid id)
		{
			byte[] bytes = id.ToByteArray();
			return new byte[]
			{
				bytes[3], bytes[2], bytes[1], bytes[0],
				bytes[5], bytes[4],
				bytes[7], bytes[6],
				bytes[8], bytes[9], bytes[10], bytes[11], bytes[12], bytes[13], bytes[14], bytes[15]
			};
		}

		/// <summary>
		/// An empty list for a missing or wrong-length UUID, so TryDecryptKeybag then tries
		/// nothing.
		/// </summary>
		private static IEnumerable<byte[]> GetUuidVariants(byte[] uuid)
		{
			List<byte[]> variants = new List<byte[]>();
			if (uuid != null && uuid.Length == 16)
			{
				byte[] asIs = new byte[16];
				Array.Copy(uuid, asIs, 16);
				variants.Add(asIs);
				byte[] swapped = new byte[16];
				Array.Copy(uuid, swapped, 16);
				Array.Reverse<byte>(swapped, 0, 4);
				Array.Reverse<byte>(swapped, 4, 2);
				Array.Reverse<byte>(swapped, 6, 2);
				variants.Add(swapped);
			}
			return variants;
		}

		/// <summary>
		/// Decrypts blockCount blocks in place as XTS units of 512 bytes, numbering each unit from
		/// the first block. Keys that are missing or not 16 bytes leave the data unchanged.
		/// </summary>
		private void DecryptXts(byte[] data, long firstBlock, long blockCount, byte[] dataKey, byte[] tweakKey)
		{
			if (data == null || dataKey == null || tweakKey == null || dataKey.Length != 16 || tweakKey.Length != 16)
			{
				return;
			}
			long unitSize = 512L;
			long unitsPerBlock = Math.Max(1L, blockSize / unitSize);
			long unitCount = blockCount * unitsPerBlock;
			using (Aes tweakAes = Aes.Create())
			{
				using (Aes dataAes = Aes.Create())
				{
					tweakAes.Mode = CipherMode.ECB;
					tweakAes.Padding = PaddingMode.None;
					tweakAes.Key = tweakKey;
					dataAes.Mode = CipherMode.ECB;
					dataAes.Padding = PaddingMode.None;
					dataAes.Key = dataKey;
					using (ICryptoTransform tweakEncryptor = tweakAes.CreateEncryptor())
					{
						using (ICryptoTransform dataDecryptor = dataAes.CreateDecryptor())
						{
							for (long unit = 0L; unit < unitCount; unit++)
							{
								// With 4096-byte blocks, block 100 covers sectors 800 to 807.
								long sector = firstBlock * unitsPerBlock + unit;
								int offset = (int)(unit * unitSize);
								DecryptXtsUnit(data, offset, (int)unitSize, sector, tweakEncryptor, dataDecryptor);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Decrypts one 512-byte unit: the tweak encrypts the sector number, and each 16-byte block
		/// is XORed with the tweak, decrypted and XORed again before the tweak advances.
		/// </summary>
		private static void DecryptXtsUnit(byte[] data, int offset, int length, long sector, ICryptoTransform tweakEncryptor, ICryptoTransform dataDecryptor)
		{
			byte[] sectorBytes = new byte[16];
			// The sector number fills the low 8 bytes in BitConverter host byte order; the upper 8
			// stay zero.
			Array.Copy(BitConverter.GetBytes((ulong)sector), 0, sectorBytes, 0, 8);
			byte[] tweak = new byte[16];
			tweakEncryptor.TransformBlock(sectorBytes, 0, 16, tweak, 0);
			byte[] input = new byte[16];
			byte[] decrypted = new byte[16];
			byte[] plain = new byte[16];
			for (int position = 0; position < length; position += 16)
			{
				for (int i = 0; i < 16; i++)
				{
					input[i] = (byte)(data[offset + position + i] ^ tweak[i]);
				}
				dataDecryptor.TransformBlock(input, 0, 16, decrypted, 0);
				for (int i = 0; i < 16; i++)
				{
					plain[i] = (byte)(decrypted[i] ^ tweak[i]);
				}
				Array.Copy(plain, 0, data, offset + position, 16);
				MultiplyTweak(tweak);
			}
		}

		/// <summary>
		/// Doubles the tweak in GF(2^128) as XTS does, with byte 0 as the least significant byte.
		/// </summary>
		private static void MultiplyTweak(byte[] tweak)
		{
			int carry = 0;
			for (int i = 0; i < 16; i++)
			{
				int value = tweak[i];
				int nextCarry = value >> 7 & 1;
				// Each byte shifts left by one bit and takes the top bit of the byte before it.
				tweak[i] = (byte)(value << 1 & 254 | carry);
				carry = nextCarry;
			}
			// A bit carried out of byte 15 folds back into byte 0 through the reduction constant.
			if (carry != 0)
			{
				tweak[0] ^= 135;
			}
		}

		/// <summary>
		/// Decrypts a single 16-byte block; the key length decides AES-128 or AES-256.
		/// </summary>
		private static byte[] DecryptAesBlock(byte[] block, byte[] key)
		{
			byte[] output = new byte[16];
			using (Aes aes = Aes.Create())
			{
				aes.Mode = CipherMode.ECB;
				aes.Padding = PaddingMode.None;
				aes.Key = key;
				using (ICryptoTransform decryptor = aes.CreateDecryptor())
				{
					decryptor.TransformBlock(block, 0, 16, output, 0);
				}
			}
			return output;
		}

		/// <summary>
		/// Reverses the RFC 3394 AES key wrap: 6 rounds over n 64-bit registers, with the step
		/// counter running down from 6n to 1. A 40-byte wrapped key gives n = 4 and 32 bytes out.
		/// Success means the recovered integrity value equals the standard default IV. Only the
		/// registers that hold keyBits bits are unwrapped: a 128-bit key uses the first 24 bytes.
		/// </summary>
		private static bool TryUnwrapKey(byte[] wrapped, byte[] kek, int keyBits, out byte[] unwrapped, out ulong integrity)
		{
			unwrapped = null;
			integrity = 0ul;
			if (wrapped == null || kek == null || wrapped.Length < 24 || wrapped.Length % 8 != 0)
			{
				return false;
			}
			// A 40-byte wrapped key with 256 bits gives 4 registers and steps 24 down to 1; with
			// 128 bits it gives 2 registers and steps 12 down to 1.
			int count = Math.Min(wrapped.Length / 8 - 1, keyBits / 64);
			ulong[] registers = new ulong[count];
			ulong a = ReadUInt64BigEndian(wrapped, 0);
			ulong step, expected;
			for (int i = 0; i < count; i++)
			{
				registers[i] = ReadUInt64BigEndian(wrapped, (i + 1) * 8);
			}
			// The step number is XORed into the whole 64-bit register A as one big-endian value
			// before each decryption.
			step = (ulong)(6 * count);
			for (int round = 5; round >= 0; round--)
			{
				for (int i = count - 1; i >= 0; i--)
				{
					byte[] block = new byte[16];
					WriteUInt64BigEndian(block, 0, a ^ step);
					WriteUInt64BigEndian(block, 8, registers[i]);
					byte[] decrypted = DecryptAesBlock(block, kek);
					a = ReadUInt64BigEndian(decrypted, 0);
					registers[i] = ReadUInt64BigEndian(decrypted, 8);
					step--;
				}
			}
			integrity = a;
			unwrapped = new byte[count * 8];
			for (int i = 0; i < count; i++)
			{
				WriteUInt64BigEndian(unwrapped, i * 8, registers[i]);
			}
			expected = 12008468691120727718ul;
			return integrity == expected;
		}

		/// <summary>
		/// For example, bytes 00 00 00 00 00 00 01 2C read as 300.
		/// </summary>
		private static ulong ReadUInt64BigEndian(byte[] data, int offset)
		{
			ulong value = 0ul;
			for (int i = 0; i < 8; i++)
			{
				value = value << 8 | data[offset + i];
			}
			return value;
		}

		private static void WriteUInt64BigEndian(byte[] target, int offset, ulong value)
		{
			for (int i = 7; i >= 0; i--)
			{
				target[offset + i] = (byte)(value & 255ul);
				value >>= 8;
			}
		}

		/// <summary>
		/// A fresh buffer per block, because the node cache keeps the returned array.
		/// </summary>
		private byte[] ReadDecryptedBlock(long block)
		{
			byte[] buffer = new byte[blockSize];
			ReadBlockDecrypted(block, buffer);
			return buffer;
		}

		private byte[] ReadRawBlock(long block)
		{
			byte[] buffer = new byte[blockSize];
			ReadBlock(block, buffer);
			return buffer;
		}

		/// <summary>
		/// Object-id range covered by one indexed leaf; IsRoot decides where that node's values
		/// end.
		/// </summary>
		private sealed class ExtentSpan
		{
			public ulong FirstKey;
			public ulong LastKey;
			public long BlockNumber;
			public bool IsRoot;
		}

		/// <summary>
		/// One parsed keybag entry; the tag and UUID select it, and Data holds the value bytes.
		/// </summary>
		private sealed class KeybagEntry
		{
			public byte[] Uuid;
			public ushort Tag;
			public byte[] Data;
		}

		/// <summary>
		/// Fields decoded from a tag-3 DER blob, enough to derive the password key and unwrap the
		/// key-encryption key.
		/// </summary>
		private sealed class PasswordKeyBlob
		{
			public uint Flags;
			public byte[] WrappedKey;
			public uint Iterations;
			public byte[] Salt;
		}

		/// <summary>
		/// Fields decoded from a tag-2 DER blob; the UUID is needed only when a 128-bit key must be
		/// extended.
		/// </summary>
		private sealed class VolumeKeyBlob
		{
			public uint Flags;
			public byte[] Uuid;
			public byte[] WrappedKey;
		}
	}
}
