/*
 * Decodes an ext4 superblock from a byte array starting at a given offset, reading little-endian
 * fields in on-disk order with a single advancing cursor. The public members expose geometry such
 * as counts, sizes and per-group numbers. WriteProperties copies every decoded field into an
 * InfoReport, and the two helper methods derive the file-type flag and the group count.
 */
using System;
using System.Text;
using App.Core;
using FileSystems;

namespace Ext4
{
    /// <summary>
    /// Every field is set once in the constructor. The private fields are read only by
    /// WriteProperties.
    /// </summary>
    public class Ext4Superblock
    {
		/// <summary>
		/// InodesCount through InodesPerGroup come from bytes 0–43 of the superblock.
		/// </summary>
		public long InodesCount;
		public long BlocksCount;
		private long reservedBlocksCount;
		private long freeBlocksCount;
		private long freeInodesCount;
		private long firstDataBlock;
		/// <summary>
		/// BlockSize holds bytes, not the log value stored on disk.
		/// </summary>
		public long BlockSize;
		private long clusterSize;
		public long BlocksPerGroup;
		private long clustersPerGroup;
		public long InodesPerGroup;
		/// <summary>
		/// The four timestamps come from Unix seconds at offsets 44, 48, 64 and 264.
		/// </summary>
		private DateTime mountTime;
		private DateTime writeTime;
		private DateTime lastCheckTime;
		private DateTime createdTime;
		private int mountCount;
		private int maxMountCount;
		private int state;
		private int errors;
		private int minorRevision;
		private long checkInterval;
		private long creatorOs;
		private long revisionLevel;
		private ushort defaultReservedUid;
		private ushort defaultReservedGid;
		private long firstInode;
		/// <summary>
		/// InodeSize is read at offset 88 and the feature words at offsets 92, 96 and 100.
		/// </summary>
		public int InodeSize;
		private int blockGroupNumber;
		private long featureCompat;
		private long featureIncompat;
		private long featureReadOnlyCompat;
		private Guid uuid;
		private Guid journalUuid;
		private string lastMounted;
		private long algorithmBitmap;
		private byte preallocBlocks;
		private byte preallocDirBlocks;
		private int reservedGdtBlocks;
		private long journalInode;
		private long journalDevice;
		private long lastOrphan;
		private byte defaultHashVersion;
		private byte journalBackupType;
		/// <summary>
		/// DescriptorSize is read at offset 254.
		/// </summary>
		public int DescriptorSize;
		private long defaultMountOptions;
		private long firstMetaGroup;

		public string VolumeName { get; private set; }

