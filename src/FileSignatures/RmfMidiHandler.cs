/*
 * Recognises files that start with the six-byte prefix tested in Detect and reports properties
 * from their chunk list. Detect looks only at the header buffer: it picks signature 0, then
 * searches the buffer for one chunk tag and may switch to signature 1 based on two fields after
 * it. Read2 walks the stream through ReadChunks. ReadChunks reads 8-byte chunk headers one after
 * another and skips each body, except for one chunk type whose name/value records it passes to the
 * InfoReport. Chunk headers go through the static FormatHandler.SharedBuffer, so its contents
 * change with every chunk read.
 */
using System;
using System.Text;
using System.IO;
using App.Core;
using ObriRa.Formats;
using Imaging;
using System.Drawing;

namespace FileSignatures
{
    public class RmfMidiHandler : FormatHandler
    {
        public RmfMidiHandler()
        {
            // Detect returns index 0 by default and index 1 only in the sub-case it tests, so it
            // relies on this Add order.
            Signatures().Add(new FormatSignature(this, FormatType.Video, true, AppResources.Strings.kc(), AppResources.Strings.qb()));
            Signatures().Add(new FormatSignature(this, FormatType.Video, true, AppResources.Strings.kc(), AppResources.Strings.qC()));
        }
        public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
        {
            FormatSignature r = null;
            if (bytes[0] == 0x2E && bytes[1] == 0x52 && bytes[2] == 0x4D && bytes[3] == 0x46 &&
                bytes[4] == 0x00 && bytes[5] == 0x00)
            {
                r = Signatures()[0];
                // Searches the whole header buffer for the qc tag; only a position above 0 is
                // examined further, and any other result keeps signature 0.
                int i = CoreHelpers.FindAsciiBytes(bytes, AppResources.Strings.qc(), 0, 0);
                // The upper bound keeps the reads below in range: after the skip they end at i +
                // 18, well inside the 32 bytes left.
                if (i > 0 && i < bytes.Length - 32)
                {
                    // Skips the four tag bytes and the four bytes after them to reach a 16-bit
                    // field.
                    i += 4 + 4;
                    ushort streamType = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(bytes, i));
                    i += 2;
                    if (streamType == 0)
                    {
                        uint lFormat = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(bytes, i));
                        i += 4;
                        uint nBlockAlign = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(bytes, i));
                        i += 4;
                        // The two 32-bit words are compared only when that field is 0. A
                        // difference selects signature 1; for example, values 4 and 2 switch to
                        // it, while 4 and 4 stay on signature 0.
                        if (nBlockAlign != lFormat)
                        {
                            r = Signatures()[1];
                        }
                    }
                }
            }
            return r;
        }

        public override void Read2(Stream stream, ref Image image, ref string name, ref Variant variant,
                           InfoReport info, bool quick)
        {
            image = null;
            variant = Variant.ZeroAlt;
            // ReadChunks fills vidLength, and only its InfoReport output matters to Read2.
            long vidLength = 0;
            ReadChunks(stream, ref vidLength, info);
        }


        public void ReadChunks(Stream stream, ref long totalLength, InfoReport propertyList)
        {
            totalLength = 0;
            // Only chunks whose tag is in this list are walked; the first unknown tag ends the
            // walk.
            string[] list = { AppResources.Strings.qD(), AppResources.Strings.qc(), AppResources.Strings.qd(), AppResources.Strings.qE(), AppResources.Strings.qe(), AppResources.Strings.qF(), AppResources.Strings.qf(), AppResources.Strings.qG(), AppResources.Strings.qg() };
            while (true)
            {
                if (stream.Position >= stream.Length) break;
                // Each chunk starts with an 8-byte header: four ASCII tag bytes, then a 32-bit
                // size. ReadExactly throws if fewer than eight bytes remain.
                stream.ReadExactly(FormatHandler.SharedBuffer, 0, 8);
                int ptr = 0;
                string type = Encoding.ASCII.GetString(FormatHandler.SharedBuffer, ptr, 4);
                ptr += 4;
                bool recognized = false;
                foreach (string s in list)
                {
                    if (type == s) recognized = true;
                }
                if (!recognized) break;
                uint lenth = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, ptr));
                ptr += 4;
                // The size includes the 8-byte header, which is why bodies are read or skipped as
                // size − 8.
                totalLength += lenth;
                if (type == AppResources.Strings.qd())
                {
                    // Only a qd chunk of 8 to 65,535 bytes is read into memory. Larger ones go to
                    // the seek below, and one under 8 bytes is neither read nor skipped.
                    if (lenth >= 8 && lenth < 64 * 1024)
                    {
                        byte[] buf = new byte[lenth - 8];
                        // After this read the stream sits at the next chunk header, so any later
                        // continue or exception in the parse can leave without seeking.
                        stream.ReadExactly(buf, 0, (int)lenth - 8);
                        ptr = CoreHelpers.FindAsciiBytes(buf, AppResources.Strings.qH(), 0, 0);
                        if (ptr > 0)
                        {
                            try
                            {
                                // Skips 24 bytes from the start of the qH match: four bytes of tag
                                // and twenty bytes of fields that are not read.
                                ptr += 4 + 4 + 4 + 4 + 4 + 4;
                                ushort cSuggestedBufferSize = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(buf, ptr));
                                // A nonzero 16-bit value here abandons this chunk's records and
                                // moves on to the next chunk.
                                if (cSuggestedBufferSize != 0)
                                    continue;
                                ptr += 2;
                                ushort streams = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(buf, ptr));
                                ptr += 2;
                                // Steps over one 6-byte entry per stream; with 2 streams, ptr
                                // moves 12 bytes.
                                for (int i = 0; i < streams; i++)
                                {
                                    ptr += 4 + 2;
                                }
                                int sizeFormat = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(buf, ptr));
                                ptr += 2;
                                // Steps over sizeFormat entries of 2 bytes each.
                                for (int i = 0; i < sizeFormat; i++)
                                {
                                    ptr += 2;
                                }
                                int valCount = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(buf, ptr));
                                ptr += 2;
                                string val;
                                val = AppResources.Strings.l();
                                // Each record starts with 4 skipped bytes and a 16-bit type. Only
                                // type 0 is decoded, as a one-byte name length, a Windows-1252
                                // name, a 32-bit value type, a 16-bit value length and the value
                                // bytes.
                                for (int i = 0; i < valCount; i++)
                                {
                                    ptr += 4;
                                    int bufferType = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(buf, ptr));
                                    if (bufferType == 0)
                                    {
                                        ptr += 2;
                                        int strl = buf[ptr++];
                                        string val1 = CoreHelpers.Windows1252Encoding.GetString(buf, ptr, strl);
                                        ptr += strl;
                                        uint valType = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(buf, ptr));
                                        ptr += 4;
                                        strl = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(buf, ptr));
                                        ptr += 2;
                                        // Value type 0 is shown as a decimal 32-bit number and
                                        // type 2 as Windows-1252 text. Any other type keeps val
                                        // from the previous record, or its initial string.
                                        if (valType == 0)
                                        {
                                            val = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(buf, ptr)).ToString();
                                        }
                                        else if (valType == 2)
                                        {
                                            // string
                                            val = CoreHelpers.Windows1252Encoding.GetString(buf, ptr, strl);
                                        }
                                        // ptr advances by the stated value length whatever the
                                        // value type, so the next record starts right after it.
                                        ptr += strl;
                                        propertyList?.AddItem(val1, val);
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                    else if (lenth > 8)
                    {
                        stream.Seek(lenth - 8, SeekOrigin.Current);
                    }
                }
                else if (lenth > 8)
                    stream.Seek(lenth - 8, SeekOrigin.Current);
            }
        }
    }

}
