/*
 * Decodes a chunked, big-endian container into four bytes per pixel for
 * ImageConverter.FromRawBits. ReadPlanarImage checks two four-byte tags and walks the chunks up to
 * the body. It takes the width, height and a mode byte from the header chunk. Mode 3 stores one
 * 32-bit word per pixel. Mode 4 is run-length coded and read through VariableBitReader, which
 * keeps the current run between calls. The second tag chooses 8-bit channels or 4-bit channels
 * widened to 8 bits.
 */
using System;
using System.IO;
using App.Core;


namespace Imaging
{
    /// <summary>
    /// Decodes run-length encoded true color images stored in a chunked container.
    /// </summary>
    /// <remarks>
    /// See http://en.wikipedia.org/wiki/Interchange_File_Format for
    /// a preliminary background on the iff file type.
    /// Pixel data is read into a 32 bit color Bitmap object.
    /// </remarks>

    public static class PlanarImageDecoder
    {
        /// <summary>
        /// Decodes an image from the given stream.
        /// </summary>
        /// <param name="Data">the input stream to obtain the bitmap from</param>
        /// <returns>The decoded bitmap data</returns>
        public static System.Drawing.Image ReadPlanarImage(Stream Data)
        {
            // -1 marks that no header chunk has been seen, which the check after the loop relies
            // on.
            int iffWidth = -1;
            int iffHeight = -1;

            BinaryReader br = new BinaryReader(Data);
            // This one scratch buffer holds tags and chunk bodies. Chunks larger than 65536 bytes
            // are skipped instead of read.
            byte[] b = new byte[65536];
            Data.ReadExactly(b, 0, 4);
            if (System.Text.Encoding.ASCII.GetString(b, 0, 4) != global::AppResources.Strings.Em())
                throw new System.ApplicationException(global::AppResources.Strings.ec());

            uint chunkSize = CoreHelpers.ToBigEndianUInt32(br.ReadUInt32());

            Data.ReadExactly(b, 0, 4);
            string fileSubType = System.Text.Encoding.ASCII.GetString(b, 0, 4);
            if (fileSubType != global::AppResources.Strings.eD() && fileSubType != global::AppResources.Strings.ed())
                throw new System.ApplicationException(global::AppResources.Strings.ec());

            // Only the subtype equal to ed() turns on 8-bit channels and the 4-byte run words.
            bool useAlpha = fileSubType == global::AppResources.Strings.ed();

            // get next chunks until we hit BODY
            int iffBpp = 0;
            // The loop stops at the body chunk or at the end of the stream. If no body chunk
            // appears, the pixel reads later hit the end of the stream and throw.
            while (Data.Position < Data.Length)
            {
                Data.ReadExactly(b, 0, 4);
                string chunkID = System.Text.Encoding.ASCII.GetString(b, 0, 4);
                chunkSize = CoreHelpers.ToBigEndianUInt32(br.ReadUInt32()); // read Motorola 32 bit int

                if (chunkID == global::AppResources.Strings.Eu()) // body
                    break;

                if (chunkSize <= b.Length)
                    Data.ReadExactly(b, 0, (int)chunkSize);
                else
                {
                    Data.Seek(chunkSize, System.IO.SeekOrigin.Current);
                }
                // Chunks are padded to even length. A 5-byte chunk therefore uses 6 bytes.
                if ((chunkSize & 1) != 0)
                    Data.Seek(1, System.IO.SeekOrigin.Current); // skip IFF pad byte

                if (chunkID == global::AppResources.Strings.Ev()) // bitmap header
                {
                    // The width and height are big-endian 16-bit values at 0 and 2, and the mode
                    // byte is at 10. A header chunk over 65536 bytes would be skipped, leaving
                    // them at -1.
                    iffWidth = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(b, 0));
                    iffHeight = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(b, 2));
                    iffBpp = b[10];
                }
            }

