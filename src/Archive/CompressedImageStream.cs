using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using App.Core;
using App.Views;


namespace Archive {


	/// <summary>
	/// Reads a cluster-based disk image through a two-level
	/// cluster table, loading clusters lazily.
	/// </summary>
	public class CompressedImageStream : FileDiskVolume {
		private readonly long clusterCount;          //	Count of clusters in the image

		private readonly long sectorsPerCluster;  //	length of buffer in sectors
		private readonly int sectorSize; //	sector_size;
		private readonly bool isCompressed; 
		private readonly byte[] headerBuffer;
		private readonly uint[] directory;
		private readonly int entriesPerTable; //	# of entries in a cluster table
		private readonly uint[] tableCache;
		private long cachedTable = -1;                //	table # in cache
		private int cachedCluster = -1;
		private readonly byte[] clusterCache;       //	cluster in cache, at pos 0



		/// <summary>
		/// Parses the image header and loads the top-level table;
		/// clusters are then read inside a lazy loading scheme.
		/// </summary>
		public CompressedImageStream(string filename, int sector_size) : base( filename, sector_size) {


			// The sector size is fixed at 512 whatever sector_size is passed, and the header is
			// read as one such sector.
			sectorSize = 512;
			headerBuffer=new byte[ 65536];
			ContentReader.Read(headerBuffer,0, sectorSize);
			var ptr=0;
			var magic = Encoding.ASCII.GetString( headerBuffer, ptr,4);
			ptr += 0x04;
			var sector_shift =CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(headerBuffer,ptr))  ;
			ptr += 04;
			// Only shift values 1 to 3 are accepted alongside a matching magic string.
			if( ! magic.Equals(AppResources.Strings.aan()) || sector_shift==0 || sector_shift>3)
				throw new ApplicationException(AppResources.Strings.ei());

			var nFlags = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(headerBuffer,ptr));    ptr+=04;
			SetLength( (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(headerBuffer,ptr)));   ptr += 8;                                     //sector count
			// The length is a sector count. This rejects counts whose byte size would overflow a
			// long once multiplied by sectorSize.
			if (GetLength() < 0 || GetLength() > long.MaxValue / sectorSize)
				throw new ApplicationException(AppResources.Strings.ei());
			SetSize( GetLength()* sectorSize);
			sectorsPerCluster= (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(headerBuffer,ptr));         ptr+=08;                     //sectors per cluster
			// The cluster buffer must fit in one array. For example, 128 sectors per cluster gives
			// a 65536-byte cache.
			if (sectorsPerCluster <= 0 || sectorsPerCluster > Array.MaxLength / sectorSize)
				throw new ApplicationException(AppResources.Strings.ei());
			var buffersize = sectorsPerCluster*sectorSize;
			clusterCache =new byte[ buffersize];
			// Rounds up, so a partial last cluster still counts. For example, 1,000,000 bytes with
			// 65536-byte clusters gives 16 clusters.
			clusterCount =((GetSize() + buffersize - 1) / buffersize);
			//count of clusters in the image.

			CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(headerBuffer,ptr)); ptr+=08;
			CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(headerBuffer,ptr)); ptr+=08;
			entriesPerTable =(int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(headerBuffer,ptr)); ptr+=04;                         //	entries per cluster table
			// Each table entry takes 4 bytes, so a table can never claim more entries than the
			// file could hold.
			if (entriesPerTable <= 0 || entriesPerTable > BackingStream.Length / 4)
				throw new ApplicationException(AppResources.Strings.ei());
			tableCache =new uint[  entriesPerTable];
			var fat_offset= (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(headerBuffer,ptr));	ptr+=08;			//	primary table location
			var fat_recovery_offset =(long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(headerBuffer,ptr));ptr+=08; 		//	backup table location
			CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(headerBuffer,ptr)); ptr+=08;
			_= headerBuffer[ptr++];
			ptr+=04;

			// A two-byte little-endian value, assembled by hand.
			var DFAT_Headerby_Placement = headerBuffer[ptr] + (headerBuffer[ptr+1]<<8); ptr+=02;
			isCompressed =(DFAT_Headerby_Placement!=0); //a non-zero value means the clusters are compressed.

			// Flag bit value 2 selects the primary table; otherwise the backup table is used.
			var fat_pointer=(nFlags& 2)!=0? fat_offset:fat_recovery_offset;
			// One directory entry covers entriesPerTable clusters. For example, 1024 entries of
			// 65536-byte clusters cover 64 MiB, so a 100 MiB image needs 2 tables.
			var sect_len =GetSize()/(entriesPerTable*buffersize);            //count of cluster tables in the image
			if(GetSize()%(entriesPerTable*buffersize)>0)
				sect_len++;													//remainder always rounds up to one table
			// This bounds the directory by the file length, as with entriesPerTable.
			if (sect_len > BackingStream.Length / 4)
				throw new ApplicationException(AppResources.Strings.ei());
			directory =new uint[ sect_len];


			var fatBuf=new byte[ directory.Length*4];

			BackingStream.Seek(fat_pointer*sectorSize,SeekOrigin.Begin);

			ContentReader.Read(fatBuf,0,fatBuf.Length);


			// Directory entries are copied as raw bytes, so they are taken in the machine's byte
			// order.
			Buffer.BlockCopy(fatBuf,0,	directory,0,fatBuf.Length);
			SetDeviceName(AppResources.Strings.aaO());
			SetDescription( AppResources.Strings.aao()+(isCompressed? AppResources.Strings.aap(): AppResources.Strings.aaP())+ AppResources.Strings.aaQ());
		}

		/// <summary>
		/// Refills only when the cursor is before the window or the requested range runs past its
		/// end.
		/// </summary>
		protected override void EnsureCached(int posit) {
			if ((Cursor <
			     CacheWindowStart) ||
			    (Cursor +
			     posit >= CacheWindowStart + BlockSize)) {
				// Centres the window on the cursor and aligns it down to a sector. For example,
				// Cursor 10000 with BlockSize 4096 gives 7952, then 7680.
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
				else if (CacheWindowStart +
				         BlockSize >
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
				       0) {
					var len =
						sectorSize;
					// The last piece is shorter than a sector when BlockSize is not a multiple of
					// it.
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
		/// Essentially we
		///  1) fetch the cluster,
		///  2) form the position inside it,
		///  3) copy out the sector.
		/// </summary>
		/// <param name="position"></param>
		/// <param name="target"></param>
		/// <param name="offset"></param>
		/// <param name="count"></param>
		private void ReadSector(long position, byte[] target, int offset,
			int count) {
			// This is the cluster holding the sector. For example, sector 300 with 128 sectors per
			// cluster is cluster 2.
			var inSectPos =
				(int) (position /
				       sectorsPerCluster);
			// A sector past the last cluster throws instead of reading.
			if (inSectPos >=
			    clusterCount)
				throw new ApplicationException(AppResources.Strings.aaq());

			if (cachedCluster !=
			    inSectPos) {
				cachedCluster =
					inSectPos;
				LoadCluster(inSectPos);
			}

			// Byte offset of the sector inside the cluster. For example, sector 300 gives 300 %
			// 128 = 44, so offset 22528.
			var inFilePos =
				(int) (position %
				       sectorsPerCluster) *
				sectorSize;

			//we already have the cluster; copy the sector
			//from it to the output array buffer.


			Array.Copy(clusterCache, inFilePos, target, offset, count);
		}

		/* The top-level directory points to cluster tables,
		 * whose entries point to the clusters themselves.
		 * */
		private void LoadCluster(long pos1)
		{
			// This picks the table holding the cluster. For example, cluster 2500 with 1024
			// entries is in table 2, at entry 452.
			long ClusterLoc =
				(long) (pos1 /
				        (long) (entriesPerTable));

			if (ClusterLoc !=
			    cachedTable) {
				cachedTable = ClusterLoc;

				var fatBuf=new byte[tableCache.Length*4];

				var position =
					(long) (directory[ClusterLoc] *
					        sectorSize);

				// A zero directory entry means the table is absent. All its entries then act as
				// zero, so every cluster in it reads as zeros.
				if(position==0)
					Array.Clear(tableCache,0, tableCache.Length);
				else
				{
					BackingStream.Seek(position,
						SeekOrigin.Begin);
					ContentReader.Read(fatBuf, 0,
						fatBuf.Length);
					Buffer.BlockCopy(fatBuf,0,	tableCache,0,fatBuf.Length);					
				}
			}

			//select pos1
			var FAT_Array_pos =
				(int) (pos1 %
				       entriesPerTable);

			var position1 =
				(long) (tableCache[FAT_Array_pos] *
				        (long) sectorSize);

			// A zero entry fills the cluster with zeros without touching the file.
			if(position1==0)
				Array.Clear(clusterCache,0,  clusterCache.Length);
			else
			{
				BackingStream.Seek( position1, SeekOrigin.Begin);
				if (isCompressed)
				{
					// Each compressed cluster starts with a 14-byte header whose bytes 8 to 11
					// give the payload length. headerBuffer is reused as scratch here.
					ContentReader.Read(  headerBuffer, 0, 14);
					CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(headerBuffer, 0));
					var assoc_header_len =CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(headerBuffer, 8));
					using
						(var t1 =
							new
								MemoryStream())
					{
						using
							(var t2 =
								new
									MemoryStream()) {

							// The payload read is capped at 16 MiB.
							var lenghtMS =
								Math.Min(assoc_header_len,
									16777216);
							var offsetMS = 0;

							while(offsetMS <lenghtMS)
							{
								// Reads in chunks of at most 65536 bytes, the size of
								// headerBuffer.
								var amtr =(int) Math.Min(headerBuffer.Length,
									lenghtMS -offsetMS);
								var dta =
									BackingStream.Read(headerBuffer, 0,
										amtr);
								// End of stream stops the copy early, leaving deflate with
								// whatever arrived.
								if (dta <=
								    0)
									break;
								t1.Write(headerBuffer, 0,
									dta);
								offsetMS+=dta;

							}

							t1.Seek(0,
								SeekOrigin.Begin);

							using (var ms =
								new
									DeflateStream(t1, CompressionMode.Decompress,true)) {
								var filled = 0;
								// Read may return fewer bytes than asked, so this loops until the
								// cluster is full or the stream ends.
								while (filled < clusterCache.Length)
								{
									var got = ms.Read(clusterCache, filled,
										clusterCache.Length - filled);
									if (got <= 0)
										break;
									filled += got;
								}
							}

						}
					}




				}
				else
				ContentReader.Read( clusterCache, 0,
					clusterCache.Length);
			}

		}
	}
}
