/*
 * Decodes a chunked IFF-style picture from a seekable stream into a 32-bit pixel buffer and passes
 * it to ImageConverter. Decode checks the container id and form type, then walks chunks,
 * collecting size, a decoder selector, a bytes-per-pixel value and a delta table, until it reaches
 * the body chunk, which it keeps before it stops reading. The selector then picks one of three
 * raster decoders: uncompressed, byte-run or nibble delta. Each decoder writes four bytes per
 * pixel with the three colour bytes reversed and alpha in the fourth; any failure is logged and
 * rethrown.
 */
using System;
using System.IO;
using System.Drawing;
using App.Core;

namespace Imaging
{
    /// <summary>
    /// IFF ILBM picture decoder
    /// </summary>
    public static class IlbmDecoder
    {
        /// <summary>
        /// The stream must support Position, Length and Seek. useAlpha decides whether a fourth
        /// source channel becomes alpha; otherwise alpha is forced to 255.
        /// </summary>
        public static Image Decode(Stream stream, bool useAlpha = false)
        {
            // Width and height start at -1 so the check after the chunk loop can tell that no size
            // was ever read.
            int width = -1;
            int height = -1;
            // Picks the decoder below: 0 is uncompressed, 1 is byte-run and 5 is nibble delta; any
            // other value throws.
            int planes = 0;
            int[] rgbr = new int[16];
            int[] rgbg = new int[16];
            // Taken from the first word of the colour chunk. It acts as bytes per pixel (3 or 4)
            // in the first two decoders and as planes per row in the delta decoder. If it stays 0,
            // no pixel is written and the image comes out all zero.
            int paintMode = 0;
            // Sixteen signed deltas from the delta chunk, indexed by 4-bit codes in the delta
            // decoder.
            int[] palette = new int[16];
            byte[] raster = null;

            BinaryReader r = new BinaryReader(stream);

            // Scratch space for chunk payloads. Chunks longer than 64 KiB are passed over with
            // Seek instead of being read.
            byte[] buffer = new byte[0x10000];
            stream.ReadExactly(buffer, 0, 4); // container id
            if (System.Text.Encoding.ASCII.GetString(buffer, 0, 4) != AppResources.Strings.GetContainerChunkId())
                throw new ApplicationException(AppResources.Strings.GetUnsupportedFormatText());

            // The form length is read only to get past it; the chunk loop is bounded by
            // stream.Length instead.
            uint chunkLength = CoreHelpers.ToBigEndianUInt32(r.ReadUInt32());
            stream.ReadExactly(buffer, 0, 4);
            String name = System.Text.Encoding.ASCII.GetString(buffer, 0, 4);
            if (name != AppResources.Strings.GetIlbmFormType1() && name != AppResources.Strings.GetIlbmFormType2())
                throw new ApplicationException(AppResources.Strings.GetUnsupportedFormatText());

            while (stream.Position < stream.Length)
            {
                stream.ReadExactly(buffer, 0, 4); // read chunk name
                name = System.Text.Encoding.ASCII.GetString(buffer, 0, 4);
                chunkLength = CoreHelpers.ToBigEndianUInt32(r.ReadUInt32()); // read chunk length

                if (name == AppResources.Strings.GetBodyChunkId()) // picture data
                {
                    // A body longer than the rest of the stream is rejected before the array is
                    // allocated.
                    if (chunkLength > stream.Length - stream.Position)
                        throw new ApplicationException(AppResources.Strings.GetUnsupportedFormatText());
                    raster = new byte[chunkLength];
                    stream.ReadExactly(raster, 0, (int)chunkLength);
                    // Chunks after the body are never read, so size, colour and delta chunks only
                    // count if they come first.
                    break;
                }

                if (chunkLength <= buffer.Length)
                    stream.ReadExactly(buffer, 0, (int)chunkLength); // read chunk
                else
                    stream.Seek((long)chunkLength, SeekOrigin.Current);
                // IFF chunks are padded to even length, so odd lengths skip one extra byte.
                if ((chunkLength & 1) != 0)
                    stream.Seek(1, SeekOrigin.Current); // skip IFF pad byte

                if (name == AppResources.Strings.GetHeaderChunkId()) // header
                {
                    // The header fills a size only while it is still unset, so a size chunk read
                    // earlier takes precedence.
                    if (width <= 0)
                        width = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(buffer, 0));
                    if (height <= 0)
                        height = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(buffer, 2));
                    planes = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(buffer, 4));
                }
                else if (name == AppResources.Strings.GetSizeChunkId()) // size info
                {
                    // The size chunk overrides the size whatever the chunk order.
                    width = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(buffer, 0));
                    height = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(buffer, 2));
                }
                else if (name == AppResources.Strings.GetColorChunkId()) // palette info
                {
                    paintMode = (int)CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(buffer, 0));
                    int pt = 4;
                    // Caps the entry count at 16, so a count of 20 reads only 16 pairs.
                    int paletteEntries = Math.Min(paintMode, rgbr.Length);
                    for (int j10 = 0; j10 < paletteEntries; j10++)
                    {
                        rgbr[j10] = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(buffer, pt));
                        pt += 2;
                        rgbg[j10] = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(buffer, pt));
                        pt += 2;
                    }
                }
                else if (name == AppResources.Strings.GetDeltaPaletteChunkId() && chunkLength >= 32) // delta palette
                {
                    // Needs 32 bytes for sixteen 16-bit values. The short cast makes 0xFFFF come
                    // out as -1, so deltas can be negative.
                    for (int i = 0; i < 16; i++)
                        palette[i] = (short)CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(buffer, i * 2));
                }
            }
            if (width == -1 || height == -1)
                throw new ApplicationException(AppResources.Strings.GetMissingHeaderText()); // throw exception if no header found

            // Pixel (x, y) sits at 4*(y*width+x), so rows are packed width*4 apart. The 4*height
            // extra bytes at the end stay zero.
            byte[] imageData = new byte[((width + 1) * 4) * height];
            try
            {
                // A null raster means no body chunk was found, which falls through to the final
                // throw.
                if (planes == 0 && raster != null)
                {
                    int rasterPT = 0;
                    for (int j5 = 0; j5 < height; j5++)
                        for (int j6 = 0; j6 < width; j6++)
                        {
                            // Source bytes 10, 20, 30 land at offsets 2, 1 and 0, and alpha is set
                            // to 255.
                            if (paintMode == 3)
                            {
                                imageData[4 * (j5 * width + j6) + 2] = raster[rasterPT++];
                                imageData[4 * (j5 * width + j6) + 1] = raster[rasterPT++];
                                imageData[4 * (j5 * width + j6) + 0] = raster[rasterPT++];
                                imageData[4 * (j5 * width + j6) + 3] = 255;
                            }
                            else if (paintMode == 4)
                            {
                                imageData[4 * (j5 * width + j6) + 2] = raster[rasterPT++];
                                imageData[4 * (j5 * width + j6) + 1] = raster[rasterPT++];
                                imageData[4 * (j5 * width + j6) + 0] = raster[rasterPT++];
                                // The fourth byte is consumed even when it is not used as alpha,
                                // so the next pixel stays aligned.
                                imageData[4 * (j5 * width + j6) + 3] = (byte)(useAlpha ? raster[rasterPT] : 255);
                                rasterPT++;
                            }
                        }
                }
                else if (planes == 1 && raster != null)
                {
                    // unpack RLE
                    byte[] unpackData = new byte[width * height * paintMode];
                    byte[] rleByte = new byte[paintMode];
                    int raw = 0, unpacked = 0;
                    int count = 0;
                    bool run = false;
                    // Stops once the output is full or the packed input is used up.
                    while (raw < unpackData.Length && unpacked < raster.Length)
                    {
                        if (count > 0)
                        {
                            count--;
                            // run set means literal pixels follow in the input; clear means the
                            // pixel saved in rleByte is repeated.
                            if (run)
                            {
                                for (int c = 0; c < paintMode; c++)
                                    unpackData[raw++] = raster[unpacked++];
                            }
                            else
                            {
                                for (int c = 0; c < paintMode; c++)
                                    unpackData[raw++] = rleByte[c];
                            }
                        }
                        else
                        {
                            int pixels;
                            do
                            {
                                // 0x80 control bytes are read over, but only while the stream
                                // itself still has bytes left.
                                pixels = raster[unpacked++];
                            }
                            while ((pixels == 0x80) && (stream.Position < stream.Length));
                            // A control byte of 2 gives 3 literal pixels, which is 3*paintMode
                            // bytes.
                            if (pixels < 128)
                            {
                                run = true;
                                count = pixels + 1;     // This is the running byte value
                            }
                            else
                            {
                                run = false;
                                // A control byte of 254 gives 257-254 = 3 copies of the next
                                // paintMode bytes.
                                count = 257 - pixels;   // number of pixels
                                for (int c = 0; c < paintMode; c++)
                                    rleByte[c] = raster[unpacked++];
                            }
                        }
                    }
                    // The unpacked bytes are then laid out exactly as in the uncompressed branch.
                    raw = 0;
                    for (int j1 = 0; j1 < height; j1++)
                        for (int j2 = 0; j2 < width; j2++)
                        {
                            if (paintMode == 3)
                            {
                                imageData[4 * (j1 * width + j2) + 2] = unpackData[raw++];
                                imageData[4 * (j1 * width + j2) + 1] = unpackData[raw++];
                                imageData[4 * (j1 * width + j2) + 0] = unpackData[raw++];
                                imageData[4 * (j1 * width + j2) + 3] = 255;
                            }
                            else if (paintMode == 4)
                            {
                                imageData[4 * (j1 * width + j2) + 2] = unpackData[raw++];
                                imageData[4 * (j1 * width + j2) + 1] = unpackData[raw++];
                                imageData[4 * (j1 * width + j2) + 0] = unpackData[raw++];
                                imageData[4 * (j1 * width + j2) + 3] = (byte)(useAlpha ? unpackData[raw] : 255);
                                raw++;
                            }
                        }
                }
                else if (planes == 5 && raster != null)
                {
                    // Each plane line holds width values. The line buffer is twice that size to
                    // absorb repeat counts that run past the end.
                    int colorIndex = width;
                    byte[] scanline_data = new byte[colorIndex * 2];
                    // raw counts nibbles, not bytes, across the whole body, and carries over
                    // between planes and rows.
                    int raw = 0;
                    for (int j2 = 0; j2 < height; j2++) // y
                    {
                        for (int j3 = 0; j3 < paintMode; j3++) // planes (4 for RGBi)
                        {
                            int bits_value = 0;
                            // delta expansion
                            for (int w = 0; w < colorIndex; w++)
                            {
                                byte c;
                                // Even nibble indexes take the high four bits of the byte and odd
                                // ones the low four.
                                c = raster[raw >> 1];    // Read two pixels at once
                                if ((raw++ & 1) != 0)           // Odd or even?
                                    c &= 15;
                                else
                                    c >>= 4;
                                // The running sum starts at 0 for each plane line and wraps to a
                                // byte: deltas 10 then -3 store 10 and 7.
                                bits_value += palette[c];  // Palette index to delta
                                scanline_data[w] = (byte)bits_value; // Add and store the value
                                // A code whose delta is zero is followed by a nibble giving how
                                // many more pixels repeat the current value.
                                if (0 == palette[c])          // If delta zero, a repeat count follows
                                {
                                    c = raster[raw >> 1];

                                    if ((raw++ & 1) != 0) // Odd or even?
                                        c &= 15;
                                    else
                                        c >>= 4;
                                    // A count nibble of 2 writes the value into the next two
                                    // slots, and ++w makes the outer loop skip past them.
                                    while (c-- > 0)
                                        scanline_data[++w] = (byte)bits_value;  // Repeat the value
                                }
                            }
                            // bit alignment
                            if (raw % 2 != 0)
                                raw++;
                            // write the color data out
                            for (int j5 = 0; j5 < colorIndex; j5++)
                            {
                                // Planes 0, 1 and 2 go to offsets 2, 1 and 0, the same reversed
                                // order as the other decoders.
                                if (j3 < 3) // rgb
                                {
                                    imageData[4 * (j2 * width + j5) + (2 - j3)] = scanline_data[j5];
                                }
                                else    // intensity
                                {
                                    // Plane 3 fills the alpha byte, or 255 when useAlpha is false.
                                    imageData[4 * (j2 * width + j5) + j3] = (byte)(useAlpha ? scanline_data[j5] : 255);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Also reached when no body chunk was read, whatever the selector.
                    throw new ApplicationException(AppResources.Strings.GetUnsupportedCompressionText());
                }
            }
            catch (Exception ex)
            {
                // The message is logged, then throw; rethrows the same exception with its stack
                // trace intact.
                CoreHelpers.Log(AppResources.Strings.GetDecodeErrorText() + ex.Message);
                throw;
            }

            // Width and height are passed separately because the buffer is longer than
            // width*height*4.
            return ImageConverter.FromRawBits(imageData, width, height, PixelFormat.CompressedAlt);
        }
    }
}
