/*
 * Expands a byte-oriented LZ stream in which a flag byte before each group of eight items marks
 * each item as a literal byte or a two-byte back-reference into the output already written.
 * Decoding stops at the end of the source, at an optional positive total, or at a reference that
 * points before the start of the output.
 */
using System.IO;

namespace App.Dialogs;

public class LzDecompressor
{
    public static byte[] Decompress(byte[] source, int total = 0)
    {
        using (var memstream = new MemoryStream())
        {
            var source_index = 0;
            long dictSrcPtr = 0;
            // The first shift turns 0x80 into 256, which forces a flag byte to be read before the
            // first item; after that the bit walks 1, 2 ... 128 and rolls over to 256 again.
            var actionFlags = 0x80; /* short so it detects loop ends */
            byte actionIndex = 0;

            // When a positive total is already covered by the source, the first total bytes are
            // returned unchanged, without decoding.
            if (total > 0 && source.Length >= total)
            {
                memstream.Write(source, 0, total);
                return memstream.ToArray();
            }

            while (source_index < source.Length)
            {
                if (total > 0 && memstream.Length >= total)
                    break;

                if ((actionFlags <<= 1) == 256)
                {
                    actionFlags = 1;
                    actionIndex = source[source_index++];
                }

                if ((actionIndex & actionFlags) != 0)
                {
                    // The high 6 bits give the length and the low 10 bits the distance. Example:
                    // bytes 0x14 0x05 give length (0x14 >> 2) + 3 = 8 and distance 0x1405 & 0x3FF
                    // = 5, so eight bytes are copied from five bytes back.
                    var eb = (source[source_index] >> 2) + 3; //Extract copy action length in chars
                    var MPd = ((source[source_index] << 8) | source[source_index + 1]) & 0x03FF; //Extract dict distance
                    source_index += 2;
                    dictSrcPtr = memstream.Length - MPd; //skip to dictionary location

                    // Bytes are copied one at a time through the same stream, so a distance
                    // shorter than the length repeats recent output; a distance of 1 repeats the
                    // last byte.
                    if (dictSrcPtr >= 0)
                        while (--eb >= 0)
                        {
                            if (total > 0 && memstream.Length >= total)
                                break;

                            //read and write to output from dict
                            var cp = memstream.Position;
                            memstream.Position = dictSrcPtr;
                            var b = (byte)memstream.ReadByte();
                            memstream.Position = cp;
                            memstream.WriteByte(b);
                            dictSrcPtr++;
                        }
                    else //dict not present
                        return memstream.ToArray();
                }
                else
                {
                    //Literal - just one byte
                    memstream.WriteByte(source[source_index++]);
                }
            }

            //then termined, cannot advance
            return memstream.ToArray();
        }
    }
}
