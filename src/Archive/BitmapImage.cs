using System;
using System.IO;
using App.Core;
using App.Views;

namespace Archive
{
    public class BitmapImage : FileDiskVolume
    {
        private readonly long blockCount;
        private readonly long sectorsPerBlock;
        private readonly int sectorSize;
        private readonly byte[] header;
        private readonly int[] blockMap;
        private readonly int bitmapSize;
        private int currentBlock = -1;
        private readonly byte[] blockBuffer;

        public BitmapImage(string path, int mode) : base(path, mode)
        {
            sectorSize = 512;
            BackingStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            
            header = new byte[65536];
            ContentReader.Read(header, 0, sectorSize * 3);
            int offset = 0;
            string fileSignature = System.Text.Encoding.ASCII.GetString(header, offset, 8);
            offset += 8;
            if (!fileSignature.Equals(AppResources.Strings.aaD()))
            {
                throw new ApplicationException(AppResources.Strings.ei());
            }
            
            CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(header, offset));
            offset += 4;
            CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(header, offset));
            offset += 4;
            CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(header, offset));
            offset += 8;
            
            offset = 512;
            string headerSignature = System.Text.Encoding.ASCII.GetString(header, offset, 8);
            offset += 8;
            if (!headerSignature.Equals(AppResources.Strings.aad()))
            {
                throw new ApplicationException(AppResources.Strings.ei());
            }
            
            CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(header, offset));
            offset += 8;
            long mapOffset = (long)CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(header, offset));
            offset += 8;
            CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(header, offset));
            offset += 4;
            blockCount = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(header, offset));
            offset += 4;
            sectorsPerBlock = (long)CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(header, offset)) / sectorSize;
            offset += 4;
            if (sectorsPerBlock <= 0 || mapOffset < 0 || mapOffset > BackingStream.Length - blockCount * 4)
            {
                throw new ApplicationException(AppResources.Strings.ei());
            }
            SetLength(blockCount * sectorsPerBlock);
            
            SetSize(GetLength() * sectorSize);
            blockMap = new int[blockCount];
            BackingStream.Seek(mapOffset, SeekOrigin.Begin);
            byte[] mapBytes = new byte[blockMap.Length * 4];
            ContentReader.Read(mapBytes, 0, mapBytes.Length);
            for (int i = 0; i < blockCount; i++)
            {
                blockMap[i] = (int)CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(mapBytes, i * 4));
            }

            bitmapSize = (int)(sectorsPerBlock / 8);
            if (bitmapSize % sectorSize > 0)
            {
                bitmapSize += sectorSize - (bitmapSize % sectorSize);
            }

            if (bitmapSize + sectorsPerBlock * sectorSize > Array.MaxLength)
            {
                throw new ApplicationException(AppResources.Strings.ei());
            }

            blockBuffer = new byte[bitmapSize + sectorsPerBlock * sectorSize];

            SetDeviceName(AppResources.Strings.aaE());
            SetDescription(AppResources.Strings.aae());
        }

        protected override void EnsureCached(int count)
        {
            if (Cursor < CacheWindowStart || Cursor + count >= CacheWindowStart + BlockSize)
            {
                CacheWindowStart = Cursor - (BlockSize / 2);
                CacheWindowStart /= sectorSize; CacheWindowStart *= sectorSize;
                if (CacheWindowStart < 0)
                {
                    CacheWindowStart = 0;
                }
                else if (CacheWindowStart + BlockSize > GetSize())
                {
                    CacheWindowStart = GetSize() - BlockSize;
                }
                long sector = CacheWindowStart / sectorSize;
                int remaining = BlockSize;
                int position = 0;
                while (remaining > 0)
                {
                    int chunk = sectorSize;
                    if (chunk > remaining)
                    {
                        chunk = remaining;
                    }

                    ReadSector(sector, CacheBuffer, position, chunk);
                    ++sector;
                    position += chunk;
                    remaining -= chunk;
                }
            }
        }

        private void ReadSector(long sector, byte[] target, int targetOffset, int count)
        {
            int block = (int)(sector / sectorsPerBlock);
            if (block >= blockCount)
            {
                throw new ApplicationException(AppResources.Strings.aac());
            }

            if (currentBlock != block)
            {
                currentBlock = block;
                LoadBlock(block);
            }

            if ((blockBuffer[(int)(sector % sectorsPerBlock) / 8] & (1 << (7 - (int)(sector % 8)))) == 0)
            {
                Array.Clear(target, targetOffset, count);
                return;
            }

            int source = bitmapSize + (int)(sector % sectorsPerBlock) * sectorSize;
            Array.Copy(blockBuffer, source, target, targetOffset, count);
        }

        private void LoadBlock(long block)
        {
            long position = blockMap[block];
            if (position == -1L)
            {
                Array.Clear(blockBuffer, 0, blockBuffer.Length);
            }
            else
            {
                position *= sectorSize;
                BackingStream.Seek(position, SeekOrigin.Begin);
                ContentReader.Read(blockBuffer, 0, blockBuffer.Length);
            }
        }
    }
}
