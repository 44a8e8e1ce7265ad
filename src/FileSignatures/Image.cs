/*
 * Four FormatHandler subclasses recognise files from the first bytes of a header buffer and, where
 * they can, take a picture or its dimensions from the stream. Each constructor registers
 * FormatSignature entries in Signatures(). Detect returns one of those entries by index when its
 * byte test matches, or null when no test matches, so the order of the Add calls fixes which
 * signature each test reports. Read2 first resets image and variant. Two handlers stop there, the
 * 'FUJI' handler decodes an embedded picture through the static FormatHandler.SharedBuffer, and
 * the handler keyed on 0x59a66a95 hands the whole stream to BitmapDecoder.Decode.
 */
using System;
using System.Text;
using System.IO;
using App.Core;
using ObriRa.Formats;
using System.Drawing;
using Imaging;

namespace FileSignatures
{
    public class DualSignatureHandler : FormatHandler
    {
        public DualSignatureHandler()
        {
            // Detect returns index 0 for the first magic and index 1 for the second, so these two
            // Add calls must stay in this order.
            Signatures().Add(new FormatSignature(this, FormatType.Other, true, AppResources.Strings.KR(), AppResources.Strings.Qh()));
            Signatures().Add(new FormatSignature(this, FormatType.Other, true, AppResources.Strings.KR(), AppResources.Strings.QI()));
        }

        public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
        {
            FormatSignature r = null;
            // The four bytes are read without a length check, so the caller's buffer must hold at
            // least four bytes.
            if (bytes[0] == 33 && bytes[1] == 66 && bytes[2] == 68 && bytes[3] == 78)  // !BDN
            {
                r = Signatures()[0];
            }
            else if (bytes[0] == 0xCF && bytes[1] == 0xAD && bytes[2] == 0x12 && bytes[3] == 0xFE)
            {
                r = Signatures()[1];
            }
            return r;
        }

        public override void Read2(Stream stream, ref Image image, ref string name, ref Variant variant,
            InfoReport info, bool quick)
        {
            // Nothing is extracted for either signature; the outputs are only reset.
            image = null;
            variant = Variant.ZeroAlt;
        }
    }

    public class FujiRafHandler : FormatHandler
    {
        public FujiRafHandler()
        {
            Signatures().Add(new FormatSignature(this, FormatType.Pictures, true, AppResources.Strings.nG(), AppResources.Strings.Qi()));
        }
        public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
        {
            FormatSignature r = null;
            // Matches 'FUJI' at bytes 0–3, 'RAW ' at 12–15 and '0201' at 16–19. Bytes 4–11 are not
            // examined, and the buffer must be at least 20 bytes long.
            if (bytes[0] == 'F' && bytes[1] == 'U' && bytes[2] == 'J' && bytes[3] == 'I' &&
                bytes[12] == 'R' && bytes[13] == 'A' && bytes[14] == 'W' && bytes[15] == ' ' &&
                bytes[16] == '0' && bytes[17] == '2' && bytes[18] == '0' && bytes[19] == '1')
            {
                r = Signatures()[0];
            }
            return r;
        }


        public override void Read2(Stream stream, ref Image image, ref string name, ref Variant variant,
            InfoReport info, bool quick)
        {
            image = null;
            variant = Variant.ZeroAlt;

            // The next 128 bytes of the stream fill SharedBuffer, and the reads at 84 and 88 below
            // stay inside this block. ReadExactly throws if fewer than 128 bytes remain.
            stream.ReadExactly(FormatHandler.SharedBuffer, 0, 128);
            // When the first 16 bytes differ from the resource string, image stays null and
            // nothing more is read.
            if (!Encoding.ASCII.GetString(FormatHandler.SharedBuffer, 0, 16).Equals(AppResources.Strings.QJ()))
            {
                return;
            }

            // The offset and length of the embedded picture are 32-bit fields at bytes 84 and 88,
            // passed through the big-endian helper.
            uint offset = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, 84));
            uint length = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, 88));
            // Lengths of 5,242,880 bytes or more are refused before anything is allocated.
            if (length >= 5242880) return;
            // The offset counts from the beginning of the stream, not from the header position.
            stream.Seek(offset, SeekOrigin.Begin);
            byte[] data = new byte[length];
            stream.ReadExactly(data, 0, (int)length);
            using (MemoryStream mem = new MemoryStream())
            {
                mem.Write(data, 0, (int)length);
                mem.Seek(0, SeekOrigin.Begin);
                // If Bitmap can't decode the copied bytes, it throws, and the exception leaves
                // Read2 with image still null.
                image = new Bitmap(mem);
            }
        }
    }

    public class RarArchiveHandler : FormatHandler
    {
        public RarArchiveHandler()
        {
            Signatures().Add(new FormatSignature(this, FormatType.Other, true, AppResources.Strings.KR(), AppResources.Strings.Qj()));
        }
        public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
        {
            FormatSignature r = null;
            if (bytes[0] == 'R' && bytes[1] == 'a' && bytes[2] == 'r' && bytes[3] == '!' &&
                bytes[4] == 0x1A && bytes[5] == 7 && bytes[6] == 0)    // rar signature
            {
                r = Signatures()[0];
            }
            return r;
        }


        public override void Read2(Stream stream, ref Image image, ref string name, ref Variant variant,
            InfoReport info, bool quick)
        {
            image = null;
            variant = Variant.ZeroAlt;
        }
    }

    public class ImageDimensionsHandler : FormatHandler
    {
        public ImageDimensionsHandler()
        {
            Signatures().Add(new FormatSignature(this, FormatType.Pictures, true, AppResources.Strings.KU(), AppResources.Strings.QK()));
        }
        public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
        {
            FormatSignature r = null;
            if (bytes[0] == 0x59 && bytes[1] == 0xa6 && bytes[2] == 0x6a && bytes[3] == 0x95)  // Sun raster
            {
                int pos = 4;
                // Width, height and depth follow the magic as three consecutive 32-bit words at
                // bytes 4, 8 and 12, each passed through the big-endian helper.
                uint width = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(bytes, pos));
                pos += 4;
                uint height = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(bytes, pos));
                pos += 4;
                uint depth = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(bytes, pos));
                pos += 4;
                // Only plausible headers pass: width and height 1–19,999 and depth 1–32. For
                // example, 640×480×8 matches, while a zero height or a depth of 64 returns null.
                if (width > 0 && width < 20000 && height > 0 && height < 20000 && depth > 0 && depth < 33)
                {
                    r = Signatures()[0];
                }
            }
            return r;
        }

        public override void Read2(Stream stream, ref Image image, ref string name, ref Variant variant,
            InfoReport info, bool quick)
        {
            image = null;
            variant = Variant.ZeroAlt;
            // Decode expects the magic at the start of the stream, so the stream is rewound first.
            // Exceptions that Decode throws before it decodes pixels pass straight out of Read2.
            stream.Seek(0, SeekOrigin.Begin);
            image = BitmapDecoder.Decode(stream);
            // The reported sizes come from the decoded bitmap, not from the header words that
            // Detect checked.
            info?.AddItem(Localization.Translate(AppResources.Strings.KV()), image.Width.ToString());
            info?.AddItem(Localization.Translate(AppResources.Strings.Kv()), image.Height.ToString());
        }
    }
}
