/*
 * Decodes a length-prefixed block of byte-oriented LZ data from a BinaryReader. Decompress reads a
 * 4-byte big-endian count of compressed bytes. DecompressBlock then reads tokens whose high nibble
 * is a literal count and low nibble a match length, each followed by literals and a two-byte
 * little-endian offset back into the output. It ends when the counted bytes are consumed, the
 * stream runs out, or an offset of zero is read.
 */
using System.IO;
using App.Core;

namespace App.Dialogs;

public class NibbleStreamDecoder
{
    public static byte[] Decompress(BinaryReader reader, int expectedLength = 0)
    {
        var header = new byte[256];
        reader.Read(header, 0, 4);
        long compressedLength = CoreHelpers.ReadUInt32(header, 0, CoreHelpers.ByteOrder.BigEndian);
        return DecompressBlock(reader, compressedLength, expectedLength);
    }

    private static byte[] DecompressBlock(BinaryReader reader, long compressedLength, long expectedLength = 0L)
    {
        long consumed = 0;
        using (var output = new MemoryStream())
        {
            var buffer = new byte[4096];
            while (consumed < compressedLength && reader.BaseStream.Position < reader.BaseStream.Length)
            {
                byte token = reader.ReadByte();
                consumed++;
                int literalLength = (token >> 4) & 0xF; //high nibble: literal count
                int matchLength = token & 0xF; //low nibble: match length
                // A nibble of 15 continues in the following bytes, each added, until one is below
                // 255: 15, 255, 10 gives 280.
                if (literalLength == 15)
                {
                    int extra;
                    do
                    {
                        extra = reader.ReadByte();
                        consumed++;
                        literalLength += extra;
                    } while (extra == 255 && literalLength > 0 && reader.BaseStream.Position < reader.BaseStream.Length);
                }

                if (literalLength > 0)
                {
                    if (literalLength > buffer.Length)
                        buffer = new byte[literalLength];
                    reader.Read(buffer, 0, literalLength);
                    output.Write(buffer, 0, literalLength);
                    consumed += literalLength;
                }

                // A block can end right after its literals, with no offset or match.
                if (consumed >= compressedLength)
                    break;

                reader.Read(buffer, 0, 2);
                consumed += 2;
                int offset = buffer[0] | (buffer[1] << 8);
                if (offset == 0)
                    break;

                if (matchLength == 15)
                {
                    int extra;
                    do
                    {
                        extra = reader.ReadByte();
                        consumed++;
                        matchLength += extra;
                    } while (extra == 255 && matchLength > 0 && reader.BaseStream.Position < reader.BaseStream.Length);
                }

                // Stored match lengths start at 4, so a nibble of 0 copies 4 bytes.
                matchLength += 4;
                // Copying one byte at a time lets a match overlap its own output: offset 1 with
                // length 6 repeats the last byte six times.
                for (; matchLength > 0; matchLength--)
                {
                    //copy one byte from earlier output
                    long position = output.Position;
                    output.Seek(-offset, SeekOrigin.Current);
                    int value = output.ReadByte();
                    output.Seek(position, SeekOrigin.Begin);
                    output.WriteByte((byte)value);
                }
            }

            return output.ToArray();
        }
    }
}
