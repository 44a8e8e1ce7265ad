/*
 * Converts an image stored in a tagged element stream into a Bitmap. ReadBitmap skips 128 bytes,
 * checks a 4-byte ASCII tag and scans a text header to choose byte order and length encoding. It
 * then walks elements by 16-bit group and element numbers, keeping image dimensions until it
 * reaches the pixel data. That data, a single block or concatenated items, is either decoded by
 * Image.FromStream or expanded to 4 bytes per pixel for ImageConverter.FromRawBits. The private
 * helpers read numbers in the chosen byte order and skip unneeded elements, each advancing the
 * BinaryReader passed in.
 */
namespace Imaging
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Text;
    using App.Core;

    public static class BitmapReader
    {
        public static Bitmap ReadBitmap(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            byte[] buffer = new byte[0x100];
            // The skip is relative to the current position, so the stream must be positioned at
            // the start of the data; the 16 bytes read hold the tag and, at offset 12, the header
            // size.
            stream.Seek(0x80L, SeekOrigin.Current);
            stream.ReadExactly(buffer, 0, 0x10);
            string text = Encoding.ASCII.GetString(buffer, 0, 4);
            if (!text.Equals(AppResources.Strings.dq()))
            {
                throw new ApplicationException(AppResources.Strings.dR());
            }
            int columns = 0;
            int rows = 0;
            int samplesPerPixel = 0;
            int frameCount = 0;
            int bitsAllocated = 0;
            int pixelDataLength = 0;
            bool bigEndian = false;
            bool explicitVr = true;
            bool isos2 = false;
            bool isnewos2 = false;
            // A header size above 10000 bytes throws.
            int hsize = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(buffer, 12));
            if (hsize > 10000)
            {
                throw new ApplicationException(AppResources.Strings.dr());
            }
            buffer = new byte[hsize];
            stream.ReadExactly(buffer, 0, hsize);
            // The header is searched as text: one resource string switches to implicit length
            // mode, another to big-endian numbers, and two others make the method throw.
            string text2 = Encoding.ASCII.GetString(buffer);
            if (text2.Contains(AppResources.Strings.dS()))
            {
                explicitVr = false;
            }
            if (text2.Contains(AppResources.Strings.ds()))
            {
                bigEndian = true;
            }
            if (text2.Contains(AppResources.Strings.dT()))
            {
                isnewos2 = true;
            }
            if (text2.Contains(AppResources.Strings.dt()))
            {
                isos2 = true;
            }
            if (isnewos2)
            {
                throw new ApplicationException(AppResources.Strings.dU());
            }
            if (isos2)
            {
                throw new ApplicationException(AppResources.Strings.du());
            }
            bool stop = false;
            // Elements are read until the pixel-data element sets stop or the stream ends;
            // reaching the end without it leaves pixelDataLength 0, which throws below.
            while (!stop && stream.Position < stream.Length)
            {
                int group = ReadGroup(reader, bigEndian);
                int element = ReadUInt16Value(reader, group, bigEndian);
                // Group 40 holds the fields kept here: element 2 is samples per pixel, 8 the frame
                // count, 16 rows, 17 columns and 256 bits allocated. Element 257 is read and
                // dropped so the stream stays aligned.
                if (group == 40)
                {
                    if (element == 2)
                    {
                        samplesPerPixel = (int)ReadNumericElement(reader, group, bigEndian, explicitVr);
                    }
                    else if (element == 8)
                    {
                        frameCount = (int)ReadNumericElement(reader, group, bigEndian, explicitVr);
                    }
                    else if (element == 16)
                    {
                        rows = (int)ReadNumericElement(reader, group, bigEndian, explicitVr);
                    }
                    else if (element == 17)
                    {
                        columns = (int)ReadNumericElement(reader, group, bigEndian, explicitVr);
                    }
                    else if (element == 256)
                    {
                        bitsAllocated = (int)ReadNumericElement(reader, group, bigEndian, explicitVr);
                    }
                    else if (element == 257)
                    {
                        ReadNumericElement(reader, group, bigEndian, explicitVr);
                    }
                    else
                    {
                        SkipElement(reader, group, element, bigEndian, explicitVr);
                    }
                }
                else if (group == 0x7FE0)
                {
                    if (element == 16)
                    {
                        // In explicit mode, two code bytes and a 16-bit reserved field come before
                        // the 32-bit length. A length of 0xFFFFFFFF becomes -1 after the int cast
                        // and selects the item path below.
                        if (explicitVr)
                        {
                            stream.ReadByte();
                            stream.ReadByte();
                            ReadUInt16Value(reader, group, false);
                            pixelDataLength = (int)ReadUInt32Value(reader, group, bigEndian);
                        }
                        else
                        {
                            pixelDataLength = (int)ReadUInt32Value(reader, group, bigEndian);
                        }
                        stop = true;
                    }
                    else
                    {
                        SkipElement(reader, group, element, bigEndian, explicitVr);
                    }
                }
                else
                {
                    SkipElement(reader, group, element, bigEndian, explicitVr);
                }
            }
            byte[] array = null;
            // A positive length is read in one block, so the stream must hold that many bytes.
            if (pixelDataLength > 0)
            {
                array = new byte[pixelDataLength];
                stream.ReadExactly(array, 0, pixelDataLength);
            }
            else if (pixelDataLength == -1)
            {
                // An undefined length means the data follows as items. Each item is a 0xFFFE
                // marker, one of three accepted element values and a 32-bit length of at most
                // 100000000; any other header ends the loop. The first item is read but not kept,
                // and the rest are concatenated in order.
                List<byte[]> list = new List<byte[]>();
                bool offsetTable = true;
                while (stream.Position < stream.Length)
                {
                    ushort num5 = ReadUInt16Value(reader, 0, bigEndian);
                    if (num5 != 0xFFFE)
                    {
                        break;
                    }
                    num5 = ReadUInt16Value(reader, 0, bigEndian);
                    if (num5 != 57344 && num5 != 57357 && num5 != 57565)
                    {
                        break;
                    }
                    int num6 = (int)ReadUInt32Value(reader, 0, bigEndian);
                    if (num6 < 0 || num6 > 100000000)
                    {
                        break;
                    }
                    if (num6 > 0)
                    {
                        byte[] array2 = new byte[num6];
                        stream.ReadExactly(array2, 0, num6);
                        if (!offsetTable)
                        {
                            list.Add(array2);
                        }
                    }
                    // Cleared after the first item whether or not it had content, so only the very
                    // first item is dropped.
                    offsetTable = false;
                }
                pixelDataLength = 0;
                foreach (byte[] current in list)
                {
                    pixelDataLength += current.Length;
                }
                array = new byte[pixelDataLength];
                int num7 = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    Array.Copy(list[i], 0, array, num7, list[i].Length);
                    num7 += list[i].Length;
                }
            }
            // No data, or items that were all empty, end in an exception.
            if (array == null || pixelDataLength == 0)
            {
                throw new ApplicationException(AppResources.Strings.dV());
            }
            // reader now reads the pixel buffer, so the helpers below take samples from it in the
            // data's byte order.
            MemoryStream memoryStream = new MemoryStream(array);
            reader = new BinaryReader(memoryStream);
            // Data starting with bytes 255, 216, 255 is decoded whole by Image.FromStream,
            // skipping the dimension checks.
            if (array[0] == byte.MaxValue && array[1] == 216 && array[2] == byte.MaxValue)
            {
                return (Bitmap)Image.FromStream(memoryStream);
            }
            if (frameCount == 0)
            {
                frameCount = 1;
            }
            // Only 1 sample, or 3 samples at 8 bits, produce pixels; other counts up to 4, and 3
            // samples at 16 or 32 bits, pass these checks but leave the buffer all zero.
            if (samplesPerPixel > 4)
            {
                throw new ApplicationException(AppResources.Strings.dv());
            }
            if (bitsAllocated != 8 && bitsAllocated != 16 && bitsAllocated != 32)
            {
                throw new ApplicationException(AppResources.Strings.dW());
            }
            // Rows times columns is computed as a long. It must not exceed the data length (at
            // least one byte per pixel), and four times it must fit in an array.
            long pixelCount = (long)rows * columns;
            if (rows < 0 || columns < 0 || pixelCount > array.Length || pixelCount * 4 > Array.MaxLength)
            {
                throw new ApplicationException(AppResources.Strings.dV());
            }
            // Each output pixel takes 4 bytes; for grey samples the first three get the same value
            // and the fourth is always 255.
            byte[] pImagedata = new byte[columns * 4 * rows];
            try
            {
                if (samplesPerPixel == 1)
                {
                    int num;
                    int num2;
                    byte b;
                    int num3;
                    int num4;
                    if (bitsAllocated == 8)
                    {
                        for (num2 = 0; num2 < rows; num2++)
                        {
                            for (num = 0; num < columns; num++)
                            {
                                byte b2 = (byte)memoryStream.ReadByte();
                                // Index 4 * (row * columns + column) is the pixel's first byte,
                                // e.g. row 1, column 2 of a 10-column image starts at 48.
                                pImagedata[4 * (num2 * columns + num)] = b2;
                                pImagedata[4 * (num2 * columns + num) + 1] = b2;
                                pImagedata[4 * (num2 * columns + num) + 2] = b2;
                                pImagedata[4 * (num2 * columns + num) + 3] = byte.MaxValue;
                            }
                        }
                    }
                    else if (bitsAllocated == 16)
                    {
                        ushort[] array3 = new ushort[rows * columns];
                        // Reading stops silently if the data runs out, leaving later samples 0.
                        try
                        {
                            for (int i = 0; i < array3.Length; i++)
                            {
                                array3[i] = ReadUInt16Value(reader, 0, bigEndian);
                            }
                        }
                        catch
                        {
                        }
                        ushort num5 = 0;
                        for (int j = 0; j < array3.Length; j++)
                        {
                            if (array3[j] > num5)
                            {
                                num5 = array3[j];
                            }
                        }
                        // Scales by the largest sample using integer division. A maximum of 4095
                        // gives factor 16, so 4095 maps to 65520 >> 8 = 255 and 2048 maps to 128.
                        // A maximum above 32767 gives factor 1, and an all-zero image also uses
                        // factor 1.
                        num4 = ((num5 != 0) ? (65535 / num5) : 1);
                        num3 = 0;
                        for (num2 = 0; num2 < rows; num2++)
                        {
                            for (num = 0; num < columns; num++)
                            {
                                b = (byte)(array3[num3++] * num4 >> 8);
                                pImagedata[4 * (num2 * columns + num)] = b;
                                pImagedata[4 * (num2 * columns + num) + 1] = b;
                                pImagedata[4 * (num2 * columns + num) + 2] = b;
                                pImagedata[4 * (num2 * columns + num) + 3] = byte.MaxValue;
                            }
                        }
                    }
                    else if (bitsAllocated == 32)
                    {
                        for (num2 = 0; num2 < rows; num2++)
                        {
                            for (num = 0; num < columns; num++)
                            {
                                // Float samples are multiplied by 255, so values from 0.0 to 1.0
                                // map to 0 through 255.
                                b = (byte)(ReadFloatValue(reader, 0, bigEndian) * 255f);
                                pImagedata[4 * (num2 * columns + num)] = b;
                                pImagedata[4 * (num2 * columns + num) + 1] = b;
                                pImagedata[4 * (num2 * columns + num) + 2] = b;
                                pImagedata[4 * (num2 * columns + num) + 3] = byte.MaxValue;
                            }
                        }
                    }
                }
                else if (samplesPerPixel == 3 && bitsAllocated == 8)
                {
                    for (int j = 0; j < rows; j++)
                    {
                        for (int i = 0; i < columns; i++)
                        {
                            // The first of each three bytes goes to output byte 2 and the third to
                            // byte 0, reversing the sample order.
                            pImagedata[4 * (j * columns + i) + 2] = (byte)memoryStream.ReadByte();
                            pImagedata[4 * (j * columns + i) + 1] = (byte)memoryStream.ReadByte();
                            pImagedata[4 * (j * columns + i)] = (byte)memoryStream.ReadByte();
                            pImagedata[4 * (j * columns + i) + 3] = byte.MaxValue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Conversion errors are only logged; the partly filled buffer is still returned.
                CoreHelpers.Log(AppResources.Strings.dw() + ex.Message);
            }
            return ImageConverter.FromRawBits(pImagedata, columns, rows, PixelFormat.Compressed);
        }

        /// <summary>
        /// A group number equal to 2 stays in little-endian order even for big-endian data; the
        /// other readers apply the same rule through their group argument.
        /// </summary>
        private static ushort ReadGroup(BinaryReader reader, bool bigEndian)
        {
            ushort num = CoreHelpers.ToLittleEndianUInt16(reader.ReadUInt16());
            if (num != 2)
            {
                if (bigEndian)
                {
                    num = CoreHelpers.ToBigEndianUInt16(num);
                }
            }
            return num;
        }

        private static ushort ReadUInt16Value(BinaryReader reader, int group, bool bigEndian)
        {
            ushort num = 0;
            // Group 2 values are always read little-endian and others follow bigEndian; callers
            // pass group 0 to read pixel or item values in the data's byte order, or false to
            // force little-endian.
            if (group == 2)
            {
                num = CoreHelpers.ToLittleEndianUInt16(reader.ReadUInt16());
            }
            else if (bigEndian)
            {
                num = CoreHelpers.ToBigEndianUInt16(reader.ReadUInt16());
            }
            else
            {
                num = CoreHelpers.ToLittleEndianUInt16(reader.ReadUInt16());
            }
            return num;
        }

        private static uint ReadUInt32Value(BinaryReader reader, int group, bool bigEndian)
        {
            uint num = 0;
            if (group == 2)
            {
                num = CoreHelpers.ToLittleEndianUInt32(reader.ReadUInt32());
            }
            else if (bigEndian)
            {
                num = CoreHelpers.ToBigEndianUInt32(reader.ReadUInt32());
            }
            else
            {
                num = CoreHelpers.ToLittleEndianUInt32(reader.ReadUInt32());
            }
            return num;
        }

        private static float ReadFloatValue(BinaryReader reader, int group, bool bigEndian)
        {
            uint num = 0;
            if (group == 2)
            {
                num = CoreHelpers.ToLittleEndianUInt32(reader.ReadUInt32());
            }
            else if (bigEndian)
            {
                num = CoreHelpers.ToBigEndianUInt32(reader.ReadUInt32());
            }
            else
            {
                num = CoreHelpers.ToLittleEndianUInt32(reader.ReadUInt32());
            }
            // The 32 bits are reinterpreted as a float, not converted numerically.
            return BitConverter.ToSingle(BitConverter.GetBytes(num), 0);
        }

        private static uint ReadNumericElement(BinaryReader reader, int group, bool bigEndian, bool explicitVr)
        {
            uint num = 0u;
            if (explicitVr)
            {
                // In explicit mode, two code bytes come before a 16-bit length. Four code pairs
                // demand a length of 2 or 4 and throw otherwise, and a fifth pair shorter than 16
                // bytes is parsed as trimmed decimal text. Every other element is skipped by its
                // length and yields 0, as does unparsable text.
                int num2 = reader.ReadByte();
                int num3 = reader.ReadByte();
                int num4 = ReadUInt16Value(reader, group, bigEndian);
                if (num2 == 85 && num3 == 83)
                {
                    if (num4 != 2)
                    {
                        throw new ApplicationException(AppResources.Strings.dX());
                    }
                    num = ReadUInt16Value(reader, group, bigEndian);
                }
                else if (num2 == 85 && num3 == 76)
                {
                    if (num4 != 4)
                    {
                        throw new ApplicationException(AppResources.Strings.dx());
                    }
                    num = ReadUInt32Value(reader, group, bigEndian);
                }
                else if (num2 == 83 && num3 == 83)
                {
                    if (num4 != 2)
                    {
                        throw new ApplicationException(AppResources.Strings.dY());
                    }
                    num = ReadUInt16Value(reader, group, bigEndian);
                }
                else if (num2 == 83 && num3 == 76)
                {
                    if (num4 != 4)
                    {
                        throw new ApplicationException(AppResources.Strings.dy());
                    }
                    num = ReadUInt32Value(reader, group, bigEndian);
                }
                else if (num2 == 73 && num3 == 83 && num4 < 16)
                {
                    string s = Encoding.ASCII.GetString(reader.ReadBytes(num4));
                    try
                    {
                        num = Convert.ToUInt32(s.Trim());
                    }
                    catch
                    {
                    }
                }
                else
                {
                    reader.BaseStream.Seek(num4, SeekOrigin.Current);
                }
            }
            else
            {
                // Implicit mode uses a 32-bit length: lengths 2 and 4 are read as numbers, and any
                // other length is skipped and yields 0.
                int num5 = (int)ReadUInt32Value(reader, group, bigEndian);
                if (num5 == 2)
                {
                    num = ReadUInt16Value(reader, group, bigEndian);
                }
                else if (num5 == 4)
                {
                    num = ReadUInt32Value(reader, group, bigEndian);
                }
                else
                {
                    reader.BaseStream.Seek(num5, SeekOrigin.Current);
                }
            }
            return num;
        }

        private static void SkipElement(BinaryReader reader, int group, int element, bool bigEndian, bool explicitVr)
        {
            // Items in group 0xFFFE carry only a 32-bit length; positive lengths are skipped,
            // otherwise only the length itself is consumed.
            if (group == 0xFFFE)
            {
                int num = (int)ReadUInt32Value(reader, group, bigEndian);
                if (num > 0)
                {
                    reader.BaseStream.Seek(num, SeekOrigin.Current);
                    return;
                }
            }
            else if (explicitVr)
            {
                int num2 = reader.ReadByte();
                int num3 = reader.ReadByte();
                // These six code pairs use two reserved bytes and a 32-bit length instead of a
                // 16-bit one.
                if ((num2 == 79 && num3 == 66) || (num2 == 79 && num3 == 87) || (num2 == 79 && num3 == 70) || (num2 == 83 && num3 == 81) || (num2 == 85 && num3 == 84) || (num2 == 85 && num3 == 78))
                {
                    ReadUInt16Value(reader, group, false);
                    int num4 = (int)ReadUInt32Value(reader, group, bigEndian);
                    // For this code pair with a nonzero length the content is not skipped. The
                    // first item header (65534, the 0xFFFE marker, then 57344) and its length are
                    // consumed, so the main loop goes on to parse the nested elements; mismatched
                    // markers are only logged.
                    if (num2 == 83 && num3 == 81 && num4 != 0)
                    {
                        if (ReadUInt16Value(reader, group, bigEndian) != 65534)
                        {
                            CoreHelpers.Log(AppResources.Strings.dZ());
                        }
                        if (ReadUInt16Value(reader, group, bigEndian) != 57344)
                        {
                            CoreHelpers.Log(AppResources.Strings.dZ());
                        }
                        ReadUInt32Value(reader, group, bigEndian);
                    }
                    else if (element != 0)
                    {
                        reader.BaseStream.Seek(num4, SeekOrigin.Current);
                    }
                }
                else
                {
                    // All other code pairs carry a 16-bit length, which is skipped.
                    int num5 = ReadUInt16Value(reader, group, bigEndian);
                    reader.BaseStream.Seek(num5, SeekOrigin.Current);
                }
            }
            else
            {
                int num6 = (int)ReadUInt32Value(reader, group, bigEndian);
                // A length of -1 is treated as 0, so the element's contents are read as ordinary
                // elements next.
                if (num6 == -1)
                {
                    num6 = 0;
                }
                reader.BaseStream.Seek(num6, SeekOrigin.Current);
            }
        }
    }
}
