/*
 * Identifies several document kinds that share one six-byte leading signature by reading the
 * container's directory from the disk volume and matching the stored entry names against resource
 * strings. Detect checks the leading bytes, then DetectFromDirectory reads the header, follows a
 * chain of 4-byte block links and collects entry names. The first rule in a fixed priority order
 * that matches picks one of the eighteen signatures registered by the constructor. Detection uses
 * SharedBuffer, so its contents are overwritten on each call, and without a volume the first
 * signature is returned unexamined.
 */
using ObriRa.Formats;
using App.Core;
using Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FileFormats
{
    public class OfficeDocumentSignature : FormatHandler
    {
        public OfficeDocumentSignature()
        {
            // Order matters: DetectFromDirectory returns these by index 0 through 17, so inserting
            // or reordering entries changes which kind each rule reports.
            base.Signatures().Add(new FormatSignature(this, FormatType.Documents, true, AppResources.Strings.lx(), AppResources.Strings.lY()));
            base.Signatures().Add(new FormatSignature(this, FormatType.Documents, true, AppResources.Strings.ly(), AppResources.Strings.lZ()));
            base.Signatures().Add(new FormatSignature(this, FormatType.Documents, true, AppResources.Strings.lz(), AppResources.Strings.MA()));
            base.Signatures().Add(new FormatSignature(this, FormatType.Documents, true, AppResources.Strings.lc(), AppResources.Strings.Ma()));
            base.Signatures().Add(new FormatSignature(this, FormatType.Documents, true, AppResources.Strings.lc(), AppResources.Strings.MB()));
            base.Signatures().Add(new FormatSignature(this, FormatType.Documents, true, AppResources.Strings.lz(), AppResources.Strings.Mb()));
            base.Signatures().Add(new FormatSignature(this, FormatType.Documents, true, AppResources.Strings.lz(), AppResources.Strings.MC()));
            base.Signatures().Add(new FormatSignature(this, FormatType.Documents, true, AppResources.Strings.Mc(), AppResources.Strings.MD()));
            base.Signatures().Add(new FormatSignature(this, FormatType.Documents, true, AppResources.Strings.Md(), AppResources.Strings.ME()));
            base.Signatures().Add(new FormatSignature(this, FormatType.Documents, true, AppResources.Strings.Md(), AppResources.Strings.Me()));
            base.Signatures().Add(new FormatSignature(this, FormatType.Documents, true, AppResources.Strings.Md(), AppResources.Strings.MF()));
            base.Signatures().Add(new FormatSignature(this, FormatType.Documents, true, AppResources.Strings.Mc(), AppResources.Strings.Mf()));
            base.Signatures().Add(new FormatSignature(this, FormatType.Documents, true, AppResources.Strings.Mc(), AppResources.Strings.MG()));
            base.Signatures().Add(new FormatSignature(this, FormatType.Documents, true, AppResources.Strings.Md(), AppResources.Strings.Mg()));
            base.Signatures().Add(new FormatSignature(this, FormatType.Documents, true, AppResources.Strings.lc(), AppResources.Strings.MH()));
            base.Signatures().Add(new FormatSignature(this, FormatType.Documents, true, AppResources.Strings.Mc(), AppResources.Strings.Mh()));
            base.Signatures().Add(new FormatSignature(this, FormatType.Documents, true, AppResources.Strings.lc(), AppResources.Strings.MI()));
            base.Signatures().Add(new FormatSignature(this, FormatType.Other, true, AppResources.Strings.lc(), AppResources.Strings.Mi()));
        }

        public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
        {
            FormatSignature result = null;
            // At least six bytes must be present, and all six must match before the directory is
            // consulted.
            if (bytes[0] == 208 && bytes[1] == 207 && bytes[2] == 17 && bytes[3] == 224 && bytes[4] == 161 && bytes[5] == 177)
            {
                // Any exception from the directory walk, such as a failed read, is logged with the
                // first signature's Extra03 value and the offset, and detection then returns null.
                if (volume != null)
                {
                    try
                    {
                        result = DetectFromDirectory(offset, volume);
                    }
                    catch (Exception ex)
                    {
                        CoreHelpers.Log(AppResources.Strings.MJ() + base.Signatures()[0].Extra03() + AppResources.Strings.m() + offset.ToString() + AppResources.Strings.aA() + ex.Message);
                    }
                }
                else
                {
                    // Without a volume no directory can be read, so the first signature is
                    // assumed.
                    result = base.Signatures()[0];
                }
            }
            return result;
        }

        public override void Read2(Stream stream, ref System.Drawing.Image image, ref string text, ref Variant variant, InfoReport report, bool flag)
        {
            image = null;
            variant = Variant.Text2;
            // At most the first 65535 bytes are scanned for printable strings; shorter streams are
            // scanned whole.
            text = CoreHelpers.ReadPrintableStrings(stream, (stream.Length > 65535) ? 65535 : ((int)stream.Length));
        }

        private FormatSignature DetectFromDirectory(long offset, DiskVolume volume)
        {
            FormatSignature result = null;
            List<string> list = new List<string>();
            // Reads the 512-byte header at the candidate offset into SharedBuffer; later entry
            // reads overwrite it, so every header field needed later is copied to locals first.
            volume.SeekTo(offset);
            int num = 0;
            volume.ReadBytes(SharedBuffer, 0, 512);
            num += 24;
            CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, num));
            num += 2;
            CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, num));
            num += 2;
            CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, num));
            num += 2;
            // The 16-bit value at offset 30 is the block-size shift: num4 = 1 << num3, so 9 gives
            // 512 and 12 gives 4096.
            ushort num3 = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, num));
            num += 2;
            CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, num));
            uint num4 = (uint)(1 << (int)num3);
            num += 2;
            num += 2;
            num += 4;
            num += 4;
            // Only shifts 9 and 12 are accepted; any other value returns null.
            switch (num3)
            {
                case 9:
                case 12:
                    {
                        // num7 comes from offset 44, num8 (the first directory block) from offset
                        // 48, and num9 from offset 72.
                        uint num7 = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, num));
                        num += 4;
                        uint num8 = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, num));
                        num += 4;
                        CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, num));
                        num += 4;
                        CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, num));
                        num += 4;
                        CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, num));
                        num += 4;
                        CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, num));
                        num += 4;
                        CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, num));
                        num += 4;
                        uint num9 = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, num));
                        num += 4;
                        // Either count above 1024 ends detection with null before any further
                        // reads.
                        if (num7 > 1024)
                        {
                            return result;
                        }
                        if (num9 > 1024)
                        {
                            return result;
                        }
                        int num10 = 0;
                        uint num11 = 0u;
                        // With num7 zero the link table is taken from the header itself: 109
                        // four-byte links starting at offset 76 end exactly at byte 512 (76 + 109
                        // * 4). Otherwise links sit in a separate block located from the value at
                        // offset 76, and num10 counts the links in num7 blocks, e.g. num3 9 and
                        // num7 1 give 512 / 4 = 128.
                        if (num7 == 0)
                        {
                            num11 = (uint)num;
                            num10 = 109;
                        }
                        else
                        {
                            num11 = (CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, num)) << (int)num3) + num4;
                            num10 = (int)((num7 << (int)num3) / 4u);
                        }
                        // Caps the link count. With num3 9, any num7 above 511 exceeds it ((512 <<
                        // 9) / 4 = 65536), and with num3 12, any num7 above 63 does.
                        if (num10 > 65535)
                        {
                            return result;
                        }
                        // limit is the furthest relative offset allowed: one block plus num10
                        // blocks, e.g. 512 + (128 << 9) = 66048 for num3 9 and num7 1. With num7
                        // zero it equals one block size.
                        long limit = num4 + ((num7 << (int)num3) / 4 << (int)num3);
                        bool stop = false;
                        // Walks the chain of directory blocks for at most num10 iterations,
                        // stopping when the link leaves 0..num10-1 or equals uint.MaxValue - 1.
                        for (int i = 0; num8 < num10 && i < num10; i++)
                        {
                            if (num8 == uint.MaxValue - 1)
                            {
                                break;
                            }
                            // Block n starts one block past the header, at num4 + (n << num3);
                            // with num3 9, block 2 is at 1536.
                            uint entryOffset = num4 + (num8 << (int)num3);
                            // Each block holds num4 / 128 entries of 128 bytes: 4 for 512-byte
                            // blocks and 32 for 4096-byte blocks.
                            for (uint num12 = 0u; num12 < num4 / 128; num12++)
                            {
                                // Going past limit sets stop, so the outer loop ends too, not just
                                // this block.
                                if (entryOffset > limit)
                                {
                                    stop = true;
                                    break;
                                }
                                volume.SeekTo(offset + entryOffset);
                                volume.ReadBytes(SharedBuffer, 0, 128);
                                num = 0;
                                // The first 64 bytes are a UTF-16 name of at most 32 characters,
                                // followed by a 16-bit byte length.
                                string text = Encoding.Unicode.GetString(SharedBuffer, num, 64);
                                num += 64;
                                ushort num13 = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, num));
                                num += 2;
                                // Converts the byte length to characters minus the terminator,
                                // e.g. 12 becomes 5. A length of 0 wraps to 65535, which exceeds
                                // 2048 and ends the whole walk.
                                num13 = (ushort)(num13 / 2 - 1);
                                if (num13 > 2048)
                                {
                                    stop = true;
                                    break;
                                }
                                // Names from 32 up to 2048 characters are passed over without
                                // being collected.
                                if (num13 < 32)
                                {
                                    text = text.Substring(0, num13);
                                    // A zero byte at offset 66 ends this block and moves on to the
                                    // next link; otherwise the remaining fields are read past and
                                    // the name is kept.
                                    if (SharedBuffer[num++] == 0)
                                    {
                                        break;
                                    }
                                    _ = SharedBuffer[num++];
                                    CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, num));
                                    num += 4;
                                    CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, num));
                                    num += 4;
                                    CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, num));
                                    num += 4;
                                    num += 16;
                                    list.Add(text);
                                }
                                entryOffset += 128u;
                            }
                            if (stop)
                            {
                                break;
                            }
                            // The next link sits at num11 + num8 * 4 relative to the offset and is
                            // reread from the volume because SharedBuffer now holds entry data;
                            // e.g. num11 76 and num8 3 give 88.
                            int num14 = (int)num8 * 4 + (int)num11;
                            if (num14 > limit)
                            {
                                break;
                            }
                            volume.SeekTo(offset + num14);
                            volume.ReadBytes(SharedBuffer, 0, 4);
                            num8 = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 0));
                        }
                        // The rules below are tried in this fixed order and the first match wins,
                        // so a directory matching several rules gets the earliest one. Contains on
                        // the list needs an exact name, while Find with name.Contains accepts any
                        // name that holds the resource text.
                        if (list.Contains(AppResources.Strings.Mj()))
                        {
                            return base.Signatures()[0];
                        }
                        if (list.Contains(AppResources.Strings.MK()))
                        {
                            return base.Signatures()[1];
                        }
                        if (list.Find((string name) => name.Contains(AppResources.Strings.aaR())) != null)
                        {
                            return base.Signatures()[2];
                        }
                        if (list.Find((string name) => name.Contains(AppResources.Strings.aar())) != null)
                        {
                            return base.Signatures()[3];
                        }
                        if (list.Find((string name) => name.Contains(AppResources.Strings.aaS())) != null)
                        {
                            return base.Signatures()[8];
                        }
                        if (list.Find((string name) => name.Contains(AppResources.Strings.aas())) != null)
                        {
                            return base.Signatures()[9];
                        }
                        if (list.Contains(AppResources.Strings.Mk()) || list.Contains(AppResources.Strings.ML()))
                        {
                            return base.Signatures()[5];
                        }
                        if (list.Contains(AppResources.Strings.Ml()))
                        {
                            return base.Signatures()[7];
                        }
                        if (list.Contains(AppResources.Strings.MM()))
                        {
                            return base.Signatures()[4];
                        }
                        if (list.Contains(AppResources.Strings.Mm()) && list.Contains(AppResources.Strings.MN()) && list.Find((string name) => name.Contains(AppResources.Strings.Lf())) != null)
                        {
                            return base.Signatures()[6];
                        }
                        if (list.Contains(AppResources.Strings.Mn()))
                        {
                            return base.Signatures()[10];
                        }
                        if (list.Contains(AppResources.Strings.MO()))
                        {
                            return base.Signatures()[11];
                        }
                        if (list.Contains(AppResources.Strings.Mo()))
                        {
                            return base.Signatures()[12];
                        }
                        if (list.Contains(AppResources.Strings.MP()) || list.Contains(AppResources.Strings.Mp()))
                        {
                            return base.Signatures()[13];
                        }
                        if (list.Contains(AppResources.Strings.MQ()) && list.Contains(AppResources.Strings.Mq()))
                        {
                            return base.Signatures()[13];
                        }
                        if (list.Contains(AppResources.Strings.MR()) && list.Contains(AppResources.Strings.Mr()) && list.Contains(AppResources.Strings.MS()))
                        {
                            return base.Signatures()[14];
                        }
                        if (list.Contains(AppResources.Strings.Ms()))
                        {
                            return base.Signatures()[15];
                        }
                        // Signature 16 depends on the second collected name, so the order of
                        // entries in the directory matters here.
                        if (list.Count > 1 && list[1] == AppResources.Strings.fm())
                        {
                            return base.Signatures()[16];
                        }
                        // Any other non-empty name list falls back to signature 17; an empty list
                        // leaves result null.
                        if (list.Count > 0)
                        {
                            return base.Signatures()[17];
                        }
                        break;
                    }
                default:
                    return result;
            }
            return result;
        }
    }
}
