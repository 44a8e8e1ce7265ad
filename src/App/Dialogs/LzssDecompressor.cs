/*
 * Decodes data made of chunks, each led by a 16-bit header whose top bit marks a compressed chunk
 * and whose low 12 bits hold the chunk size minus one. Stored chunks are copied straight into
 * output. Compressed chunks are read as groups of up to eight tokens, each a literal byte or a
 * two-byte back-reference whose split between length and distance bits depends on how many bytes
 * the chunk has produced. The decoded count is returned through total, and short input or a full
 * output array ends decoding with what was written.
 */
using System;
using App.Core;

namespace App.Dialogs;

public class LzssDecompressor
{
    public static void Decompress(byte[] data, int length, byte[] output, ref int total)
    {
        var pos = 0;
        total = 0;
        var end = Math.Min(length, data.Length);
        while (pos < end)
        {
            //read the chunk header
            if (pos + 2 > end) break;
            int d = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, pos));
            pos += 2;
            var compressed = (d & 0x8000) != 0; //first bit indicated compression
            // Example: header 0x8003 marks a compressed chunk of 3 + 1 = 4 bytes; low 12 bits of
            // zero give a size of 1, which ends decoding.
            d = (d & 0xFFF) + 1;


            if (d <= 1)
            {
                break;
            }

            if (!compressed)
            {
                if (pos + d > end || total + d > output.Length) return;
                Array.Copy(data, pos, output, total, d);
                total += d;
                pos += d;
                continue;
            }

            var dPtr = 0; //bytes written for this chunk
            var total2 = 0; //total bytes processed
            // For a compressed chunk, d counts input bytes, flag bytes included, not output bytes;
            // the token loop stops once total2 reaches it.
            while (total2 < d)
            {
                //decompress d bytes or less
                if (pos >= end) return;
                var dbyte = data[pos]; //flag byte for the next 8 tokens
                pos++;
                total2++;
                for (var i = 0; i < 8; i++)
                {
                    if ((dbyte & (1 << i)) != 0)
                    {
                        //copy back-reference
                        if (pos + 2 > end) return;
                        var s = (data[pos + 1] << 8) + data[pos];
                        pos += 2;
                        total2 += 2;

                        // The length starts with 12 bits and gives one bit to the distance each
                        // time dPtr - 1 halves while at least 16. Example: after 40 bytes, dd goes
                        // 39, 19, 9, so the mask is 0x3FF and the distance is s >> 10.
                        var matchflagmask = 0x0FFF;
                        var lm = 12;
                        var dd = dPtr - 1;
                        while (dd >= 16)
                        {
                            matchflagmask = matchflagmask >> 1;
                            lm--;
                            dd = dd >> 1;
                        }

                        var cpyN = (ushort)((s & matchflagmask) + 3);
                        var cpyD = (ushort)((s >> lm) + 1);

                        if (total - cpyD < 0) return;
                        var cpSrc = total - cpyD;


                        // Copying one byte at a time lets a match overlap the bytes it is
                        // producing.
                        for (var j = 0; j < cpyN; j++)
                        {
                            if (total >= output.Length) return;
                            output[total] = output[cpSrc];
                            total++;
                            dPtr++;
                            cpSrc++;
                        }
                    }
                    else
                    {
                        //copy literal
                        if (pos >= end || total >= output.Length) return;
                        output[total] = data[pos];
                        total++;
                        dPtr++;
                        pos++;
                        total2++;
                    }

                    //terminate on sufficient progress
                    if (total2 >= d)
                        break;
                }
            }
        }
    }
}
