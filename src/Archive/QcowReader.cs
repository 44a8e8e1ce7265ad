using System;
using System.IO;
using System.IO.Compression;
using App.Core;
using App.Views;
namespace Archive
{
	public class QcowReader : FileDiskVolume
	{
		readonly byte[] buffer;

		readonly long clusterSize;

		readonly long sectorsPerCluster;

		readonly long clusterCount;

		readonly int clusterBits;

		readonly ulong[] l1Table;

		readonly int l2EntryCount;

		readonly ulong[] l2Table;

		readonly byte[] clusterData;

		long loadedL2Offset = -1L;

		long loadedCluster = -1L;

		public QcowReader(String path, int blockSize)
			: base(path, blockSize)
		{
			buffer = new byte[65536];
			ContentReader.Read(buffer, 0, 512);
			if (buffer[0] != 81 || buffer[1] != 70 || buffer[2] != 73 || buffer[3] != 251)
			{
				throw (new ApplicationException(AppResources.Strings.InvalidQcowHeader()));
			}
			int offset = 4;
			CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(buffer, offset));
			offset += 4;
			CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(buffer, offset));
			offset += 8;
			CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(buffer, offset));
			offset += 4;
			this.clusterBits = (int)CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(buffer, offset));
			offset += 4;
			if (this.clusterBits < 9 || this.clusterBits > 21)
			{
				throw (new ApplicationException(AppResources.Strings.InvalidQcowHeader()));
			}
			this.clusterSize = 1 << this.clusterBits;
			base.SetSize((long)CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(buffer, offset)));
			offset += 8;
			CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(buffer, offset));
			offset += 4;
			int l1Size = (int)CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(buffer, offset));
			offset += 4;
			long l1Offset = (long)CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(buffer, offset));
			offset += 8;
			if (l1Size < 0 || l1Offset < 0L || l1Offset > BackingStream.Length || (long)l1Size > (BackingStream.Length - l1Offset) / 8L)
			{
				throw (new ApplicationException(AppResources.Strings.InvalidQcowHeader()));
			}
			CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(buffer, offset));
			offset += 8;
			CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(buffer, offset));
			offset += 4;
			CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(buffer, offset));
			offset += 4;
			CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(buffer, offset));
			offset += 8;
			base.SetLength(GetSize() / GetSectorSize());
			this.clusterCount = (GetSize() + this.clusterSize - 1) / this.clusterSize;
			this.sectorsPerCluster = this.clusterSize / GetSectorSize();
			this.clusterData = new byte[this.clusterSize];
			this.l1Table = new ulong[l1Size];
			ReadTable(l1Offset, this.l1Table, l1Size);
			this.l2EntryCount = (int)(this.clusterSize / 8L);
			this.l2Table = new ulong[this.l2EntryCount];
			SetDeviceName(AppResources.Strings.QcowDeviceName());
			SetDescription(AppResources.Strings.QcowDescription());
		}

		protected override void EnsureCached(int len)
		{
			if (Cursor < this.CacheWindowStart || Cursor + len >= this.CacheWindowStart + BlockSize)
			{
				this.CacheWindowStart = Cursor - BlockSize / 2;
				this.CacheWindowStart /= GetSectorSize();
				this.CacheWindowStart *= GetSectorSize();
				if (this.CacheWindowStart < 0L)
				{
					this.CacheWindowStart = 0L;
				}
				else if (this.CacheWindowStart + BlockSize > GetSize())
				{
					this.CacheWindowStart = GetSize() - BlockSize;
				}
				long sector = this.CacheWindowStart / GetSectorSize();
				int remaining = BlockSize;
				int position = 0;
				while (remaining > 0)
				{
					int count = GetSectorSize();
					if (count > remaining)
					{
						count = remaining;
					}
					ReadSector(sector, CacheBuffer, position, count);
					sector += 1L;
					position += count;
					remaining -= count;
				}
			}
		}

		private void ReadSector(long sector, byte[] bytes, int offset, int len)
		{
			int cluster = (int)(sector / this.sectorsPerCluster);
			if ((long)cluster >= this.clusterCount)
			{
				throw (new ApplicationException(AppResources.Strings.ClusterOutOfRange()));
			}
			if ((long)this.loadedCluster != (long)cluster)
			{
				this.loadedCluster = (long)cluster;
				LoadCluster((long)cluster);
			}
			int start = (int)(sector % this.sectorsPerCluster) * GetSectorSize();
			Array.Copy(this.clusterData, start, bytes, offset, len);
		}

		private void LoadCluster(long cluster)
		{
			long l2Index = cluster % (long)this.l2EntryCount;
			long l1Index = cluster / (long)this.l2EntryCount;
			if (l1Index < 0L || l1Index >= (long)this.l1Table.Length)
			{
				throw (new ApplicationException(AppResources.Strings.ClusterOutOfRange()));
			}
			long l2Offset = (long)this.l1Table[(int)l1Index] & 1152921504606846464L;
			this.LoadL2Table(l2Offset);
			long dataOffset = (long)this.l2Table[(int)l2Index] & 1152921504606846464L;
			bool isZero = (this.l2Table[(int)l2Index] & 1UL) > 0UL;
			if ((this.l2Table[(int)l2Index] & 4611686018427387904UL) > 0UL)
			{
				int shift = 62 - (this.clusterBits - 8);
				dataOffset = (long)this.l2Table[(int)l2Index] & (1L << shift) - 1L;
				int compressedSize = (int)(((this.l2Table[(int)l2Index] & 4611686018427387903UL) >> shift) + 1) * 512;
				using (MemoryStream memoryStream = new MemoryStream())
				{
					using (MemoryStream memoryStream2 = new MemoryStream())
					{
						BackingStream.Seek(dataOffset, SeekOrigin.Begin);

						long bytesToRead = Math.Min(1048576, compressedSize);
						int bytesCopied = 0;
						while (bytesCopied < bytesToRead)
						{
							int bufferToRead = (int)Math.Min((long)this.buffer.Length, (long)(bytesToRead - bytesCopied));
							int bytesRead = BackingStream.Read(this.buffer, 0, bufferToRead);

							if (bytesRead <= 0) break;
							memoryStream.Write(this.buffer, 0, bytesRead);
							bytesCopied += bytesRead;
						}

						memoryStream.Seek(0L, SeekOrigin.Begin);
						using (DeflateStream deflateStream = new DeflateStream(memoryStream, CompressionMode.Decompress, true))
						{
							deflateStream.CopyTo(memoryStream2);
						}
						memoryStream2.Seek(0L, SeekOrigin.Begin);

						memoryStream2.Read(this.clusterData, 0, (int)Math.Min(memoryStream2.Length, (long)clusterData.Length));

					}
				}
			}
			else
			{
				if (isZero || dataOffset == 0L)
				{
					Array.Clear(this.clusterData, 0, this.clusterData.Length);
					return;
				}
				this.BackingStream.Seek(dataOffset, SeekOrigin.Begin);

				ContentReader.Read(this.clusterData, 0, this.clusterData.Length);
			}
		}

		private void LoadL2Table(long offset)
		{
			if (offset == this.loadedL2Offset)
			{
				return;
			}
			this.loadedL2Offset = offset;
			if (offset == 0L)
			{
				Array.Clear(this.l2Table, 0, this.l2EntryCount);
				return;
			}
			ReadTable(this.loadedL2Offset, this.l2Table, this.l2EntryCount);
		}

		private void ReadTable(long offset, ulong[] array, int count)
		{
			BackingStream.Seek(offset, SeekOrigin.Begin);
			int chunk = 512;
			int position = chunk;
			for (int i = 0; i < count; i++)
			{
				if (position >= chunk)
				{
					ContentReader.Read(this.buffer, 0, chunk);
					position = 0;
				}
				array[i] = CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(this.buffer, position));
				position += 8;
			}
		}
	}
}
