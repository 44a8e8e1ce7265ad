/*
 * Opens a ZFS pool at a partition offset on a DiskVolume and presents its files as a tree of
 * ZfsNode entries. The constructor parses the label's name-value area and scans the uberblock
 * slots. It passes the valid uberblock with the highest Txg to LoadUberblock, which walks from the
 * meta-object set through the object directory, DSL directory, dataset and master node to the root
 * directory. All object data is read through WriteDnodeData or ReadBlockData: CollectBlockPointers
 * flattens indirect block trees into leaf pointers, and ReadSingleBlock reads and decompresses
 * each leaf. OpenAll builds one volume per uberblock slot so earlier transaction states can be
 * browsed, and directory children are loaded lazily through PrepareEntry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.Core;
using App.Dialogs;
using App.FileDrop;
using Archive;
using ObriRa;
using ObriRa.FileSystem.Zfs;
using Imaging;

namespace FileSystems
{
    public class ZfsVolume : PartitionScanner
    {
        /// <summary>
        /// Handlers are combined with +=, so each call to SetProgressHandler adds a handler instead
        /// of replacing the earlier ones.
        /// </summary>
        private PartitionScanner.ProgressHandler progressHandler;
        /// <summary>
        /// Parsed once in the constructor from the label area. AddReportFields later writes it,
        /// nested lists included, into the info report.
        /// </summary>
        private readonly NameValueList labelConfig;
        /// <summary>
        /// The uberblock whose root block LoadUberblock walked. Among the slots scanned it is the
        /// valid one with the highest Txg.
        /// </summary>
        public Uberblock ActiveUberblock;
        /// <summary>
        /// Object set of the selected dataset, set by LoadUberblock. FetchDnode, GetRecordCount,
        /// PrepareEntry and LoadChildren all index into its dnode array.
        /// </summary>
        private ObjectSet datasetObjectSet;
        /// <summary>
        /// After loading, holds exactly one entry, the root directory node, which ListEntries
        /// returns.
        /// </summary>
        private List<EntryBase> rootEntries;
        /// <summary>
        /// Every valid uberblock found by the constructor's scan, not only the active one.
        /// </summary>
        private List<Uberblock> uberblocks;
        /// <summary>
        /// Byte pattern that HasZfsLabel searches for inside a fixed window of the supplied data.
        /// </summary>
        static private readonly byte[] labelSignature = { 0x24, 0x0, 0x0, 0x0, 0x20, 0x0, 0x0, 0x0, 0x7, 0x76, 0x65, 0x72, 0x73, 0x69, 0x6F, 0x6E };

        public override void SetProgressHandler(PartitionScanner.ProgressHandler handler)
        {
            progressHandler += handler;
        }

        /// <summary>
        /// Builds one volume for each of the 128 uberblock slots by passing the slot index as
        /// instance. A slot whose uberblock is invalid, or whose object tree fails to load, throws
        /// in the constructor and is dropped by the empty catch. The result can therefore hold
        /// anywhere from zero to 128 volumes.
        /// </summary>
        public static List<ZfsVolume> OpenAll(DiskVolume system, Int64 partitionOffset)
        {
            List<ZfsVolume> partitions = new List<ZfsVolume>();
            ZfsVolume lastPartition = null;


            for (int i = 0; i < 128; i++)
            {
                try
                {
                    ZfsVolume p = new ZfsVolume(system, partitionOffset, i);
                    var partitionType = p.Label;
                    // Extends the name that LoadUberblock stored in Label with resource strings,
                    // the uberblock timestamp and its Txg, so volumes from different slots get
                    // distinct labels.
                    p.Label = (partitionType == null || partitionType == AppResources.Strings.l()) ? AppResources.Strings.l() : partitionType + AppResources.Strings.aA();
                    p.Label += AppResources.Strings.WQ() + p.ActiveUberblock.Timestamp.ToString() + AppResources.Strings.Wq() + p.ActiveUberblock.Txg.ToString();
                    if (p.ActiveUberblock != null)
                    {
                        // The comparison is strictly greater, so when Txg values are equal the
                        // earliest slot keeps the mark.
                        if (lastPartition == null || p.ActiveUberblock.Txg > lastPartition.ActiveUberblock.Txg)
                        {
                            lastPartition = p;
                        }
                    }
                    partitions.Add(p);
                }
                catch 
                {
                    // We really don't care if an entry is not valid.
                }
            }

            // Only the newest volume by Txg gets the extra suffix. When no slot loaded, nothing is
            // marked and an empty list is returned.
            if (lastPartition != null)
            {
                lastPartition.Label += AppResources.Strings.WR();
            }

            return partitions;
        }

        /// <summary>
        /// An instance of 0 or more scans only that uberblock slot. The default of -1 scans all 128
        /// slots and keeps the highest Txg.
        /// </summary>
        public ZfsVolume(DiskVolume system, Int64 partitionOffset, int instance = -1) : base(system, partitionOffset)
        {
            uberblocks = new List<Uberblock>();
            this.SetPartitionType(ObriRa.PartitionType.ZFS);

            // 4 × 16384 = 65536 bytes. The buffer first holds the label's name-value area and is
            // then reused for each 1024-byte uberblock slot.
            byte[] buffer = new byte[16384 + 16384 + 16384 + 16384];

            // Seek and read are separate calls on a shared volume. Locking it keeps them paired
            // against other code that locks the same object, such as ReadSingleBlock.
            lock (system)
            {
                system.SeekTo(partitionOffset + 16384);
                system.ReadBytes(buffer, 0, buffer.Length);
            }

            Uberblock phys;
            using (MemoryStream msUberblock = new MemoryStream(buffer))
            {
                // Passing true makes NameValueList read a leading 4-byte version before the list
                // header.
                labelConfig = new NameValueList(msUberblock, true);
            }

            // Both named pairs must be present. Otherwise the partition is rejected before any
            // uberblock is read.
            NameValuePair conf = labelConfig.Pairs.Find(x => x.Name == AppResources.Strings.aaY());
            NameValuePair self = labelConfig.Pairs.Find(x => x.Name == AppResources.Strings.aay());
            if (conf == null || self == null)
            {
                throw new Exception(AppResources.Strings.Wr());
            }

            phys = null;
            lock (system)
            {
                // Example: instance 5 makes i run from 5 to 5, a single slot; instance -1 makes i
                // run from 0 to 127.
                for (int i = instance >= 0 ? instance : 0; i < (instance >= 0 ? instance + 1 : 128); i++)
                {
                    // Slot i sits at partition offset + 131072 + i × 1024. For example, slot 3 is
                    // 134144 bytes into the partition.
                    system.SeekTo(partitionOffset + 131072 + (i * 1024));
                    system.ReadBytes(buffer, 0, 1024);

                    // The Uberblock constructor checks its magic value in both byte orders.
                    // IsValid stays false when neither order matches.
                    Uberblock candidate = new Uberblock(buffer, 0);

                    if (candidate.IsValid())
                    {
                        uberblocks.Add(candidate);

                        if (phys == null)
                        {
                            phys = candidate;
                        }

                        // After the first valid candidate is taken, a later one replaces it only
                        // if its Txg is larger.
                        if (candidate.Txg > phys.Txg)
                        {
                            phys = candidate;
                        }
                    }
                }
            }

            // When no slot is valid this throws, which is what lets OpenAll skip empty slots.
            if (phys == null)
            {
                throw new Exception(AppResources.Strings.WS());
            }

            this.LoadUberblock(phys);
        }

        /// <summary>
        /// Replaces any previously loaded state and then resolves each level by object number. An
        /// unexpected dnode type, a missing ZAP name or a null dnode throws at that level, so a
        /// partial tree is never left in rootEntries except the cleared list.
        /// </summary>
        private void LoadUberblock(Uberblock phys)
        {
            this.ActiveUberblock = phys;
            this.datasetObjectSet = null;
            this.rootEntries = new List<EntryBase>();

            ObjectSet os = new ObjectSet(this, phys.RootBlock);    // Meta-Object set

            // Dnode 1 is indexed next, so an object set with fewer than two slots cannot be
            // walked.
            if (os.GetDnodes().Length < 2)
            {
                throw new Exception(AppResources.Strings.Ws());
            }

            // ReadDnodeArray leaves slots with dnode type 0 as null, which is why each fetched
            // dnode is null-checked.
            DnodeRecord mdnode = os.GetDnodes()[1];
            if (mdnode == null || mdnode.DnodeType != ObjectType.DMU_OT_OBJECT_DIRECTORY)
            {
                throw new Exception(AppResources.Strings.WT());
            }

            ZapObject zap = ZapObject.ReadZap(this, mdnode);  // Meta-object zap
            ZapEntry obj = zap.Entries.Find(x => x.Name == AppResources.Strings.aaZ()) 
                ?? throw new Exception(AppResources.Strings.Wt());

            // The ZAP value must be a boxed Int64 for this cast. A fat-ZAP value that was not 8
            // bytes long is stored as byte[] and makes the cast throw.
            DnodeRecord veriDnode = os.GetDnodes()[(Int64)obj.Value];
            if (veriDnode == null)
            {
                throw new Exception(AppResources.Strings.WU());
            }

            if (veriDnode.BonusType != ObjectType.DMU_OT_DSL_DIR)
            {
                throw new Exception(AppResources.Strings.Wu());
            }

            RootBlockRecord msDNode = new RootBlockRecord(veriDnode);

            // Find child directory
            ZapObject childZap = ZapObject.ReadZap(this, os.GetDnodes()[msDNode.LabelCount]);
            // Takes the first child entry with a non-empty name that does not start with the
            // resource prefix. List order decides which entry wins when there are several.
            ZapEntry tempId = childZap.Entries.Find(x => x.Name.Length > 0 && !x.Name.StartsWith(AppResources.Strings.aaz()));

            DnodeRecord selfDNode = null;
            // When such a child exists, its name becomes Label and its record's Guid field indexes
            // the dataset dnode. Otherwise Label gets a resource string and msDNode.Guid is used
            // instead.
            if(tempId != null)
            {
                Label = tempId.Name;
                RootBlockRecord selfDslDir = new RootBlockRecord(os.GetDnodes()[(Int64)tempId.Value]);
                selfDNode = os.GetDnodes()[selfDslDir.Guid];
            }
            else
            {
                Label = AppResources.Strings.WV();
                selfDNode = os.GetDnodes()[msDNode.Guid];
            }

            DatasetRecord head = new DatasetRecord(selfDNode);  // Self-Object set

            datasetObjectSet = new ObjectSet(this, head.RootPointer);

            // Object 1 of the dataset's own object set must be the master node. Its ZAP gives the
            // object number of the root directory.
            DnodeRecord objSetDnode = datasetObjectSet.GetDnodes()[1];

            if (objSetDnode == null || objSetDnode.DnodeType != ObjectType.DMU_OT_MASTER_NODE)
            {
                throw new Exception(AppResources.Strings.Wv());
            }

            ZapObject masterZap = ZapObject.ReadZap(this, objSetDnode);
            ZapEntry root = masterZap.Entries.Find(x => x.Name == AppResources.Strings.aBA()) ?? throw new Exception(AppResources.Strings.WW());

            DnodeRecord rootDnode = datasetObjectSet.GetDnodes()[(Int64)root.Value] ?? throw new Exception(AppResources.Strings.Ww());
            if (rootDnode.DnodeType != ObjectType.DMU_OT_DIRECTORY_CONTENTS)
            {
                throw new Exception(AppResources.Strings.WX());
            }

            // Find root directory
            ZfsNode rootDir = new ZfsNode(this, rootDnode, (Int64)root.Value);
            // The root takes the volume label as its name. Its FullPath is the separator alone,
            // and LoadChildren builds child paths from it.
            rootDir.Name = Label ?? AppResources.Strings.l();
            rootDir.FullPath = System.IO.Path.DirectorySeparatorChar.ToString();
            rootEntries.Add(rootDir);

            // Only the root's direct children are loaded here. Deeper directories wait until
            // PrepareEntry is called on them.
            this.LoadChildren(rootDir, datasetObjectSet.GetDnodes());
        }

        public int GetRecordCount()
        {
            return datasetObjectSet.GetDnodes().Length;
        }

        /// <summary>
        /// The index is an object number in the dataset object set. The result is null for unused
        /// slots.
        /// </summary>
        public DnodeRecord FetchDnode(Int64 i)
        {
            return datasetObjectSet.GetDnodes()[i];
        }

        public long GetNodeSize(EntryBase node)
        {
            return ((ZfsNode)node).GetAllocatedSize();
        }

        // Everything else...
        public DnodeRecord[] ReadDnodeArray(DnodeRecord msNode)
        {
            // Splits all data of a dnode-type object into 512-byte records. For example, 16384
            // bytes give 32 slots, and a trailing remainder smaller than 512 is dropped. Records
            // whose dnode type is 0 stay null, so callers must null-check.
            if (msNode.DnodeType != ObjectType.DMU_OT_DNODE)
            {
                throw new Exception(AppResources.Strings.Wx());
            }

            byte[] b = this.ReadAll(msNode);
            DnodeRecord[] result = new DnodeRecord[b.Length / 512];
            for (int i = 0; i < result.Length; i++)
            {
                // Each record is parsed with the byte order of the dnode that holds the array.
                DnodeRecord tNode = new DnodeRecord(b, i * 512, msNode.ByteOrder);
                if (tNode.DnodeType != 0) result[i] = tNode;
            }

            return result;
        }

        /// <summary>
        /// Calls WriteDnodeData with no length limit, so every hole contributes a full zero buffer
        /// and the result can be longer than the object's logical size.
        /// </summary>
        public byte[] ReadAll(DnodeRecord dNode)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                this.WriteDnodeData(dNode, ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Writes the leaf blocks of a dnode in order. A hole (ObjectKind 0) is written as zeros. A
        /// length above 0 caps the total bytes written; 0 means no cap. Example with 512-byte
        /// blocks and length 1000: 512 bytes, then 488 bytes, then nothing more, although later
        /// non-hole blocks are still read from disk.
        /// </summary>
        private void WriteDnodeData(DnodeRecord dNode, Stream stream, long length = 0)
        {
            List<BlockPointer> bps = new List<BlockPointer>();
            foreach (BlockPointer bp in dNode.BlockPointers)
            {
                this.CollectBlockPointers(bp, bps);
            }

            // For example, a BonusLength of 256 gives a hole of 131072 zero bytes.
            byte[] zeroBuffer = new byte[dNode.BonusLength * 512];   // Worst case for empty block size
            long actualLength = 0;
            foreach (BlockPointer bp in bps)
            {
                if (bp.ObjectKind == 0)
                {
                    long holeLength = length > 0 ? Math.Min(length - actualLength, zeroBuffer.Length) : zeroBuffer.Length;
                    if (holeLength > 0)
                    {
                        actualLength += holeLength;
                        stream.Write(zeroBuffer, 0, (int)holeLength);
                    }
                }
                else
                {
                    byte[] block = this.ReadSingleBlock(bp);
                    long blockLength = length > 0 ? Math.Min(length - actualLength, block.Length) : block.Length;
                    if (blockLength > 0)
                    {
                        actualLength += blockLength;
                        stream.Write(block, 0, (int)blockLength);
                    }
                }
            }
        }

        /// <summary>
        /// Concatenates all leaf blocks under a single block pointer, such as an object set root.
        /// Unlike WriteDnodeData, hole leaves contribute nothing here, because ReadSingleBlock
        /// returns an empty array for them.
        /// </summary>
        public byte[] ReadBlockData(BlockPointer bClone)
        {
            if (bClone.ObjectKind == 0)
            {
                return new byte[0];
            }

            List<BlockPointer> bps = new List<BlockPointer>();
            this.CollectBlockPointers(bClone, bps);
            using (MemoryStream ms = new MemoryStream())
            {
                foreach (BlockPointer bp in bps)
                {
                    byte[] block = this.ReadSingleBlock(bp);
                    ms.Write(block, 0, block.Length);
                }

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Block sizes are stored as sector counts minus one. For example, LogicalSize 255 gives
        /// (255 + 1) × 512 = 131072 bytes. Embedded data in RawTail is decompressed without
        /// touching the disk. Otherwise only the first DVA is read.
        /// </summary>
        private byte[] ReadSingleBlock(BlockPointer bpClone)
        {
            if (bpClone.ObjectKind == 0)
            {
                return new byte[0];
            }

            if (bpClone.RawTail != null) // Raw data
            {
                return this.Decompress(bpClone.RawTail, bpClone.Compression, (bpClone.LogicalSize + 1) * 512);
            }
            else
            {
                lock (this.GetVolume())
                {
                    int lsize = (bpClone.LogicalSize + 1) * 512;
                    
                    // A zero allocated size returns a zero-filled block of the logical size
                    // without reading the disk.
                    if (bpClone.Dvas[0].AllocatedSize == 0)
                    {
                        return new byte[lsize];
                    }

                    if (bpClone.Dvas[0].IsGang)
                        CoreHelpers.Log(AppResources.Strings.WY());

                    // The physical offset is relative to the partition start, so the partition
                    // offset is added here.
                    GetVolume().SeekTo(base.GetStartOffset() + bpClone.GetPhysicalOffset(0));

                    byte[] b = new byte[(bpClone.PhysicalSize + 1) * 512];

                    GetVolume().ReadBytes(b, 0, b.Length);

                    return this.Decompress(b, bpClone.Compression, lsize);
                }
            }
        }

        /// <summary>
        /// Chooses a decoder from the compression value. The two LZ values use LzDecompressor with
        /// the expected size. Numeric values 5 through 13 are inflated. SevenAlt uses the nibble
        /// decoder. Channel.One passes the bytes through unchanged. Any other value is logged and
        /// the raw bytes are returned. The size argument is used only on the LZ path.
        /// </summary>
        private byte[] Decompress(byte[] b, Channel alg, int size)
        {
            byte[] result = b;

            if (alg == Channel.ZeroAlt || alg == Channel.OneAlt)
            {
                byte[] r = LzDecompressor.Decompress(result, size);

                // An empty LZ result counts as failure, and the input bytes are returned as they
                // are.
                if (r.Length != 0)
                {
                    result = r;
                }
            }
            else if ((int)alg >= 5 && (int)alg <= 13)
            {
                using (MemoryStream q = new MemoryStream(result))
                {
                    using (MemoryStream compressed = new MemoryStream())
                    {
                        DeflateDecompressor.Inflate(q, compressed);
                        result = compressed.ToArray();
                    }
                }
            }
            else if (alg != Channel.One)
            {
                if (alg == Channel.SevenAlt)
                {
                    using (MemoryStream norx = new MemoryStream(result))
                    {
                        result = NibbleStreamDecoder.Decompress(new BinaryReader(norx), 0);
                    }
                }
                else
                {
                    CoreHelpers.Log(AppResources.Strings.Wy() + alg.ToString());
                }
            }

            return result;
        }

        /// <summary>
        /// Depth-first walk that appends level-0 pointers to bps in file order. Each indirect block
        /// is split into 128-byte pointers, so a 16384-byte indirect block yields 128 children.
        /// Holes under a level-1 block are kept so WriteDnodeData can zero-fill them; holes at
        /// other levels are dropped. A level mismatch is only logged, and recursion continues.
        /// </summary>
        private void CollectBlockPointers(BlockPointer bp, List<BlockPointer> bps)
        {
            if (bp.ObjectKind == 0)
                return;

            if (bp.Level < 1)
            {
                bps.Add(bp);
                return;
            }

            byte[] q = this.ReadSingleBlock(bp);
            for (int i = 0; i < q.Length; i += 128)
            {
                BlockPointer rbp = new BlockPointer(q, i, bp.ByteOrder);
                if (rbp.ObjectKind == 0)
                {
                    if (bp.Level == 1)
                        bps.Add(rbp);
                    continue;
                }

                if (rbp.Level != bp.Level - 1)
                {
                    CoreHelpers.Log(AppResources.Strings.WZ());
                }

                this.CollectBlockPointers(rbp, bps);
            }
        }

        public static bool HasZfsLabel(byte[] data)
        {
            // The search window ends at 0x5000 = 20480, so shorter data cannot contain a match.
            if (data == null || data.Length < 20480)
            {
                return false;    // Sanity tests
            }

            // A match is counted only when FindBytes returns a value greater than zero.
            return CoreHelpers.FindBytes(data, labelSignature, 0x4000, 0x5000) > 0;
        }

        /// <summary>
        /// Interprets the value as seconds after 1970-01-01 UTC. If it is too large for DateTime,
        /// AddSeconds throws, the exception is swallowed, and the epoch itself is returned.
        /// </summary>
        public static DateTime ToDateTime(ulong unixTimeSeconds)
        {
            DateTime ls = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            try
            {
                ls = ls.AddSeconds(unixTimeSeconds);
            }
            catch { }

            return ls;
        }

        public override long GetLength()
        {
            // Returns the size the underlying volume reports, not a size read from ZFS structures.
            return GetVolume().GetSize();
        }

        public override List<EntryBase> ListEntries()
        {
            return rootEntries;
        }

        public override void AddReportFields(InfoReport f)
        {
            // Adds the base fields first, then every label pair including nested lists, then the
            // active uberblock's timestamp.
            base.AddReportFields(f);
            this.labelConfig.WriteTo(f);
            f.AddItem(AppResources.Strings.Wz(), this.ActiveUberblock.Timestamp.ToString());
        }

        public override void WriteDetails(EntryBase node, InfoReport f)
        {
            ZfsNode x = (ZfsNode)node;

            f.AddItem(AppResources.Strings.wA(), x.FullPath);
            f.AddItem(AppResources.Strings.fo(), x.CreatedTime.ToString());
            f.AddItem(AppResources.Strings.fP(), x.ModifiedTime.ToString());
            f.AddItem(AppResources.Strings.wa(), x.AccessedTime.ToString());
            f.AddItem(AppResources.Strings.wB(), x.ObjectId.ToString()); // Object ID
            f.AddItem(AppResources.Strings.wb(), x.Generation, true);
            f.AddItem(AppResources.Strings.ex(), x.Mode, true);
            f.AddItem(AppResources.Strings.wC(), x.DataSize, true);
            f.AddItem(AppResources.Strings.wc(), x.ParentId, true);
            f.AddItem(AppResources.Strings.wD(), x.LinkCount, true);
            f.AddItem(AppResources.Strings.wd(), x.XattrId, true);
            f.AddItem(AppResources.Strings.Fy(), x.DeviceId, true);
            f.AddItem(AppResources.Strings.wE(), x.Flags, true);
            f.AddItem(AppResources.Strings.we(), x.OwnerId, true);
        }

        public override void WriteContent(EntryBase node, Stream result, ulong length)
        {
            ZfsNode z = (ZfsNode)node;
            // A length of 0 means the whole file. Example: Size 5000 and length 4096 give 4096.
            long fileSize = length > 0 ? Math.Min(z.Size, (Int64)length) : z.Size;

            // Nodes that carry their data in RawData are written straight from memory, with the
            // same length cap applied.
            if (z.RawData != null)
            {
                int rawLength = length > 0 ? Math.Min(z.RawData.Length, (int)length) : z.RawData.Length;
                result.Write(z.RawData, 0, rawLength);
                return;
            }

            this.WriteDnodeData(z.Dnode, result, fileSize);
        }

        public override bool IsContainer(EntryBase node)
        {
            ZfsNode upNode = (ZfsNode)node;
            // Takes the file-type nibble from bits 12–15 of the POSIX mode, where 4 is a
            // directory. Example: mode 040755 octal is 0x41ED, and (0x41ED >> 12) & 0xF = 4.
            return ((upNode.Mode >> 12 & 0xF) == 0x4);
        }

        public override bool IsLink(EntryBase node)
        {
            ZfsNode upNode = (ZfsNode)node;
            // True when bits 1 and 3 of the type nibble are both set. The symlink type 0xA
            // matches.
            return ((upNode.Mode >> 12 & 0xA) == 0xA);
        }

        public override string GetDisplayName(EntryBase node)
        {
            // A link's target is read once, up to 4096 bytes of its content, and cached in
            // LinkTarget. For non-links this returns whatever LinkTarget already holds, which may
            // be null.
            ZfsNode symlinkNode = (ZfsNode)node;
            if (this.IsLink(symlinkNode) && symlinkNode.LinkTarget == null)
                symlinkNode.LinkTarget = base.ReadEntryText(symlinkNode, 4096);

            return symlinkNode.LinkTarget;
        }

        /// <summary>
        /// Loads a directory's children on first use. Non-directories and already-populated
        /// directories return at once. Errors are swallowed, and if the failure happened before any
        /// child was added, a later call tries again.
        /// </summary>
        public override void PrepareEntry(EntryBase node)
        {
            ZfsNode parent = (ZfsNode)node;
            if (!this.IsContainer(parent))
                return;

            if (parent.Children == null)
            {
                parent.Children = new List<EntryBase>();
            }

            if (parent.Children.Count > 0) return;

            try
            {
                this.LoadChildren(parent, datasetObjectSet.GetDnodes());
            }
            catch
            {
            }
        }

        public void LoadChildren(ZfsNode parent, DnodeRecord[] objsetArray)
        {
            if (parent.Children == null)
            {
                parent.Children = new List<EntryBase>();
            }

            // A non-empty list means this directory was already loaded. This guard is what makes
            // repeated calls from PrepareEntry cheap.
            if (parent.Children.Count > 0)
                return;

            ZapObject zap = ZapObject.ReadZap(this, parent.Dnode);
            foreach (ZapEntry sibling in zap.Entries)
            {
                // Clearing the top byte of the directory entry value leaves the object number in
                // the lower 56 bits.
                Int64 oid = (Int64)sibling.Value & 0x00FFFFFFFFFFFFFF;
                // Object numbers beyond the dnode array are logged and skipped instead of
                // throwing.
                if (oid >= objsetArray.Length)
                {
                    CoreHelpers.Log(AppResources.Strings.wF() + oid.ToString());
                    continue;
                }

                DnodeRecord child = objsetArray[oid];
                ZfsNode node = new ZfsNode(this, child, (int)oid);
                node.Name = sibling.Name;
                // FullPath holds the directory that contains the node, not the node's own name.
                // Example: root FullPath "/" and name "tank" give the child FullPath "/tank/", and
                // a grandchild under "docs" gets "/tank/docs/".
                node.FullPath = parent.FullPath + parent.Name + System.IO.Path.DirectorySeparatorChar;
                parent.Children.Add(node);
            }
        }

        public override string GetEntryPath(EntryBase node)
        {
            return node.FullPath;
        }

        public override long GetDataOffset(EntryBase node)
        {
            ZfsNode bpNode = (ZfsNode)node;
            List<BlockPointer> bps = new List<BlockPointer>();
            foreach (BlockPointer bp in bpNode.Dnode.BlockPointers)
            {
                this.CollectBlockPointers(bp, bps);
            }

            // The result is an absolute volume offset from the first leaf's first DVA. When there
            // are no leaves, or the first leaf is embedded, it falls back to the partition start
            // plus 4 × 1024 × 1024 = 4194304 bytes.
            long offset = bps.Count == 0 || bps[0].RawTail != null ? base.GetStartOffset() + 4 * 1024 * 1024 : base.GetStartOffset() + bps[0].GetPhysicalOffset(0);

            return offset;
        }
    }
}
