/*
 * Decodes a big-endian chunked bitmap container from a seekable stream into 4-byte-per-pixel data.
 * The chunk loop reads each chunk's ID and size, copies payloads into a reusable buffer, and
 * collects header fields, a base palette, camera flags and per-line palettes, remembering where
 * the pixel body starts. After the loop the stream is rewound to the body. Rows are unpacked from
 * contiguous, interleaved or chunky layouts, raw or run-length encoded via RunLengthDecoder, into
 * a per-pixel value buffer built bit by bit with BitReader. Each row is then mapped to blue,
 * green, red, alpha bytes through direct RGB, hold-and-modify or palette lookup, with ExpandBits
 * widening short color components.
 */
using System;
using System.IO;
using App.Core;

namespace Imaging
{
    /// <summary>
    /// Decodes interleaved, contiguous and chunky bitmap images stored in a chunked container
    /// into 32 bit pixel data.
    /// </summary>
    /// <remarks>
    /// See http://en.wikipedia.org/wiki/Interchange_File_Format for
    /// a preliminary background on the iff file type.
    /// Supports 1-12, 24 and 32 bit planes, hold-and-modify, extra halfbrite
    /// and per-line palettes.
    /// </remarks>
    public static class IffImageDecoder
    {
        /// <summary>
        /// Decodes an image from the given stream.
        /// </summary>
        /// <param name="inputStream">the input stream to obtain the bitmap from</param>
        /// <param name="RETURN_GIF_COMPATIBLE_PALETTE">not used</param>
        /// <param name="TRANSPARENT_COLOR_INDEX">the index of the transparent color in the image</param>
        /// <returns>The decoded bitmap image</returns>
        public static System.Drawing.Image DecodeImage(Stream inputStream, bool RETURN_GIF_COMPATIBLE_PALETTE = false, int TRANSPARENT_COLOR_INDEX = -1)
        {
            // The -1 starting values let the checks after the chunk loop detect a missing header
            // or body chunk.
            int iffWidth = -1;
            int iffHeight = -1;
            int iffNumPlanes = -1;
            int numColors = 0;
            int iffColorResolution = 0;
            int iffMasking = 0;
            int compressionType = 0;
            bool hasCameraChunk = false;
            bool hasMultiPalette = false;
            bool isChunky = false;
            bool isContiguous = false;
            bool isExtraHalfbrite = false;
            int mask = 0;
            bool isHam = false;
            int colorType = -1;
            long bodyPosition = -1;

            BinaryReader br = new BinaryReader(inputStream);
            // Scratch buffer reused for every chunk payload. Each handler below parses from offset
            // 0, and payloads larger than 65536 bytes are skipped rather than copied.
            byte[] b = new byte[65536];

            inputStream.ReadExactly(b, 0, 4);
            if (System.Text.Encoding.ASCII.GetString(b, 0, 4) != global::AppResources.Strings.Em())
                throw new System.ApplicationException(global::AppResources.Strings.Es());

            // The container's overall size is only consumed to advance the stream; the variable is
            // reused for each chunk's size.
            uint chunkSize = CoreHelpers.ToBigEndianUInt32(br.ReadUInt32());

            inputStream.ReadExactly(b, 0, 4);
            string fileSubType = System.Text.Encoding.ASCII.GetString(b, 0, 4);

            if (fileSubType != global::AppResources.Strings.ET() && !fileSubType.StartsWith(global::AppResources.Strings.Et()) && fileSubType != global::AppResources.Strings.EU())
                throw new System.ApplicationException(global::AppResources.Strings.Es());

            // The sub-type picks the body layout: a prefix match selects chunky rows, an exact
            // match selects whole contiguous planes, and anything else is decoded as interleaved
            // planes.
            if (fileSubType.StartsWith(global::AppResources.Strings.Et()))
                isChunky = true;
            else if (fileSubType == global::AppResources.Strings.EU())
                isContiguous = true;

            byte[] palette = null;
            System.Collections.Generic.List<byte[]> multiPalette = new System.Collections.Generic.List<byte[]>();
            RunLengthDecoder decoder;
            byte[] bmpBytes;

            // Each pass reads an 8-byte chunk header (ID plus big-endian size). The loop runs only
            // while more than 8 bytes remain, so the stream must support Length, Position and
            // Seek.
            while (inputStream.Position < inputStream.Length - 8)
            {
                inputStream.ReadExactly(b, 0, 4);
                string chunkID = System.Text.Encoding.ASCII.GetString(b, 0, 4);
                chunkSize = CoreHelpers.ToBigEndianUInt32(br.ReadUInt32()); // read Motorola 32 bit int

                if (chunkID == global::AppResources.Strings.Eu() || chunkID == global::AppResources.Strings.EV())
                {
                    // The position is taken before the payload is consumed so the body can be
                    // reread after every chunk has been seen; palette or camera chunks that follow
                    // the body still affect decoding.
                    bodyPosition = inputStream.Position;
                }

                if (chunkSize <= b.Length)
                    inputStream.ReadExactly(b, 0, (int)chunkSize);
                else
                {
                    inputStream.Seek(chunkSize, System.IO.SeekOrigin.Current);
                }

                // Chunks are padded to even length. After an odd-sized payload one byte is
                // consumed and put back if it is nonzero.
                if ((chunkSize % 2 > 0) && inputStream.ReadByte() != 0) inputStream.Seek(-1, System.IO.SeekOrigin.Current);


                if (chunkID == global::AppResources.Strings.Ev()) // bitmap header
                {
                    // Width and height are big-endian 16-bit values at offsets 0 and 2; plane
                    // count, masking and compression are single bytes at offsets 8, 9 and 10.
                    iffWidth = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(b, 0));
                    iffHeight = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(b, 2));
                    iffNumPlanes = b[8];
                    iffMasking = b[9];
                    compressionType = b[10];

                    // make random palette
                    if (iffNumPlanes < 12)
                    {
                        // Placeholder palette of 3 bytes per entry, filled with random bytes, so
                        // indexed data can still be looked up when no palette chunk follows; 5
                        // planes gives 32 entries, 96 bytes.
                        palette = new byte[(1 << iffNumPlanes) * 3];
                        new System.Random().NextBytes(palette);
                    }
                }

