using System;
using System.IO;
using App.Core;
using App.Views;

namespace Archive
{
    public class SparseImage : FileDiskVolume
    {
        private readonly long blockCount;
        private readonly long blockSize;
        private readonly long sectorsPerBlock;
        private readonly int sectorSize;
        private readonly byte[] header;
        private readonly int[] blockMap;
        private readonly long dataOffset;
        private int currentBlock = -1;
        private readonly byte[] blockBuffer;

        public SparseImage(string path, int mode) : base(path, mode)
        {
            header = new byte[65536];
            ContentReader.Read(header, 0, 512);
            
            int offset = 0;
            string signature = CoreHelpers.TrimAtNull(System.Text.Encoding.ASCII.GetString(header, offset, 64));
            offset += 64;
            
            if (!signature.StartsWith(AppResources.Strings.aaa()) || !signature.Contains(AppResources.Strings.aaB()))
            {
                throw new ApplicationException(AppResources.Strings.ei());
            }
            
            CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(header, offset));
            offset += 4;
            CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(header, offset));
            offset += 4;
            CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(header, offset));
            offset += 4;
            CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(header, offset));
            offset += 4;
            CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(header, offset));
            offset += 4;
            offset = 340;
            int mapOffset = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(header, offset));
            offset += 4;
            this.dataOffset = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(header, offset));
            offset += 4;
            CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(header, offset));
            offset += 4;
            CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(header, offset));
            offset += 4;
            CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(header, offset));
            offset += 4;
            sectorSize = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(header, offset));
            offset += 4;
            if (sectorSize <= 0)
            {
                throw new ApplicationException(AppResources.Strings.ei());
            }
            offset += 4;
            SetSize((long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(header, offset)));
            offset += 8;
            SetLength(GetSize() / sectorSize);
            blockSize = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(header, offset));
            offset += 4;
            if (blockSize < sectorSize || blockSize > Array.MaxLength)
            {
                throw new ApplicationException(AppResources.Strings.ei());
            }
            sectorsPerBlock = blockSize / sectorSize;
            blockBuffer = new byte[blockSize];
            CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(header, offset));
            offset += 4;
            blockCount = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(header, offset));
            offset += 4;
            CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(header, offset));
            offset += 4;
            if (mapOffset < 0 || mapOffset > BackingStream.Length - blockCount * 4)
            {
                throw new ApplicationException(AppResources.Strings.ei());
            }
            blockMap = new int[blockCount];
            byte[] mapBytes = new byte[blockCount * 4];
            BackingStream.Seek(mapOffset, SeekOrigin.Begin);
            ContentReader.Read(mapBytes, 0, mapBytes.Length);
            for (int i = 0; i < blockCount; i++)
            {
                blockMap[i] = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(mapBytes, i * 4));
            }

            SetDeviceName(AppResources.Strings.aab());
            SetDescription(AppResources.Strings.aaC());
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

            int source = (int)(sector % sectorsPerBlock) * sectorSize;
            Array.Copy(blockBuffer, source, target, targetOffset, count);
        }

        private void LoadBlock(long block)
        {
            int entry = blockMap[block];
            if (entry < 0)
            {
                Array.Clear(blockBuffer, 0, blockBuffer.Length);
            }
            else
            {
                long position = dataOffset + entry * blockSize;
                BackingStream.Seek(position, SeekOrigin.Begin);
                ContentReader.Read(blockBuffer, 0, blockBuffer.Length);
            }
        }
    }
}
