using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using App.Core;
using App.Views;
using Archive;
using ObriRa;
using Ext4;
using FileSystems;
using Views;

namespace App.FileDrop
{
	/// <summary>
	/// FAT12/16/32 file system (reading support).
	/// </summary>
	public class FatVolume : ZipReaderBase
	{
		/// <summary>
		/// Adds the handler with a compare-and-swap loop so concurrent callers never lose each
		/// other's handler; the loop retries when another thread changed the field between the read
		/// and the exchange.
		/// </summary>
		public override void SetProgressHandler(ProgressHandler handler)
		{
			ProgressHandler current = progressHandler;
			ProgressHandler previous;
			do
			{
				previous = current;
				ProgressHandler combined = (ProgressHandler)Delegate.Combine(previous, handler);
				current = Interlocked.CompareExchange(ref progressHandler, combined, previous);
			}
			while (current != previous);
		}

		#region Boot sector fields
		private ProgressHandler progressHandler;
		private string oemName;
		private int bytesPerSector;
		private int sectorsPerCluster;
		private int reservedSectors;
		private int fatCount;
		private int activeFat;
		private int rootEntryCount;
		private byte mediaDescriptor;
		private int sectorsPerFat;
		private int sectorsPerTrack;
		private int headCount;
		private long hiddenSectors;
		private long totalClusters; // total clusters
		private string volumeLabel;
		private string fileSystemType;

		private long fatStart;
		private long dataStart; // data cluster start
		private long totalSectors; // number of sectors
		#endregion

		private FileSystemEntry rootDirectory;
		private byte[][] fats;
		private byte[] sectorBuffer;
		private BitMap clusterMap;
		private int fatBits; // FAT size (12 or 16 or 32)
		private List<long> clusterList;