                else if (chunkID == global::AppResources.Strings.EW()) // palette
                {
                    // numColors becomes the smaller of 2^planes and the entries present, and
                    // iffColorResolution the bits needed to index them; for example 24 entries
                    // give resolution 5, and 1 entry gives 0.
                    numColors = 1 << iffNumPlanes;

                    int numEntries = (int)chunkSize / 3;
                    if (numEntries < numColors)
                        numColors = numEntries;

                    iffColorResolution = 0;
                    while (numColors > (1 << iffColorResolution))
                        iffColorResolution++;

                    palette = new byte[Math.Min(chunkSize, (uint)b.Length)];
                    for (int i = 0; i < palette.Length; i++)
                        palette[i] = b[i];

                    // If no palette byte has any of its low iffColorResolution bits set, the
                    // values are taken to hold only high bits and are widened. With resolution 4,
                    // byte 0xA0 gives pVal 0xA, which ExpandBits turns into 0xAA.
                    int bitMask = (1 << iffColorResolution) - 1;
                    bool hasBits = false;
                    for (int i = 0; i < palette.Length; i++)
                    {
                        if ((palette[i] & bitMask) != 0)
                        {
                            hasBits = true;
                            break;
                        }
                    }

                    if (!hasBits)
                    {
                        for (int i = 0; i < palette.Length; i++)
                        {
                            int pVal = (palette[i] >> (8 - iffColorResolution));
                            palette[i] = (byte)ExpandBits(pVal, iffColorResolution);
                        }
                    }
                }

                else if (chunkID == global::AppResources.Strings.Ew()) // camera
                {
                    // Big-endian 32-bit mode word. Setting hasCameraChunk stops the palette-size
                    // guess made after the loop.
                    uint cameraMode = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(b, 0));

