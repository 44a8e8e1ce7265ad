/*
 * Recognizes ZIP-based files and lists the names inside them. Detect first requires the four-byte
 * local-header signature at the start of the sample, then looks for ASCII markers in that sample.
 * If no marker is found, it walks the archive's headers on the volume and picks one of the
 * constructor's signatures from the collected names. Read2 walks the same headers from a stream to
 * build a text listing of up to 16 names. ScanZipHeaders does the walking for both, and it and its
 * helpers share FormatHandler.SharedBuffer, so each value must be taken out before the next read
 * overwrites it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using Imaging;
using App.Core;
using AppResources;

namespace FileSystems
{
    public class ZipFormatDetector : FormatHandler
    {
        /// <summary>
        /// Registers 21 signatures. Detect returns them by position (index 0 is the generic
        /// fallback, 1 to 20 the specific matches), so adding, removing or reordering a line here
        /// changes what every branch of Detect returns. Several entries share their first string
        /// and differ only in the second.
        /// </summary>
        public ZipFormatDetector()
        {
            this.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Other, true, Strings.KR(), Strings.vR()));
            this.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Documents, true, Strings.lx(), Strings.vr()));
            this.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Documents, true, Strings.ly(), Strings.vS()));
            this.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Documents, true, Strings.lz(), Strings.vs()));
            this.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Documents, true, Strings.lc(), Strings.vT()));
            this.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Documents, true, Strings.lc(), Strings.vt()));
            this.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Documents, true, Strings.Mc(), Strings.vU()));
            this.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Documents, true, Strings.lz(), Strings.vu()));
            this.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Documents, true, Strings.Md(), Strings.vV()));
            this.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Other, true, Strings.lc(), Strings.vv()));
            this.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Pictures, true, Strings.KU(), Strings.QV()));
            this.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Other, true, Strings.mC(), Strings.vW()));
            this.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Audio, true, Strings.Ks(), Strings.vw()));
            this.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Documents, true, Strings.lc(), Strings.vX()));
            this.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Documents, true, Strings.lc(), Strings.vx()));
            this.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Documents, true, Strings.Md(), Strings.vY()));
            this.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Documents, true, Strings.lc(), Strings.MH()));
            this.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Documents, true, Strings.Md(), Strings.vy()));
            this.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Documents, true, Strings.ly(), Strings.vZ()));
            this.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Other, true, Strings.Md(), Strings.vz()));
            this.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Other, true, Strings.mC(), Strings.WA()));
        }

        /// <summary>
        /// Returns null when the first four bytes are not 80, 75, 3, 4. Otherwise it never returns
        /// null, because any case without a specific match ends at signature 0. bytes must hold at
        /// least four elements or the indexing throws.
        /// </summary>
        public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
        {
            FormatSignature result = null;
            if (bytes[0] == 80 && bytes[1] == 75 && bytes[2] == 3 && bytes[3] == 4)
            {
                // The markers are searched only within this sample, and a hit counts only at a
                // position above zero. They are tried in this fixed order and the first one found
                // wins. Any marker hit takes priority over the volume scan.
                if (CoreHelpers.FindAsciiBytes(bytes, Strings.Wa(), 0, 0) > 0)
                {
                    result = this.Signatures()[5];
                }
                else if (CoreHelpers.FindAsciiBytes(bytes, Strings.WB(), 0, 0) > 0)
                {
                    result = this.Signatures()[6];
                }
                else if (CoreHelpers.FindAsciiBytes(bytes, Strings.Wb(), 0, 0) > 0)
                {
                    result = this.Signatures()[7];
                }
                else if (CoreHelpers.FindAsciiBytes(bytes, Strings.WC(), 0, 0) > 0)
                {
                    result = this.Signatures()[8];
                }
                else if (CoreHelpers.FindAsciiBytes(bytes, Strings.Wc(), 0, 0) > 0)
                {
                    result = this.Signatures()[10];
                }
                else if (CoreHelpers.FindAsciiBytes(bytes, Strings.WD(), 0, 0) > 0)
                {
                    result = this.Signatures()[13];
                }
                else if (volume != null)
                {
                    // Without a volume there is nothing to scan, so a sample with no marker falls
                    // straight to signature 0.
                    try
                    {
                        // Names are gathered from a header walk that starts at offset on the
                        // volume, capped at 64 entries. Central directory entries add names a
                        // second time, so repeated names count toward the cap.
                        List<string> list = new List<string>();
                        string output = Strings.l();
                        long scannedLength = 0L;
                        using (VolumeStream stream = new VolumeStream(volume, offset))
                        {
                            this.ScanZipHeaders(ref scannedLength, stream, ref output, false, list, 64);
                        }
                        // The tree below tests exact names with Contains and name fragments with
                        // AnyContains, and the first matching branch wins. If Wd is present but
                        // none of its inner names match, result stays null and ends as signature
                        // 0. The same happens when Wj and WK are present without Wk or WL.
                        if (list.Contains(Strings.Wd()))
                        {
                            if (list.Contains(Strings.WE()))
                            {
                                result = this.Signatures()[1];
                            }
                            else if (list.Contains(Strings.We()))
                            {
                                // Index 18 needs both We and WF. We alone gives index 2.
                                if (list.Contains(Strings.WF()))
                                {
                                    result = this.Signatures()[18];
                                }
                                else
                                {
                                    result = this.Signatures()[2];
                                }
                            }
                            else if (list.Contains(Strings.Wf()))
                            {
                                result = this.Signatures()[3];
                            }
                            else if (list.Contains(Strings.WG()))
                            {
                                result = this.Signatures()[4];
                            }
                            else if (list.Contains(Strings.Wg()))
                            {
                                result = this.Signatures()[14];
                            }
                            else if (list.Contains(Strings.WH()))
                            {
                                result = this.Signatures()[19];
                            }
                        }
                        else if (list.Contains(Strings.Wh()))
                        {
                            result = this.Signatures()[9];
                        }
                        else if (list.Contains(Strings.WI()))
                        {
                            result = this.Signatures()[11];
                        }
                        else if (list.Contains(Strings.Wi()) && this.AnyContains(list, Strings.WJ()))
                        {
                            // Reached only when the exact name Wi is present and some name
                            // contains the fragment WJ.
                            result = this.Signatures()[12];
                        }
                        else if (list.Contains(Strings.Wj()) && list.Contains(Strings.WK()))
                        {
                            if (list.Contains(Strings.Wk()))
                            {
                                result = this.Signatures()[15];
                            }
                            else if (list.Contains(Strings.WL()))
                            {
                                result = this.Signatures()[16];
                            }
                        }
                        else if (this.AnyContains(list, Strings.Wl()))
                        {
                            result = this.Signatures()[17];
                        }
                        else if (list.Contains(Strings.WM()))
                        {
                            result = this.Signatures()[20];
                        }
                    }
                    catch (Exception exception)
                    {
                        // A failed walk, such as ReadExactly throwing on a truncated archive, is
                        // only logged: the fallback signature's Extra03 value, the offset and the
                        // message. No branch has set result at that point, so signature 0 is
                        // returned.
                        CoreHelpers.Log(string.Format(Strings.kd(), this.Signatures()[0].Extra03(), offset.ToString(), exception.Message));
                    }
                }
                if (result == null)
                {
                    result = this.Signatures()[0];
                }
            }
            return result;
        }

        /// <summary>
        /// Sets variant to Variant.Zero and builds description as a translated heading followed by
        /// names separated by Strings.HR(). Names are read from the stream's current position, at
        /// most 16 of them.
        /// </summary>
        public override void Read2(Stream stream, ref Image image, ref string description, ref Variant variant, InfoReport report, bool flag)
        {
            variant = Variant.Zero;
            long scannedLength = 0L;
            List<string> list = new List<string>();
            description = Localization.Translate(Strings.Wm()) + Strings.HR();
            this.ScanZipHeaders(ref scannedLength, stream, ref description, true, list, 16);
            // The scan stops right after adding the 16th name, so reaching 16 means the listing
            // may be cut short, and the WN marker is appended. An archive with exactly 16 names
            // also gets the marker.
            if (list.Count >= 16)
            {
                description += Strings.WN();
            }
        }

        /// <summary>
        /// Walks consecutive ZIP records from the stream's current position, identifying each by a
        /// little-endian four-byte signature. It stops at end of stream, at an unknown signature,
        /// when a data descriptor cannot be found, or when fileList reaches maxFiles (0 or less
        /// means no cap). totalLength is reset to 0 and grows by every header, name, extra, comment
        /// and data byte walked. listing grows only when appendNames is true, and fileList may be
        /// null. A truncated record throws from ReadExactly.
        /// </summary>
        public void ScanZipHeaders(ref long totalLength, Stream stream, ref string listing, bool appendNames, List<string> fileList, int maxFiles)
        {
            totalLength = 0L;
            long lastPosition = stream.Position;
            while (true)
            {
                // Clearing first means a short read at end of stream leaves zeros in the signature
                // rather than stale bytes from the last record.
                Array.Clear(FormatHandler.SharedBuffer, 0, 16);
                // With throwOnEndOfStream false, reaching the end returns fewer bytes instead of
                // throwing. The position check below then ends the loop when nothing was read.
                stream.ReadAtLeast(FormatHandler.SharedBuffer.AsSpan(0, 4), 4, false);
                int offset = 0;
                uint signature = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, offset));
                offset += 4;
                // An unmoved position means no byte was read, so the walk ends. A partial read of
                // one to three bytes does move the position, but the resulting signature matches
                // no branch, which also ends the walk.
                if (stream.Position <= lastPosition)
                {
                    break;
                }
                lastPosition = stream.Position;
                // 67324752 is 0x04034B50, the value of bytes 80, 75, 3, 4 read little-endian. This
                // is the local file header, the same signature Detect checks in its sample.
                if (signature == 67324752)
                {
                    totalLength += 4L;
                    // All 26 bytes after the signature are read at once. Of the ten fields, only
                    // these are kept: the flags at offset 2, the compressed size at 14, and the
                    // name and extra lengths at 22 and 24. The rest are read only to advance
                    // offset.
                    stream.ReadExactly(FormatHandler.SharedBuffer, 0, 26);
                    totalLength += 26L;
                    offset = 0;
                    CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, offset));
                    offset += 2;
                    ushort flags = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, offset));
                    offset += 2;
                    CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, offset));
                    offset += 2;
                    CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, offset));
                    offset += 2;
                    CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, offset));
                    offset += 2;
                    CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, offset));
                    offset += 4;
                    uint compressedSize = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, offset));
                    offset += 4;
                    CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, offset));
                    offset += 4;
                    ushort nameLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, offset));
                    offset += 2;
                    ushort extraLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, offset));
                    offset += 2;
                    // ReadNameBytes may overwrite SharedBuffer, which is why every header field
                    // was taken out above first.
                    byte[] nameBytes = this.ReadNameBytes(stream, (int)nameLength);
                    totalLength += nameLength;
                    if (appendNames)
                    {
                        listing = listing + Encoding.ASCII.GetString(nameBytes, 0, (int)nameLength) + Strings.HR();
                    }
                    if (fileList != null)
                    {
                        fileList.Add(Encoding.ASCII.GetString(nameBytes, 0, (int)nameLength));
                        // The break comes before the extra field and data are skipped, so the
                        // stream is left inside this record and totalLength excludes them.
                        if (maxFiles > 0 && fileList.Count >= maxFiles)
                        {
                            break;
                        }
                    }
                    this.SkipBytes(stream, (int)extraLength);
                    totalLength += extraLength;
                    // The data is passed over by a relative Seek, without being read. Example: a
                    // name of 8 bytes, extra of 28 and compressed size of 1000 add 4 + 26 + 8 + 28
                    // + 1000 = 1066 to totalLength.
                    totalLength += compressedSize;
                    stream.Seek(compressedSize, SeekOrigin.Current);
                    // Flag bit 3 (value 8) means a data descriptor follows the data. When the bit
                    // is clear, the next record starts right after the data.
                    if ((flags & 8) == 0)
                    {
                        continue;
                    }
                    byte[] descriptorSignature = new byte[]
                    {
                        80,
                        75,
                        7,
                        8
                    };
                    // Searches up to 50000000 bytes ahead for 80, 75, 7, 8, passing totalLength by
                    // reference to the helper. If nothing is found, the whole walk returns.
                    if (!CoreHelpers.SeekBytesInStream(stream, descriptorSignature, 50000000L, ref totalLength, 0))
                    {
                        return;
                    }
                    continue;
                }
                else
                {
                    // 134695760 is 0x08074B50, the little-endian value of the bytes searched for
                    // above. This is the data descriptor, whose 12 bytes after the signature are
                    // read and discarded.
                    if (signature == 134695760)
                    {
                        totalLength += 4L;
                        stream.ReadExactly(FormatHandler.SharedBuffer, 0, 12);
                        totalLength += 12L;
                        offset = 0;
                        CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, offset));
                        offset += 4;
                        CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, offset));
                        offset += 4;
                        CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, offset));
                        offset += 4;
                        continue;
                    }
                    // 134630224 is 0x08064B50. Its four-byte length field gives how many further
                    // bytes to seek past.
                    if (signature == 134630224)
                    {
                        totalLength += 4L;
                        stream.ReadExactly(FormatHandler.SharedBuffer, 0, 4);
                        totalLength += 4L;
                        offset = 0;
                        uint recordLength = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, offset));
                        offset += 4;
                        totalLength += recordLength;
                        stream.Seek(recordLength, SeekOrigin.Current);
                        continue;
                    }
                    // 33639248 is 0x02014B50, the central directory header. It has 42 fixed bytes,
                    // with the name, extra and comment lengths at offsets 24, 26 and 28, followed
                    // by the name, extra field and comment.
                    if (signature == 33639248)
                    {
                        totalLength += 4L;
                        stream.ReadExactly(FormatHandler.SharedBuffer, 0, 42);
                        totalLength += 42L;
                        offset = 0;
                        CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, offset));
                        offset += 2;
                        CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, offset));
                        offset += 2;
                        CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, offset));
                        offset += 2;
                        CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, offset));
                        offset += 2;
                        CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, offset));
                        offset += 2;
                        CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, offset));
                        offset += 2;
                        CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, offset));
                        offset += 4;
                        CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, offset));
                        offset += 4;
                        CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, offset));
                        offset += 4;
                        ushort nameLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, offset));
                        offset += 2;
                        ushort extraLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, offset));
                        offset += 2;
                        ushort commentLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, offset));
                        offset += 2;
                        CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, offset));
                        offset += 2;
                        CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, offset));
                        offset += 2;
                        CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, offset));
                        offset += 4;
                        CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, offset));
                        offset += 4;
                        byte[] nameBytes = this.ReadNameBytes(stream, (int)nameLength);
                        totalLength += nameLength;
                        if (appendNames)
                        {
                            listing = listing + Encoding.ASCII.GetString(nameBytes, 0, (int)nameLength) + Strings.HR();
                        }
                        // Central directory names are added as well, so a name already seen in its
                        // local header appears a second time in fileList and listing.
                        if (fileList != null)
                        {
                            fileList.Add(Encoding.ASCII.GetString(nameBytes, 0, (int)nameLength));
                            if (maxFiles > 0 && fileList.Count >= maxFiles)
                            {
                                break;
                            }
                        }
                        // The extra field and comment are consumed by reading rather than seeking.
                        this.SkipBytes(stream, (int)extraLength);
                        totalLength += extraLength;
                        this.SkipBytes(stream, (int)commentLength);
                        totalLength += commentLength;
                        continue;
                    }
                    else if (signature == 84233040)
                    {
                        // 84233040 is 0x05054B50. A two-byte size follows, then that many bytes,
                        // which are seeked past.
                        totalLength += 4L;
                        stream.ReadExactly(FormatHandler.SharedBuffer, 0, 2);
                        totalLength += 2L;
                        offset = 0;
                        ushort signatureSize = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, offset));
                        offset += 2;
                        stream.Seek(signatureSize, SeekOrigin.Current);
                        totalLength += signatureSize;
                        continue;
                    }
                    else if (signature == 101075792)
                    {
                        // 101075792 is 0x06064B50. Its eight-byte size, passed through
                        // MaskTo60Bits, gives how many bytes of the record follow. A negative size
                        // ends the walk instead of seeking backwards.
                        totalLength += 4L;
                        stream.ReadExactly(FormatHandler.SharedBuffer, 0, 8);
                        totalLength += 8L;
                        offset = 0;
                        long recordSize = CoreHelpers.MaskTo60Bits(CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(FormatHandler.SharedBuffer, offset)));
                        offset += 8;
                        if (recordSize < 0L)
                        {
                            break;
                        }
                        stream.Seek(recordSize, SeekOrigin.Current);
                        totalLength += recordSize;
                        continue;
                    }
                    else if (signature == 117853008)
                    {
                        // 117853008 is 0x07064B50. Sixteen fixed bytes follow the signature and
                        // are read and discarded.
                        totalLength += 4L;
                        stream.ReadExactly(FormatHandler.SharedBuffer, 0, 16);
                        totalLength += 16L;
                        offset = 0;
                        CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, offset));
                        offset += 4;
                        CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(FormatHandler.SharedBuffer, offset));
                        offset += 8;
                        CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, offset));
                        offset += 4;
                        continue;
                    }
                    else
                    {
                        // 101010256 is 0x06054B50, the end of central directory record. Any other
                        // signature ends the walk.
                        if (signature != 101010256)
                        {
                            break;
                        }
                        // After the 18 fixed bytes, the comment length at offset 16 is seeked
                        // past. The loop then continues and normally stops at the next read once
                        // the stream is exhausted.
                        totalLength += 4L;
                        stream.ReadExactly(FormatHandler.SharedBuffer, 0, 18);
                        totalLength += 18L;
                        offset = 0;
                        CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, offset));
                        offset += 2;
                        CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, offset));
                        offset += 2;
                        CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, offset));
                        offset += 2;
                        CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, offset));
                        offset += 2;
                        CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, offset));
                        offset += 4;
                        CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, offset));
                        offset += 4;
                        ushort commentLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, offset));
                        offset += 2;
                        totalLength += commentLength;
                        stream.Seek(commentLength, SeekOrigin.Current);
                    }
                }
            }
        }

        /// <summary>
        /// Returns SharedBuffer itself when the name fits, so the caller must decode the first
        /// length bytes before the next read. A longer name gets its own array of exactly length
        /// bytes. A length of 0 reads nothing.
        /// </summary>
        private byte[] ReadNameBytes(Stream stream, int length)
        {
            byte[] buffer = length <= FormatHandler.SharedBuffer.Length ? FormatHandler.SharedBuffer : new byte[length];
            stream.ReadExactly(buffer, 0, length);
            return buffer;
        }

        /// <summary>
        /// Consumes count bytes by reading them in chunks no larger than SharedBuffer, throwing if
        /// the stream ends first. With a 100-byte buffer, count 250 reads 100, 100, then 50. A
        /// count of 0 or less reads nothing.
        /// </summary>
        private void SkipBytes(Stream stream, int count)
        {
            while (count > 0)
            {
                int chunk = Math.Min(count, FormatHandler.SharedBuffer.Length);
                stream.ReadExactly(FormatHandler.SharedBuffer, 0, chunk);
                count -= chunk;
            }
        }

        /// <summary>
        /// Returns true as soon as one name contains fragment as an ordinal substring. An empty
        /// list gives false.
        /// </summary>
        private bool AnyContains(List<string> names, string fragment)
        {
            bool result = false;
            foreach (string text in names)
            {
                if (text.Contains(fragment))
                {
                    return true;
                }
            }
            return result;
        }
    }
}
