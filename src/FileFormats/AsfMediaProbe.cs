/*
 * Recognises several media, archive and document formats from their leading bytes and pulls
 * descriptive properties out of some of them. Each probe subclasses FormatHandler, registers one
 * or two FormatSignature entries in its constructor, and returns one of them by list index from
 * Detect when fixed magic bytes match. Read2 is then called with a stream over the candidate data
 * to reset the outputs and, for a few formats, fill an InfoReport. The ASF, AU, BPG and legacy
 * Office probes read through the inherited SharedBuffer, so each read overwrites earlier contents.
 * For ASF and the legacy Office probe, Detect also reads further into the DiskVolume to choose
 * between two signatures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using App.Core;
using Imaging;

namespace FileFormats
{
    /// <summary>
    /// Walks the header object of an ASF-style container: it reads each child object's GUID and
    /// size, pulls out properties and metadata, and decides between audio and video from the stream
    /// type GUIDs. Signature index 0 is the audio entry and index 1 the video entry, and Detect and
    /// ParseAsfObjects both depend on that order.
    /// </summary>
    public class AsfMediaProbe : FormatHandler
    {
        /// <summary>
        /// GUIDs are parsed from resource strings and turned into bytes with Guid.ToByteArray,
        /// whose layout stores the first three fields little-endian, so they can be compared byte
        /// for byte with the raw header data.
        /// </summary>
        private byte[] headerObjectGuid = new Guid(AppResources.Strings.KW()).ToByteArray();
        /// <summary>
        /// These five, together with the header GUID, are accepted only by the length scan at the
        /// end of ParseAsfObjects, where they mark the top-level objects that follow the header.
        /// </summary>
        private byte[] topLevelObjectGuid1 = new Guid(AppResources.Strings.Kw()).ToByteArray();
        private byte[] topLevelObjectGuid2 = new Guid(AppResources.Strings.KX()).ToByteArray();
        private byte[] topLevelObjectGuid3 = new Guid(AppResources.Strings.Kx()).ToByteArray();
        private byte[] topLevelObjectGuid4 = new Guid(AppResources.Strings.KY()).ToByteArray();
        private byte[] topLevelObjectGuid5 = new Guid(AppResources.Strings.Ky()).ToByteArray();
        private byte[] filePropertiesGuid = new Guid(AppResources.Strings.KZ()).ToByteArray();
        private byte[] streamPropertiesGuid = new Guid(AppResources.Strings.Kz()).ToByteArray();
        private byte[] contentDescriptionGuid = new Guid(AppResources.Strings.kA()).ToByteArray();
        private byte[] extendedContentDescriptionGuid = new Guid(AppResources.Strings.ka()).ToByteArray();
        private byte[] audioMediaGuid = new Guid(AppResources.Strings.kB()).ToByteArray();
        private byte[] videoMediaGuid = new Guid(AppResources.Strings.kb()).ToByteArray();

        /// <summary>
        /// The registration order makes index 0 the audio signature and index 1 the video
        /// signature.
        /// </summary>
        public AsfMediaProbe()
        {
            base.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Audio, true, AppResources.Strings.Ks(), AppResources.Strings.kC()));
            base.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Video, true, AppResources.Strings.kc(), AppResources.Strings.kD()));
        }

        public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
        {
            // Stays null unless the header parse finds an audio or video stream, or no volume is
            // given.
            FormatSignature signature = null;
            // Checks seven leading magic bytes and requires byte 29 to equal 2. Any other input
            // returns null without reading the volume.
            if (bytes[0] == 48 && bytes[1] == 38 && bytes[2] == 178 && bytes[3] == 117 && bytes[4] == 142
                && bytes[5] == 102 && bytes[6] == 207 && bytes[29] == 2)
            {
                // These locals only receive the parse outputs that Detect does not use; only
                // signature is returned.
                long fileLength = 0;
                System.Drawing.Image thumbnail = null;
                string suggestedName = AppResources.Strings.l();
                DateTime dateCreated = DateTime.MinValue;

                try
                {
                    // try to figure out whether it's a wmv or wma by analyzing the header
                    if (volume != null)
                    {
                        // Parses only the header objects, with a throwaway InfoReport, starting at
                        // the candidate offset on the volume. If no stream properties object names
                        // an audio or video GUID, signature stays null.
                        using (VolumeStream sectorStream = new VolumeStream(volume, offset))
                            this.ParseAsfObjects(sectorStream, ref signature, ref fileLength, new InfoReport(), ref thumbnail, false, ref suggestedName, ref dateCreated, true);
                    }
                    else
                        signature = base.Signatures()[1];
                }
                catch (Exception ex)
                {
                    // Errors such as a short read are logged with the offset. If the throw happens
                    // inside the object loop, signature is still null because it is assigned only
                    // after the loop.
                    CoreHelpers.Log(string.Format(AppResources.Strings.kd(), base.Signatures()[0].Extra03(), offset.ToString(), ex.Message));
                }
            }

            return signature;
        }

        /// <summary>
        /// Fills the report from the header objects and loads the embedded thumbnail when one is
        /// found. The thumbnail, signature and length found here go into locals, and the caller
        /// only sees thumbnail reset to null and variant set to Unknown.
        /// </summary>
        public override void Read2(Stream stream, ref System.Drawing.Image thumbnail, ref string fileName, ref Variant variant, InfoReport report, bool loadThumbnail)
        {
            thumbnail = null;
            variant = Variant.Unknown;
            long fileLength = 0;
            FormatSignature signature = null;
            string suggestedName = AppResources.Strings.l();
            DateTime dateCreated = DateTime.MinValue;
            this.ParseAsfObjects(stream, ref signature, ref fileLength, report, ref thumbnail, true, ref suggestedName, ref dateCreated, true);
        }

        /// <summary>
        /// Needs the stream positioned at the header object. It reads each child object in turn and
        /// dispatches on its GUID. A branch that consumes part of an object records the consumed
        /// bytes in pos and then seeks past the rest, so the next iteration starts on a child
        /// object boundary. Reading stops at an object whose size is too small for its own header.
        /// The signature is assigned from the stream flags found. When headerOnly is false, the
        /// method then rescans from the start of the stream to total the top-level object sizes.
        /// </summary>
        public void ParseAsfObjects(Stream stream, ref FormatSignature signature, ref long fileLength, InfoReport report, ref System.Drawing.Image thumbnail, bool loadThumbnail, ref string suggestedFileName, ref DateTime dateCreated, bool headerOnly)
        {
            // The header object's fixed 30 bytes are the 16-byte GUID, the 8-byte size at offset
            // 16, and the 32-bit child count at offset 24. On a GUID mismatch the method returns
            // with every ref output untouched.
            stream.ReadExactly(SharedBuffer, 0, 30);
            if (!CoreHelpers.MatchesAt(SharedBuffer, 0, this.headerObjectGuid, 0, 16))
                return;
            CoreHelpers.MaskTo60Bits(CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(SharedBuffer, 16)));
            long objectSize;
            // The child count comes from the file and is capped at 24, so a corrupt header cannot
            // start an unbounded loop.
            int objectCount = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 24));
            if (objectCount > 24)
                objectCount = 24;

            bool hasAudio = false;
            bool hasVideo = false;

            for (int i = 0; i < objectCount; ++i)
            {
                if (stream.Position >= stream.Length)
                    break;
                // Each child begins with 24 bytes: the 16-byte GUID, then a 64-bit size that is
                // masked to 60 bits and includes these 24 bytes.
                stream.ReadExactly(SharedBuffer, 0, 24);
                int pos = 16;

                objectSize = CoreHelpers.MaskTo60Bits(CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(SharedBuffer, pos)));
                pos += 8;

                // A file properties object must be at least 104 bytes. The remaining 80 bytes are
                // read at offset 24, so the buffer offsets match offsets from the start of the
                // object.
                if (CoreHelpers.MatchesAt(SharedBuffer, 0, this.filePropertiesGuid, 0, 16))
                {
                    // file properties packet
                    if (objectSize < 104)
                        break;
                    stream.ReadExactly(SharedBuffer, pos, 104 - pos);
                    pos += 16; // file id
                    // Fields follow the 16-byte file id in order: file size, creation time, packet
                    // count and duration, each 64-bit little-endian.
                    fileLength = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(SharedBuffer, pos));
                    pos += 8; // file size
                    long createdTicks = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(SharedBuffer, pos));
                    pos += 8; // date created
                    CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(SharedBuffer, pos));
                    pos += 8; // packets
                    long duration = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(SharedBuffer, pos));
                    pos += 8; // duration
                    try
                    {
                        // The creation value is added to the tick count of a fixed base year, so
                        // it is read as 100-nanosecond units counted from that year. A value that
                        // overflows DateTime throws, and the catch then leaves dateCreated
                        // unchanged and adds no report entry.
                        dateCreated = new DateTime(new DateTime(1601, 1, 1).Ticks + createdTicks);
                        report?.AddItem(Localization.Translate(AppResources.Strings.kE()), dateCreated.ToString());
                    }
                    catch
                    {
                    }

                    report?.AddItem(Localization.Translate(AppResources.Strings.ke()), fileLength.ToString());

                    // Duration is in 100-nanosecond units, so dividing by 10,000,000 gives
                    // seconds. For example, 37,230,000,000 gives 3723 s, and the parts are built
                    // right to left: 3723 % 60 = 3 s, then 62 % 60 = 2 min, then 1 h. The hours
                    // part is not reduced by a modulus, and the resource separator joins the
                    // parts.
                    duration /= 10000000L;
                    string durationText = (duration % 60L).ToString(AppResources.Strings.CB());
                    duration /= 60L;
                    durationText = (duration % 60L).ToString(AppResources.Strings.CB()) + AppResources.Strings.r() + durationText;
                    duration /= 60L;
                    durationText = duration.ToString(AppResources.Strings.CB()) + AppResources.Strings.r() + durationText;
                    report?.AddItem(Localization.Translate(AppResources.Strings.kF()), durationText);

                    // Skips any bytes past the 104 already read.
                    if (objectSize > 104)
                        stream.Seek((long)objectSize - 104L, SeekOrigin.Current);
                }

                // stream type
                else if (CoreHelpers.MatchesAt(SharedBuffer, 0, this.streamPropertiesGuid, 0, 16))
                {
                    // At least 40 bytes are required: the 24-byte object header plus the 16-byte
                    // stream type GUID read next.
                    if (objectSize < 40)
                        break;
                    // i should be able to use the topology information to verify
                    // whether it's video (wmv) or audio (wma), but i get invalid info
                    // for a lot of it. so i"m going to look for the unique ids that tell me
                    // video or audio instead
                    stream.ReadExactly(SharedBuffer, pos, 16);
                    // Only the stream type GUID sets the flags, and one video stream anywhere in
                    // the header is enough for the video signature.
                    if (CoreHelpers.MatchesAt(SharedBuffer, pos, this.audioMediaGuid, 0, 16))
                        hasAudio = true;
                    else if (CoreHelpers.MatchesAt(SharedBuffer, pos, this.videoMediaGuid, 0, 16))
                        hasVideo = true;

                    pos += 16;

                    // pos is 40 here, so this skips the remainder of the object.
                    stream.Seek((long)objectSize - (long)pos, SeekOrigin.Current);
                }

                // content description
                else if (CoreHelpers.MatchesAt(SharedBuffer, 0, this.contentDescriptionGuid, 0, 16))
                {
                    // The minimum of 34 is the 24-byte header plus five 16-bit length fields.
                    if (objectSize < 34)
                        break;
                    stream.ReadExactly(SharedBuffer, pos, 10);
                    string title, author;
                    ushort title_length = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, pos)); pos += 2;
                    ushort author_length = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, pos)); pos += 2;
                    ushort copyright_length = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, pos)); pos += 2;
                    ushort description_length = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, pos)); pos += 2;
                    ushort rating_length = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, pos)); pos += 2;

                    // Each string is read into SharedBuffer at offset 0, so any length larger than
                    // the buffer ends the header walk. A set of lengths whose sum would overrun
                    // the object also ends it.
                    if (title_length > SharedBuffer.Length || author_length > SharedBuffer.Length || copyright_length > SharedBuffer.Length
                        || description_length > SharedBuffer.Length || rating_length > SharedBuffer.Length)
                        break;
                    if ((long)pos + title_length + author_length + copyright_length + description_length + rating_length > objectSize)
                        break;

                    stream.ReadExactly(SharedBuffer, 0, title_length);
                    // The title is cut at its first NUL and trimmed. That cleaned value then
                    // serves as the suggested file name.
                    title = CoreHelpers.TrimAtNull(Encoding.Unicode.GetString(SharedBuffer, 0, title_length)).Trim();
                    report?.AddItem(Localization.Translate(AppResources.Strings.kf()), title);
                    pos += title_length;

                    stream.ReadExactly(SharedBuffer, 0, author_length);
                    author = CoreHelpers.TrimAtNull(Encoding.Unicode.GetString(SharedBuffer, 0, author_length)).Trim();
                    report?.AddItem(Localization.Translate(AppResources.Strings.kG()), author);
                    pos += author_length;

                    // let's try to guess the file name
                    if (title != AppResources.Strings.l())
                        suggestedFileName = title;
                    // The name is built as author, then a resource separator, then the title. If
                    // the title matched the resource string, the author is prefixed to whatever
                    // suggestedFileName held on entry.
                    if (author != AppResources.Strings.l())
                        suggestedFileName = author + AppResources.Strings.iB() + suggestedFileName;

                    stream.ReadExactly(SharedBuffer, 0, copyright_length);
                    report?.AddItem(Localization.Translate(AppResources.Strings.kg()), Encoding.Unicode.GetString(SharedBuffer, 0, copyright_length).Trim());
                    pos += copyright_length;

                    stream.ReadExactly(SharedBuffer, 0, description_length);
                    report?.AddItem(Localization.Translate(AppResources.Strings.kH()), Encoding.Unicode.GetString(SharedBuffer, 0, description_length).Trim());
                    pos += description_length;

                    stream.ReadExactly(SharedBuffer, 0, rating_length);
                    report?.AddItem(Localization.Translate(AppResources.Strings.kh()), Encoding.Unicode.GetString(SharedBuffer, 0, rating_length).Trim());
                    pos += rating_length;

                    // pos has advanced by every string length, so this seeks over any padding
                    // after the rating.
                    stream.Seek((long)objectSize - (long)pos, SeekOrigin.Current);
                }

                // extended metadata
                else if (CoreHelpers.MatchesAt(SharedBuffer, 0, this.extendedContentDescriptionGuid, 0, 16))
                {
                    // At least 26 bytes are needed: the 24-byte header plus the 16-bit descriptor
                    // count.
                    if (objectSize < 26)
                        break;
                    stream.ReadExactly(SharedBuffer, pos, 2);
                    // The count is capped at 64 descriptors. pos keeps counting the bytes consumed
                    // so that the final seek lands on the next object.
                    ushort descriptorCount = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, pos)); pos += 2;
                    // sanity
                    if (descriptorCount > 64)
                        descriptorCount = 64;

                    for (int d = 0; d < (int)descriptorCount; ++d)
                    {
                        // Each descriptor is a 16-bit name length, a UTF-16LE name, a 16-bit value
                        // type, a 16-bit value length, and then the value bytes.
                        stream.ReadExactly(SharedBuffer, 0, 2);
                        ushort nameLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, 0));
                        pos += 2;

                        // An oversized name or value length leaves the descriptor loop early. The
                        // check on pos after the loop then decides whether the remainder can still
                        // be skipped.
                        if (nameLength > SharedBuffer.Length)
                            break;
                        stream.ReadExactly(SharedBuffer, 0, nameLength);
                        pos += nameLength;
                        string name = Encoding.Unicode.GetString(SharedBuffer, 0, nameLength).Trim();
                        int nullIndex = name.IndexOf('\0');
                        if (nullIndex >= 0)
                            name = name.Substring(0, nullIndex);
                        stream.ReadExactly(SharedBuffer, 0, 4);
                        ushort valueType = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, 0)); pos += 2;
                        ushort valueLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, 2)); pos += 2;

                        if (valueLength > SharedBuffer.Length)
                            break;
                        stream.ReadExactly(SharedBuffer, 0, valueLength);
                        pos += valueLength;
                        // Type 0 values are decoded as UTF-16LE text cut at the first NUL. Other
                        // types are reported only in the thumbnail case below.
                        if (valueType == 0)
                        {
                            string value = Encoding.Unicode.GetString(SharedBuffer, 0, valueLength);
                            nullIndex = value.IndexOf('\0');
                            if (nullIndex >= 0)
                                value = value.Substring(0, nullIndex);
                            report?.AddItem(name, value);
                        }
                        else if (name == AppResources.Strings.kI() && valueType == 1 && loadThumbnail)
                        {
                            // The search looks for a four-byte pattern within the value. Decoding
                            // starts one byte after the match, which skips the pattern's leading
                            // zero byte.
                            int jpegIndex = CoreHelpers.FindBytes(SharedBuffer, new byte[] { 0, byte.MaxValue, 216, byte.MaxValue }, 0, valueLength);
                            if (jpegIndex != -1)
                            {
                                try
                                {
                                    using (MemoryStream memoryStream = new MemoryStream())
                                    {
                                        // The image is copied from that point to the end of the
                                        // value.
                                        memoryStream.Write(SharedBuffer, jpegIndex + 1, valueLength - jpegIndex - 1);
                                        memoryStream.Seek(0, SeekOrigin.Begin);
                                        thumbnail = new System.Drawing.Bitmap(memoryStream);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A value that cannot be decoded as an image is logged, and
                                    // thumbnail keeps its previous value.
                                    CoreHelpers.Log(AppResources.Strings.ki() + ex.Message);
                                }
                            }
                        }
                    }

                    // If the descriptors consumed more bytes than the object declares, seeking
                    // back would misplace the stream, so the walk ends here.
                    if ((long)pos > objectSize)
                        break;
                    stream.Seek((long)objectSize - (long)pos, SeekOrigin.Current);
                }
                else
                {
                    // Unrecognised objects are skipped whole. A declared size below 24 cannot
                    // cover its own header and ends the walk.
                    if (objectSize < 24L)
                        break;
                    stream.Seek((long)objectSize - 24L, SeekOrigin.Current);
                }
            }

            // Video takes precedence over audio. If neither flag is set, signature keeps the value
            // passed in.
            if (hasVideo)
                signature = base.Signatures()[1];
            else if (hasAudio)
                signature = base.Signatures()[0];

            if (headerOnly)
                return;

            // The length is recomputed from the top-level layout, which overwrites the file size
            // read from the file properties object.
            stream.Seek(0L, SeekOrigin.Begin);
            fileLength = 0L;
            // Top-level objects are chained by size from the start of the stream. The scan stops
            // at the first unknown GUID, at a size below 24, or after 65,536 objects. For example,
            // a header of 5,000 bytes, a data object of 1,000,000 bytes and an index of 2,000
            // bytes give 1,007,000.
            for (int i = 0; i < 65536; ++i)
            {
                stream.ReadExactly(SharedBuffer, 0, 24);
                if (!CoreHelpers.MatchesAt(SharedBuffer, 0, this.headerObjectGuid, 0, 16) && !CoreHelpers.MatchesAt(SharedBuffer, 0, this.topLevelObjectGuid1, 0, 16) &&
                    !CoreHelpers.MatchesAt(SharedBuffer, 0, this.topLevelObjectGuid2, 0, 16) && !CoreHelpers.MatchesAt(SharedBuffer, 0, this.topLevelObjectGuid3, 0, 16) &&
                    !CoreHelpers.MatchesAt(SharedBuffer, 0, this.topLevelObjectGuid4, 0, 16) && !CoreHelpers.MatchesAt(SharedBuffer, 0, this.topLevelObjectGuid5, 0, 16))
                    break;
                long size = (long)CoreHelpers.MaskTo60Bits(CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(SharedBuffer, 16)));
                if (size < 24L)
                    break;
                fileLength += size;

                stream.Seek(size - 24L, SeekOrigin.Current);
            }
        }
    }

    /// <summary>
    /// Recognises a fixed six-byte signature, and for Read2 reports channel count, sample rate and
    /// encoding from a big-endian header.
    /// </summary>
    public class AuAudioProbe : FormatHandler
    {
        public AuAudioProbe()
        {
            base.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Audio, true, AppResources.Strings.kJ(), AppResources.Strings.kj()));
        }

        public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
        {
            FormatSignature signature = null;
            // Bytes 4 and 5 must both be zero in addition to the four-byte magic.
            if (bytes[0] == 46 && bytes[1] == 115 && bytes[2] == 110 && bytes[3] == 100 && bytes[4] == 0 && bytes[5] == 0)
                signature = base.Signatures()[0];
            return signature;
        }

        /// <summary>
        /// Only the report is filled. The computed length stays local, and fileName is left
        /// untouched.
        /// </summary>
        public override void Read2(Stream stream, ref System.Drawing.Image thumbnail, ref string fileName, ref Variant variant, InfoReport report, bool loadThumbnail)
        {
            thumbnail = null;
            variant = Variant.Unknown;
            long fileLength = 0;

            this.ReadHeader(stream, ref fileLength, report);
        }
        /// <summary>
        /// Maps the numeric encoding code to a display string. Codes 14 to 17 and 22, and any value
        /// outside 1 to 27, fall to the default string.
        /// </summary>
        public string GetEncodingName(int encoding)
        {
            string name;
            switch (encoding)
            {
                case 1:
                    name = AppResources.Strings.kK();
                    break;
                case 2:
                    name = AppResources.Strings.kk();
                    break;
                case 3:
                    name = AppResources.Strings.kL();
                    break;
                case 4:
                    name = AppResources.Strings.kl();
                    break;
                case 5:
                    name = AppResources.Strings.kM();
                    break;
                case 6:
                    name = AppResources.Strings.km();
                    break;
                case 7:
                    name = AppResources.Strings.kN();
                    break;
                case 8:
                    name = AppResources.Strings.kn();
                    break;
                case 9:
                    name = AppResources.Strings.kO();
                    break;
                case 10:
                    name = AppResources.Strings.ko();
                    break;
                case 11:
                    name = AppResources.Strings.kP();
                    break;
                case 12:
                    name = AppResources.Strings.kp();
                    break;
                case 13:
                    name = AppResources.Strings.kQ();
                    break;
                case 18:
                    name = AppResources.Strings.kq();
                    break;
                case 19:
                    name = AppResources.Strings.kR();
                    break;
                case 20:
                    name = AppResources.Strings.kr();
                    break;
                case 21:
                    name = AppResources.Strings.kS();
                    break;
                case 23:
                    name = AppResources.Strings.ks();
                    break;
                case 24:
                    name = AppResources.Strings.kT();
                    break;
                case 25:
                    name = AppResources.Strings.kt();
                    break;
                case 26:
                    name = AppResources.Strings.kU();
                    break;
                case 27:
                    name = AppResources.Strings.ku();
                    break;
                default:
                    name = AppResources.Strings.Jg();
                    break;
            }
            return name;
        }

        /// <summary>
        /// Reads the fixed header and adds three report entries. Nothing is read or reported if the
        /// stream is already at its end.
        /// </summary>
        private void ReadHeader(Stream stream, ref long fileLength, InfoReport propertyList)
        {
            if (stream.Position >= stream.Length)
                return;
            stream.ReadExactly(SharedBuffer, 0, 48);

            int pos = 4;
            // Every header field is a 32-bit big-endian value. The length is the sum of the values
            // at offsets 4 and 8, and the fields at offsets 12, 16 and 20 are the encoding, sample
            // rate and channel count.
            fileLength = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, pos));
            pos += 4;
            fileLength += CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, pos));
            pos += 4;
            uint encoding = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, pos));
            pos += 4;
            uint sampleRate = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, pos));
            pos += 4;
            uint channels = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, pos));
            pos += 4;
            propertyList?.AddItem(Localization.Translate(AppResources.Strings.kV()), channels.ToString());
            propertyList?.AddItem(Localization.Translate(AppResources.Strings.kv()), sampleRate.ToString());
            // The encoding label is not passed through Localization.Translate, unlike the other
            // two labels.
            propertyList?.AddItem(AppResources.Strings.kW(), this.GetEncodingName((int)encoding));
        }

    }

    /// <summary>
    /// Identifies a document by a four-byte pattern and a version number. It then upgrades to the
    /// second signature when enough marker strings appear in the following data on the volume.
    /// </summary>
    public class LegacyOfficeProbe : FormatHandler
    {
        /// <summary>
        /// These are the ASCII strings FindMarkerNames searches for. Each distinct one counts once
        /// toward minMarkerCount.
        /// </summary>
        private string[] markerNames = new string[] { AppResources.Strings.kw(), AppResources.Strings.kX(), AppResources.Strings.kx(), AppResources.Strings.kY(), AppResources.Strings.ky() };

        /// <summary>
        /// The number of distinct marker strings needed to choose signature index 1 over index 0.
        /// </summary>
        private int minMarkerCount = 3;

        public LegacyOfficeProbe()
        {
            base.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Other, false, AppResources.Strings.kZ(), AppResources.Strings.kz()));
            base.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Other, false, AppResources.Strings.kZ(), AppResources.Strings.LA()));
        }

        /// <summary>
        /// The version is accepted only in the range 8 to 11, so an unmatched pattern leaves
        /// version at 0 and returns null.
        /// </summary>
        public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
        {
            FormatSignature signature = null;
            uint version = 0;
            // Bytes 12 to 15 are matched in either byte order. A zero byte 15 with one of the
            // three triples at 12 to 14 means the version at offset 16 is little-endian, and the
            // mirrored layout means it is big-endian.
            if (bytes[15] == 0)
            {
                if (bytes[12] == 98 && bytes[13] == 49 && bytes[14] == 5 || bytes[12] == 97 && bytes[13] == 21 && bytes[14] == 6 || bytes[12] == 83 && bytes[13] == 34 && bytes[14] == 4)
                    version = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bytes, 16));
            }
            else if (bytes[12] == 0 && (bytes[15] == 98 && bytes[14] == 49 && bytes[13] == 5 || bytes[15] == 97 && bytes[14] == 21 && bytes[13] == 6 || bytes[15] == 83 && bytes[14] == 34 && bytes[13] == 4))
                version = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(bytes, 16));
            if (version >= 8U && version <= 11U)
            {
                // Index 0 is the fallback. Any exception during the marker scan is swallowed, so
                // that fallback is kept.
                signature = base.Signatures()[0];
                if (volume != null)
                {
                    try
                    {
                        if (this.FindMarkerNames(volume, offset).Count >= this.minMarkerCount)
                            signature = base.Signatures()[1];
                    }
                    catch
                    {
                    }
                }
            }
            return signature;
        }

        /// <summary>
        /// No properties are extracted. It only resets the thumbnail and variant.
        /// </summary>
        public override void Read2(Stream stream, ref System.Drawing.Image thumbnail, ref string fileName, ref Variant variant, InfoReport report, bool loadThumbnail)
        {
            variant = Variant.Unknown;
            thumbnail = null;

        }
        /// <summary>
        /// Reads 2048 blocks of 1024 bytes (2 MiB) from offset and returns the distinct markers
        /// found in first-seen order. Each pass moves the newer half of a 2048-byte window into the
        /// older half and reads the next 1024 bytes after it, so the two halves are always
        /// consecutive on the volume.
        /// </summary>
        private List<string> FindMarkerNames(DiskVolume volume, long offset)
        {
            List<string> list = new List<string>();
            int windowSize = 2048;
            // Clearing the window makes the first pass compare the empty older half as zeros
            // rather than leftover data from other reads.
            Array.Clear(SharedBuffer, 0, windowSize);
            int half = windowSize / 2;
            volume.SeekTo(offset);
            for (int i = 0; i < 2048; i++)
            {
                Array.Copy(SharedBuffer, half, SharedBuffer, 0, half);
                volume.ReadBytes(SharedBuffer, half, half);
                foreach (string text in this.markerNames)
                {
                    // The search starts text.Length + 1 bytes before the boundary between the
                    // halves, so a marker split across two reads is still found once.
                    if (CoreHelpers.FindAsciiBytes(SharedBuffer, text, half - text.Length - 1, windowSize) >= 0 && !list.Contains(text))
                        list.Add(text);
                }
            }
            return list;
        }
    }

    /// <summary>
    /// Matches a five-byte ASCII prefix plus one of two allowed bytes at offset 7 and one of two at
    /// offset 8. Read2 only resets the outputs.
    /// </summary>
    public class BlendProjectProbe : FormatHandler
    {
        private string[] markerNames = new string[] { AppResources.Strings.La(), AppResources.Strings.LB() };

        public BlendProjectProbe()
        {
            base.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Other, true, AppResources.Strings.KU(), AppResources.Strings.Lb()));
        }

        public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
        {
            FormatSignature signature = null;
            // Bytes 5 and 6 are not checked.
            if ((int)bytes[0] == 66 && (int)bytes[1] == 76 && (int)bytes[2] == 69 && (int)bytes[3] == 78 && (int)bytes[4] == 68 && (bytes[7] == 45 || bytes[7] == 95) && (bytes[8] == 118 || bytes[8] == 86))
                signature = base.Signatures()[0];

            return signature;
        }

        public override void Read2(Stream stream, ref System.Drawing.Image thumbnail, ref string fileName, ref Variant variant, InfoReport report, bool loadThumbnail)
        {
            thumbnail = null;
            variant = Variant.Unknown;
        }
    }

    /// <summary>
    /// Matches a two-byte magic with zero bytes at offsets 6 and 8, then decodes the whole stream
    /// as an image in Read2.
    /// </summary>
    public class BitmapProbe : FormatHandler
    {
        public BitmapProbe()
        {
            base.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Pictures, true, AppResources.Strings.KU(), AppResources.Strings.LC()));
        }

        public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
        {
            FormatSignature signature = null;
            // Only four bytes are tested, so this match is loose.
            if ((int)bytes[0] == 66 && (int)bytes[1] == 77 && (int)bytes[6] == 0 && (int)bytes[8] == 0)
                signature = base.Signatures()[0];

            return signature;
        }

        public override void Read2(Stream stream, ref System.Drawing.Image thumbnail, ref string fileName, ref Variant variant, InfoReport report, bool loadThumbnail)
        {
            thumbnail = null;
            // The whole stream is buffered in memory, and its length is cast to int for the
            // capacity and copy count. Decoding errors from the Bitmap constructor are not caught
            // here and reach the caller.
            using (MemoryStream memoryStream = new MemoryStream((int)stream.Length))
            {
                CoreHelpers.CopyBytes(stream, memoryStream, (int)stream.Length);
                memoryStream.Flush();
                memoryStream.Seek(0, SeekOrigin.Begin);
                thumbnail = new System.Drawing.Bitmap(memoryStream);
            }
            // Width and height are passed as numbers with an extra true flag, unlike the string
            // values used by the other probes.
            report?.AddItem(Localization.Translate(AppResources.Strings.KV()), thumbnail.Width, true);
            report?.AddItem(Localization.Translate(AppResources.Strings.Kv()), thumbnail.Height, true);
            report?.AddItem(Localization.Translate(AppResources.Strings.Lc()), thumbnail.PixelFormat.ToString());
        }
    }

    /// <summary>
    /// Matches a four-byte magic and reads width, height and picture data length from
    /// variable-length integers following a six-byte fixed header.
    /// </summary>
    public class BpgProbe : FormatHandler
    {
        public BpgProbe()
            => base.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Pictures, true, AppResources.Strings.KU(), AppResources.Strings.LD()));

        public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
        {
            FormatSignature signature = null;
            if ((int)bytes[0] == 66 && (int)bytes[1] == 80 && (int)bytes[2] == 71 && (int)bytes[3] == 251)
                signature = base.Signatures()[0];
            return signature;
        }

        /// <summary>
        /// Only the width and height in the report are visible to the caller. The length and
        /// dimensions stay in locals.
        /// </summary>
        public override void Read2(Stream stream, ref System.Drawing.Image thumbnail, ref string fileName, ref Variant variant, InfoReport report, bool loadThumbnail)
        {
            thumbnail = null;
            variant = Variant.Unknown;
            long fileLength = 0;
            int width = 0;
            int height = 0;
            string suggestedName = AppResources.Strings.l();
            ReadDimensions(stream, ref fileLength, ref width, ref height, report, ref suggestedName, true);
        }

        /// <summary>
        /// Decodes a big-endian base-128 integer: each byte contributes its low 7 bits after the
        /// value is shifted left by 7, and a set high bit means another byte follows. For example,
        /// 0x81 0x00 gives 1, then 1 &lt;&lt; 7 = 128. Reading stops after at most five bytes,
        /// because shift reaches 35, and position is advanced by one for every byte read.
        /// </summary>
        private int ReadVarInt(Stream stream, ref long position)
        {
            int value = 0;
            int shift = 0;
            do
            {
                int b = stream.ReadByte();
                ++position;
                value <<= 7;
                value |= b & sbyte.MaxValue;
                if ((b & 128) != 0)
                    shift += 7;
                else
                    break;
            }
            while (shift < 32);
            return value;
        }

        /// <summary>
        /// fileLength counts the 6 header bytes, each byte consumed by the three variable-length
        /// integers, and the picture data length. For example, 6 + 2 + 2 + 3 + 10,000 gives 10,013.
        /// The result is capped at 50,000,000.
        /// </summary>
        public void ReadDimensions(Stream stream, ref long fileLength, ref int width, ref int height, InfoReport propertyList, ref string suggestedName, bool headerOnly)
        {
            fileLength = 0L;
            stream.ReadExactly(SharedBuffer, 0, 6);
            fileLength += 6L;
            // Width and height are read in that order straight after the 6-byte header, and the
            // picture data length follows them.
            width = ReadVarInt(stream, ref fileLength);
            height = ReadVarInt(stream, ref fileLength);
            int pictureDataLength = ReadVarInt(stream, ref fileLength);
            fileLength += (long)pictureDataLength;
            if (fileLength > 50000000L)
                fileLength = 50000000L;
            propertyList?.AddItem(Localization.Translate(AppResources.Strings.KV()), width.ToString());
            propertyList?.AddItem(Localization.Translate(AppResources.Strings.Kv()), height.ToString());
        }
    }

    /// <summary>
    /// Matches four magic bytes, and in addition requires bytes 24 and 25 to be 3 and 1. Read2 only
    /// resets the outputs.
    /// </summary>
    public class CabinetProbe : FormatHandler
    {
        public CabinetProbe()
            => base.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Other, true, AppResources.Strings.KR(), AppResources.Strings.Ld()));

        public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
        {
            FormatSignature signature = null;
            if ((int)bytes[0] == 77 && (int)bytes[1] == 83 && (int)bytes[2] == 67 && (int)bytes[3] == 70 && (int)bytes[24] == 3 && (int)bytes[25] == 1)
                signature = base.Signatures()[0];
            return signature;
        }

        public override void Read2(Stream stream, ref System.Drawing.Image thumbnail, ref string fileName, ref Variant variant, InfoReport report, bool loadThumbnail)
        {
            thumbnail = null;
            variant = Variant.Unknown;
        }
    }

    /// <summary>
    /// Matches a four-byte magic followed by a 16-bit value of 1 at offsets 4 and 5. Read2 only
    /// resets the outputs and reads nothing.
    /// </summary>
    public class CafAudioProbe : FormatHandler
    {
        private string[] markerNames = new string[] { AppResources.Strings.LE(), AppResources.Strings.Le(), AppResources.Strings.LF(), AppResources.Strings.Lf(), AppResources.Strings.LG(), AppResources.Strings.Lg(), AppResources.Strings.LH(), AppResources.Strings.Lh(), AppResources.Strings.LI(), AppResources.Strings.Li(), AppResources.Strings.LJ(), AppResources.Strings.Lj(), AppResources.Strings.LK(), AppResources.Strings.Lk(), AppResources.Strings.LL(), AppResources.Strings.Ll(), AppResources.Strings.LM(), AppResources.Strings.Lm(), AppResources.Strings.LN() };

        public CafAudioProbe()
        {
            base.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Audio, true, AppResources.Strings.kJ(), AppResources.Strings.Ln()));
        }

        public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
        {
            FormatSignature signature = null;
            if (bytes[0] == 99 && bytes[1] == 97 && bytes[2] == 102 && bytes[3] == 102 && bytes[4] == 0 && bytes[5] == 1)
                signature = base.Signatures()[0];
            return signature;
        }

        public override void Read2(Stream stream, ref System.Drawing.Image thumbnail, ref string fileName, ref Variant variant, InfoReport report, bool loadThumbnail)
        {
            thumbnail = null;
            variant = Variant.Unknown;
        }
    }

    /// <summary>
    /// Matches a four-byte magic with fixed values at offsets 4, 5, 8 and 12. Read2 only resets the
    /// outputs.
    /// </summary>
    public class ChmProbe : FormatHandler
    {
        public ChmProbe()
            => base.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Other, true, AppResources.Strings.KR(), AppResources.Strings.LO()));

        public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
        {
            FormatSignature signature = null;
            // The bytes between the checked offsets are not tested.
            if ((int)bytes[0] == 73 && (int)bytes[1] == 84 && (int)bytes[2] == 83 && (int)bytes[3] == 70 && (int)bytes[4] == 3 && (int)bytes[5] == 0 && (int)bytes[8] == 96 && (int)bytes[12] == 1)
                signature = base.Signatures()[0];
            return signature;
        }

        public override void Read2(Stream stream, ref System.Drawing.Image thumbnail, ref string fileName, ref Variant variant, InfoReport report, bool loadThumbnail)
        {
            thumbnail = null;
            variant = Variant.Unknown;
        }
    }
}
