/*
 * Turns raw ZFS bytes into objects: the label name-value list, uberblocks, object sets, and micro
 * and fat ZAP directories. These types depend on a loaded ZfsVolume for their input. ObjectSet
 * calls back into ReadBlockData and ReadDnodeArray, and ReadZap into ReadAll. Name-value data is
 * read big-endian, while the other structures take their byte order from a block pointer or dnode.
 * Parsing is fail-fast in most places through exceptions, and corrupt ZAP chunk chains are logged
 * and cut short instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using App.Core;
using FileSystems;

namespace Imaging
{
    // Name-value list
    public class NameValueList
    {
        /// <summary>
        /// Set only when the list is parsed with is256K true. Nested lists leave it at 0.
        /// </summary>
        public Int32 Version;
        /// <summary>
        /// Pairs keep on-disk order. ZfsVolume looks them up by name with Find, so with duplicate
        /// names the first one wins.
        /// </summary>
        public System.Collections.Generic.List<NameValuePair> Pairs = new System.Collections.Generic.List<NameValuePair>();

        public NameValueList(Stream fsScanStream, bool is256K)
        {            
            byte[] buffer4KB = new byte[4096];
            byte[] buffer = new byte[65536];

            if (is256K)
            {
                fsScanStream.ReadExactly(buffer4KB, 0, 4);
                Version = (Int32)CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(buffer4KB, 0));
            }
                
            fsScanStream.ReadExactly(buffer4KB, 0, 8);
            // The second half of the 8-byte list header is decoded and then discarded.
            CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(buffer4KB, 4));

            // Runs to the end of the stream unless a size check breaks out first. For the label,
            // that end is the 65536-byte buffer.
            while (fsScanStream.Position < fsScanStream.Length)
            {
                fsScanStream.ReadExactly(buffer4KB, 0, 8);
                // nvPairSize counts the whole record including these 8 size bytes, so nvPairSize −
                // 8 bytes remain to be read.
                int nvPairSize = (int)CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(buffer4KB, 0));
                int nvNvlSize = (int)CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(buffer4KB, 4));

                // Zero, negative or oversized values end parsing quietly and keep the pairs read
                // so far.
                if (nvPairSize <= 0 || nvNvlSize <= 0 || nvPairSize > 65536 || nvNvlSize > 65536) break;

                fsScanStream.ReadExactly(buffer, 0, nvPairSize - 8);

                int x = 0;
                int lenName = (int)CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(buffer, x)); x += 4;

                if (lenName <= 0 || lenName > 65536) break;

                string name = Encoding.ASCII.GetString(buffer, x, lenName); x += lenName;
                // The name is padded to a multiple of 4 bytes. For example, lenName 5 moves x from
                // 4 to 9, then adds (4 − 1) % 4 = 3 to reach 12.
                x += (4 - (lenName % 4)) % 4;

                Int32 dataType = (Int32)CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(buffer, x)); x += 4;
                Int32 unknown = (Int32)CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(buffer, x)); x += 4;
                object value = null;

                // Type 8 is an 8-byte value, read as a GUID when the name contains the resource
                // string and otherwise as Int64. Type 9 is a length-prefixed ASCII string. Type 19
                // is a nested list.
                if (dataType == 8)
                {
                    if (name.Contains(AppResources.Strings.FC()))
                    {
                        value = CoreHelpers.ReadGuid(buffer, x);
                    }
                    else
                    {
                        value = (Int64)CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(buffer, x));
                    }
                    x += 8;
                }
                else if (dataType == 9)
                {
                    Int32 lenValue = (Int32)CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(buffer, x)); x += 4;
                    value = Encoding.ASCII.GetString(buffer, x, lenValue); x += lenValue;
                }
                else if (dataType == 19)
                {
                    // The nested list is parsed from offset x to nvPairSize within this record,
                    // without the leading version field.
                    using (MemoryStream ms = new MemoryStream(buffer, x, nvPairSize - x))
                    {
                        value = new NameValueList(ms, false);
                    }
                }

                // Unrecognised data types still add a pair, whose value is the fallback resource
                // string.
                Pairs.Add(new NameValuePair { Name = name, Value = value ?? AppResources.Strings.l() });
            }
        }

        /// <summary>
        /// Nested lists are written recursively, each bracketed by two items under the same name
        /// that carry resource strings, so the report shows where each one starts and ends.
        /// </summary>
        public void WriteTo(InfoReport callback)
        {
            foreach (NameValuePair x in Pairs)
            {
                if (x.Value is NameValueList)
                {
                    callback.AddItem(x.Name, AppResources.Strings.Fc());
                    ((NameValueList)x.Value).WriteTo(callback);
                    callback.AddItem(x.Name, AppResources.Strings.FD());
                }
                else
                {
                    callback.AddItem(x.Name, x.Value.ToString());
                }
            }
        }
    }

    // Name-value pair
    public class NameValuePair
    {
        public string Name;
        public object Value;
    }

    // Object set
    public class ObjectSet
    {
        /// <summary>
        /// Indexed directly by object number. Free slots hold null.
        /// </summary>
        private readonly DnodeRecord[] dnodes;
        private readonly DnodeRecord metaDnode;
        private readonly ObjectSetPointer header;
        private readonly long trailer;

        public DnodeRecord[] GetDnodes()
        {
            return dnodes;
        }

        /// <summary>
        /// Layout of the root block: the meta dnode at 0, an ObjectSetPointer at the dnode's
        /// ConsumedBytes, and an 8-byte value 144 bytes after that. The dnode array is then read
        /// from the meta dnode's own data.
        /// </summary>
        public ObjectSet(ZfsVolume damagedPartition, BlockPointer blockPointer)
        {
            byte[] data = damagedPartition.ReadBlockData(blockPointer);

            int offset = 0;
            metaDnode = new DnodeRecord(data, offset, blockPointer.ByteOrder);
            offset += metaDnode.ConsumedBytes;

            header = new ObjectSetPointer(data, offset, blockPointer.ByteOrder);
            offset += 144;

            trailer = (Int64)CoreHelpers.ReadUInt64(data, offset, blockPointer.ByteOrder);
            dnodes = damagedPartition.ReadDnodeArray(metaDnode); // Dnode array
        }
    }

    // Object-set phys
    public class ObjectSetPointer
    {
        public long Birth, Fill;
        public BlockPointer Pointer;

        /// <summary>
        /// Birth and Fill are two 8-byte fields read in the given order, and the block pointer
        /// follows at offset 16.
        /// </summary>
        public ObjectSetPointer(byte[] data, int offset, CoreHelpers.ByteOrder endianness)
        {
            int d = offset;
            this.Birth = (Int64)CoreHelpers.ReadUInt64(data, d, endianness);
            d += 8;

            this.Fill = (Int64)CoreHelpers.ReadUInt64(data, d, endianness);
            d += 8;

            Pointer = new BlockPointer(data, d, CoreHelpers.ByteOrder.LittleEndian);
        }
    }

    // Uberblock
    public class Uberblock
    {
        public long Version, GuidSum;
        public DateTime Timestamp;
        public Int64 Txg;
        public BlockPointer RootBlock;

        /// <summary>
        /// Stays false unless the constructor runs to its end, so a magic mismatch leaves every
        /// other field at its default.
        /// </summary>
        private readonly bool isValid = false;
        private readonly CoreHelpers.ByteOrder byteOrder = CoreHelpers.ByteOrder.LittleEndian;

        public bool IsValid()
        {
            return isValid;
        }

        public CoreHelpers.ByteOrder GetByteOrder()
        {
            return byteOrder;
        }

        /// <summary>
        /// The first 8 bytes are compared with a fixed magic value, first little-endian and then
        /// big-endian. The order that matches sets byteOrder for every later field. Version, Txg,
        /// GuidSum and the timestamp follow at 8-byte steps, and the root block pointer starts at
        /// offset 40.
        /// </summary>
        public Uberblock(byte[] data, int offset)
        {
            int d = offset;

            if (CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, d)) != 12235020)
            {
                if (CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(data, d)) != 12235020)
                {
                    return;
                }
                else
                {
                    byteOrder = CoreHelpers.ByteOrder.BigEndian;
                }
            }
            d += 8;

            Version = (Int64)CoreHelpers.ReadUInt64(data, d, this.GetByteOrder());
            d += 8;

            this.Txg = (Int64)CoreHelpers.ReadUInt64(data, d, this.GetByteOrder());
            d += 8;

            this.GuidSum = (Int64)CoreHelpers.ReadUInt64(data, d, this.GetByteOrder());
            d += 8;

            UInt64 v = CoreHelpers.ReadUInt64(data, d, this.GetByteOrder());
            d += 8;

            Timestamp = ZfsVolume.ToDateTime(v);

            RootBlock = new BlockPointer(data, d, this.GetByteOrder());    // New object set

            isValid = true;
        }
    }

    // ZAPs...
    public class ZapObject
    {
        /// <summary>
        /// Holds micro-ZAP values as Int64. Fat-ZAP values are Int64 when 8 bytes long, otherwise
        /// byte[].
        /// </summary>
        public List<ZapEntry> Entries = new List<ZapEntry>();

        // Micro ZAP or fat ZAP
        public static ZapObject ReadZap(ZfsVolume damagedPartition, DnodeRecord dnodeObject)
        {
            // The first 8-byte word picks the format: one fixed value means micro ZAP, another
            // means fat ZAP, and anything else throws.
            byte[] data = damagedPartition.ReadAll(dnodeObject);
            ZapObject zap = new ZapObject();

            int rdx = 0;
            int adx = 0;
            long ld = data.Length;

            ulong type = CoreHelpers.ReadUInt64(data, adx, dnodeObject.ByteOrder);
            adx += 8;

            bool miniZap = false;
            if (type == 9223372036854775811)
            {
                miniZap = true;
            }
            else if (type != 9223372036854775809)
            {
                throw new Exception(AppResources.Strings.Fd());
            }

            if (miniZap)
            {
                UInt64 salt = CoreHelpers.ReadUInt64(data, adx, dnodeObject.ByteOrder);
                adx += 8;

                // Micro-ZAP entries start at byte 64 and take 64 bytes each: an 8-byte value, 4 +
                // 2 bytes, then a 50-byte name. A 512-byte block therefore holds (512 − 64) / 64 =
                // 7 entries.
                adx += 48; // Skip padding
                while ((rdx + adx) < ld)
                {
                    long mzapValue = (Int64)CoreHelpers.ReadUInt64(data, adx, dnodeObject.ByteOrder);
                    adx += 8;

                    UInt32 collision = CoreHelpers.ReadUInt32(data, adx, dnodeObject.ByteOrder);
                    adx += 4;

                    UInt16 cd = CoreHelpers.ReadUInt16(data, adx, dnodeObject.ByteOrder);
                    adx += 2;

                    string mzapKey = CoreHelpers.TrimAtNull(Encoding.ASCII.GetString(data, adx, 50));
                    adx += 50;

                    // Slots with an empty name are free and are skipped.
                    if (mzapKey.Length > 0)
                        zap.Entries.Add(new ZapEntry { Name = mzapKey, Value = mzapValue });
                }
                return zap;
            }

            // Fat ZAP
            UInt64 totalSize = CoreHelpers.ReadUInt64(data, adx, dnodeObject.ByteOrder);
            adx += 8;

            // The second header word must match a fixed value before the fat-ZAP header is
            // trusted.
            if (totalSize != 12703150763)
            {
                throw new Exception(AppResources.Strings.FE());
            }

            UInt64 currentBlk = CoreHelpers.ReadUInt64(data, adx, dnodeObject.ByteOrder);
            adx += 8;

            UInt64 nextBlk = CoreHelpers.ReadUInt64(data, adx, dnodeObject.ByteOrder);
            adx += 8;

            Int64 blkShift = (Int64)CoreHelpers.ReadUInt64(data, adx, dnodeObject.ByteOrder);
            adx += 8;

            for (int i = 0; i < 9; i++)
            {
                CoreHelpers.ReadUInt64(data, adx, dnodeObject.ByteOrder);
                adx += 8;
            }

            // A nonzero value here means the pointer table lives outside block 0. That case is
            // only logged, and the ZAP is returned with no entries.
            if (currentBlk != 0)
            {
                CoreHelpers.Log(AppResources.Strings.Fe());
                return zap;
            }

            // Example: blkShift 10 gives 1 << 14 = 16384 bytes.
            int blockSize = 1 << ((int)blkShift + 4); // Embedded pointer table fills the second half of block 0
            adx = blockSize; // Leaf 0 always starts at block 1
            byte[] leafBlock = new byte[blockSize];
            Array.Copy(data, adx, leafBlock, 0, Math.Min(blockSize, data.Length - adx));
            // Only this first leaf is parsed. Entries stored in later leaf blocks are not added to
            // the result.
            FatZapParser leaf = new FatZapParser(zap.Entries, leafBlock, 0, blkShift, dnodeObject.ByteOrder);

            return zap;
        }
    }

    public class ZapEntry
    {
        public string Name;
        public object Value;
    }

    // ZAP leaf block
    public class FatZapParser
    {
        /// <summary>
        /// Chunk i of this list is the i-th 24-byte slot after the header and hash table. Chunk
        /// indexes stored on disk refer to that position.
        /// </summary>
        private List<ZapChunk> chunks = new List<ZapChunk>();

        /// <summary>
        /// Checks the leaf's type word and a fixed header value, both of which throw on mismatch,
        /// and then skips the 48-byte header and the hash table. Every remaining 24-byte slot
        /// becomes a chunk. Each entry chunk (type 252) then adds one named value to namedValues.
        /// </summary>
        public FatZapParser(List<ZapEntry> namedValues, byte[] leaf, int adx, long blkShift, CoreHelpers.ByteOrder endianness)
        {
            int rdx = adx;

            UInt64 type = CoreHelpers.ReadUInt64(leaf, rdx, endianness);
            rdx += 8;

            if (type != 9223372036854775808)
            {
                throw new Exception(AppResources.Strings.FF());
            }

            UInt64 currentBlk = CoreHelpers.ReadUInt64(leaf, rdx, endianness);
            rdx += 8;

            UInt64 nextBlk = CoreHelpers.ReadUInt64(leaf, rdx, endianness);
            rdx += 8;

            UInt32 freeCount = CoreHelpers.ReadUInt32(leaf, rdx, endianness);
            rdx += 4;

            if (freeCount != 44768943)
            {
                throw new Exception(AppResources.Strings.Ff());
            }

            UInt16 entries = CoreHelpers.ReadUInt16(leaf, rdx, endianness);
            rdx += 2;

            UInt16 numChunks = CoreHelpers.ReadUInt16(leaf, rdx, endianness);
            rdx += 2;

            UInt16 numChunksFree = CoreHelpers.ReadUInt16(leaf, rdx, endianness);
            rdx += 2;

            UInt16 zapLeafPtrTbl = CoreHelpers.ReadUInt16(leaf, rdx, endianness);
            rdx += 2;

            rdx += 12; // padding

            // Example: blkShift 10 gives 1 << 9 = 512 pointers. That skips 1024 bytes, so chunks
            // start at 48 + 1024 = 1072.
            int numOfPtrs = 1 << ((int)blkShift) - 1; // Half block in size

            rdx += (numOfPtrs * 2); // Skip unused block pointer table

            // List of 24-byte entries
            while (rdx < leaf.Length) // All remaining bytes
            {
                // A partial slot at the end of the leaf is parsed as if it were a full chunk.
                ZapChunk entry = new ZapChunk(leaf, rdx, endianness);

                chunks.Add(entry);

                rdx += 24;
            }

            // Link entry chunks
            for (int i = 0; i < chunks.Count; i++)
            {
                ZapChunk chunk = chunks[i];

                if (chunk.ChunkType == 252) // ZAP array
                {
                    byte[] n = this.ReadChunk(leaf, chunk.NameIndex, chunk.NameLength);
                    string mzapKey = CoreHelpers.TrimAtNull(Encoding.ASCII.GetString(n));

                    // ValueLength counts 8-byte integers, so a value length of 1 reads 8 bytes.
                    byte[] v = this.ReadChunk(leaf, chunk.ValueIndex, chunk.ValueLength * 8);
                    ZapEntry value = new ZapEntry { Name = mzapKey };

                    if (v.Length == 8)
                    {
                        // An 8-byte value is always decoded big-endian, whatever the endianness
                        // argument is. Longer values are kept as raw bytes.
                        value.Value = (Int64)CoreHelpers.ReadUInt64(v, 0, CoreHelpers.ByteOrder.BigEndian);
                    }
                    else
                    {
                        value.Value = v;
                    }

                    namedValues.Add(value);
                }
            }
        }

        /// <summary>
        /// Follows the NextIndex chain from chunkStart, copying up to 21 bytes from each array
        /// chunk, until the requested length is reached, the index 65535 ends the chain, or 1 MB is
        /// collected. Example: a 30-byte name takes 21 bytes from the first chunk and 9 from the
        /// next. A bad index or a non-array chunk is logged and whatever was gathered so far is
        /// returned.
        /// </summary>
        private byte[] ReadChunk(byte[] leaf, int chunkStart, int length)
        {
            using (var ms = new MemoryStream())
            {
                int actualLength = 0;
                int n = chunkStart;

                int lengthToRead = length;

                while (lengthToRead > 0 && (n != 65535 && actualLength < 1024 * 1024)) // Abort if buffer exceeds 1 MB
                {
                    if (n < 0 || n >= chunks.Count)
                    {
                        CoreHelpers.Log(AppResources.Strings.FG());
                        break;
                    }

                    ZapChunk chunk = chunks[n];

                    if (chunk.ChunkType != 251)
                    {
                        CoreHelpers.Log(AppResources.Strings.FG());
                        break;
                    }

                    int chunkLength = Math.Min(lengthToRead, 21);
                    ms.Write(leaf, chunk.DataOffset, chunkLength);

                    actualLength += chunkLength;
                    lengthToRead -= chunkLength;

                    n = chunk.NextIndex;
                }

                return ms.ToArray();
            }
        }
    }

    // ZAP leaf entry
    public class ZapChunk
    {
        public int ChunkType, Flags, NextIndex, NameIndex, NameLength, ValueIndex, ValueLength, DataOffset;

        /// <summary>
        /// The first byte selects the layout. Entry chunks (252) take their fields from fixed
        /// offsets, and their last 12 bytes are read and discarded. Array chunks (251) and type 253
        /// chunks record DataOffset as the byte after the type, followed by 21 data bytes and then
        /// NextIndex. Any other type is logged and all fields stay 0.
        /// </summary>
        public ZapChunk(byte[] leaf, int rdx, CoreHelpers.ByteOrder endianness)
        {
            int d = rdx;

            this.ChunkType = leaf[d++];

            if (this.ChunkType == 252) // ZAP array
            {
                this.Flags = leaf[d++];
                this.NextIndex = CoreHelpers.ReadUInt16(leaf, d, endianness); d += 2;
                this.NameIndex = CoreHelpers.ReadUInt16(leaf, d, endianness); d += 2;
                this.NameLength = CoreHelpers.ReadUInt16(leaf, d, endianness); d += 2;
                this.ValueIndex = CoreHelpers.ReadUInt16(leaf, d, endianness); d += 2;
                this.ValueLength = CoreHelpers.ReadUInt16(leaf, d, endianness); d += 2;
                CoreHelpers.ReadUInt32(leaf, d, endianness); d += 4;
                CoreHelpers.ReadUInt64(leaf, d, endianness);
            }
            else if (this.ChunkType == 251 || this.ChunkType == 253)
            {
                this.DataOffset = d;
                d += 21;
                this.NextIndex = CoreHelpers.ReadUInt16(leaf, d, endianness);
            }
            else
            {
                CoreHelpers.Log(AppResources.Strings.Fg() + this.ChunkType.ToString());
            }
        }
    }
}
