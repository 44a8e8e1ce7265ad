/*
 * Decodes an image whose header starts with the magic 0x59a66a95 into a buffer of four bytes per
 * pixel and passes it to ImageConverter.FromRawBits. Decode reads eight 32-bit header words with a
 * BinaryReader, checks size and depth, and reads any colour map. It then fills the pixels row by
 * row, taking every image byte from RleBitReader. RleBitReader either passes stream bytes through
 * or expands runs when the header type is 2. Header, size and depth errors and a short colour map
 * throw to the caller; failures during pixel decoding are logged, and the partly filled buffer is
 * still returned.
 */
using System;
using System.IO;
using System.Drawing;
using App.Core;

namespace Imaging
{
    public static class BitmapDecoder
    {
        public static Bitmap Decode(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            // check the image id, should be 0x59a66a95
            if (CoreHelpers.ToBigEndianUInt32(reader.ReadUInt32()) != 0x59a66a95)
            {
                // not a ras
                throw new ApplicationException(AppResources.Strings.el());
            }

            // Header words two to eight are width, height, depth, one discarded word, type, map
            // type and map length, each passed through the big-endian helper.
            int w = (int)CoreHelpers.ToBigEndianUInt32(reader.ReadUInt32());
            int h = (int)CoreHelpers.ToBigEndianUInt32(reader.ReadUInt32());
            int depth = (int)CoreHelpers.ToBigEndianUInt32(reader.ReadUInt32());
            CoreHelpers.ToBigEndianUInt32(reader.ReadUInt32());
            uint type = CoreHelpers.ToBigEndianUInt32(reader.ReadUInt32());
            uint maptype = CoreHelpers.ToBigEndianUInt32(reader.ReadUInt32());
            int maplen = (int)CoreHelpers.ToBigEndianUInt32(reader.ReadUInt32());

            // Type 2 turns on run decoding; every other type reads bytes as stored.
            RleBitReader tool = new RleBitReader(stream, type == 2);

            if (w < 1 || h < 1 || w > 32767 || h > 32767 || maplen > 32767)
            {
                throw new ApplicationException(AppResources.Strings.eM());
            }

            if (depth != 32 && depth != 24 && depth != 8 && depth != 4 && depth != 1)
            {
                // only 1, 4, 8, 24 or 32 bit RAS is supported
                throw new ApplicationException(AppResources.Strings.em());
            }

            // Four bytes per pixel, rows top to bottom; the fourth byte of each pixel is never
            // written and stays 0.
            byte[] buffer = new byte[w * 4 * h];
            byte[] colormap = null;

            // The colour map follows the 32-byte header and is read straight from the stream, not
            // through RleBitReader, so it is never run-decoded. A short map throws outside the
            // try.
            if (maptype > 0)
            {
                colormap = new byte[maplen];
                stream.ReadExactly(colormap, 0, maplen);
            }

            try
            {
                if (depth == 1)
                {
                    int x = 0;
                    int y = 0;
                    int i = 0;
                    int imgByte;
                    int ptr = 0;
                    // Each byte holds eight pixels, most significant bit first. A set bit becomes
                    // 0 in all three colour bytes, and a clear bit becomes 255.
                    while (y < h)
                    {
                        imgByte = tool.ReadBit();
                        i++;
                        for (int b = 7; b >= 0; b--)
                        {
                            byte clr;
                            if ((imgByte & (1 << b)) != 0)
                            {
                                clr = 0;
                            }
                            else
                            {
                                clr = 255;
                            }
                            buffer[ptr++] = clr;
                            buffer[ptr++] = clr;
                            buffer[ptr++] = clr;
                            ptr++;  // alpha byte
                            x++;
                            // At row end the rest of the current byte is dropped. i counts bytes
                            // read for this row, and an odd count means one padding byte follows:
                            // w = 10 uses 2 bytes and no padding, while w = 20 uses 3 bytes plus
                            // one pad.
                            if (x >= w)
                            {
                                x = 0;
                                y++;
                                if (i % 2 == 1) tool.ReadBit();	// eat padding
                                i = 0;
                                break;
                            }
                        }
                    }
                }
                else if (depth == 4)
                {
                    int wr = 0;
                    // Two pixels per byte, high nibble first. With an odd w, the last low nibble
                    // lands in sbuf[w], which is why the array has one spare entry.
                    byte[] sbuf = new byte[w + 1];
                    for (int line = 0; line < h; line++)
                    {
                        for (int l = 0; l < w; )
                        {
                            int imgByte = tool.ReadBit();
                            sbuf[l++] = (byte)((imgByte >> 4) & 15);
                            sbuf[l] = (byte)(imgByte & 15);
                            l++;
                        }
                        // Each row uses (w + 1) / 2 bytes; when that is odd, one padding byte is
                        // eaten, so w = 5 uses 3 bytes plus 1.
                        if (((w + 1) / 2) % 2 == 1)
                        {
                            tool.ReadBit();
                        }
                        // A 48-byte map is three planes of 16 entries. Pixel byte 0 takes plane 3,
                        // byte 1 plane 2 and byte 2 plane 1, so index 5 reads entries 37, 21 and
                        // 5. Any other map size shows the raw nibble 0–15 in all three bytes.
                        if (maptype > 0 && maplen == 48)
                        {
                            for (int x = 0; x < w; x++)
                            {
                                buffer[wr++] = colormap[sbuf[x] + 32];//red
                                buffer[wr++] = colormap[sbuf[x] + 16];//green
                                buffer[wr++] = colormap[sbuf[x]];//blue
                                wr++;   // alpha byte
                            }
                        }
                        else
                        {
                            for (int x = 0; x < w; x++)
                            {
                                buffer[wr++] = sbuf[x];//red
                                buffer[wr++] = sbuf[x];//green
                                buffer[wr++] = sbuf[x];//blue
                                wr++;   // alpha byte
                            }
                        }
                    }
                }
                else if (depth == 8)
                {
                    int wr = 0;
                    byte[] sbuf = new byte[w];
                    for (int line = 0; line < h; line++)
                    {
                        for (int x = 0; x < w; x++)
                        {
                            sbuf[x] = (byte)tool.ReadBit();
                        }
                        if (w % 2 == 1)
                        {
                            tool.ReadBit();	// eat padding
                        }
                        // Any map is split into thirds the same way. maplen 768 gives 256 entries
                        // per plane, so index 10 reads entries 522, 266 and 10. Without a map, the
                        // index itself is the grey level.
                        if (maptype > 0 && maplen > 0)
                        {
                            int maponehird = maplen / 3;
                            for (int x = 0; x < w; x++)
                            {
                                buffer[wr++] = colormap[sbuf[x] + maponehird * 2];	//red
                                buffer[wr++] = colormap[sbuf[x] + maponehird];		//green
                                buffer[wr++] = colormap[sbuf[x]];			//blue
                                wr++;   // alpha byte
                            }
                        }
                        else
                        {
                            for (int x = 0; x < w; x++)
                            {
                                buffer[wr++] = sbuf[x];//red
                                buffer[wr++] = sbuf[x];//green
                                buffer[wr++] = sbuf[x];//blue
                                wr++;   // alpha byte
                            }
                        }
                    }
                }
                else if (depth == 24)
                {
                    int wr = 0;
                    for (int line = 0; line < h; line++)
                    {
                        // Type 3 writes each pixel's three bytes from byte 2 down to byte 0; other
                        // types copy them in file order.
                        if (type == 3)
                        {
                            for (int x = 0; x < w; x++)
                            {
                                buffer[wr + 2] = (byte)tool.ReadBit();
                                buffer[wr + 1] = (byte)tool.ReadBit();
                                buffer[wr] = (byte)tool.ReadBit();
                                wr += 4;    // alpha byte
                            }
                        }
                        else
                        {
                            for (int x = 0; x < w; x++)
                            {
                                buffer[wr++] = (byte)tool.ReadBit();
                                buffer[wr++] = (byte)tool.ReadBit();
                                buffer[wr++] = (byte)tool.ReadBit();
                                wr++;   // alpha byte
                            }
                        }
                        // A row of 3w bytes is odd exactly when w is odd, and then one padding
                        // byte follows.
                        if (w * 3 % 2 == 1)
                            tool.ReadBit();
                    }
                }
                else if (depth == 32)
                {
                    // Each pixel takes four source bytes, and the first is discarded. 4w is always
                    // even, so no padding is read.
                    int wr = 0;
                    for (int line = 0; line < h; line++)
                    {
                        if (type == 3)
                        {
                            for (int x = 0; x < w; x++)
                            {
                                tool.ReadBit();	// unused byte
                                buffer[wr + 2] = (byte)tool.ReadBit();
                                buffer[wr + 1] = (byte)tool.ReadBit();
                                buffer[wr] = (byte)tool.ReadBit();
                                wr += 4;
                            }
                        }
                        else
                        {
                            for (int x = 0; x < w; x++)
                            {
                                tool.ReadBit();	// unused byte
                                buffer[wr] = (byte)tool.ReadBit();
                                buffer[wr + 1] = (byte)tool.ReadBit();
                                buffer[wr + 2] = (byte)tool.ReadBit();
                                wr += 4;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors inside the pixel loops, including the call limit in RleBitReader, are
                // only logged. The image is still built from whatever was filled, with the rest
                // left at 0.
                CoreHelpers.Log(AppResources.Strings.eN() + e.Message);
            }
            return ImageConverter.FromRawBits(buffer, w, h, PixelFormat.Compressed);
        }

        /// <summary>
        /// Feeds Decode one decoded byte per call and keeps run state across calls. It reads
        /// straight from the stream, so it must be called only after the colour map has been read,
        /// as Decode does.
        /// </summary>
        private class RleBitReader
        {
            /// <summary>
            /// unpacked counts the repeats already returned in the current run, barLen is the run's
            /// total length, and val is the byte being repeated.
            /// </summary>
            private int unpacked = 0;
            private int barLen = 0;
            private int val = 0;
            private int readCount = 0;
            private readonly Stream instrm;
            private readonly bool packed;

            public RleBitReader(Stream stream, bool isPacked)
            {
                instrm = stream;
                packed = isPacked;
            }

            public int ReadBit()
            {
                // this function returns unpacked byte from encoded sources
                if (readCount++ > 20000000)
                {
                    throw new ApplicationException(AppResources.Strings.Qk());
                }
                if (!packed)
                {
                    // Bytes pass straight through. At end of stream ReadByte gives -1, which the
                    // byte casts in Decode turn into 255.
                    return instrm.ReadByte();
                }
                else
                {
                    if (barLen > 0)
                    {
                        // A run yields n + 1 copies: the call that reads the marker returns the
                        // first copy, and n more calls return it again, the last one clearing
                        // barLen. For example, 128, 2, 0x7F yields 0x7F three times.
                        if (++unpacked == barLen - 1)  // repeated bar is finished
                            barLen = 0;
                    }
                    else
                    {
                        val = instrm.ReadByte();   // 128 (0x80) marks a repeated bar
                        // 128 followed by 0 is an escaped literal 128; 128 followed by n > 0 and a
                        // value v starts a run of v.
                        if (val == 128)
                        {
                            if ((val = instrm.ReadByte()) == 0)    // 128,0 = real data value
                            {
                                val = 128;
                            }
                            else
                            {			    // new repeated bar
                                barLen = val + 1;
                                unpacked = 0;
                                val = instrm.ReadByte();	    // next data value
                            }
                        }
                    }
                    return val;
                }
            }
        }
    }
}
