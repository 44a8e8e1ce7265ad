/*
 * Decodes a variable-width LZW stream with a 17-byte header of two 64-bit sizes and a method byte:
 * method 1 is stored, methods 2 and 3 use 7- or 8-bit literals, and any other value throws. Decode
 * reads codes LSB-first, rebuilds each string on a stack by following prefix links back to a
 * literal, and asks AdvanceEntry which dictionary slot to fill next. Decode resets the width and
 * code counters, but the entries and chains arrays stay on the instance between calls.
 */
using System;
using System.IO;
using App.Core;

namespace App.Dialogs;

public class LzwDecompressor
{
    /// <summary>
    /// A string is its prefix code's string plus SuffixByte; NextInChain links the entries that
    /// share one prefix.
    /// </summary>
    private class DictionaryEntry
    {
        public DictionaryEntry NextInChain;
        public ushort PrefixCode;
        public byte SuffixByte;
    }

    private int firstCode;
    private DictionaryEntry previousEntry;
    private DictionaryEntry nextEntry;
    private int codeWidth;
    private int nextCode;
    private int codeLimit;
    private bool advancePending;
    /// <summary>
    /// Indexed by code; codes below firstCode stand for themselves as bytes, so only slots from
    /// firstCode up are filled.
    /// </summary>
    private readonly DictionaryEntry[] entries = new DictionaryEntry[4096];
    /// <summary>
    /// chains[c] heads the list of entries whose prefix is c; a non-null head means some string
    /// still extends c, so AdvanceEntry will not recycle that slot.
    /// </summary>
    private readonly DictionaryEntry[] chains = new DictionaryEntry[4096];

    public LzwDecompressor()
    {
        for (var i = 0; i < entries.Length; i++) entries[i] = new DictionaryEntry();
    }

    public void Decode(byte[] data, int length, Stream output)
    {
        var curpos = 0;
        long uncompressedSize = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, curpos)); curpos += 8;
        long compressedSize = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, curpos)); curpos += 8;
        int algorithm = data[curpos++];

        // A second header value of zero or above 4 GiB returns without writing anything.
        if (compressedSize == 0 || compressedSize > 4L * 1024 * 1024 * 1024)
            return;

        if (algorithm == 1)
        {
            //uncompressed
            output.Write(data, curpos, length - curpos);
            return;
        }

        var stack = new byte[4096];
        var stackPos = 0;
        int initialWidth;
        if (algorithm == 2)
            initialWidth = 7;
        else if (algorithm == 3)
            initialWidth = 8;
        else
            throw new Exception(AppResources.Strings.He() + algorithm.ToString());

        // Example for method 3: firstCode is 256, and codes start 9 bits wide and widen at 512.
        firstCode = 1 << initialWidth;
        nextCode = firstCode; // first dynamic code
        codeWidth = initialWidth + 1;
        codeLimit = 1 << codeWidth;
        // This first call only stages entries[firstCode] as nextEntry; the call after the first
        // code moves it to previousEntry, the slot the next decoded pair fills.
        advancePending = true;
        AdvanceEntry();

        advancePending = true;
        // The loop stops when the next code would pass eight times the first header value in bits,
        // or when the output reaches the second header value in bytes.
        var bitEnd = (int)(uncompressedSize * 8L);
        var bitPos = curpos * 8;
        var written = 0;
        uint code = ReadBits(data, bitPos, codeWidth);
        bitPos += codeWidth;
        output.WriteByte((byte)code);
        written++;
        AdvanceEntry();
        uint last = code;
        while (written < compressedSize && bitPos + codeWidth <= bitEnd)
        {
            uint fresh = ReadBits(data, bitPos, codeWidth);
            bitPos += codeWidth;

            uint x;
            // The code names the slot not yet filled, so its string is the previous string plus
            // that string's first byte: that byte is pushed first and the previous code is decoded
            // instead.
            if (previousEntry == entries[fresh])
            {
                stack[stackPos++] = (byte)last;
                x = code;
            }
            else
            {
                x = fresh;
            }

            // Walks prefix links from the newest byte back to the literal, so popping the stack
            // yields the bytes in forward order.
            while (x >= firstCode)
            {
                stack[stackPos++] = entries[x].SuffixByte;
                x = entries[x].PrefixCode;
            }

            stack[stackPos++] = (byte)x;
            last = x;

            advancePending = true;
            // The new entry is the previous code's string plus the first byte of the current one,
            // put at the head of that code's chain.
            previousEntry.PrefixCode = (ushort)code;
            previousEntry.SuffixByte = (byte)last;
            previousEntry.NextInChain = chains[code];
            chains[code] = previousEntry;
            AdvanceEntry();

            while (written < compressedSize && stackPos > 0)
            {
                output.WriteByte(stack[--stackPos]);
                written++;
            }

            code = fresh;
        }
    }

    private static int GetBit(int bit, byte[] data, int offset)
    {
        offset += bit >> 3;
        bit &= 7;
        return ((data[offset] & 1 << bit) != 0) ? 1 : 0;
    }

    private static int SetBit(int bit, byte[] data, int offset)
    {
        offset += bit >> 3;
        bit &= 7;
        int previous = data[offset] & (1 << bit);
        data[offset] |= (byte)(1 << bit);
        return previous != 0 ? 1 : 0;
    }

    /// <summary>
    /// Example: 9 bits at bit 4 of bytes 0xAB 0xCD take bits 4 to 7 of 0xAB (0xA) as the low bits
    /// and bits 0 to 4 of 0xCD (0x0D) above them, giving 0xDA = 218.
    /// </summary>
    private static uint ReadBits(byte[] data, int bitOffset, int count)
    {
        var value = new byte[4];
        for (var i = 0; i < count; i++)
            if (GetBit(bitOffset + i, data, 0) != 0)
                SetBit(i, value, 0);

        return CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(value, 0));
    }

    /// <summary>
    /// advancePending makes each requested advance run only once.
    /// </summary>
    private void AdvanceEntry()
    {
        if (!advancePending) return;
        advancePending = false;
        var top = nextCode;

        previousEntry = nextEntry;

        if (codeWidth < 12)
        {
            /* Next node comes from fresh table. */
            nextEntry = entries[top++];
            // Fresh slots are handed out in order; when top reaches codeLimit the width grows, for
            // example from 9 to 10 bits at 512, up to 12 bits.
            if (top == codeLimit)
            {
                codeWidth++;
                codeLimit = 1 << codeWidth;
            }
        }
        else
        {
            /* Next node recycles old nodes. */
            do
            {
                if (++top == codeLimit) top = firstCode; /* Wraparound */
            } while (chains[top] != null);

            // At 12 bits the scan above moves forward, wrapping from codeLimit back to firstCode,
            // to a slot that no entry uses as a prefix.
            nextEntry = entries[top];

            // The reused entry is unlinked from the chain of its old prefix before it is
            // overwritten.
            var ptr = chains[nextEntry.PrefixCode];
            if (ptr == null || ptr == nextEntry)
            {
                chains[nextEntry.PrefixCode] = nextEntry.NextInChain;
            }
            else
            {
                while (ptr != null && ptr.NextInChain != nextEntry)
                    ptr = ptr.NextInChain;

                if (ptr != null) ptr.NextInChain = nextEntry.NextInChain;
            }
        }

        nextCode = top;
    }
}