            if (iffWidth == -1 || iffHeight == -1)
            {
                throw new System.ApplicationException(global::AppResources.Strings.eE());
            }
            else
            {
                // The checked arithmetic throws on overflow instead of allocating a wrapped size.
                byte[] bmpBytes = new byte[checked((iffWidth + 1) * 4 * iffHeight)];

                // Exceptions inside this block are logged rather than rethrown. That includes an
                // unsupported mode and early end of data. Pixels not yet written keep their zeroed
                // bytes.
                try
                {
                    if (iffBpp == 3)
                    {
                        for (int i = 0; i < iffHeight; i++)
                        {
                            for (int j = 0; j < iffWidth; j++)
                            {
                                Data.ReadExactly(b, 0, 4);
                                uint v = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(b, 0));
                                if (useAlpha)
                                {
                                    // With 8-bit channels, 0x11223344 gives bytes 0x33, 0x22 and
                                    // 0x11, and the low byte is dropped.
                                    bmpBytes[4 * (i * iffWidth + j)] = (byte)(((v >> 8) & 0xff));
                                    bmpBytes[4 * (i * iffWidth + j) + 1] = (byte)(((v >> 16) & 0xff));
                                    bmpBytes[4 * (i * iffWidth + j) + 2] = (byte)(((v >> 24) & 0xff));
                                }
                                else
                                {
                                    // Each 4-bit channel is multiplied by 17 so that 0xF becomes
                                    // 255 and 0x8 becomes 136.
                                    bmpBytes[4 * (i * iffWidth + j)] = (byte)(((v >> 4) & 0xf) * 17);
                                    bmpBytes[4 * (i * iffWidth + j) + 1] = (byte)(((v >> 8) & 0xf) * 17);
                                    bmpBytes[4 * (i * iffWidth + j) + 2] = (byte)(((v >> 12) & 0xf) * 17);
                                }
                                // Every written pixel is made fully opaque, even in the mode that
                                // reads wider channels.
                                bmpBytes[4 * (i * iffWidth + j) + 3] = 255;
                            }
                        }
                    }

                    else if (iffBpp == 4)
                    {
                        // One reader serves the whole image, so a run can continue across the end
                        // of a row.
                        VariableBitReader v = new VariableBitReader(Data, useAlpha);
                        for (int i = 0; i < iffHeight; i++)
                        {
                            for (int j = 0; j < iffWidth; j++)
                            {
                                uint v1 = v.ReadCode();
                                if (useAlpha)
                                {
                                    bmpBytes[4 * (i * iffWidth + j)] = (byte)(v1 & 0xff);
                                    bmpBytes[4 * (i * iffWidth + j) + 1] = (byte)(((v1 >> 8) & 0xff));
                                    bmpBytes[4 * (i * iffWidth + j) + 2] = (byte)(((v1 >> 16) & 0xff));
                                }
                                else
                                {
                                    bmpBytes[4 * (i * iffWidth + j)] = (byte)((v1 & 0xf) * 17);
                                    bmpBytes[4 * (i * iffWidth + j) + 1] = (byte)(((v1 >> 4) & 0xf) * 17);
                                    bmpBytes[4 * (i * iffWidth + j) + 2] = (byte)(((v1 >> 8) & 0xf) * 17);
                                }
                                bmpBytes[4 * (i * iffWidth + j) + 3] = 255;
                            }
                        }
                    }

                    else
                    {
                        throw new System.ApplicationException(global::AppResources.Strings.Er());
                    }

                }
                catch (Exception e)
                {
                    CoreHelpers.Log(global::AppResources.Strings.ee() + e.Message);
                }

                return ImageConverter.FromRawBits(bmpBytes, iffWidth, iffHeight, PixelFormat.CompressedAlt);
            }
        }

        /// <summary>
        /// Expands run-length codes. value holds the current colour and count holds how many
        /// further calls return it without reading.
        /// </summary>
        private class VariableBitReader
        {
            Stream data;
            bool useAlpha;
            uint value;
            int count;
            readonly byte[] buffer;

            public VariableBitReader(Stream Data, bool useAlpha)
            {
                data = Data;
                this.useAlpha = useAlpha;
                buffer = new byte[4];
            }

            public uint ReadCode()
            {
                // Serves the remaining repeats of the current run from the cached value.
                if (count > 0)
                {
                    count--;
                    return value;
                }
                else
                {
                    if (useAlpha)
                    {
                        data.ReadExactly(buffer, 0, 4);
                        value = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(buffer, 0));
                        // The low 7 bits hold the run length and the upper 24 bits hold the
                        // colour. For example, 0xAABBCC05 returns 0xAABBCC for five calls.
                        count = (int)value & 0x7f;
                        value = value >> 8;
                    }
                    else
                    {
                        data.ReadExactly(buffer, 0, 2);
                        value = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(buffer, 0));
                        // The low 3 bits hold the run length and the upper 12 bits hold the
                        // colour. For example, 0xABC3 returns 0xABC for three calls.
                        count = (int)value & 0x07;
                        value = value >> 4;
                    }

                    if (count == 0) // run length follows as a byte, or as a 16 bit value when that byte is 0
                    {
                        // ReadByte returns -1 at end of stream. In that case the colour is
                        // returned once and the next call reads a new code.
                        count = data.ReadByte();
                        if (count == 0)
                        {
                            data.ReadExactly(buffer, 0, 2);
                            count = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(buffer, 0));
                        }
                    }
                    // This call returns one copy itself, so only count minus one repeats remain
                    // cached.
                    if (count > 0)
                        count--;

                    return value;
                }
            }
        }
    }
}
