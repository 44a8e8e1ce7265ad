using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using App.Core;

namespace Imaging
{
    /// <summary>
    /// Reads the first image of a FITS file: 2880-byte header blocks of 80-character cards, then
    /// big-endian samples of BITPIX bits, shown as grey levels scaled from their minimum to their
    /// maximum.
    /// </summary>
    public static class FitsImageReader
    {
        private const int BlockSize = 2880;
        private const int CardSize = 80;

        public static System.Drawing.Image ReadImage(Stream stream, ref long length, InfoReport report, ref int width, ref int height, bool thumbnail)
        {
            Dictionary<string, string> cards = new Dictionary<string, string>();
            byte[] block = new byte[BlockSize];
            bool end = false;
            while (!end)
            {
                stream.ReadExactly(block, 0, BlockSize);
                for (int i = 0; i < BlockSize && !end; i += CardSize)
                {
                    string card = Encoding.ASCII.GetString(block, i, CardSize);
                    string key = card.Substring(0, 8).Trim();
                    if (key == "END")
                    {
                        end = true;
                    }
                    else if (card.Length > 10 && card[8] == '=' && !cards.ContainsKey(key))
                    {
                        string value = card.Substring(10);
                        int slash = value.IndexOf('/');
                        cards[key] = (slash >= 0 ? value.Substring(0, slash) : value).Trim().Trim('\'').Trim();
                        report?.AddItem(key, cards[key]);
                    }
                }
            }
            int bitpix = int.Parse(cards["BITPIX"]);
            int axes = int.Parse(cards["NAXIS"]);
            width = axes > 0 ? int.Parse(cards["NAXIS1"]) : 0;
            height = axes > 1 ? int.Parse(cards["NAXIS2"]) : 1;
            int sampleSize = Math.Abs(bitpix) / 8;
            length = (long)width * height * sampleSize;
            if (width <= 0 || height <= 0)
            {
                return null;
            }
            byte[] data = new byte[length];
            stream.ReadExactly(data, 0, data.Length);
            double[] samples = new double[width * height];
            double min = double.MaxValue;
            double max = double.MinValue;
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = ReadSample(data, i * sampleSize, bitpix);
                min = Math.Min(min, samples[i]);
                max = Math.Max(max, samples[i]);
            }
            double scale = max > min ? 255.0 / (max - min) : 0;
            byte[] pixels = new byte[samples.Length * 4];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // FITS stores the bottom row first.
                    byte grey = (byte)((samples[(height - 1 - y) * width + x] - min) * scale);
                    int p = (y * width + x) * 4;
                    pixels[p] = pixels[p + 1] = pixels[p + 2] = grey;
                }
            }
            return ImageConverter.FromRawBits(pixels, width, height, App.Core.PixelFormat.Bgra32);
        }

        private static double ReadSample(byte[] data, int offset, int bitpix)
        {
            switch (bitpix)
            {
                case 8:
                    return data[offset];
                case 16:
                    return (short)(data[offset] << 8 | data[offset + 1]);
                case 32:
                    return (int)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
                case -32:
                    return BitConverter.Int32BitsToSingle(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
                case -64:
                    long bits = 0;
                    for (int i = 0; i < 8; i++)
                    {
                        bits = bits << 8 | data[offset + i];
                    }
                    return BitConverter.Int64BitsToDouble(bits);
                default:
                    throw new NotSupportedException("BITPIX " + bitpix);
            }
        }
    }
}