                    if ((cameraMode & 0x0080) != 0) // extra halfbrite
                        isExtraHalfbrite = true;

                    if ((cameraMode & 0x0800) != 0) // ham
                        isHam = true;

                    hasCameraChunk = true;
                }

                else if (chunkID == global::AppResources.Strings.EX()) // multipalette
                {
                    // Each 32-byte record holds 16 two-byte colors. Red is the low nibble of the
                    // first byte; green and blue are the high and low nibbles of the second. Each
                    // 4-bit value is repeated into both nibbles (0xA becomes 0xAA). Only the first
                    // min(16, palette entries) colors are filled, the rest stay zero. This relies
                    // on palette already being set by an earlier header or palette chunk.
                    int pw = 32;
                    int numPalettes = (int)chunkSize / pw;
                    int numColorsToCopy = Math.Min(pw / 2, palette.Length / 3);
                    for (int i = 0; i < numPalettes; i++)
                    {
                        byte[] newPal = new byte[palette.Length];
                        multiPalette.Add(newPal);
                        int x = i * pw;
                        for (int j = 0; j < numColorsToCopy; j++)
                        {
                            int rV = b[x++] & 0x0f;
                            int gV = b[x++];
                            int bV = gV & 0x0f;
                            gV = (gV >> 4) & 0x0f;
                            newPal[j * 3] = (byte)((rV << 4) | rV);
                            newPal[j * 3 + 1] = (byte)((gV << 4) | gV);
                            newPal[j * 3 + 2] = (byte)((bV << 4) | bV);
                        }
                    }
                }

