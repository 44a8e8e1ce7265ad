/*
 * Decompresses a chunked stream by calling the Windows cabinet.dll decompression API through
 * P/Invoke. The constructor reads a table of chunk offsets from the start of the source, creates a
 * native decompressor, and allocates two native buffers of one chunk each. DecompressTo then reads
 * the chunks in order, decompresses each through those buffers, and writes the output, clamped to
 * the declared uncompressed size. Dispose releases the native handle and both buffers.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using App.Core;
using Archive;

namespace Imaging
{
    public class CabinetDecompressStream : IDisposable
    {
        public enum WindowSize
        {
            Window4K,
            Window8K,
            Window16K,
            Window32K
        }

        public enum CompressionAlgorithm : uint
        {
            MsZip = 2u,
            Xpress = 3u,
            XpressHuffman = 4u,
            Lzms = 5u,
            Raw = 0x20000000u
        }

        private Stream source;

        private long uncompressedSize;

        /// <summary>
        /// Offsets are relative to dataStart. Entry 0 is always 0 because the table stores offsets
        /// only for chunks 1 to chunkCount-1.
        /// </summary>
        private long[] chunkOffsets;

        /// <summary>
        /// Byte size of the offset table, and also the source position where the first compressed
        /// chunk begins.
        /// </summary>
        private long dataStart;

        private int chunkCount;

        private int chunkSize;

        private nint decompressorHandle = IntPtr.Zero;

        private nint inputBuffer = IntPtr.Zero;

        private nint outputBuffer = IntPtr.Zero;

        private byte[] buffer;

        [DllImport("cabinet.dll", EntryPoint = "CreateDecompressor", SetLastError = true)]
        internal static extern bool CreateDecompressor(CompressionAlgorithm algorithm, nint allocationRoutines, ref nint decompressorHandle);

        [DllImport("cabinet.dll", EntryPoint = "CloseDecompressor", SetLastError = true)]
        internal static extern bool CloseDecompressor(nint decompressorHandle);

        [DllImport("cabinet.dll", EntryPoint = "Decompress", SetLastError = true)]
        internal static extern bool Decompress(nint decompressorHandle, nint compressedData, uint compressedSize, nint uncompressedBuffer, uint uncompressedBufferSize, ref uint uncompressedDataSize);

        public CabinetDecompressStream(Stream source, long size, WindowSize windowSize)
        {
            this.source = source;
            uncompressedSize = size;
            int windowBits = GetWindowBits(windowSize);
            chunkSize = 1 << windowBits;
            // A rounded-up division. For example, a size of 10000 with 12 bits gives a chunkSize
            // of 4096 and (10000+4095)>>12 = 3 chunks.
            chunkCount = (int)((size + chunkSize - 1) >> windowBits);
            // Table entries are 8 bytes when the size exceeds uint.MaxValue, and 4 bytes
            // otherwise. Continuing the example: (3-1)*4 = 8 table bytes.
            int entrySizeBits = ((size > uint.MaxValue) ? 3 : 2);
            chunkOffsets = new long[chunkCount];
            chunkOffsets[0] = 0L;
            dataStart = (chunkCount - 1) * (1 << entrySizeBits);
            byte[] table = new byte[dataStart];
            // The table is read from the current position, but DecompressTo seeks to dataStart
            // from the beginning, so the source must be at position 0 when constructed.
            source.ReadExactly(table, 0, table.Length);
            int tablePos = 0;
            for (int i = 1; i < chunkCount; i++)
            {
                if (entrySizeBits == 3)
                {
                    chunkOffsets[i] = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(table, tablePos));
                }
                else
                {
                    chunkOffsets[i] = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(table, tablePos));
                }
                tablePos += 1 << entrySizeBits;
            }
            buffer = new byte[chunkSize];
            // Combines the Raw flag with XpressHuffman, or with Lzms when the window is Window8K.
            if (!CreateDecompressor((CompressionAlgorithm)(536870912 | ((windowSize != WindowSize.Window8K) ? 4u : 5u)), IntPtr.Zero, ref decompressorHandle))
            {
                throw new ApplicationException(AppResources.Strings.Fv());
            }
            inputBuffer = Marshal.AllocHGlobal(chunkSize);
            outputBuffer = Marshal.AllocHGlobal(chunkSize);
        }

        public void DecompressTo(Stream output, long limit)
        {
            long written = 0L;
            long chunkIndex = 0L;
            source.Seek(dataStart, SeekOrigin.Begin);
            while (written < uncompressedSize)
            {
                // A chunk's compressed size is the gap to the next offset. The last chunk runs to
                // the end of the source stream.
                uint compressedSize = (uint)((chunkIndex < chunkCount - 1) ? (chunkOffsets[chunkIndex + 1] - chunkOffsets[chunkIndex]) : (source.Length - dataStart - chunkOffsets[chunkIndex]));
                // An empty chunk, or one larger than a chunk, ends decoding silently instead of
                // throwing.
                if (compressedSize > chunkSize || compressedSize < 1)
                {
                    break;
                }
                // Chunks are read back to back without seeking, which relies on the offsets being
                // contiguous.
                source.ReadExactly(buffer, 0, (int)compressedSize);
                Marshal.Copy(buffer, 0, inputBuffer, (int)compressedSize);
                uint decompressedSize = 0u;
                if (!Decompress(decompressorHandle, inputBuffer, compressedSize, outputBuffer, (uint)chunkSize, ref decompressedSize))
                {
                    // A failure on the final chunk is treated as a full chunk of output, which the
                    // clamp below then trims. Any earlier failure throws with the Win32 error
                    // code.
                    if (chunkIndex == chunkCount - 1)
                    {
                        decompressedSize = (uint)chunkSize;
                    }
                    else
                    {
                        int lastWin32Error = Marshal.GetLastWin32Error();
                        throw new ApplicationException(AppResources.Strings.FW() + lastWin32Error);
                    }
                }
                // Trims the output to what remains. For example, after 8192 of 10000 bytes, a
                // final chunk reporting 4096 is cut to 1808.
                if (written + decompressedSize > uncompressedSize)
                {
                    decompressedSize = (uint)(uncompressedSize - written);
                    if (decompressedSize > chunkSize)
                    {
                        decompressedSize = (uint)chunkSize;
                    }
                }
                Marshal.Copy(outputBuffer, buffer, 0, (int)decompressedSize);
                output.Write(buffer, 0, (int)decompressedSize);
                written += decompressedSize;
                // The limit is checked only after whole chunks, so output can pass it by up to one
                // chunk; a limit of 0 or less means no limit.
                if (limit > 0 && written >= limit)
                {
                    break;
                }
                chunkIndex++;
                if (chunkIndex >= chunkCount)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Each resource is zeroed after release, so a second Dispose call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (decompressorHandle != IntPtr.Zero)
            {
                CloseDecompressor(decompressorHandle);
                decompressorHandle = IntPtr.Zero;
            }
            if (inputBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(inputBuffer);
                inputBuffer = IntPtr.Zero;
            }
            if (outputBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(outputBuffer);
                outputBuffer = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Maps each enum value to a bit count for chunkSize. A value outside the enum returns 0,
        /// which would make chunkSize 1.
        /// </summary>
        public static int GetWindowBits(WindowSize windowSize)
        {
            int bits = 0;
            switch (windowSize)
            {
                case WindowSize.Window4K:
                    bits = 12;
                    break;
                case WindowSize.Window16K:
                    bits = 13;
                    break;
                case WindowSize.Window32K:
                    bits = 14;
                    break;
                case WindowSize.Window8K:
                    bits = 15;
                    break;
            }
            return bits;
        }
    }
}
