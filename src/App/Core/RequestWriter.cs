using System;
using System.IO;
using System.Text;
namespace App.Core;

/// <summary>
/// An outbound packet
/// </summary>
internal sealed class RequestWriter
{
    /// <summary>
    /// All written data
    /// </summary>
    private readonly MemoryStream data = new MemoryStream();

    /// <summary>
    /// Write a single byte
    /// </summary>
    /// <param name="value">Byte</param>
    public void Write8(byte value)
    {
        data.WriteByte(value);
    }

    /// <summary>
    /// Write a single UInt16
    /// </summary>
    /// <param name="value">UInt16</param>
    public void Write2(ushort value)
    {
        // All values are little-endian, least significant byte first, which is the order
        // ResponseReader expects.
        data.WriteByte((byte)(value & 0xFF));
        data.WriteByte((byte)((value >> 8) & 0xFF));
    }

    /// <summary>
    /// Write a single UInt
    /// </summary>
    /// <param name="value">UInt</param>
    public void Write4(uint value)
    {
        data.WriteByte((byte)(value & 0xFF));
        data.WriteByte((byte)((value >> 8) & 0xFF));
        data.WriteByte((byte)((value >> 16) & 0xFF));
        data.WriteByte((byte)((value >> 24) & 0xFF));
    }

    /// <summary>
    /// Write a single ULong
    /// </summary>
    /// <param name="value">ULong</param>
    public void Write3(ulong value)
    {
        // The low 32 bits go first, so the whole 64-bit value is little-endian.
        Write4((uint)(value & 0xFFFFFFFF));
        Write4((uint)(value >> 32));
    }

    /// <summary>
    /// Write a single signed int
    /// </summary>
    /// <param name="value">integer</param>
    public void Write7(int value)
    {
        // Negative values keep their two's-complement bits; for example, -1 is written as FF FF FF
        // FF.
        Write4((uint)value);
    }

    /// <summary>
    /// Write a single long
    /// </summary>
    /// <param name="value">long</param>
    public void Write6(long value)
    {
        Write3((ulong)value);
    }

    /// <summary>
    /// Write a string
    /// </summary>
    /// <param name="value">string</param>
    public void Write5(string value)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);

        // The length prefix is a UInt16, so a string over 65535 UTF-8 bytes cannot be framed.
        if (bytes.Length > 65535)
        {
            throw new ArgumentException(AppResources.Strings.BO());
        }

        // The length counts bytes, not characters: "é" is written as 02 00 C3 A9.
        Write2((ushort)bytes.Length);

        data.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Convert to exact data array
    /// </summary>
    /// <returns>Data</returns>
    public byte[] ToArray()
    {
        return data.ToArray();
    }
}
