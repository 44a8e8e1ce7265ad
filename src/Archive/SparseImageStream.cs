/*
 * Opens a disk image laid out as a fixed header, a region table and a metadata block, and serves
 * its bytes sector by sector through a segment cache. The constructor checks the signatures and
 * finds the allocation and metadata regions by matching GUIDs. It reads the block size, disk size
 * and sector size from the metadata, then loads the whole allocation table into memory.
 * EnsureCached fills the base class's cache window by calling ReadSector once per sector.
 * ReadSector keeps one decoded segment in segmentCache and calls LoadSegment only when the segment
 * number changes.
 */
using System;
using System.IO;
using System.Text;
using App.Core;
using App.Views;

namespace Archive
{
	public class SparseImageStream : FileDiskVolume
	{   
		private readonly long segmentCount;          //	count of segments in the image
		private readonly long sectorsPerSegment;          //	length of buffer in sectors
		private readonly int sectorSize;         //	sector_size
		private readonly int entriesPerChunk;         //	# of segment entries per allocation chunk
		private readonly byte[] readBuffer;        //	read buffer
		/// <summary>
		/// Holds the raw 64-bit allocation entries from the file; LoadSegment indexes it with the
		/// chunk adjustment applied.
		/// </summary>
		private readonly ulong[] allocationTable;
		private int cachedSegment;     //	currently cached segment # (or -1 if none)
		private readonly byte[] segmentCache;     //	the cached segment
		private readonly byte[]         //	the guids that should match
			allocationGuid,
			   metadataGuid,
			   blockSizeGuid,
			   diskSizeGuid,
			   sectorSizeGuid,
			   reservedGuid;


		public SparseImageStream(string filename, int sector_size) : base(filename, sector_size)
		{


			cachedSegment = -1;

			allocationGuid =
				new Guid(AppResources.Strings.aaF()).ToByteArray();
			metadataGuid =
				new Guid(AppResources.Strings.aaf()).ToByteArray();
			blockSizeGuid =
				new Guid(AppResources.Strings.aaG()).ToByteArray();
			diskSizeGuid =
				new Guid(AppResources.Strings.aag()).ToByteArray();
			sectorSizeGuid =
				new Guid(AppResources.Strings.aaH()).ToByteArray();
			reservedGuid =
				new Guid(AppResources.Strings.aah()).ToByteArray();

			readBuffer =
				new byte[65536];
			sectorSize = 512;

			var buf = new byte[65536];

			ContentReader.Read(buf, 0, 65536);


			var ptr = 0;

			var signature = Encoding.ASCII.GetString(buf, ptr, 8);
			ptr += 8;

			// The first 8 ASCII bytes must equal the expected signature, or construction stops
			// before anything else is parsed.
			if (!signature.Equals(AppResources.Strings.aaI()))
				throw new ApplicationException(AppResources.Strings.ei());

			// The title is 512 bytes of UTF-16, so at most 256 characters, and it is cut at the
			// first null.
			var title = Encoding.Unicode.GetString(buf, ptr, 512);
			title = CoreHelpers.TrimAtNull(title);
			ptr += 512;

			// The contents of these two reads are never examined; only the read after them is
			// parsed.
			ContentReader.Read(buf, 0, 65536);

			ContentReader.Read(buf, 0, 65536);

			long delocL =
				0;
			long deFatL =
				0;
			int deFatOffL =
				0;

			ContentReader.Read(buf, 0, 65536);
			ptr = 0;

			var id =
				Encoding.ASCII.GetString(buf, ptr, 4);
			ptr +=
				4;

			if (!id.Equals(AppResources.Strings.aai()))
				throw new ApplicationException(AppResources.Strings.aaJ());
			ptr +=
				4;
			var dirEntries =
				CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(buf, ptr));
			ptr +=
				4;
			ptr +=
				4;
			// Each entry takes 32 bytes, so the count must fit in what is left of the 64 KiB
			// buffer before the loop reads it.
			if (dirEntries > (buf.Length - ptr) / 32)
				throw new ApplicationException(AppResources.Strings.aaJ());

			for (var i = 0; i < dirEntries; i++)
			{
				// Each entry is a 16-byte GUID, then a 64-bit file offset at +16 and a 32-bit
				// length at +24.
				long dirSI =
					(long) CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(buf, ptr +
						16));
				var dirSize =
					(int) CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(buf, ptr +
						24));

