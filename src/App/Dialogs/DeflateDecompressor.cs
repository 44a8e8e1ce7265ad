/*
 * Skips two leading bytes of input and inflates the raw deflate data that follows into output.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace App.Dialogs;

public class DeflateDecompressor
{
    public static void Inflate(Stream input, Stream output)
    {
        input.ReadByte();
        input.ReadByte(); // ignore 2 byte header
        // Disposing the DeflateStream also closes input, since no leaveOpen argument is passed.
        using (var zip = new DeflateStream(
            input, CompressionMode.Decompress))
        {
            zip.CopyTo(output);
        }
    }
}