		/// <summary>
		/// The array lengths set how many words the constructor reads: 4 hash seed words and 17
		/// journal backup words.
		/// </summary>
		private uint[] hashSeed = new uint[4];
		private uint[] journalBlocks = new uint[17];
		/// <summary>
		/// The data array must hold at least offset + 336 bytes, because the last journal word ends
		/// there. If it is shorter, BitConverter throws.
		/// </summary>
		public Ext4Superblock(byte[] data, int offset)
		{
			// Each read is followed by an advance of its width, so adding or removing a field
			// shifts every field after it.
			int pos = offset;
			this.InodesCount = (long)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
			pos += 4;
			this.BlocksCount = (long)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
			pos += 4;
			this.reservedBlocksCount = (long)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
			pos += 4;
			this.freeBlocksCount = (long)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
			pos += 4;
			this.freeInodesCount = (long)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
			pos += 4;
			this.firstDataBlock = (long)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
			pos += 4;
			// The stored log value is offset by 10. A stored 2 gives 1 << 12 = 4096, and a stored
			// 0 gives 1024.
			this.BlockSize = (uint)(1 << (int)(CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos)) + 10U));
			pos += 4;
			// The cluster size uses the same rule, applied to the log value at offset 28.
			this.clusterSize = (uint)(1 << (int)(CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos)) + 10U));
			pos += 4;
			this.BlocksPerGroup = (long)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
			pos += 4;
			this.clustersPerGroup = (long)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
			pos += 4;
			this.InodesPerGroup = (long)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
			pos += 4;
			this.mountTime = UnixFileSystemBase.UnixToDateTime(CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos)));
			pos += 4;
			this.writeTime = UnixFileSystemBase.UnixToDateTime(CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos)));
			pos += 4;
			this.mountCount = (int)CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
			pos += 2;
			this.maxMountCount = (int)CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
			pos += 2;
			CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
			pos += 2;
			// State, errors and minor revision are three 16-bit values at offsets 58, 60 and 62.
			this.state = (int)CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
			pos += 2;
			this.errors = (int)CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
			pos += 2;
			this.minorRevision = (int)CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
			pos += 2;
			// The last-check time is at 64, followed by the check interval, creator OS and
			// revision level at 68, 72 and 76.
			this.lastCheckTime = UnixFileSystemBase.UnixToDateTime(CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos)));
			pos += 4;
			this.checkInterval = (long)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
			pos += 4;
			this.creatorOs = (long)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
			pos += 4;
			this.revisionLevel = (long)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
			pos += 4;
			this.defaultReservedUid = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
			pos += 2;
			this.defaultReservedGid = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
			pos += 2;
			this.firstInode = (long)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
			pos += 4;
			this.InodeSize = (int)CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
			pos += 2;
			this.blockGroupNumber = (int)CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
			pos += 2;
			this.featureCompat = (long)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
			pos += 4;
			this.featureIncompat = (long)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
			pos += 4;
			this.featureReadOnlyCompat = (long)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
			pos += 4;
			// The 16-byte UUID at offset 104 is read through CoreHelpers.ReadGuid.
			this.uuid = CoreHelpers.ReadGuid(data, pos);
			pos += 16;
			// The 16-byte name at offset 120 is decoded as UTF-8. It then goes through the
			// AppResources replacement and Trim.
			this.VolumeName = Encoding.UTF8.GetString(data, pos, 16).Replace(AppResources.Strings.X(), AppResources.Strings.l()).Trim();
			pos += 16;
			// The 64-byte last-mounted path at offset 136 is cleaned the same way as the volume
			// name.
			this.lastMounted = Encoding.UTF8.GetString(data, pos, 64).Replace(AppResources.Strings.X(), AppResources.Strings.l()).Trim();
			pos += 64;
			// The value at offset 200 is followed by two single bytes at 204 and 205 and a 16-bit
			// count at 206.
			this.algorithmBitmap = (long)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
			pos += 4;
			this.preallocBlocks = data[pos++];
			this.preallocDirBlocks = data[pos++];
			this.reservedGdtBlocks = (int)CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
			pos += 2;
			// The journal UUID is at 208, and the journal inode, journal device and last orphan
			// are at 224, 228 and 232.
			this.journalUuid = CoreHelpers.ReadGuid(data, pos);
			pos += 16;
			this.journalInode = (long)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
			pos += 4;
			this.journalDevice = (long)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
			pos += 4;
			this.lastOrphan = (long)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
			pos += 4;
			// The four hash seed words cover offsets 236–251.
			for (int i = 0; i < this.hashSeed.Length; i++)
			{
				this.hashSeed[i] = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
				pos += 4;
			}
			// The hash version and the journal backup type are single bytes at 252 and 253.
			this.defaultHashVersion = data[pos++];
			this.journalBackupType = data[pos++];
			this.DescriptorSize = (int)CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
			pos += 2;
			// Mount options are at 256 and the first meta group at 260.
			this.defaultMountOptions = (long)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
			pos += 4;
			this.firstMetaGroup = (long)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
			pos += 4;
			this.createdTime = UnixFileSystemBase.UnixToDateTime(CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos)));
			pos += 4;
			// The 17 journal backup words cover offsets 268–335.
			for (int j = 0; j < this.journalBlocks.Length; j++)
			{
				this.journalBlocks[j] = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
				pos += 4;
			}
		}
		/// <summary>
		/// Tests bit 0x2 of the incompatible-feature word, the ext4 flag for directory entries that
		/// carry a file type byte.
		/// </summary>
		public bool HasFileTypes()
		{
			return (this.featureIncompat & 2L) != 0L;
		}
		/// <summary>
		/// Takes the larger of the two group counts, and each division rounds down. For example,
		/// 65536 / 8192 = 8 and 262144 / 32768 = 8 give 8. A zero per-group value throws
		/// DivideByZeroException.
		/// </summary>
		public long GetGroupCount()
		{
			return Math.Max(this.InodesCount / this.InodesPerGroup, this.BlocksCount / this.BlocksPerGroup);
		}
		/// <summary>
		/// Adds one report item per decoded field. Dates are passed as strings, and numbers are
		/// widened to long.
		/// </summary>
		public void WriteProperties(InfoReport report)
		{
			report.AddItem(AppResources.Strings.GE(), this.VolumeName);
			report.AddItem(AppResources.Strings.Ge(), this.lastMounted);
			report.AddItem(AppResources.Strings.GF(), this.mountTime.ToString());
			report.AddItem(AppResources.Strings.Gf(), this.writeTime.ToString());
			report.AddItem(AppResources.Strings.FQ(), this.InodesCount, true);
			report.AddItem(AppResources.Strings.FJ(), this.BlocksCount, true);
			report.AddItem(AppResources.Strings.GG(), this.reservedBlocksCount, true);
			report.AddItem(AppResources.Strings.fr(), this.freeBlocksCount, true);
			report.AddItem(AppResources.Strings.Fn(), this.freeInodesCount, true);
			report.AddItem(AppResources.Strings.Gg(), this.firstDataBlock, true);
			report.AddItem(AppResources.Strings.FU(), this.BlockSize, true);
			report.AddItem(AppResources.Strings.GH(), this.clusterSize, true);
			report.AddItem(AppResources.Strings.Gh(), this.BlocksPerGroup, true);
			report.AddItem(AppResources.Strings.GI(), this.clustersPerGroup, true);
			report.AddItem(AppResources.Strings.Gi(), this.InodesPerGroup, true);
			report.AddItem(AppResources.Strings.GJ(), (long)this.mountCount, true);
			report.AddItem(AppResources.Strings.Gj(), (long)this.maxMountCount, true);
			report.AddItem(AppResources.Strings.GK(), (long)this.state, true);
			report.AddItem(AppResources.Strings.Gk(), (long)this.errors, true);
			report.AddItem(AppResources.Strings.GL(), (long)this.minorRevision, true);
			report.AddItem(AppResources.Strings.Gl(), this.lastCheckTime.ToString());
			report.AddItem(AppResources.Strings.GM(), this.checkInterval, true);
			report.AddItem(AppResources.Strings.Gm(), this.creatorOs, true);
			report.AddItem(AppResources.Strings.GN(), this.revisionLevel, true);
			report.AddItem(AppResources.Strings.Gn(), (long)this.defaultReservedUid, true);
			report.AddItem(AppResources.Strings.GO(), (long)this.defaultReservedGid, true);
			report.AddItem(AppResources.Strings.Go(), this.firstInode, true);
			report.AddItem(AppResources.Strings.GP(), (long)this.InodeSize, true);
			report.AddItem(AppResources.Strings.Gp(), (long)this.blockGroupNumber, true);
			report.AddItem(AppResources.Strings.GQ(), this.featureCompat, true);
			report.AddItem(AppResources.Strings.Gq(), this.featureIncompat, true);
			report.AddItem(AppResources.Strings.GR(), this.featureReadOnlyCompat, true);
			report.AddItem(AppResources.Strings.Gr(), this.uuid.ToString());
			report.AddItem(AppResources.Strings.GS(), this.algorithmBitmap, true);
			report.AddItem(AppResources.Strings.Gs(), (long)this.preallocBlocks, true);
			report.AddItem(AppResources.Strings.GT(), (long)this.preallocDirBlocks, true);
			report.AddItem(AppResources.Strings.Gt(), (long)this.reservedGdtBlocks, true);
			report.AddItem(AppResources.Strings.GU(), this.journalUuid.ToString());
			report.AddItem(AppResources.Strings.Gu(), this.journalInode, true);
			report.AddItem(AppResources.Strings.GV(), this.journalDevice, true);
			report.AddItem(AppResources.Strings.Gv(), this.lastOrphan, true);
			report.AddItem(AppResources.Strings.GW(), (long)this.defaultHashVersion, true);
			report.AddItem(AppResources.Strings.Gw(), (long)this.journalBackupType, true);
			report.AddItem(AppResources.Strings.GX(), (long)this.DescriptorSize, true);
			report.AddItem(AppResources.Strings.Gx(), this.defaultMountOptions, true);
			report.AddItem(AppResources.Strings.GY(), this.firstMetaGroup, true);
			report.AddItem(AppResources.Strings.Gy(), this.createdTime.ToString());
		}
    }
}