				if (CoreHelpers.MatchesAt(buf,
					ptr, allocationGuid, 0, 16))
					{
						deFatL =
							dirSI;
						deFatOffL =
							dirSize;
					} else if (CoreHelpers.MatchesAt(buf,
						ptr, metadataGuid, 0, 16))
					delocL =
						dirSI;
				ptr +=
					32;
			}
			ContentReader.Read(buf, 0, 65536);

			// Both regions must have been found in the table, and the allocation length must not
			// exceed the file length, because it sizes the table buffer.
			if (deFatL == 0 || delocL == 0 || deFatOffL < 0 || deFatOffL > BackingStream.Length)
				throw new ApplicationException(AppResources.Strings.aaj());

			long sectIndexFat =
				0;
			long dataOffset =
				0;

			BackingStream.Position =
				delocL;
			ContentReader.Read(buf, 0, 65536);
			ptr =
				0;

			id =
				Encoding.ASCII.GetString(buf, ptr, 8);
			ptr +=
				8;
			if (!id.Equals(AppResources.Strings.aaK()))
				throw new ApplicationException(AppResources.Strings.aak());
			// These two steps skip 2 bytes, read a 16-bit entry count, and skip 20 more bytes, so
			// the entries start at offset 32.
			ptr +=
				2;

			var deCount =
				CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(buf, ptr));
			ptr +=
				2;
			ptr +=
				20;
			if (deCount > (buf.Length - ptr) / 32)
				throw new ApplicationException(AppResources.Strings.aak());

			for (var i = 0; i < deCount; i++)
			{
				var dirOffset =
					(int) CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(buf, ptr +
						16));
				CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(buf, ptr +
					20));
				if (CoreHelpers.MatchesAt(buf, ptr,
					blockSizeGuid, 0, 16))
				{

					// Metadata item offsets are relative to the start of the metadata region, so
					// they are added to delocL.
					BackingStream.Position =
						delocL + dirOffset;
					ContentReader.Read(readBuffer, 0, 8);
					dataOffset =
						CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(readBuffer,
							0));

				} else if (CoreHelpers.MatchesAt(buf,
					ptr, diskSizeGuid, 0, 16))
				{
					BackingStream.Position =
						delocL + dirOffset;
					ContentReader.Read(readBuffer, 0, 8);
					sectIndexFat =
						(long) CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(readBuffer,
							0));
				} else if (CoreHelpers.MatchesAt(buf,
					ptr, sectorSizeGuid, 0, 16))
				{
					BackingStream.Position =
						delocL + dirOffset;
					ContentReader.Read(readBuffer, 0,
						4);
					sectorSize =
						(int) CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(readBuffer,
							0));
					if ((sectorSize != 512) && (sectorSize != 4096))
					{
						throw new ApplicationException(AppResources.Strings.aaL());
					}
				}
				ptr +=
					32;
			}
			// This check runs after the loop, so the items may appear in any order. The block size
			// must be at least one sector and no larger than an array can hold, because it sizes
			// segmentCache.
			if (dataOffset < sectorSize || dataOffset > Array.MaxLength || sectIndexFat <= 0)
				throw new ApplicationException(AppResources.Strings.aal());


			SetSize(sectIndexFat);

			// The disk size is in bytes; dividing by the sector size gives the sector count the
			// base class uses.
			SetLength(sectIndexFat / sectorSize);
			// Rounds up to whole segments. For example, a 10 MiB disk with 4 MiB blocks gives
			// (10+4-1)/4 = 3 segments.
			segmentCount =
				(sectIndexFat + dataOffset - 1) /
				dataOffset;
			sectorsPerSegment =
				dataOffset /
				sectorSize;
			segmentCache =
				new byte[sectorsPerSegment * sectorSize];
			// With 512-byte sectors and 2 MiB blocks this is 8388608·512/2097152 = 2048 entries
			// per chunk.
			entriesPerChunk =
				(int) ((8388608L *
				           sectorSize) /
				          dataOffset);


			BackingStream.Position =
				deFatL;
			var fatBuf =
				new byte[deFatOffL];
			allocationTable =
				new ulong[deFatOffL / 8];
			ContentReader.Read(fatBuf, 0, deFatOffL);


			// Any trailing bytes beyond a multiple of 8 in the allocation region are ignored.
			for (var i = 0; i < deFatOffL / 8; i++)
			{
				allocationTable[i] =
					CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fatBuf, i *
					                                    8));

			}
			
			
			SetDeviceName(AppResources.Strings.aaM());
			SetDescription(AppResources.Strings.aam());
			if (title.Length >
			    0)
				SetDescription(GetDescription() +
				    AppResources.Strings.aaN() + (title) +
				    AppResources.Strings.ag());
		}

		/// <summary>
		/// Refills the cache window around the current position when the
		/// requested range falls outside of it, sector by sector.
		/// </summary>
		/// <param name="posit"></param>
		protected override void EnsureCached(int posit)
		{
			if ((Cursor <
			     CacheWindowStart) ||
			    (Cursor +
			     posit >= CacheWindowStart + BlockSize))
			{
				// Recentres the window on Cursor and rounds it down to a sector boundary. For
				// example, with BlockSize 4096, 512-byte sectors and Cursor 10000: 10000−2048 =
				// 7952, which becomes 15·512 = 7680. The window is then clamped to stay within
				// 0..GetSize().
				CacheWindowStart =
					Cursor -
					(BlockSize / 2);
				CacheWindowStart /=
					sectorSize;
				CacheWindowStart *=
					sectorSize;
				if (CacheWindowStart <
				    0)
					CacheWindowStart =
						0;
				else if ((CacheWindowStart +
				          BlockSize) >
				         GetSize())
					CacheWindowStart =
						GetSize() -
						BlockSize;
				var sector =
					CacheWindowStart /
					(long) sectorSize;
				var cnt =
					BlockSize;
				var start =
					0;

				while (cnt >
				       0)
				{
					var len =
						sectorSize;
					if (len >
					    cnt)
						len =
							cnt;

					ReadSector(sector, CacheBuffer,
						start, len);

					sector++;
					start +=
						len;
					cnt -=
						len;
				}
			}
		}

		/// <summary>
		/// Works out which segment the sector belongs to and its
		/// position inside it, loading segments only when needed.
		/// </summary>
		/// <param name="position"></param>
		/// <param name="target"></param>
		/// <param name="offset"></param>
		/// <param name="count"></param>
		private void ReadSector(long position, byte[] target, int offset,
			int count)
		{

			//define the sector, and segment numbers.
			var inSectPos =
				(int) (position /
				       sectorsPerSegment);
			// A sector past the last segment raises an exception instead of reading outside the
			// table.
			if (inSectPos >=
			    segmentCount)
				throw new ApplicationException(AppResources.Strings.aac());

			// Only one segment is cached, so sequential sectors inside it cost no file access.
			if (cachedSegment !=
			    inSectPos)
			{
				cachedSegment =
					inSectPos;
				LoadSegment(inSectPos);
			}

			// For example, with 4096 sectors per segment, sector 5000 falls in segment 1 at byte
			// (5000 % 4096)·512 = 462848.
			var sectCachePos =
				(int) (position %
				       sectorsPerSegment) *
				sectorSize;

			Array.Copy(segmentCache, sectCachePos, target, offset, count);
		}

		private void LoadSegment(long segment)
		{
			// One extra table entry follows every entriesPerChunk data entries, so the index is
			// shifted past them. With 2048 per chunk, segment 2050 becomes entry 2051.
			segment +=
				(((long) (segment /
				          entriesPerChunk)));
			if (segment < 0 || segment >= allocationTable.Length)
				throw new ApplicationException(AppResources.Strings.aac());
			// Bits 20 and up give the offset in 1 MiB units. For example, entry 0x300006 gives
			// 3·0x100000 = 3 MiB, and its low 3 bits, 6, mean Stored.
			long displacement =
				(long) (((allocationTable[(int) (segment)]) &
				         0xFFFFFFFFFFF00000UL) >>
				        20);
			var data =
				(ChunkType) (int) ((allocationTable[(int) (segment)]) &
				       0x7);


			displacement *=
				0x100000;

			// Only the two stored types are read from the file; every other type, including
			// compressed ones, yields a zero-filled segment.
			if ((data ==
			     ChunkType.Stored) ||
			    (data ==
			     ChunkType.StoredAlt))
			{

				BackingStream.Seek(displacement,
					SeekOrigin.Begin);
				ContentReader.Read(segmentCache, 0, segmentCache.Length);

			} else
				Array.Clear(segmentCache,
					0, segmentCache.Length);
		}

		private enum ChunkType
		{
			Zeroed =
				0,
			Pattern =
				1,
			Compressed =
				2,
			CompressedAlt =
				3,
			Stored =
				6,
			StoredAlt =
				7,
		}
	}
}
