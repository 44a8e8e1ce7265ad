using System;
namespace App.Core;

/// <summary>
/// Inbound packet
/// </summary>
internal struct ResponseReader
{
    /// <summary>
    /// Data
    /// </summary>
    private readonly byte[] data;

    /// <summary>
    /// Position
    /// </summary>
    private int position;

    /// <summary>
    /// Initialize an inbound packet
    /// </summary>
    public ResponseReader(byte[] data)
    {
        // As a struct, each copy of the reader advances its own position.
        this.data = data;
        position = 0;
    }

    /// <summary>
    /// Read a single byte
    /// </summary>
    /// <returns>Byte</returns>
    public byte ReadByte()
    {
        // The only bounds check is the array's own, so reading past the end throws
        // IndexOutOfRangeException.
        return data[position++];
    }

    /// <summary>
    /// Read a single UInt16
    /// </summary>
    /// <returns>UInt16</returns>
    public ushort ReadUInt16()
    {
        var value = (ushort)(data[position] | (data[position + 1] << 8));
        position += 2;
        return value;
    }

    /// <summary>
    /// Read a single UInt
    /// </summary>
    /// <returns>UInt</returns>
    public uint ReadUInt32()
    {
        // Shifting byte 3 left by 24 can set the int's sign bit; the cast to uint gives back the
        // unsigned value.
        int value = data[position] | (data[position + 1] << 8) | (data[position + 2] << 16) | (data[position + 3] << 24);
        position += 4;
        return (uint)value;
    }

    /// <summary>
    /// Read a single ULong
    /// </summary>
    /// <returns>ULong</returns>
    public ulong ReadUInt64()
    {
        ulong low = ReadUInt32();
        ulong high = ReadUInt32();
        // The low word comes before the high word, matching RequestWriter.Write3.
        return low | (high << 32);
    }

    /// <summary>
    /// Read a single signed int
    /// </summary>
    /// <returns>Int</returns>
    public int ReadInt32()
    {
        return (int)ReadUInt32();
    }

    /// <summary>
    /// Read a single long
    /// </summary>
    /// <returns>Long</returns>
    public long ReadInt64()
    {
        return (long)ReadUInt64();
    }

    /// <summary>
    /// Read a string
    /// </summary>
    /// <returns>String</returns>
    public string ReadString()
    {
        int length = ReadUInt16();
        // The length is a byte count; a length of zero gives an empty string.
        string value = System.Text.Encoding.UTF8.GetString(data, position, length);
        position += length;
        return value;
    }

    /// <summary>
    /// Read an exact amount of bytes
    /// </summary>
    /// <param name="destination">Destination buffer</param>
    /// <param name="index">Destination index</param>
    /// <param name="count">Count</param>
    public void ReadBytes(byte[] destination, int index, int count)
    {
        Array.Copy(data, position, destination, index, count);
        position += count;
    }

    /// <summary>
    /// Retrieve the remaining data
    /// </summary>
    /// <returns>Remaining data</returns>
    public byte[] ReadRemaining()
    {
        // Returns an empty array once everything has been read, and leaves the reader at the end.
        var remaining = new byte[data.Length - position];
        Array.Copy(data, position, remaining, 0, remaining.Length);
        position = data.Length;
        return remaining;
    }
}