                else if (chunkID == global::AppResources.Strings.Ex())
                {
                    int pw = 32;
                    // Same record layout after a 2-byte preamble. hasMultiPalette is set when
                    // there is one palette per two lines; a height of 200 needs 100 palettes, a
                    // 3202-byte chunk.
                    int numPalettes = (int)(chunkSize - 2) / pw;
                    if (numPalettes == (iffHeight / 2))
                        hasMultiPalette = true;

                    int numColorsToCopy = Math.Min(pw / 2, palette.Length / 3);
                    for (int i = 0; i < numPalettes; i++)
                    {
                        byte[] newPal = new byte[palette.Length];
                        multiPalette.Add(newPal);
                        int x = 2 + i * pw;
                        for (int j = 0; j < numColorsToCopy; j++)
                        {
                            int rV = b[x++] & 0x0f;
                            int gV = b[x++];
                            int bV = gV & 0x0f;
                            gV = (gV >> 4) & 0x0f;
                            newPal[j * 3] = (byte)((rV << 4) | rV);
                            newPal[j * 3 + 1] = (byte)((gV << 4) | gV);
                            newPal[j * 3 + 2] = (byte)((bV << 4) | bV);
                        }
                    }

                }
                else if (chunkID == global::AppResources.Strings.EY())
                {
                    // Big-endian 16-bit value read by the mapping loop: 1 selects grayscale,
                    // values above 1 are rejected there, and -1 or 0 mean palette lookup.
                    colorType = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(b, 0));
                }

                else if (chunkID == global::AppResources.Strings.Ey()) // one palette per line
                {
                    // Holds iffHeight palettes back to back, each numColors two-byte entries in
                    // the same nibble layout as above. numColors comes from an earlier palette
                    // chunk; without one the palettes are empty.
                    int pr = 0;
                    for (int paletteNumber = 0; paletteNumber < iffHeight; paletteNumber++)
                    {
                        byte[] newPal = new byte[numColors * 3];
                        for (int colorNumber = 0; colorNumber < numColors; colorNumber++)
                        {
                            int rV = b[pr++] & 0x0f;
                            int gV = b[pr++];
                            int bV = gV & 0x0f;
                            gV = (gV >> 4) & 0x0f;

                            newPal[colorNumber * 3] = (byte)((rV << 4) | rV);
                            newPal[colorNumber * 3 + 1] = (byte)((gV << 4) | gV);
                            newPal[colorNumber * 3 + 2] = (byte)((bV << 4) | bV);
                        }
                        multiPalette.Add(newPal);
                    }
                }

                else if (chunkID == global::AppResources.Strings.EZ()) // one palette per line, 12 bit colors
                {
                    int pr = 0;
                    for (int paletteNumber = 0; paletteNumber < iffHeight; paletteNumber++)
                    {
                        byte[] newPal = new byte[numColors * 3];
                        // Each line's palette starts with 2 bytes that are skipped.
                        pr += 2;
                        for (int colorNumber = 0; colorNumber < numColors; colorNumber++)
                        {
                            int C1 = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(b, pr));
                            pr += 2;
                            // Each component is rebuilt from a 4-bit field by moving its top bit
                            // to the bottom and the other three up one, then multiplied by 17 to
                            // span 0–255. C1 = 0x0800 gives red 1, which becomes 17; C1 = 0x0100
                            // gives 2, which becomes 34.
                            newPal[colorNumber * 3] = (byte)((((C1 & 0x0700) >> 7) | ((C1 & 0x0800) >> 11)) * 17);
                            newPal[colorNumber * 3 + 1] = (byte)((((C1 & 0x0070) >> 3) | ((C1 & 0x0080) >> 7)) * 17);
                            newPal[colorNumber * 3 + 2] = (byte)((((C1 & 0x0007) << 1) | ((C1 & 0x0008) >> 3)) * 17);
                        }
                        multiPalette.Add(newPal);
                    }
                }
            }

            // No body chunk was seen, so there is no pixel data to decode.
            if (bodyPosition < 0)
                throw new System.ApplicationException(global::AppResources.Strings.Ez());

            inputStream.Position = bodyPosition;

            // A header chunk is required, and plane counts above 12 are accepted only for 24 and
            // 32.
            if (iffWidth == -1 || iffHeight == -1 || (iffNumPlanes > 12 && iffNumPlanes != 24 && iffNumPlanes != 32))
            {
                throw new System.ApplicationException(global::AppResources.Strings.eA());
            }

            // Masking value 1 is rejected; every other masking value is decoded as if unmasked.
            if (iffMasking == 1)
            {
                throw new System.ApplicationException(global::AppResources.Strings.ea());
            }

            // without a camera chunk, determine ham or halfbrite from the palette size
            if (!hasCameraChunk)
            {

                // Without camera flags the mode is guessed. 6 planes with a 16-entry palette
                // (resolution 4) means hold-and-modify. Fewer palette bits than planes means
                // halfbrite, for example 6 planes with 32 colors.
                if (iffNumPlanes == 6 && iffColorResolution == 4)
                {
                    isHam = true;
                }
                else if ((iffColorResolution > 0) && (iffColorResolution < iffNumPlanes))
                {
                    isExtraHalfbrite = true;
                }
            }

            if (isExtraHalfbrite)
            {
                // The top plane's bit marks darkened pixels; 6 planes gives mask 0x20. A full-size
                // palette is halved so that bit is not used as an index: 64 colors at resolution 6
                // become 32 at resolution 5.
                mask = (1 << iffNumPlanes - 1);
                if (iffColorResolution == iffNumPlanes)
                {
                    iffColorResolution--;
                    numColors = numColors >> 1;
                }
            }

            if (isHam && iffColorResolution > iffNumPlanes - 2)
            {
                // Hold-and-modify keeps the top two planes for control, so the index gets at most
                // planes−2 bits. With 6 planes and resolution 5, extraShift is 1, giving
                // resolution 4 and 32 colors becoming 16.
                int extraShift = iffColorResolution - iffNumPlanes + 2;
                iffColorResolution = iffColorResolution - extraShift;
                numColors = numColors >> extraShift;
            }

            decoder = new RunLengthDecoder(inputStream);
            // The checked multiplication throws OverflowException instead of allocating a wrapped
            // size. Rows are written at a stride of width×4.
            bmpBytes = new byte[checked((iffWidth + 1) * 4 * iffHeight)];
            try
            {
                // Each plane row is padded to whole 16-bit words: width 320 gives 40 bytes, width
                // 321 gives 42.
                int MAKEUP_PLANE_WIDTH = ((iffWidth + 15) / 16) * 2;
                // One uint per pixel collects plane n as bit n. For 24 and 32 planes it holds
                // packed color; otherwise it holds a palette index plus control or halfbrite bits.
                uint[][] buffer = new uint[iffHeight][];

                // allocate 2d buffers to hold all bits, before applying palette
                for (int i = 0; i < iffHeight; i++)
                {
                    buffer[i] = new uint[iffWidth];
                    Array.Clear(buffer[i], 0, buffer[i].Length);
                }

                if (isContiguous)
                {
                    // each plane is stored whole, one after another
                    int bytesPerRow = MAKEUP_PLANE_WIDTH;
                    // In the contiguous layout each plane covers every row and is read raw in
                    // plane order; the compression byte is not consulted on this path.
                    byte[] planeData = new byte[bytesPerRow * iffHeight];
                    for (int plane = 0; plane < iffNumPlanes; plane++)
                    {
                        inputStream.ReadExactly(planeData, 0, planeData.Length);
                        for (int j = 0; j < iffHeight; j++)
                        {
                            BitReader reader = new BitReader(planeData, j * bytesPerRow);
                            for (int k = 0; k < iffWidth; k++)
                            {
                                buffer[j][k] |= (uint)(reader.ReadBit() << plane);
                            }
                        }
                    }
                }
                else
                {
                    // An interleaved row stores one padded row per plane back to back, while a
                    // chunky 8-bit row is width bytes. Odd sizes are rounded up to even, so chunky
                    // width 317 reads 318 bytes.
                    int bytesPerPlane = (isChunky && iffNumPlanes == 8) ? iffWidth : MAKEUP_PLANE_WIDTH * iffNumPlanes;
                    if (bytesPerPlane % 2 == 1) bytesPerPlane++;
                    byte[] data = new byte[bytesPerPlane];

                    for (int j = 0; j < iffHeight; j++)
                    {
                        // Only compression values 0 and 1 read from the stream here.
                        if (compressionType == 0)
                        {
                            inputStream.ReadExactly(data, 0, data.Length);
                        }
                        else if (compressionType == 1)
                        {
                            // The decoder reads from the same stream, continuing from the current
                            // position row after row.
                            decoder.BitmapFactory(data, bytesPerPlane);
                        }

                        // chunky rows hold one byte per pixel
                        if (isChunky)
                        {
                            // Chunky rows are decoded only for 8 planes; other plane counts throw
                            // with the count appended to the message.
                            if (iffNumPlanes == 8)
                            {
                                for (int i = 0; i < iffWidth; i++)
                                {
                                    buffer[j][i] = (uint)data[i];
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException(global::AppResources.Strings.eB() + iffNumPlanes.ToString());
                            }
                        }

                        // all other formats are deinterleaved
                        else
                        {
                            for (int i = 0; i < iffNumPlanes; i++)
                            {
                                // Plane i starts at i×MAKEUP_PLANE_WIDTH within the row, and its
                                // bit for each pixel becomes bit i of the value; 6 planes give
                                // values 0–63.
                                BitReader reader = new BitReader(data, MAKEUP_PLANE_WIDTH * i);
                                for (int k = 0; k < iffWidth; k++)
                                {
                                    buffer[j][k] |= (uint)(reader.ReadBit() << i);
                                }
                            }
                        }
                    }
                }

                for (int j = 0; j < iffHeight; j++)
                {
                    int x1;
                    int r = 0;
                    int g = 0;
                    int b1 = 0;

                    if (iffNumPlanes == 24 || iffNumPlanes == 32)
                    {
                        for (int i = 0; i < iffWidth; i++)
                        {
                            // The first byte takes bits 16–23, the second bits 8–15 and the third
                            // bits 0–7; bits above 23 from 32-plane data are dropped, and alpha is
                            // fixed at 255. The transparent index is not checked on this path.
                            bmpBytes[4 * (j * iffWidth + i)] = (byte)((buffer[j][i] >> 16) & 0xff);
                            bmpBytes[4 * (j * iffWidth + i) + 1] = (byte)((buffer[j][i] >> 8) & 0xff);
                            bmpBytes[4 * (j * iffWidth + i) + 2] = (byte)((buffer[j][i]) & 0xff);
                            bmpBytes[4 * (j * iffWidth + i) + 3] = 255;
                        }
                    }
                    else if (isHam)
                    {
                        // Control bits sit just above the index bits. r, g and b1 start at zero
                        // for each row, and each pixel keeps whatever components the previous
                        // pixel left unchanged.
                        int hamShift = iffColorResolution;
                        int hamCtrl;
                        byte[] usePalette = palette;
                        // Palette choice: one per two lines when hasMultiPalette is set and enough
                        // exist (row 7 uses entry 3), else one per line if available, else the
                        // base palette.
                        if (multiPalette.Count > 0)
                        {
                            if (hasMultiPalette && (multiPalette.Count > j / 2))
                                usePalette = multiPalette[j / 2];
                            else if (multiPalette.Count > j)
                                usePalette = multiPalette[j];
                        }

                        for (int i = 0; i < iffWidth; i++)
                        {
                            x1 = (int)buffer[j][i];
                            hamCtrl = (x1 >> hamShift) & 3;
                            // Taking the remainder by numColors strips the control bits, leaving
                            // only the index or component value.
                            x1 = x1 % numColors;
                            // A transparent pixel gets alpha 0 with its color bytes left zero, and
                            // the held color carries on unchanged to the next pixel.
                            if (x1 == TRANSPARENT_COLOR_INDEX)
                            {
                                bmpBytes[4 * (j * iffWidth + i) + 3] = 0;
                                continue;
                            }

                            // Control 0 loads a full palette color; 2, 1 and 3 replace only red,
                            // blue or green with the value widened to 8 bits. At resolution 4,
                            // value 0xC becomes 0xCC.
                            if (hamCtrl == 0)
                            {
                                r = usePalette[x1 * 3];
                                g = usePalette[x1 * 3 + 1];
                                b1 = usePalette[x1 * 3 + 2];
                            }
                            else if (hamCtrl == 2)
                            {
                                r = ExpandBits(x1, iffColorResolution);
                            }
                            else if (hamCtrl == 1)
                            {
                                b1 = ExpandBits(x1, iffColorResolution);
                            }
                            else if (hamCtrl == 3)
                            { // green modified
                                g = ExpandBits(x1, iffColorResolution);
                            }

                            // Output order per pixel is blue, green, red, alpha.
                            bmpBytes[4 * (j * iffWidth + i)] = (byte)b1;
                            bmpBytes[4 * (j * iffWidth + i) + 1] = (byte)g;
                            bmpBytes[4 * (j * iffWidth + i) + 2] = (byte)r;
                            bmpBytes[4 * (j * iffWidth + i) + 3] = 255;
                        }
                    }
                    else
                    {
                        // Unlike the hold-and-modify path, this ignores hasMultiPalette and uses
                        // the per-line palette for row j whenever one exists.
                        byte[] usePalette = ((multiPalette.Count > j) ? multiPalette[j] : palette);
                        bool halfbrite = false;

                        for (int i = 0; i < iffWidth; i++)
                        {
                            x1 = (int)buffer[j][i];
                            if (x1 == TRANSPARENT_COLOR_INDEX)
                            {
                                bmpBytes[4 * (j * iffWidth + i) + 3] = 0;
                                continue;
                            }

                            if (isExtraHalfbrite)
                            {
                                // The halfbrite flag is taken from the top plane bit before the
                                // remainder removes it from the index.
                                halfbrite = (x1 & mask) != 0;
                                x1 = x1 % numColors;
                            }

                            if (colorType <= 0)
                            {
                                r = usePalette[x1 * 3];
                                g = usePalette[x1 * 3 + 1];
                                b1 = usePalette[x1 * 3 + 2];
                            }
                            else if (colorType == 1)
                            {
                                // Grayscale spreads the index over 0–255: with 4 planes, index 5
                                // gives 255×5/15 = 85.
                                x1 = (int)((255 * x1) / ((1 << iffNumPlanes) - 1));
                                r = x1;
                                g = x1;
                                b1 = x1;
                            }

                            else
                            {
                                throw new System.ApplicationException(global::AppResources.Strings.eb() + colorType.ToString());
                            }

                            bmpBytes[4 * (j * iffWidth + i)] = (byte)b1;
                            bmpBytes[4 * (j * iffWidth + i) + 1] = (byte)g;
                            bmpBytes[4 * (j * iffWidth + i) + 2] = (byte)r;
                            bmpBytes[4 * (j * iffWidth + i) + 3] = 255;

                            if (halfbrite)
                            {
                                // Halfbrite halves each color byte, so 0xCC becomes 0x66; alpha is
                                // left at 255.
                                bmpBytes[4 * (j * iffWidth + i)] >>= 1;
                                bmpBytes[4 * (j * iffWidth + i) + 1] >>= 1;
                                bmpBytes[4 * (j * iffWidth + i) + 2] >>= 1;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure during unpacking or mapping is logged with a prefix, then rethrown
                // with its original stack.
                CoreHelpers.Log(global::AppResources.Strings.eC() + e.Message);
                throw;
            }

            // Hands the blue, green, red, alpha bytes and the dimensions to ImageConverter to
            // build the returned image.
            return ImageConverter.FromRawBits(bmpBytes, iffWidth, iffHeight, PixelFormat.CompressedAlt);
        }

        /// <summary>
        /// Repeats an iV-bit value down an 8-bit field, first shifted left by 8−iV, then by iV
        /// fewer each step while the shift stays non-negative. (10, 4) gives 0xA0 | 0x0A = 0xAA,
        /// and (5, 3) gives 0xA0 | 0x14 = 0xB4. A width of zero or less returns v unchanged.
        /// </summary>
        private static int ExpandBits(int v, int iV)
        {
            if (iV <= 0)
                return v;

            int newValue = 0;
            int counter = 8 - iV;
            while (counter >= 0)
            {
                newValue = newValue | (v << counter);
                counter -= iV;
            }

            return newValue;
        }

        /// <summary>
        /// Reads bits most significant first from a byte offset. bitMask starts at zero, so the
        /// first ReadBit loads a byte; a new byte is loaded each time the mask shifts out.
        /// </summary>
        private class BitReader
        {
            private byte[] data;
            private int currentByte;
            private int position;
            private int bitMask;

            public BitReader(byte[] data, int offset)
            {
                this.data = data;
                position = offset;
            }

            public int ReadBit()
            {
                if (bitMask == 0)
                {
                    bitMask = 128;
                    currentByte = data[position++];
                }
                bool isSet = (currentByte & bitMask) != 0;
                bitMask >>= 1;
                return isSet ? 1 : 0;
            }
        }

        private class RunLengthDecoder
        {
            private Stream stream;

            public RunLengthDecoder(Stream stream)
            {
                this.stream = stream;
            }

            /// <summary>
            /// Fills output[0..length) from the stream. A negative header n repeats the next byte
            /// −n+1 times (0xFE then 0x55 gives three 0x55). A header n of 0 or more copies the
            /// next n+1 bytes. Writing stops at length, and any unread bytes of a literal run stay
            /// in the stream.
            /// </summary>
            public void BitmapFactory(byte[] output, int length)
            {
                int pos = 0;
                while (pos < length)
                {
                    int count;
                    sbyte header = (sbyte)stream.ReadByte();
                    if (header < 0)
                    {
                        count = -header + 1;
                        int value = stream.ReadByte();
                        for (int i = 0; i < count; i++)
                        {
                            if (pos >= length)
                                break;
                            output[pos++] = (byte)value;
                        }
                    }
                    else
                    {
                        count = 1 + header;
                        for (int i = 0; i < count; i++)
                        {
                            if (pos >= length)
                                break;
                            output[pos++] = (byte)stream.ReadByte();
                        }
                    }
                }
            }
        }
    }
}