		/// <summary>
		/// Parses the boot sector at the given offset, picks the FAT width, loads every FAT copy
		/// into memory and reads the root directory. Throws when the cluster size is zero, the
		/// cluster count is negative or a FAT would exceed 256 MB.
		/// </summary>
		public FatVolume(DiskVolume volume, long offset) : base(volume, offset)
		{
			fatBits = 16;
			clusterList = new List<long>();
			SetReady(true);
			sectorBuffer = new byte[512];
			int i = 0; // parsing position
			ushort totalSectors16;
			long totalSectors32;

			// read the boot sector
			lock (volume)
			{
				volume.SeekTo(offset);
				volume.ReadBytes(sectorBuffer, 0, sectorBuffer.Length);
			}

			// skip the jump instruction
			i += 3;
			oemName = System.Text.Encoding.ASCII.GetString(sectorBuffer, i, 8).Trim();
			i += 8; // 0x3, OEM name, 8 bytes

			// BIOS parameter block
			bytesPerSector = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(sectorBuffer, i));
			i += 2; // 0xB, bytes per sector
			sectorsPerCluster = sectorBuffer[i++]; // 0xD, sectors per cluster
			reservedSectors = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(sectorBuffer, i));
			i += 2; // 0xE, reserved sectors
			fatCount = sectorBuffer[i++]; // 0x10, number of FATs
			rootEntryCount = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(sectorBuffer, i));
			i += 2; // 0x11, root directory entries
			totalSectors16 = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(sectorBuffer, i));
			i += 2; // 0x13, total sectors (16-bit)
			mediaDescriptor = sectorBuffer[i++]; // 0x15, media descriptor
			sectorsPerFat = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(sectorBuffer, i));
			i += 2; // 0x16, sectors per FAT
			sectorsPerTrack = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(sectorBuffer, i));
			i += 2; // 0x18, sectors per track (INT 13h)
			headCount = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(sectorBuffer, i));
			i += 2; // 0x1A, heads count (INT 13h)
			hiddenSectors = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(sectorBuffer, i));
			i += 4; // 0x1C, hidden sectors
			totalSectors32 = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(sectorBuffer, i));
			i += 4; // 0x20, total sectors (32-bit)

			// A mismatch is only logged; the boot sector value is still used, except when it is
			// zero.
			if (bytesPerSector != volume.GetSectorSize())
			{
				CoreHelpers.Log(AppResources.Strings.abw() + bytesPerSector.ToString() + AppResources.Strings.Xw() + volume.GetSectorSize().ToString());
			}

			if (bytesPerSector == 0)
			{
				CoreHelpers.Log(AppResources.Strings.abX() + volume.GetSectorSize().ToString());
				bytesPerSector = (ushort)volume.GetSectorSize();
			}

			// The entry count holds the cluster size in bytes, e.g. 8 sectors of 512 bytes give
			// 4096; the cluster reads and offsets below depend on it.
			SetBlockSize(sectorsPerCluster * bytesPerSector);

			// Determine FAT type
			if (sectorBuffer[54] == 'F' && sectorBuffer[55] == 'A' && sectorBuffer[56] == 'T' && sectorBuffer[57] == '1' && sectorBuffer[58] == '2')
			{
				// FAT12 signature at offset 0x36
				fatBits = 12;
			}
			else if (sectorBuffer[54] == 'F' && sectorBuffer[55] == 'A' && sectorBuffer[56] == 'T' && sectorBuffer[57] == '1' && sectorBuffer[58] == '6')
			{
				// FAT16 signature at offset 0x36
				fatBits = 16;
			}
			else if (sectorBuffer[82] == 'F' && sectorBuffer[83] == 'A' && sectorBuffer[84] == 'T' && sectorBuffer[85] == '3' && sectorBuffer[86] == '2')
			{
				// FAT32 signature at offset 0x52
				fatBits = 32;
			}
			else if (sectorBuffer[8] == 'I' && sectorBuffer[9] == 'H' && sectorBuffer[10] == 'C')
			{
				// images that do not set the FAT12/16 signature
				fatBits = 12;
			}
			else if (volume.GetSize() < 1600000)
			{
				// no signature on a small volume: assume a floppy
				fatBits = 12;
			}

			// The 32-bit total wins; the 16-bit field is used only when the 32-bit one is zero.
			totalSectors = totalSectors32;
			if (totalSectors == 0)
			{
				totalSectors = totalSectors16;
			}

			if (sectorsPerCluster == 0)
			{
				throw (new Exception(AppResources.Strings.abx()));
			}

			// This count still includes the root directory sectors of FAT12/16, so it can exceed
			// the real count; it is capped against the FAT size further down.
			totalClusters = (totalSectors - reservedSectors - fatCount * sectorsPerFat) / sectorsPerCluster;

			if (totalClusters < 0)
			{
				throw (new Exception(AppResources.Strings.abx()));
			}
			// Clusters are numbered from 2, so the FAT holds two entries more than there are clusters.
			totalClusters += 2;

			SetPartitionType(fatBits == 32 ? PartitionType.FAT32 : (fatBits == 12 ? PartitionType.FAT12 : PartitionType.FAT16));

			rootDirectory = new FileSystemEntry(this); // root
			rootDirectory.Category = Phase.Load;
			rootDirectory.Name = rootDirectory.FileName = AppResources.Strings.l();

			if (fatBits < 32)
			{
				// FAT12 and FAT16 have a fixed root directory right after the FATs
				_ = sectorBuffer[i++]; // 0x24, drive number
				_ = sectorBuffer[i++]; // 0x25, current head
				_ = sectorBuffer[i++]; // 0x26, boot signature
				BitConverter.ToUInt32(sectorBuffer, i); // 0x27, volume serial number - not used
				i += 4; // 0x27, volume serial number
				volumeLabel = System.Text.Encoding.ASCII.GetString(sectorBuffer, i, 11).Trim();
				i += 11; // 0x2B, volume label
				fileSystemType = System.Text.Encoding.ASCII.GetString(sectorBuffer, i, 8).Trim();
				i += 8; // 0x36, type

				fatStart = this.GetStartOffset() + (reservedSectors * bytesPerSector); // FAT start
				rootDirectory.Size = (rootEntryCount * 32); // root directory size in bytes (32 bytes per entry)
				rootDirectory.Offset = fatStart + fatCount * sectorsPerFat * bytesPerSector; // root directory start

				// data cluster start
				dataStart = rootDirectory.Offset + (rootEntryCount * 32);
				// Rounds the root directory up by at most one sector, so data starts on a sector
				// boundary, e.g. 224 entries give 7168 bytes, which is exactly 14 sectors of 512
				// and adds nothing.
				if ((rootEntryCount * 32) % bytesPerSector > 0)
				{
					dataStart += bytesPerSector - ((rootEntryCount * 32) % bytesPerSector);
				}
			}
			else
			{
				// for FAT32 the root directory is a cluster chain
				sectorsPerFat = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(sectorBuffer, i));
				// The 16-bit sectors-per-FAT read earlier is zero on FAT32, so this 32-bit field
				// replaces it.
				i += 4; // 0x24, sectors per FAT
				CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(sectorBuffer, i));
				i += 2; // 0x28, flags
				CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(sectorBuffer, i));
				i += 2; // 0x2A, FAT32 version - not used
				long rootCluster = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(sectorBuffer, i));
				i += 4; // 0x2C, root directory start cluster
				CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(sectorBuffer, i));
				i += 2; // 0x30, FSInfo sector
				ushort backupBootSector = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(sectorBuffer, i));
				i += 2; // 0x32, backup boot sector (usually 6)
				i += 12; // 0x34, reserved
				_ = sectorBuffer[i++]; // 0x40, drive number
				_ = sectorBuffer[i++]; // 0x41, reserved
				_ = sectorBuffer[i++]; // 0x42, boot signature
				CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(sectorBuffer, i));
				i += 4; // 0x43, volume serial number - not used
				volumeLabel = System.Text.Encoding.ASCII.GetString(sectorBuffer, i, 11).Trim();
				i += 11; // 0x47, volume label
				fileSystemType = System.Text.Encoding.ASCII.GetString(sectorBuffer, i, 8).Trim();
				i += 8; // 0x52, type

				// if this is the backup boot sector, the partition starts 6 sectors earlier
				long startSector = (GetStartOffset() / bytesPerSector);
				// The FAT32 header sits at 0x34, so this must run after those fields are read.
				// When the boot sector read is the backup copy, the backup sector number equals
				// the current start sector, and the volume is moved back 6 sectors.
				if (backupBootSector == startSector && startSector >= 6)
				{
					CoreHelpers.Log(
						AppResources.Strings.abY()
						+ startSector.ToString()
						+ AppResources.Strings.aby()
						+ (startSector - 6).ToString()
					);
					SetStartOffset((startSector - 6) * bytesPerSector);
				}

				// Computed after the possible start offset shift so it uses the corrected start.
				fatStart = this.GetStartOffset() + (reservedSectors * bytesPerSector); // FAT32 fat start

				// data cluster start
				dataStart = (this.fatCount * sectorsPerFat * bytesPerSector) + fatStart;

				// root directory
				rootDirectory.Length = ((rootCluster & 0x0fffffff));
				// The root is reached through its cluster chain. Size zero makes the content
				// reader follow the chain to its end.
				rootDirectory.Offset = GetClusterOffset(rootDirectory.Length);
				rootDirectory.Size = 0;
			}

			if (fatCount < 0)
			{
				CoreHelpers.Log(AppResources.Strings.abZ());
				fatCount = 1;
			}
			// Caps the number of FAT copies so a corrupt count cannot load more than 8 tables.
			if (fatCount > 8)
			{
				CoreHelpers.Log(AppResources.Strings.abz() + fatCount.ToString());
				fatCount = 8;
			}

			activeFat = 0;

			// always allocate and load the FATs in memory
			fats = new byte[fatCount][];
			// The check below also catches a product that overflowed into a negative int.
			int fatSizeInBytes = bytesPerSector * sectorsPerFat;

			// sanity check to avoid insane memory allocation
			if (fatSizeInBytes < 0 || fatSizeInBytes > (256 * 1024 * 1024)) // > 256 MB or negative?
			{
				throw new Exception(AppResources.Strings.aCA());
			}

			lock (volume)
			{
				// The FAT copies lie back to back, so one seek followed by consecutive reads loads
				// them all.
				volume.SeekTo(fatStart);
				for (int fatIndex = 0; fatIndex < fatCount; fatIndex++)
				{
					fats[fatIndex] = new byte[fatSizeInBytes];
					volume.ReadBytes(fats[fatIndex], 0, fatSizeInBytes);
				}
			}

			// Only a difference is logged; lookups always use copy 0, as activeFat is never
			// changed.
			if (fatCount > 1)
			{
				// now check if all the FATs are the same
				bool allFatsSame = true;
				for (int fatIndex = 1; fatIndex < fatCount; fatIndex++)
				{
					for (int position = 0; position < fatSizeInBytes; position++)
					{
						if (fats[0][position] != fats[fatIndex][position])
						{
							allFatsSame = false;
							break;
						}
					}
					if (!allFatsSame)
					{
						break;
					}
				}

				if (!allFatsSame)
				{
					// the FATs differ, the first one is used
					CoreHelpers.Log(AppResources.Strings.aCa());
				}
			}

			// the cluster count may not exceed what the FAT can describe
			if (fatBits == 12 && totalClusters > ((fatSizeInBytes * 2) / 3))
			{
				totalClusters = (fatSizeInBytes * 2) / 3;
			}
			else if (fatBits == 16 && totalClusters > (fatSizeInBytes / 2))
			{
				totalClusters = (fatSizeInBytes / 2);
			}
			else if (fatBits == 32 && totalClusters > (fatSizeInBytes / 4))
			{
				totalClusters = (fatSizeInBytes / 4);
			}

			// Records which clusters were read while content is extracted; it is sized after the
			// cap so every valid cluster fits.
			clusterMap = new BitMap(totalClusters);

			LoadDirectory(rootDirectory); // read the root directory
			rootDirectory.Children?.ForEach(AppendLabel); // collect volume label entries

			if (Label == null || Label.Equals(AppResources.Strings.l()))
			{
				// fall back to the label from the boot sector
				Label = volumeLabel;
			}
		}

		public override long GetLength()
		{
			// total sectors in bytes
			return totalSectors * bytesPerSector;
		}

		public override void AddReportFields(InfoReport report)
		{
			base.AddReportFields(report);

			report.AddItem(AppResources.Strings.Xx(), oemName); // OEM name
			report.AddItem(AppResources.Strings.XY(), bytesPerSector, true); // Bytes per sector
			report.AddItem(AppResources.Strings.YU(), GetBlockSize(), true); // Bytes per cluster
			report.AddItem(AppResources.Strings.XZ(), reservedSectors, true); // Reserved sectors
			report.AddItem(AppResources.Strings.aCB(), totalClusters, true); // Total clusters
			report.AddItem(AppResources.Strings.aCb(), fatCount, true); // Number of FATs
			report.AddItem(AppResources.Strings.aCC(), rootEntryCount, true); // Root directory entries
			report.AddItem(AppResources.Strings.aCc(), mediaDescriptor, true); // Media descriptor
			report.AddItem(AppResources.Strings.aCD(), sectorsPerFat, true); // Sectors per FAT
			report.AddItem(AppResources.Strings.aCd(), sectorsPerTrack, true); // Sectors per track
			report.AddItem(AppResources.Strings.aCE(), headCount, true); // Heads count
			report.AddItem(AppResources.Strings.aCe(), hiddenSectors, true); // Hidden sectors
			report.AddItem(AppResources.Strings.aCF(), fatStart, true); // FAT start
			report.AddItem(AppResources.Strings.aCf(), dataStart, true); // Data start
			report.AddItem(AppResources.Strings.aCG(), volumeLabel); // Volume label
			report.AddItem(AppResources.Strings.aCg(), fileSystemType); // File system type
		}

		public override void WriteDetails(EntryBase entryBase, InfoReport details)
		{
			FileSystemEntry entry = (FileSystemEntry)entryBase;
			details.AddItem(AppResources.Strings.aCH(), entry.Name);
			details.AddItem(AppResources.Strings.YC(), entry.Length, true); // Cluster
			details.AddItem(AppResources.Strings.fN(), entry.Kind, true); // Attributes
			details.AddItem(AppResources.Strings.fo(), entry.Created.ToString()); // Creation Time
			details.AddItem(AppResources.Strings.fP(), entry.Modified.ToString()); // Modification Time
			details.AddItem(AppResources.Strings.wa(), entry.Accessed.ToString()); // Access Time
		}

		/// <summary>
		/// Reads the first 256 bytes of the entry and loads it as a directory when it begins with a
		/// "." entry carrying the directory attribute. Read errors leave it a plain entry.
		/// </summary>
		public override void PrepareEntry(EntryBase entry)
		{
			// a cluster that starts with a "." directory entry is a directory
			bool isDirectory = false;
			try
			{
				using (var stream = new MemoryStream())
				{
					WriteContent(entry, stream, 256);
					byte[] data = stream.ToArray();
					if (Encoding.ASCII.GetString(data, 0, 11) == AppResources.Strings.aCh() && (data[11] & 0x10) != 0) // attrib & 0x10
					{
						isDirectory = true;
					}
				}
			}
			catch
			{
				// could go past the end of a drive, and could have bad input - so ignore all these errors
			}

			if (isDirectory)
			{
				LoadDirectory((FileSystemEntry)entry);
			}
		}

		/// <summary>
		/// Reads one 32-byte entry from the stream. A first byte of zero leaves the entry unfilled,
		/// which makes it a plain file entry with no name.
		/// </summary>
		private void ReadDirectoryEntry(Stream stream, FileSystemEntry entry)
		{
			// most of the standard directory properties
			string name = AppResources.Strings.l();
			string extension = AppResources.Strings.l();
			byte flags = 0;
			int position = 0;

			stream.ReadExactly(sectorBuffer, 0, 32);

			// end of directory
			if (sectorBuffer[0] == 0x00)
			{
				return;
			}

			// The short name checksum, the same one long name parts carry, is kept in Status.
			entry.Status = ComputeChecksum(sectorBuffer, 0, 11);
			name = CoreHelpers.Windows1252Encoding.GetString(sectorBuffer, position, 8);
			position += 8;
			extension = CoreHelpers.Windows1252Encoding.GetString(sectorBuffer, position, 3);
			position += 3;

			entry.Kind = sectorBuffer[position++]; // 0x0B, attributes
			flags = sectorBuffer[position++]; // 0x0C, case flags

			// Mode and the creation tenths come from the same byte at 0x0D; the index moves
			// forward only once.
			entry.Mode = sectorBuffer[position];
			byte creationTenths = sectorBuffer[position++]; // 0x0D
			ushort timeCreate = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(sectorBuffer, position));
			position += 2;
			ushort dateCreate = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(sectorBuffer, position));
			position += 2;
			ushort dateAccess = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(sectorBuffer, position));
			position += 2;
			ushort clusterHigh = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(sectorBuffer, position));
			position += 2;
			ushort timeModify = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(sectorBuffer, position));
			position += 2;
			ushort dateModify = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(sectorBuffer, position));
			position += 2;
			ushort clusterLow = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(sectorBuffer, position));
			position += 2;

			entry.Size = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(sectorBuffer, position));

			entry.Created = ZipReaderBase.DosToDateTime(dateCreate, timeCreate, creationTenths);
			entry.Modified = ZipReaderBase.DosToDateTime(dateModify, timeModify, 0);
			entry.Accessed = ZipReaderBase.DosToDateTime(dateAccess, 0, 0);

			if (fatBits < 32)
			{
				entry.Length = clusterLow;
			}
			else
			{
				// The top 4 bits are masked off since FAT32 cluster numbers use only 28 bits.
				entry.Length = ((uint)((clusterHigh << 16) | clusterLow) & 0x0fffffff);
			}

			// The first byte 0xE5 marks a deleted entry. It is replaced by '_' below, as is '?',
			// and 0x05 becomes 0xE5.
			if (sectorBuffer[0] == 0xE5)
			{
				entry.SetDeleted(true);
			}

			name = name.Replace((char)229, '_');
			name = name.Replace((char)63, '_');
			name = name.Replace((char)5, (char)229);

			// Either of the top two attribute bits set throws, which ends the reading of the whole
			// directory listing.
			if ((entry.Kind & 192) != 0)
			{
				// reserved attribute bits must be clear
				throw new ApplicationException(AppResources.Strings.aCI());
			}
			if ((entry.Kind & 8) != 0 && entry.Length == 0 && entry.Size == 0)
			{
				// volume label
				entry.FileName = (name + extension).Replace(AppResources.Strings.X(), AppResources.Strings.l()).Trim();
			}
			else
			{
				// 8.3 name, extension prefixed with a dot
				name = name.Trim();
				extension = extension.Trim();
				// Bits 3 and 4 of the case byte mark a lower-case base name or extension.
				if ((flags & 0b0000_1000) != 0) name = name.ToLower();
				if ((flags & 0b0001_0000) != 0) extension = extension.ToLower();
				entry.FileName = name;
				if (extension != AppResources.Strings.l())
				{
					entry.FileName = entry.FileName + AppResources.Strings.CD() + extension;
				}
			}

			// full path/name
			entry.Name = entry.FileName;

			// Attribute 0x0F marks a long name part. Its 13 UTF-16 characters lie in three runs,
			// at 1 (10 bytes), 14 (12) and 28 (4), and are copied together into 26 bytes.
			if ((entry.Kind & 15) == 15)
			{
				// long name part
				entry.Category = Phase.Validate;
				entry.IsPacked = (sectorBuffer[0] & 0x40) != 0; // last part of a long name

				// keep the UTF-16 characters of this part
				entry.Payload = new byte[26];
				System.Array.Copy(sectorBuffer, 1, entry.Payload, 0, 10);
				System.Array.Copy(sectorBuffer, 14, entry.Payload, 10, 12);
				System.Array.Copy(sectorBuffer, 28, entry.Payload, 22, 4);
			}
			else
			{
				if ((entry.Kind & 16) != 0)
				{
					entry.Category = Phase.Load;
				}
				else
				{
					if ((entry.Kind & 8) != 0)
					{
						entry.Category = Phase.Parse;
					}
					else
					{
						entry.Category = Phase.Start;
					}
				}
			}
		}

		// FAT32 and FAT12/16 directories
		public void LoadDirectory(FileSystemEntry directory)
		{
			FileSystemEntry[] entries = null;

			if (directory.Children == null)
			{
				directory.Children = [];
			}
			else
			{
				directory.Children.Clear();
			}

			try
			{
				lock (GetVolume())
				{
					FileSystemEntry entry;
					byte[] longNameBuffer;
					int longNameLength;

					try
					{
						if (directory == rootDirectory && fatBits != 32)
						{
							// read FAT12/FAT16 standard root directory
							GetVolume().SeekTo(directory.Offset);
							using (var stream = new MemoryStream())
							{
								GetVolume().CopyTo2(stream, directory.Size);
								stream.Seek(0, SeekOrigin.Begin);

								// read dir entries
								int entryCount = (int)(directory.Size / 32); // 32 bytes per entry
								entries = new FileSystemEntry[entryCount];
								for (int index = 0; index < entryCount; index++)
								{
									entries[index] = new FileSystemEntry(this);
									ReadDirectoryEntry(stream, entries[index]);
								}
							}
						}
						else
						{
							// FAT32 root and subdirectories
							using (var stream = new MemoryStream())
							{
								// Directory reads are capped at 1 MB, which is 32768 entries.
								WriteContent(directory, stream, 1048576);

								int entryCount = (int)(stream.Length / 32); // 32 bytes per entry
								stream.Seek(0, SeekOrigin.Begin);
								entries = new FileSystemEntry[entryCount];
								for (int index = 0; index < entryCount; index++)
								{
									entries[index] = new FileSystemEntry(this);
									ReadDirectoryEntry(stream, entries[index]);
								}
							}
						}
					}
					catch
					{
						// probably went past the end of the drive
					}

					entry = null;

					longNameBuffer = new byte[520];
					// If reading failed before entries was assigned, this throws and the outer
					// handler logs it.
					for (int index = 0; index < entries.Length; index++)
					{
						entry = entries[index];

						if (entry != null && entry.Category != Phase.Validate && entry.Category != Phase.Finish)
						{
							// A directory entry pointing below cluster 2 has no data cluster, so
							// it is treated as a plain file.
							if (entry.Length < 2 && entry.Category == Phase.Load)
							{
								entry.Category = Phase.Start;
							}

							if (entry.FileName == AppResources.Strings.l())
							{
								entry.FileName = AppResources.Strings.aCi();
							}

							// skip the "." and ".." entries
							if (entry.FileName != AppResources.Strings.CD() && entry.FileName != AppResources.Strings.bP())
							{
								// collect the long name parts that precede this entry
								longNameLength = 0;

								// Long name parts come just before their short entry, last part
								// first, so reading backward gives the name in order. Gathering
								// stops above 512 bytes, at most 20 parts, which fills the
								// 520-byte buffer.
								for (int partIndex = index - 1; partIndex >= 0; partIndex--)
								{
									if (entries[partIndex].Category != Phase.Validate || longNameLength > 512)
									{
										break;
									}
									System.Array.Copy(entries[partIndex].Payload, 0, longNameBuffer, longNameLength, 26);
									longNameLength += 26;
								}

								// use the long name instead of the short name if there is one
								if (longNameLength > 0)
								{
									string completeName = Encoding.Unicode.GetString(longNameBuffer, 0, longNameLength);
									int zero = completeName.IndexOf('\0');
									if (zero >= 0)
									{
										completeName = completeName.Substring(0, zero);
									}
									if (completeName.Length > 0)
									{
										entry.FileName = completeName;
									}
								}

								if (fatBits == 32 && entry.IsDeleted() && (entry.Length & 0x0FFF0000) == 0)
								{
									// a deleted FAT32 entry may have lost the high word of its start cluster:
									// use the first free cluster with the same low word
									for (long cluster = entry.Length; cluster < totalClusters; cluster += 65536)
									{
										if (GetNextCluster(cluster) == 0)
										{
											entry.Length = cluster;
											directory.Children.Add(entry);
											break;
										}
									}
								}
								else
								{
									// entries in a deleted directory are deleted too
									if (directory.IsDeleted())
									{
										entry.SetDeleted(true);
									}

									directory.Children.Add(entry);
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				CoreHelpers.Log(AppResources.Strings.aCJ() + e.Message);
			}
		}

		/// <summary>
		/// Writes an entry's data by following its cluster chain from the start cluster in Length,
		/// limited by Size or by maxLength when that is not zero.
		/// </summary>
		public override void WriteContent(EntryBase entryBase, Stream output, ulong maxLength)
		{
			// Length is the start cluster number
			FileSystemEntry entry = (FileSystemEntry)entryBase;

			long remaining = entry.Size;
			if (remaining == 0)
			{
				// directories have no size: read until the chain ends
				remaining = uint.MaxValue;
			}

			if (maxLength > 0 && remaining > (long)maxLength)
			{
				remaining = (long)maxLength;
			}

			lock (GetVolume())
			{
				// One cluster is read at a time; only the last read is shortened to what remains.
				byte[] buffer = new byte[GetBlockSize()];
				long cluster = entry.Length;
				if (cluster <= 0)
				{
					return;
				}

				long previous = 0;
				int count;
				bool finished = false;
				do
				{
					if (remaining > GetBlockSize())
					{
						count = GetBlockSize();
					}
					else
					{
						count = (int)remaining;
					}

					GetVolume().SeekTo(GetClusterOffset(cluster));
					GetVolume().ReadBytes(buffer, 0, count);

					clusterMap.SetBit(cluster, true);
					remaining -= count;

					output.Write(buffer, 0, count);

					if (remaining <= 0)
					{
						finished = true;
						break;
					}

					previous = cluster;
					// The top 4 bits are masked so FAT32 values compare as 28-bit numbers.
					cluster = GetNextCluster(cluster) & 0xfffffff;
					if ((fatBits == 12 && cluster >= 0xff8) || (fatBits == 16 && cluster >= 0xfff8) || (fatBits == 32 && cluster >= 0xffffff8))
					{
						// end of chain
						finished = true;
						break;
					}
				} while (cluster != 0);

				if (!finished)
				{
					// the chain is broken (e.g. a deleted file): continue with the following clusters
					if (entry.Category == Phase.Load && remaining > 4096)
					{
						remaining = 4096;
					}

					// Once the chain ends on a free (zero) entry, the rest is read from the
					// clusters right after the last one read. For directories, which have no size,
					// this is capped at 4096 bytes.
					cluster = previous + 1;
					count = (int)remaining;
					if (count > 0)
					{
						GetVolume().SeekTo(GetClusterOffset(cluster));
						GetVolume().CopyTo2(output, count);
					}
				}

				output.Flush();
			}
		}

		/// <summary>
		/// Returns the FAT value for a cluster, that is the next cluster in its chain. Out-of-range
		/// clusters return an end-of-chain marker.
		/// </summary>
		public override long GetNextCluster(long cluster)
		{
			if (cluster >= totalClusters || cluster < 0)
			{
				if (fatBits == 12)
				{
					return 0x00000FFF; // end of chain
				}
				else if (fatBits == 16)
				{
					return 0x0000FFFF; // end of chain
				}
				else
				{
					return 0xFFFFFFFF; // end of chain
				}
			}

			uint next = 0;

			if (fatBits == 12)
			{
				// FAT12: 12-bit entries packed in pairs
				int offset = (int)((cluster * 3) / 2);
				// Entry n starts at byte n*3/2. An odd n, e.g. 3 at byte 4, takes the upper 12
				// bits of the pair, so reading starts one byte earlier and shifts right by 12.
				if ((cluster * 3) % 2 != 0) // odd = high nybbles
				{
					next = (CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(fats[activeFat], offset - 1)) >> 12) & 0x00000FFF;
				}
				else // even = low nybbles
				{
					next = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(fats[activeFat], offset)) & 0x00000FFF;
				}
			}
			else if (fatBits == 16)
			{
				// FAT16: 2 bytes per entry
				int offset = (int)(cluster * 2);
				next = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(fats[activeFat], offset));
			}
			else // (fatBits == 32)
			{
				// FAT32: 4 bytes per entry
				long offset = (cluster * 4);
				next = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(fats[activeFat], (int)offset));
			}

			return next;
		}

		public override string GetEntryPath(EntryBase entry)
		{
			return entry.FullPath;
		}

		public override long GetDataOffset(EntryBase entryBase)
		{
			FileSystemEntry entry = (FileSystemEntry)entryBase;
			return GetClusterOffset(entry.Length);
		}

		/// <summary>
		/// Data clusters are numbered from 2, e.g. cluster 5 with 4096-byte clusters is dataStart +
		/// 12288.
		/// </summary>
		public override long GetClusterOffset(long cluster)
		{
			// absolute stream position from cluster number
			return dataStart + ((cluster - 2) * GetBlockSize());
		}

		public override int CountEntries()
		{
			return (int)totalClusters;
		}

		public override List<EntryBase> ListEntries()
		{
			LoadDirectory(rootDirectory);
			return (rootDirectory.Children ?? new List<EntryBase>());
		}

		public override bool IsContainer(EntryBase entry)
		{
			return ((FileSystemEntry)entry).Category == Phase.Load;
		}

		public override int IndexOf(EntryBase entry)
		{
			return (int)((FileSystemEntry)entry).Length;
		}

		public override bool IsVolumeLabel(EntryBase entry)
		{
			return ((FileSystemEntry)entry).Category == Phase.Parse;
		}

		/// <summary>
		/// Builds an entry for a raw cluster, reading up to 256 MB of its data to fill Size. With
		/// the directory flag it becomes a directory only when the data starts with "." and ".."
		/// directory entries.
		/// </summary>
		public override EntryBase ReadEntry(long cluster, bool directory = false)
		{
			FileSystemEntry entry = new FileSystemEntry(this);
			DateTime now = DateTime.Now;
			entry.Created = now;
			entry.Modified = now;
			entry.Accessed = now;
			entry.Length = cluster;
			entry.Category = Phase.Start;
			entry.Offset = GetClusterOffset(entry.Length);
			using (MemoryStream stream = new MemoryStream())
			{
				try
				{
					WriteContent(entry, stream, 0x10000000);
				}
				catch
				{
					// ignore overflows
				}

				entry.Size = stream.Length;
				// Uses the non-short-circuit '&', so both sides are always evaluated.
				if (stream.Position > 64 & directory)
				{
					byte[] header = new byte[64];
					stream.Seek(0, SeekOrigin.Begin);
					stream.Read(header, 0, 64);
					if (Encoding.ASCII.GetString(header, 0, 11) == AppResources.Strings.aCh() && (header[11] & 0x10) != 0
						&& Encoding.ASCII.GetString(header, 32, 11) == AppResources.Strings.aCl() && (header[32 + 11] & 0x10) != 0)
					{
						entry.Category = Phase.Load;
					}
				}
			}

			return entry;
		}

		private static byte ComputeChecksum(byte[] data, int start, int length)
		{
			// rotate right 1 bit
			byte checksum = 0;
			for (int index = start; index < start + length; index++)
			{
				// Rotates the sum right by one bit and then adds the next byte, modulo 256.
				checksum = (byte)(((checksum & 1) > 0 ? 0x80 : 0) + (checksum >> 1) + data[index]);
			}

			return checksum;
		}

		// collects the names of volume label entries
		private void AppendLabel(EntryBase entry)
		{
			// Several labels are joined together.
			if (IsVolumeLabel(entry))
			{
				if (Label == null || Label.Equals(AppResources.Strings.l()))
				{
					Label = entry.FileName;
				}
				else
				{
					Label = Label + AppResources.Strings.aP() + entry.FileName;
				}
			}
		}
	}
}
