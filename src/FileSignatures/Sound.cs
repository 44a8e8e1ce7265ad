/*
 * Two FormatHandler subclasses handle chunked media files. Each registers signatures in its
 * constructor, picks one in Detect from the header buffer and reports properties through
 * InfoReport in Read2. RedChunkHandler walks a list of length-prefixed atoms whose tags must
 * appear in movTags; it parses the fixed layout of the atom tagged QL and seeks over the rest.
 * RiffMediaHandler tells RIFF subtypes apart by the four-character form type at byte 8. For three
 * of them it searches the first 1024 bytes for chunk tags and decodes the fields that follow. Both
 * use the static FormatHandler.SharedBuffer, so each Read2 overwrites what the previous reader
 * left there.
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
    public class RedChunkHandler : FormatHandler
    {
        /// <summary>
        /// Tags accepted while walking atoms; an atom whose four-character type is not listed here
        /// stops the walk. QL is the only tag whose body is parsed.
        /// </summary>
        private static string[] movTags = { AppResources.Strings.QL(), AppResources.Strings.Ql(), AppResources.Strings.QM(), AppResources.Strings.Qm(), AppResources.Strings.QN(), AppResources.Strings.Qn(),
                                     AppResources.Strings.QO(), AppResources.Strings.Qo(), AppResources.Strings.QP(), AppResources.Strings.Qp(), AppResources.Strings.QQ(), AppResources.Strings.QQ(), AppResources.Strings.QQ()
                                   };
        public RedChunkHandler()
        {
            Signatures().Add(new FormatSignature(this, FormatType.Video, true, AppResources.Strings.kc(), AppResources.Strings.Qq()));
        }
        public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
        {
            FormatSignature r = null;
            // Besides 'RED' at bytes 4–6, byte 7 must be '1' or '3' and bytes 0 and 1 must be
            // zero; bytes 2 and 3 are not checked.
            if (bytes[4] == 'R' && bytes[5] == 'E' && bytes[6] == 'D')     // sync sequence
            {
                if (bytes[7] == '1' || bytes[7] == '3')
                {
                    if (bytes[0] == 0 && bytes[1] == 0)
                    {
                        r = Signatures()[0];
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
            long vidLength = 0;
            int width = 0, height = 0;
            string title = AppResources.Strings.l();

            // quick is passed as true, so at most five recognised atoms are walked.
            ReadChunks(stream, ref vidLength, ref width, ref height, info, ref title, true);
        }

        // walks the chunk list and reports the values of the header chunk
        public void ReadChunks(Stream stream, ref long totalLength, ref int pictureWidth, ref int pictureHeight,
            InfoReport propertyList, ref string title, bool quick)
        {
            // totalLength sums the declared sizes of every recognised atom, including those that
            // are only skipped.
            totalLength = 0;

            int validChunksScanned = 0;
            do
            {
                if (stream.Position >= stream.Length) break;
                stream.ReadExactly(FormatHandler.SharedBuffer, 0, 8);
                int ptr = 0;
                // The atom header puts the 32-bit size first and the four-character type second.
                uint atomLength = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, ptr));
                ptr += 4;
                // nextptr starts as the full atom size and is reduced to the number of bytes still
                // to skip after the header and any body read.
                long nextptr = atomLength;
                String atomType = Encoding.ASCII.GetString(FormatHandler.SharedBuffer, ptr, 4);
                ptr += 4;

                bool recognized = false;
                foreach (string tag in movTags)
                {
                    if (atomType == tag)
                    {
                        recognized = true;
                        break;
                    }
                }
                if (!recognized) break;

                totalLength += nextptr;
                if (atomType == AppResources.Strings.QL())
                {
                    // The QL atom is parsed only when it is larger than its 8-byte header and
                    // under 4096 bytes; otherwise it is skipped like any other atom.
                    if (atomLength < 4096 && atomLength > 8)
                    {
                        if (stream.Position >= stream.Length) break;
                        // The body lands at SharedBuffer offset 8, right after the header already
                        // there, so the fixed offsets below count from the atom's first byte.
                        // ReadExactly throws if the atom is cut short.
                        stream.ReadExactly(FormatHandler.SharedBuffer, 8, (int)atomLength - 8);
                        // The 16-bit fields are read at atom offsets 14, 54, 58, 62 and 64.
                        ushort timescale = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, 14));
                        ushort width = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, 54));
                        ushort height = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, 58));
                        ushort duration = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, 62));
                        ushort durationScale = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, 64));
                        // Length is duration divided by its scale; for example, 1200 / 24 gives
                        // 50. A zero scale gives Infinity or NaN under double division rather than
                        // an exception.
                        double length = (double)duration / (double)durationScale;
                        // Takes 32 bytes from offset 67. The report gets the text after only the
                        // first Replace, while title gets both replacements.
                        string t = Encoding.ASCII.GetString(FormatHandler.SharedBuffer, 67, 32);
                        t = t.Replace(AppResources.Strings.X(), AppResources.Strings.l());
                        title = t.Replace(AppResources.Strings.QR(), AppResources.Strings.l());

                        propertyList?.AddItem(Localization.Translate(AppResources.Strings.KV()), width.ToString());
                        propertyList?.AddItem(Localization.Translate(AppResources.Strings.Kv()), height.ToString());
                        propertyList?.AddItem(Localization.Translate(AppResources.Strings.pd()), length.ToString(AppResources.Strings.bW()));
                        propertyList?.AddItem(Localization.Translate(AppResources.Strings.kv()), timescale.ToString());
                        propertyList?.AddItem(AppResources.Strings.Qr(), t);
                        // After the body read, only the 8 header bytes are left in nextptr, which
                        // the next step cancels, so no seek follows.
                        nextptr -= atomLength - 8;
                    }
                }

                // Removes the header bytes already consumed; for example, a 200-byte atom that was
                // not parsed seeks 192 bytes. A declared size under 8 makes nextptr negative, so
                // no seek happens and the next header is read directly after this one.
                nextptr -= 8;
                if (nextptr > 0)
                    stream.Seek(nextptr, SeekOrigin.Current);
                // Counts recognised atoms. With quick, the loop condition fails once the count
                // reaches 5; without quick, the walk ends only at end of stream or at an unknown
                // tag.
                validChunksScanned++;
            } while (!quick || validChunksScanned <= 4);
        }
    }

    public class RiffMediaHandler : FormatHandler
    {
        public RiffMediaHandler()
        {
            // This order must match the indexes Detect returns: 0 and 4 are video, 1 and 3 audio,
            // and 2, 5 and 6 pictures.
            Signatures().Add(new FormatSignature(this, FormatType.Video, true, AppResources.Strings.kc(), AppResources.Strings.QS()));
            Signatures().Add(new FormatSignature(this, FormatType.Audio, true, AppResources.Strings.kJ(), AppResources.Strings.Qs()));
            Signatures().Add(new FormatSignature(this, FormatType.Pictures, true, AppResources.Strings.KU(), AppResources.Strings.QT()));
            Signatures().Add(new FormatSignature(this, FormatType.Audio, true, AppResources.Strings.kJ(), AppResources.Strings.Qt()));
            Signatures().Add(new FormatSignature(this, FormatType.Video, true, AppResources.Strings.kc(), AppResources.Strings.QU()));
            Signatures().Add(new FormatSignature(this, FormatType.Pictures, true, AppResources.Strings.KU(), AppResources.Strings.Qu()));
            Signatures().Add(new FormatSignature(this, FormatType.Pictures, true, AppResources.Strings.KU(), AppResources.Strings.QV()));
        }

        public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
        {
            FormatSignature r = null;
            if (bytes[0] == 'R' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == 'F')     // sync sequence
            {
                // The RIFF form type is the four ASCII bytes at 8–11, so the buffer must hold at
                // least 12 bytes. The size field at 4–7 is not examined here.
                String riffType = Encoding.ASCII.GetString(bytes, 8, 4);
                if (riffType == AppResources.Strings.Qv())			// .avi
                    r = Signatures()[0];
                else if (riffType == AppResources.Strings.QW() || riffType == AppResources.Strings.Qw())	// .wav
                    r = Signatures()[1];
                else if (riffType == AppResources.Strings.QX())		// .ani
                    r = Signatures()[2];
                else if (riffType == AppResources.Strings.Qt())
                {
                    r = Signatures()[3];
                }
                else if (riffType == AppResources.Strings.QU())
                {
                    r = Signatures()[4];
                }
                else if (riffType == AppResources.Strings.Qu())
                {
                    r = Signatures()[5];
                }
                else if (riffType.Substring(0, 3) == AppResources.Strings.QV() || riffType == AppResources.Strings.Qx())
                {
                    r = Signatures()[6];
                }
            }
            return r;
        }

        public override void Read2(Stream stream, ref Image image, ref string name, ref Variant variant,
            InfoReport info, bool quick)
        {
            // variant is assigned only in the three branches below; for the other four form types,
            // Read2 sets image to null and leaves variant and info untouched.
            image = null;
            // Everything below is parsed from the next 1024 bytes of the stream; ReadExactly
            // throws on a shorter file.
            stream.ReadExactly(FormatHandler.SharedBuffer, 0, 1024);
            uint linkedLenth = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, 4));
            string riffType = Encoding.ASCII.GetString(FormatHandler.SharedBuffer, 8, 4);
            int iBuf;
            if (riffType == AppResources.Strings.Qv())
            {
                // avi
                variant = Variant.OneAlt;
                // Locates tag QY in those 1024 bytes. A position above 0 starts the parse, and the
                // four tag bytes are skipped first.
                iBuf = CoreHelpers.FindAsciiBytes(FormatHandler.SharedBuffer, AppResources.Strings.QY(), 0, 1024);
                if (iBuf > 0)
                {
                    iBuf = iBuf + 4;
                    // Eleven consecutive 32-bit words follow, each passed through the
                    // little-endian helper. Only frame time, total frames, width and height reach
                    // the report.
                    uint aviSize = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 4;
                    uint usecPerFrame = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 4;
                    uint dwMaxBytesPerSec = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 4;
                    uint dwPaddingGranularity = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 4;
                    uint dwFlags = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 4;
                    uint dwTotalFrames = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 4;
                    uint dwInitialFrames = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 4;
                    uint streams = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 4;
                    uint suggestedBufferSize = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 4;
                    uint imageWidth = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 4;
                    uint imageHeight = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 4;
                    info?.AddItem(Localization.Translate(AppResources.Strings.KV()), imageWidth.ToString());
                    info?.AddItem(Localization.Translate(AppResources.Strings.Kv()), imageHeight.ToString());
                    // Converts microseconds per frame into frames per second: 40,000 µs gives 0.04
                    // s and then 25. A zero frame time leaves 0.
                    double lengthSec = usecPerFrame / 1000000.0;
                    if (lengthSec > 0)
                    {
                        lengthSec = 1.0 / lengthSec;
                    }
                    info?.AddItem(Localization.Translate(AppResources.Strings.pd()), lengthSec.ToString(AppResources.Strings.bW()));
                    int ltkSec = 0;
                    if (lengthSec > 0)
                    {
                        // Total seconds are frames divided by frames per second, truncated; 1,500
                        // frames at 25 give 60.
                        ltkSec = (int)((double)dwTotalFrames / lengthSec);
                    }
                    // Builds the duration right to left with the CB format and r as separator. For
                    // 3,725 s: 3725 % 60 = 5 seconds, 62 % 60 = 2 minutes, then 1 hour. The hours
                    // part is not wrapped.
                    string ltkStr = (ltkSec % 60).ToString(AppResources.Strings.CB());
                    ltkSec = ltkSec / 60;
                    ltkStr = (ltkSec % 60).ToString(AppResources.Strings.CB()) + AppResources.Strings.r() + ltkStr;
                    ltkSec = ltkSec / 60;
                    ltkStr = ltkSec.ToString(AppResources.Strings.CB()) + AppResources.Strings.r() + ltkStr;
                    info?.AddItem(Localization.Translate(AppResources.Strings.kF()), ltkStr);
                }
            }
            else if (riffType == AppResources.Strings.QW() || riffType == AppResources.Strings.Qw())
            {
                // wav
                variant = Variant.One;
                // After tag Qy and its 32-bit size come a 16-bit format tag and channel count, a
                // 32-bit sample rate and byte rate, and a 16-bit block align and bits per sample.
                // Only channels, rate and bits are reported.
                iBuf =
                  CoreHelpers.FindAsciiBytes(FormatHandler.SharedBuffer, AppResources.Strings.Qy(), 0, 1024);
                if (iBuf > 0)
                {
                    iBuf = iBuf + 4;
                    uint fmtChunkSize = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 4;
                    ushort formatTag = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 2;
                    ushort channels = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 2;
                    uint samplesPerSec = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 4;
                    uint avgBytesPerSec = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 4;
                    ushort blockAlign = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 2;
                    ushort bitsPerSample = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 2;
                    info?.AddItem(Localization.Translate(AppResources.Strings.kV()), channels.ToString());
                    info?.AddItem(Localization.Translate(AppResources.Strings.kv()), samplesPerSec.ToString());
                    info?.AddItem(Localization.Translate(AppResources.Strings.QZ()), bitsPerSample.ToString());
                }
            }
            else if (riffType == AppResources.Strings.QX())
            {
                // ani
                variant = Variant.OneAlt;
                // Each of the three tag searches is independent and rescans the same buffer, so a
                // missing tag skips only its own block.
                iBuf =
                  CoreHelpers.FindAsciiBytes(FormatHandler.SharedBuffer, AppResources.Strings.Qz(), 0, 1024);
                if (iBuf > 0)
                {
                    iBuf = iBuf + 4;
                    uint headerSize = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 4;
                    // The text is reported only if its stated size is 1–255 bytes and it ends
                    // inside SharedBuffer; a size of 300, for example, is ignored.
                    if (headerSize > 0 && headerSize < 256 && iBuf + headerSize < FormatHandler.SharedBuffer.Length)
                    {
                        info?.AddItem(AppResources.Strings.Fz(), Encoding.ASCII.GetString(FormatHandler.SharedBuffer, iBuf, (int)headerSize).Replace(AppResources.Strings.X(), AppResources.Strings.l()));
                    }
                }
                // Same rule as the block above, applied to the text after tag qA.
                iBuf = CoreHelpers.FindAsciiBytes(FormatHandler.SharedBuffer, AppResources.Strings.qA(), 0, 1024);
                if (iBuf > 0)
                {
                    iBuf = iBuf + 4;
                    uint iconSize = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 4;
                    if (iconSize > 0 && iconSize < 256 && iBuf + iconSize < FormatHandler.SharedBuffer.Length)
                    {
                        info?.AddItem(AppResources.Strings.Pd(), Encoding.ASCII.GetString(FormatHandler.SharedBuffer, iBuf, (int)iconSize).Replace(AppResources.Strings.X(), AppResources.Strings.l()));
                    }
                }
                // Nine 32-bit words follow tag qa. Width, height and the word read as frameRate
                // are reported directly.
                iBuf = CoreHelpers.FindAsciiBytes(FormatHandler.SharedBuffer, AppResources.Strings.qa(), 0, 1024);
                if (iBuf > 0)
                {
                    iBuf = iBuf + 4;
                    uint headerSize = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 4;
                    uint iconAmount = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 4;
                    uint seqAmount = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 4;
                    uint iconWidth = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 4;
                    uint iconHeight = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 4;
                    uint frameRate = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 4;
                    uint bitPerPixel = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 4;
                    uint animationLength = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 4;
                    uint attributes = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, iBuf));
                    iBuf = iBuf + 4;
                    info?.AddItem(Localization.Translate(AppResources.Strings.KV()), iconWidth.ToString());
                    info?.AddItem(Localization.Translate(AppResources.Strings.Kv()), iconHeight.ToString());
                    info?.AddItem(Localization.Translate(AppResources.Strings.Qg()), frameRate.ToString());
                    // The pd value is 60 divided by animationLength, so 10 gives 6.0; a zero stays
                    // 0.
                    double lengthSec = animationLength;
                    if (lengthSec > 0)
                    {
                        lengthSec = 60.0 / lengthSec;
                    }
                    info?.AddItem(Localization.Translate(AppResources.Strings.pd()), lengthSec.ToString(AppResources.Strings.bW()));
                    // The kF value is iconAmount divided by that figure, with qB appended: 12 /
                    // 6.0 gives 2. When the first figure is 0, that 0 is shown.
                    if (lengthSec > 0)
                    {
                        lengthSec = (double)iconAmount / lengthSec;
                    }
                    info?.AddItem(Localization.Translate(AppResources.Strings.kF()), lengthSec.ToString(AppResources.Strings.bV()) + AppResources.Strings.qB());
                }
            }
        }
    }

}
