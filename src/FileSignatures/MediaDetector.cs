/*
 * Recognises QuickTime and ISO base media style files from their first box header, then pulls
 * metadata and a preview image out of them. Detect reads the four type bytes at offset 4 and picks
 * one of the twelve signatures the constructor registers, choosing by brand text, by a fixed
 * header or by the box that follows. Read2 calls ScanChunks, which walks the top-level boxes and
 * hands some of them to ScanContainer, which builds the nested record objects. Each of these
 * readers seeks back to the payload start when it is done, so the caller can skip the box by its
 * remaining length. All of them share the static SharedBuffer, so every read overwrites the last
 * and values are decoded before the next read.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using App.Core;
using App.Views;
using Imaging;

namespace FileSignatures
{

    //https://wiki.multimedia.cx/index.php/QuickTime_container#Structure

    public class MediaDetector : FormatHandler
    {

        /// <summary>
        /// Registers twelve signatures in a fixed order (indices 0 to 11). Detect and BuildFileName
        /// refer to them only by index, so inserting, removing or reordering an entry changes which
        /// format every branch reports.
        /// </summary>
        public MediaDetector()
        {
            Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Video, true, AppResources.Strings.kc(), AppResources.Strings.op()));
            Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Video, true, AppResources.Strings.kc(), AppResources.Strings.oQ()));
            Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Video, true, AppResources.Strings.kc(), AppResources.Strings.oq()));
            Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Video, true, AppResources.Strings.kc(), AppResources.Strings.oR()));
            Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Audio, true, AppResources.Strings.Ks(), AppResources.Strings.@or()));
            Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Video, true, AppResources.Strings.kc(), AppResources.Strings.oS()));
            Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Pictures, true, AppResources.Strings.nG(), AppResources.Strings.os()));
            Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Audio, true, AppResources.Strings.kJ(), AppResources.Strings.oT()));
            Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Pictures, true, AppResources.Strings.nG(), AppResources.Strings.ot()));
            Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Pictures, true, AppResources.Strings.nG(), AppResources.Strings.oU()));
            Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Pictures, true, AppResources.Strings.nG(), AppResources.Strings.ou()));
            Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Pictures, true, AppResources.Strings.kc(), AppResources.Strings.oV()));

        }



        /// <summary>
        /// Needs at least 12 bytes in bytes, because the brand test reads indices 8 to 11. The
        /// checks run in order on the box type at offsets 4 to 7, and the result is null when no
        /// branch matches. foundAt is used as the volume offset of bytes[0].
        /// </summary>
        public override FormatSignature Detect(byte[] bytes, DiskVolume vfs, long foundAt)
        {

            FormatSignature ret = null;

            // For 'ftyp' the next four bytes are compared against the brand lists in order. Prefix
            // tests that come earlier win, so moving an else-if can change the result for brands
            // that would match two tests.
            if (bytes[4] == 'f' && bytes[5] == 't' && bytes[6] == 'y' && bytes[7] == 'p')
            {
                // Trim drops padding spaces and ToLower makes the match case-insensitive, so a
                // three-letter brand padded with a space compares equal to its three-letter form.
                string content = Encoding.ASCII.GetString(bytes, 8, 4).Trim().ToLower();

                if (content.StartsWith(AppResources.Strings.ov()))
                {
                    ret = Signatures()[0];
                }
                else if (content.StartsWith(AppResources.Strings.oW()))
                {
                    ret = Signatures()[4];
                }
                else if (content.StartsWith(AppResources.Strings.ow()) || content == AppResources.Strings.oX() || content == AppResources.Strings.ox() || content == AppResources.Strings.oG())
                {
                    ret = Signatures()[5];
                }
                else if (content.StartsWith(AppResources.Strings.oY()))
                {
                    ret = Signatures()[1];
                }
                else if (content.StartsWith(AppResources.Strings.oy()) || content.StartsWith(AppResources.Strings.oZ()))
                {
                    ret = Signatures()[2];
                }
                else if (content.StartsWith(AppResources.Strings.oz()))
                {
                    ret = Signatures()[3];
                }
                else if (content == AppResources.Strings.oj() || content == AppResources.Strings.oK() || content == AppResources.Strings.PA() || content.StartsWith(AppResources.Strings.Pa()) || content.StartsWith(AppResources.Strings.PB()))
                {
                    ret = Signatures()[6];
                }
                else if (content.StartsWith(AppResources.Strings.Pb()))
                {
                    ret = Signatures()[7];
                }
                else if (content.StartsWith(AppResources.Strings.PC()))
                {
                    ret = Signatures()[8];
                }
                else if (content.StartsWith(AppResources.Strings.Pc()))
                {
                    ret = Signatures()[9];
                }
                else if (bytes[0] == 0 && bytes[1] == 0)
                {
                    ret = Signatures()[1];
                }

            }
            else if (bytes[4] == 's' && bytes[5] == 'k' && bytes[6] == 'i' && bytes[7] == 'p')
            {

                // A 'skip' box is accepted only if the buffer contains the text from Strings.Or(),
                // which also appears in knownBoxTypes. Otherwise the result stays null.
                if (CoreHelpers.FindAsciiBytes(bytes, AppResources.Strings.Or(), 0, 0) > -1)
                {
                    ret = Signatures()[0];
                }

            }
            else if ((bytes[4] == 'm' && bytes[5] == 'd' && bytes[6] == 'a' && bytes[7] == 't') || (bytes[4] == 'm' && bytes[5] == 'o' && bytes[6] == 'o' && bytes[7] == 'v'))
            {

                // The box that follows this one must have a known type

                if (vfs != null)
                {

                    // Any seek or read failure leaves ret null. One such case is a size that
                    // points past the end of the volume.
                    try
                    {

                        // The first four bytes are the big-endian box size, so 00 00 10 00 gives
                        // 4096. Seeking to foundAt and skipping that many bytes lands on the
                        // header of the next box.
                        uint boxSize = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(bytes, 0));

                        vfs.SeekTo(foundAt);
                        vfs.Skip(boxSize);

                        // Reads the next box's 8-byte header. Its type is at offsets 4 to 7.
                        vfs.ReadBytes(SharedBuffer, 0, 8);

                        string boxType = Encoding.ASCII.GetString(SharedBuffer, 4, 4);

                        bool isKnownBox = false ;
                        // Linear, exact, case-sensitive search. Any entry in knownBoxTypes makes
                        // the match.
                        for(int i = 0 ; i < knownBoxTypes.Length ; i++)
                        {
                            if (boxType == knownBoxTypes[i])
                            {
                                isKnownBox = true;
                                break;
                            }
                        }

                        if (isKnownBox)
                        {
                            ret = Signatures()[0];
                        }
                        
                    }
                    catch
                    {

                    }
                }

            }
            else if (bytes[4] == 'J' && bytes[5] == 'X' && bytes[6] == 'L' && bytes[7] == ' ' && bytes[0] == 0 && bytes[1] == 0 && bytes[2] == 0 && bytes[3] == 12)
            {
                // Accepted only when the size field is exactly 12 and the type is 'JXL '. This is
                // the only branch that yields signature 10.
                ret = Signatures()[10];
            }
            else if (bytes[4] == 'p' && bytes[5] == 'n' && bytes[6] == 'o' && bytes[7] == 't' && bytes[0] == 0 && bytes[1] == 0 && bytes[2] == 0 && bytes[3] == 20)
            {
                // Accepted only when the size field is exactly 20 and the type is 'pnot'.
                ret = Signatures()[0];
            }


            return ret;

        }

        /// <summary>
        /// Box types accepted as the successor of an 'mdat' or 'moov' box in Detect. The list is
        /// compared with string equality.
        /// </summary>
        private string[] knownBoxTypes = new string[] { AppResources.Strings.Oq(), AppResources.Strings.OR(), AppResources.Strings.Or(), AppResources.Strings.OS(), AppResources.Strings.Os() ,AppResources.Strings.OT(), AppResources.Strings.Ot(), AppResources.Strings.OU(), AppResources.Strings.Ou(), AppResources.Strings.OV(), AppResources.Strings.Ov(), AppResources.Strings.OW(), AppResources.Strings.Ow(), AppResources.Strings.OX(), AppResources.Strings.Ox(), AppResources.Strings.OY(), AppResources.Strings.Oy(), AppResources.Strings.OZ(), AppResources.Strings.LF(), AppResources.Strings.Oz(), AppResources.Strings.oA(), AppResources.Strings.oa(), AppResources.Strings.oB(), AppResources.Strings.ob(), AppResources.Strings.oC(), AppResources.Strings.oc(), AppResources.Strings.oD(), AppResources.Strings.od(), AppResources.Strings.oE(), AppResources.Strings.oe(), AppResources.Strings.oF(), AppResources.Strings.of(), AppResources.Strings.oG(), AppResources.Strings.LN(), AppResources.Strings.og(), AppResources.Strings.oH(), AppResources.Strings.oh(), AppResources.Strings.oI(), AppResources.Strings.oi(), AppResources.Strings.oJ(), AppResources.Strings.oj(), AppResources.Strings.oK(), AppResources.Strings.ok(), AppResources.Strings.oL(), AppResources.Strings.ol(), AppResources.Strings.oM(), AppResources.Strings.om(), AppResources.Strings.oN(), AppResources.Strings.on(), AppResources.Strings.oO(), AppResources.Strings.oo(), AppResources.Strings.oP(), AppResources.Strings.Lj() };

        /// <summary>
        /// Picks the name suffix from the detected signature. Index 4 gets one suffix, indices 6, 8
        /// and 9 share a second, and everything else, including a null signature, gets the default.
        /// </summary>
        public override string BuildFileName(EntryFlags file)
        {

            if (file.formatSignature != null)
            {

                if (file.formatSignature.Equals(Signatures()[4]))
                {
                    return ComposeFileName(file, AppResources.Strings.PD() );
                }
                else if (file.formatSignature.Equals(Signatures()[6]) || file.formatSignature.Equals(Signatures()[8]) || file.formatSignature.Equals(Signatures()[9]))
                {
                    return ComposeFileName(file, AppResources.Strings.nK());
                }

            }

            return ComposeFileName(file, AppResources.Strings.mb());

        }

        /// <summary>
        /// Resets both outputs first, so a file with no usable boxes returns a null image and
        /// Variant.Unknown. The limitBytesToRead argument is not passed on; ScanChunks always gets
        /// true for both flags.
        /// </summary>
        public override void Read2(Stream stream, ref Image image , ref string description , ref Variant metadataResult, InfoReport properties, bool limitBytesToRead)
        {
            image = null;
            metadataResult = Variant.Unknown;

            long totalMovieLength = 0;
            List<string> boxTypes = new List<string>();
            List<object> atoms = new List<object>();
            List<TiffImageFormat.TagValue> exifInfo = new List<TiffImageFormat.TagValue>();

            // stopAtMovieBox is true, so the walk ends at the first box whose payload reaches the
            // end of the stream.
            ScanChunks(stream, ref totalMovieLength, boxTypes, atoms, exifInfo, true, true);

            // Only the first metadata-tag object is used. Find returns null when the walk produced
            // none, and the null check covers that.
            MetadataTags movieInfo = (MetadataTags)atoms.Find(atom => atom is MetadataTags);
            if (movieInfo != null && movieInfo.CoverImage != null)
            {
                image = movieInfo.CoverImage;
            }

            if (properties != null)
            {

                // EXIF tags come from the scan of the file start in ScanChunks. Each name is
                // resolved with its IFD index and byte order.
                foreach (TiffImageFormat.TagValue info in exifInfo)
                {
                    properties.AddItem(TiffImageFormat.GetTagName(info.Tag, info.IfdIndex, info.BigEndian), info.Value);
                }

                if (movieInfo != null)
                {
                    properties.AddItem(AppResources.Strings.Fz(), movieInfo.Title);
                    properties.AddItem(AppResources.Strings.Pd(), movieInfo.Artist);
                    properties.AddItem(AppResources.Strings.PE(), movieInfo.Copyright);
                    properties.AddItem(AppResources.Strings.Pe(), movieInfo.Album);
                    properties.AddItem(AppResources.Strings.PF(), movieInfo.Comments);
                }

                // Each record type uses only the first instance collected. Later tracks or media
                // headers of the same kind are ignored.
                var mvhd = (SimpleRecordInfo)atoms.Find(atom => atom is SimpleRecordInfo);
                if (mvhd != null)
                {
                    // Passes the duration divided by the time scale, as computed in the record
                    // constructor, to FormatTimecode.
                    properties.AddItem(AppResources.Strings.Pf(), CoreHelpers.FormatTimecode(mvhd.BytesPerFrame));
                    properties.AddItem(AppResources.Strings.PG(), mvhd.Created.ToShortDateString());
                    properties.AddItem(AppResources.Strings.Pg(), mvhd.Modified.ToShortDateString());
                }

                var mdhd = (CompactRecordInfo)atoms.Find(atom => atom is CompactRecordInfo);
                if (mdhd != null)
                {
                    properties.AddItem(AppResources.Strings.PH(), CoreHelpers.FormatTimecode(mdhd.BytesPerSample));
                    properties.AddItem(AppResources.Strings.Ph(), mdhd.Created.ToShortDateString());
                    properties.AddItem(AppResources.Strings.PI(), mdhd.Modified.ToShortDateString());
                }

                var tkhd = (DatedRecordInfo)atoms.Find(atom => atom is DatedRecordInfo);
                if (tkhd != null)
                {
                    properties.AddItem(AppResources.Strings.Pi(), tkhd.Flags.ToString());
                    properties.AddItem(AppResources.Strings.PJ(), tkhd.Created.ToShortDateString());
                    properties.AddItem(AppResources.Strings.Pj(), tkhd.Modified.ToShortDateString());
                    properties.AddItem(AppResources.Strings.PK(), tkhd.Width.ToString());
                    properties.AddItem(AppResources.Strings.Pk(), tkhd.Height.ToString());
                }

                // FindAll returns an empty list, never null, when there are no locators. The Count
                // test is therefore the one that matters.
                List<object> images = atoms.FindAll(atom => atom is ChunkLocator);
                if (images != null && images.Count > 0)
                {

                    // Every locator with a secondary offset is tried. Each successful decode
                    // replaces the image, so the last decodable one wins and overrides any cover
                    // image found above.
                    foreach (object item in images)
                    {
                        if (item is ChunkLocator && ((ChunkLocator)item).SecondaryOffset >= 0)
                        {
                            try
                            {
                                using (MemoryStream renderStream = new MemoryStream())
                                {
                                    stream.Seek(((ChunkLocator)item).SecondaryOffset, SeekOrigin.Begin);
                                    // Copies at most Size bytes and never past the stream end. A
                                    // too-small copy just makes the Bitmap constructor throw,
                                    // which the catch ignores.
                                    CoreHelpers.CopyBytes(stream, renderStream, ClampToStream(stream, ((ChunkLocator)item).SecondaryOffset, ((ChunkLocator)item).Size));
                                    renderStream.Seek(0, SeekOrigin.Begin);
                                    image = new Bitmap(renderStream);
                                }
                            }
                            catch
                            {

                            }
                        }
                    }

                    //if still not found, try the other offset
                    if (image == null)
                    {
                        // Primary offsets are tried only when no secondary offset decoded. The
                        // same last-success-wins rule applies.
                        foreach (object item in images)
                        {
                            if (item is ChunkLocator && ((ChunkLocator)item).PrimaryOffset >= 0)
                            {
                                try
                                {
                                    using (MemoryStream renderStream = new MemoryStream())
                                    {
                                        stream.Seek(((ChunkLocator)item).PrimaryOffset, SeekOrigin.Begin);
                                        CoreHelpers.CopyBytes(stream, renderStream, ClampToStream(stream, ((ChunkLocator)item).PrimaryOffset, ((ChunkLocator)item).Size));
                                        renderStream.Seek(0, SeekOrigin.Begin);
                                        image = new Bitmap(renderStream);
                                    }
                                }
                                catch
                                {

                                }
                            }
                        }
                    }

                }
            }
        }

        //https://developer.apple.com/library/mac/documentation/QuickTime/QTFF/QTFFChap2/qtff2.html#//apple_ref/doc/uid/TP40000939-CH204-25691

        public string ScanChunks(Stream stream, ref long totalMovieLength, List<string> boxTypes, List<object> atoms, List<TiffImageFormat.TagValue> exifInfo, bool limitBytesToRead, bool stopAtMovieBox = false)
        {

            // Walks top-level boxes from the current position to the end of the stream. It returns
            // the first four payload bytes of a box of type Strings.Oq() whose payload is under
            // 256 bytes, and Strings.l() when there is none.
            long currentPosition = stream.Position;
            string format = AppResources.Strings.l();

            // Search start of file for exif.

            if (limitBytesToRead && stream.Position + 131072 < stream.Length)
            {

                // The EXIF search runs only when more than 128 KiB remain past the current
                // position. That guarantees both 64 KiB reads below are in range: the match start
                // is under 65528, and adding 65536 stays under the stream length.
                stream.Seek(0, SeekOrigin.Begin);
                stream.ReadExactly(SharedBuffer, 0, 65536);

                // Searching stops 8 bytes short of the buffer end. A second marker is tried only
                // when the first is absent.
                int startPos = CoreHelpers.FindAsciiBytes(SharedBuffer, AppResources.Strings.PL(), 0, 65528);

                if (startPos == -1)
                {
                    startPos = CoreHelpers.FindAsciiBytes(SharedBuffer, AppResources.Strings.Pl(), 0, 65528);
                }

                if (startPos >= 0)
                {

                    // Parsing starts six bytes after the match start.
                    startPos += 6;
                    try
                    {

                        stream.Seek(startPos, SeekOrigin.Begin);

                        using (MemoryStream ms = new MemoryStream())
                        {
                            stream.ReadExactly(SharedBuffer, 0, 65536);
                            ms.Write(SharedBuffer, 0, 65536);
                            TiffImageFormat tiffed = new TiffImageFormat();

                            long starttemp = 0;
                            bool stoptemp = false;

                            ms.Seek(0, SeekOrigin.Begin);
                            // Any exception from the seek, copy or TIFF parse is caught, so a
                            // damaged EXIF block never stops the box walk.
                            tiffed.ReadTiffHeader(ms, (ushort)0, ref exifInfo, ref starttemp, ref stoptemp);
                        }

                    }
                    catch
                    {

                    }

                }
            }

            // Returns to where the caller left the stream. The box walk always starts there,
            // whatever the EXIF search read.
            stream.Position = currentPosition;

            // Set to the sum of the full sizes, headers included, of every top-level box visited.
            totalMovieLength = 0;

            while (stream.Position < stream.Length)
            {

                // ReadExactly throws EndOfStreamException when fewer than 8 bytes remain. This
                // method does not catch it.
                stream.ReadExactly(SharedBuffer, 0, 8);

                int startPosition = 0;
                // The size is big-endian and includes the header. For example, 00 00 00 18
                // followed by a type gives 24 bytes, leaving 16 after the 8-byte header.
                long fourBytesSize = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, startPosition));
                startPosition += 4;
                long largeSize = fourBytesSize;
                string boxType = Encoding.ASCII.GetString(SharedBuffer, startPosition, 4);

                // Type bytes outside printable ASCII mean this is not a box header, so the walk
                // stops here rather than skipping a garbage length.
                if (!IsPrintableBoxType(SharedBuffer, startPosition)) break;

                startPosition += 4;

                // The type is recorded before the size checks, so a box rejected by the next test
                // still appears in boxTypes.
                boxTypes.Add(boxType);

                // With a 64-bit size the header is 16 bytes. A size of 4096 then leaves 4080 bytes
                // of payload.
                if (largeSize == 1) //this means there is an 8-byte size after boxtype
                {
                    stream.ReadExactly(SharedBuffer, startPosition, 8);
                    largeSize = (long)CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(SharedBuffer, startPosition));
                    startPosition += 8;
                }

                // A size of 0, or any value below the header length, would not advance the stream,
                // so it ends the walk.
                if (largeSize < startPosition) break; //bad, don't want to go backwards, 0 size can cause infinite loop

                long blockBytesRemaining = largeSize - startPosition;

                totalMovieLength += largeSize;

                if (boxType == AppResources.Strings.OR() || boxType == AppResources.Strings.Ot())
                {
                    // ScanContainer restores the position to this box's payload start. The skip by
                    // blockBytesRemaining below therefore still lands on the next top-level box.
                    ScanContainer(stream, boxType, blockBytesRemaining, atoms);
                }

                if (boxType == AppResources.Strings.LN() && atoms.Count < 64)
                {
                    // The locator is given largeSize - 8 as its length, which assumes an 8-byte
                    // header. The atoms.Count cap of 64 bounds memory for files with many boxes.
                    atoms.Add(new ChunkLocator(stream, largeSize - 8));
                }

                // The position is at the payload start here. If the payload reaches or passes the
                // end of the stream, the walk stops without seeking.
                if (stopAtMovieBox && stream.Position + blockBytesRemaining >= stream.Length)
                {
                    break;
                }

                if (blockBytesRemaining > 0)
                {

                    // Only a short payload of this type is read, into SharedBuffer. The format
                    // value is its first four bytes. Any other box, or a long one, is skipped by
                    // seeking.
                    if (boxType == AppResources.Strings.Oq() && blockBytesRemaining < 256)
                    {
                        stream.ReadExactly(SharedBuffer, 0, (int)blockBytesRemaining);

                        format = Encoding.ASCII.GetString(SharedBuffer, 0, 4);
                    }
                    else
                    {
                        stream.Seek(blockBytesRemaining, SeekOrigin.Current);
                    }
                }
            }

            return format;
        }

        /// <summary>
        /// Walks the child boxes inside a payload of ConfiguredTotalLength bytes that starts at the
        /// current position. Matching children become record objects in atoms, and nested
        /// containers recurse. The finally block puts the stream back at the payload start.
        /// </summary>
        private void ScanContainer(Stream stream, string levelType, long ConfiguredTotalLength, List<object> atoms)
        {

            long currentPosition = stream.Position;

            try
            {
                long boxPosition = 0;

                // Boxes of type Strings.Ot() start with a 4-byte prefix before their children.
                // That prefix is read only to step over it and is counted in boxPosition.
                if (levelType == AppResources.Strings.Ot() && ConfiguredTotalLength > 4)
                {
                    //watch out for meta version
                    stream.ReadExactly(SharedBuffer, 0, 4);
                    boxPosition += 4;
                    CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 0));
                }

                // boxPosition counts bytes consumed from the payload start, child headers
                // included. The loop ends when the children fill the payload or the stream runs
                // out.
                while (boxPosition < ConfiguredTotalLength)
                {

                    if (stream.Position >= stream.Length)
                    {
                        break;
                    }

                    stream.ReadExactly(SharedBuffer, 0, 8);

                    int auxilaryPosition = 0;

                    uint fourBytesSize = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, auxilaryPosition));
                    auxilaryPosition += 4;

                    long largeSize = fourBytesSize;
                    string boxType = Encoding.ASCII.GetString(SharedBuffer, auxilaryPosition, 4);

                    auxilaryPosition += 4;

                    if (largeSize == 1) //this means there is an 8-byte size after boxtype
                    {
                        stream.ReadExactly(SharedBuffer, auxilaryPosition, 8);
                        largeSize = CoreHelpers.MaskTo60Bits(CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(SharedBuffer, auxilaryPosition)));
                        auxilaryPosition += 8;
                    }

                    // A child whose size is smaller than its own header ends this level. Children
                    // already added to atoms stay.
                    if (largeSize < auxilaryPosition) break; //definitely should not happen

                    long blockBytesRemaining = largeSize - auxilaryPosition;

                    if (boxType == AppResources.Strings.Ot() || boxType == AppResources.Strings.Os() || boxType == AppResources.Strings.OU() || boxType == AppResources.Strings.OT())
                    {
                        // Recurses with the child's payload length. The recursive call restores
                        // the position, so the seek below skips the whole child.
                        ScanContainer(stream, boxType, blockBytesRemaining, atoms);
                    }
                    else if (boxType == AppResources.Strings.OS() && atoms.Count < 64)
                    {
                        // Each record constructor reads from the child's payload start and seeks
                        // back there before returning. That is why the same skip works for every
                        // branch.
                        atoms.Add(new SimpleRecordInfo(stream));
                    }
                    else if (boxType == AppResources.Strings.Ov() && atoms.Count < 64)
                    {
                        atoms.Add(new DatedRecordInfo(stream));
                    }
                    else if (boxType == AppResources.Strings.OW() && atoms.Count < 64)
                    {
                        atoms.Add(new CompactRecordInfo(stream));
                    }
                    else if (boxType == AppResources.Strings.oc() && atoms.Count < 64)
                    {
                        // The metadata parser gets the child size minus an 8-byte header as the
                        // number of bytes it may walk.
                        atoms.Add(new MetadataTags(stream, (int)largeSize - 8));
                    }
                    else if(boxType == AppResources.Strings.LN() && atoms.Count < 64)
                    {
                        atoms.Add(new ChunkLocator(stream, largeSize - 8));
                    }

                    // Advances by the child's full size, so a child that claims more than its
                    // parent holds ends the loop on the next test.
                    boxPosition += largeSize;

                    if (blockBytesRemaining > 0)
                    {
                        // A seek past the end does not throw. The stream-end check at the top of
                        // the loop then stops the walk.
                        stream.Seek(blockBytesRemaining, SeekOrigin.Current);
                    }
                }
            }
            catch
            {

            }
            finally
            {
                // Runs even after an exception, so the caller's skip by payload length always
                // starts from the payload start. A seek failure here is ignored too.
                try
                {
                    stream.Seek(currentPosition, SeekOrigin.Begin);
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Returns how many bytes can be copied from offset: the smaller of size and what the
        /// stream holds there, clamped to the range 0 to int.MaxValue. For example, length 1000,
        /// offset 900 and size 500 give 100. An offset past the end gives 0.
        /// </summary>
        private static int ClampToStream(Stream stream, long offset, long size)
        {
            long available = stream.Length - offset;
            return (int)Math.Max(0, Math.Min(Math.Min(size, available), int.MaxValue));
        }

        /// <summary>
        /// True only when all four bytes starting at index are in the range 32 to 126.
        /// </summary>
        private static bool IsPrintableBoxType(byte[] data, int index)
        {
            for (int i = index; i < index + 4; i++)
            {
                if (data[i] < 32 || data[i] > 126)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Scans the start of a box payload for two marker strings. It records the stream offsets
        /// of the data found after them, which Read2 later tries to decode as images. An offset
        /// stays -1 when its marker is not found.
        /// </summary>
        class ChunkLocator
        {

            protected long StartPosition;
            public long Size;
            public long PrimaryOffset = -1;
            public long SecondaryOffset = -1;

            public ChunkLocator(Stream stream, long len)
            {
                StartPosition = stream.Position;
                Size = len;

                // Reads at most 64 KiB, and no more than the box length or the bytes left in the
                // stream. A 200000-byte box with a megabyte remaining reads 65536 bytes.
                int maxRead = (int)Math.Max(0, Math.Min(Math.Min(Size, stream.Length - stream.Position), 65536));
                stream.ReadExactly(SharedBuffer, 0, maxRead);

                // The last four bytes of the read window are not searched.
                int pos = CoreHelpers.FindAsciiBytes(SharedBuffer, AppResources.Strings.aaT(), 0, maxRead - 4);

                //calculate offset
                if (pos >= 0)
                {
                    // The offset is taken 20 bytes past the match start, measured from the stream.
                    // A match at buffer index 100 in a payload starting at 5000 gives 5120.
                    SecondaryOffset = pos + StartPosition + 20;
                }

                pos = CoreHelpers.FindAsciiBytes(SharedBuffer, AppResources.Strings.aat(), 0, maxRead - 4);

                //calculate offset
                if (pos >= 0)
                {
                    PrimaryOffset = pos + StartPosition + 20;
                }

                //go back to start of box
                stream.Seek(StartPosition, SeekOrigin.Begin);

            }

        }

        /// <summary>
        /// Walks the child boxes of a metadata list. Strings from the matching types go into the
        /// text fields, and an image goes into CoverImage. The stream returns to its start position
        /// when done.
        /// </summary>
        class MetadataTags
        {

            protected long StartPosition;

            public string Artist;
            public string Title;
            public string Album;
            public string Copyright;
            public string Comments;
            public Image CoverImage;


            /// <summary>
            /// leftToRead bounds the walk. Each child's full size counts against it, so the loop
            /// ends when the children fill it or a size check fails.
            /// </summary>
            public MetadataTags(Stream stream, int leftToRead)
            {

                StartPosition = stream.Position;

                int roughPosition = 0;

                while (roughPosition < leftToRead)
                {

                    // No exception handling here. A read past the end propagates to ScanContainer,
                    // whose catch ends that level.
                    stream.ReadExactly(SharedBuffer, 0, 8);

                    int localPosition = 0;

                    uint fourBytesSize = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, localPosition));

                    localPosition += 4;

                    long largeSize = fourBytesSize;

                    // Windows-1252 maps every byte above 127 to its own character, where ASCII
                    // decoding would turn it into '?'. That lets type names containing such bytes
                    // compare equal to the strings below.
                    string boxType = CoreHelpers.Windows1252Encoding.GetString(SharedBuffer, localPosition, 4);

                    localPosition += 4;

                    if (largeSize == 1) //this means there is an 8-byte size after boxtype
                    {
                        stream.ReadExactly(SharedBuffer, localPosition, 8);
                        largeSize = (long)CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(SharedBuffer, localPosition));
                        localPosition += 8;
                    }

                    // Rejects sizes smaller than the header, and sizes above 256 MiB, before they
                    // reach the int casts below.
                    if (largeSize < localPosition || largeSize > 268435456) break; //should not happen

                    long blockBytesRemaining = largeSize - localPosition;

                    // Only string results are kept. A later box of the same type overwrites an
                    // earlier value, and a value of the wrong kind is dropped.
                    if (boxType == AppResources.Strings.aaU())
                    {
                        object value = ReadDataValue(stream, (int)blockBytesRemaining);
                        if (value is String)
                        {
                            Title = (String)value;
                        }
                    }
                    else if (boxType == AppResources.Strings.aau() || boxType == AppResources.Strings.aaV())
                    {
                        object value = ReadDataValue(stream, (int)blockBytesRemaining);
                        if (value is String)
                        {
                            Artist = (String)value;
                        }
                    }
                    else if (boxType == AppResources.Strings.aav())
                    {
                        object value = ReadDataValue(stream, (int)blockBytesRemaining);
                        if (value is String)
                        {
                            Album = (String)value;
                        }
                    }
                    else if (boxType == AppResources.Strings.aaW())
                    {
                        object value = ReadDataValue(stream, (int)blockBytesRemaining);
                        if (value is String)
                        {
                            Copyright = (String)value;
                        }
                    }
                    else if (boxType == AppResources.Strings.aaw())
                    {
                        object value = ReadDataValue(stream, (int)blockBytesRemaining);
                        if (value is String)
                        {
                            Comments = (String)value;
                        }
                    }
                    else if (boxType == AppResources.Strings.aaX())
                    {
                        object value = ReadDataValue(stream, (int)blockBytesRemaining);
                        if (value is Image)
                        {
                            CoverImage = (Image)value;
                        }
                    }
                    else
                    {
                        if (blockBytesRemaining > 0)
                        {
                            stream.Seek(blockBytesRemaining, SeekOrigin.Current);
                        }
                    }

                    // ReadDataValue reads or seeks to the end of the child, so adding the full
                    // size keeps roughPosition in step with the stream.
                    roughPosition += (int)largeSize;
                }

                // Seeks back to where this object was constructed, as ScanContainer expects.
                stream.Seek(StartPosition, SeekOrigin.Begin);

            }

            /// <summary>
            /// Walks the data boxes inside one metadata child and returns the value of the last one
            /// it could decode: a string, an Image or null. It leaves the stream at the end of the
            /// bytes it walked.
            /// </summary>
            private static object ReadDataValue(Stream stream, int leftToRead)
            {

                object ret = null;

                int roughPosition = 0;

                while (roughPosition < leftToRead)
                {

                    stream.ReadExactly(SharedBuffer, 0, 8);

                    int localPosition = 0;

                    uint fourBytesSize = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, localPosition));

                    localPosition += 4;

                    long largeSize = fourBytesSize;

                    string boxType = Encoding.ASCII.GetString(SharedBuffer, localPosition, 4);

                    localPosition += 4;

                    if (largeSize == 1) //this means there is an 8-byte size after boxtype
                    {
                        stream.ReadExactly(SharedBuffer, localPosition, 8);
                        largeSize = (long)CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(SharedBuffer, localPosition));
                        localPosition += 8;
                    }

                    if (largeSize < localPosition || largeSize > 268435456) break; //should not happen

                    long blockBytesRemaining = largeSize - localPosition;

                    // A data box of type Strings.Lf() must hold more than an 8-byte prefix. Its
                    // first four bytes are read big-endian as a type indicator, and the second
                    // four are ignored.
                    if (boxType == AppResources.Strings.Lf() && blockBytesRemaining > 8)
                    {
                        stream.ReadExactly(SharedBuffer, 0, 8);
                        uint dataType = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 0));

                        // Type 1 is decoded as UTF-8 and type 2 as big-endian UTF-16, both only
                        // under 4096 bytes. A 20-byte remainder gives a 12-byte string after the
                        // prefix.
                        if (dataType == 1 && blockBytesRemaining < 4096)
                        {
                            stream.ReadExactly(SharedBuffer, 0, (int)blockBytesRemaining - 8);
                            ret = Encoding.UTF8.GetString(SharedBuffer, 0, (int)blockBytesRemaining - 8);
                        }
                        else if (dataType == 2 && blockBytesRemaining < 4096)
                        {
                            stream.ReadExactly(SharedBuffer, 0, (int)blockBytesRemaining - 8);
                            ret = Encoding.BigEndianUnicode.GetString(SharedBuffer, 0, (int)blockBytesRemaining - 8);
                        }
                        else if ((dataType == 13 || dataType == 14 || dataType == 27) && blockBytesRemaining < 1048576)
                        {
                            long position = stream.Position;
                            try
                            {
                                // Types 13, 14 and 27 are handed to Image.FromStream when the box
                                // is under 1 MiB. A decode failure just leaves ret unchanged.
                                byte[] imgData = new byte[blockBytesRemaining - 8];
                                stream.ReadExactly(imgData, 0, imgData.Length);
                                ret = Image.FromStream(new MemoryStream(imgData));
                            }
                            catch
                            {

                            }
                            // Seeks explicitly to the end of the payload so the stream is
                            // positioned correctly whether the read and decode succeeded or threw.
                            stream.Seek(position + blockBytesRemaining - 8, SeekOrigin.Begin);
                        }
                        else
                        {
                            // Other types, or values too large for their branch, are skipped
                            // without reading.
                            stream.Seek(blockBytesRemaining - 8, SeekOrigin.Current);
                        }

                    }
                    else
                    {
                        if (blockBytesRemaining > 0)
                        {
                            stream.Seek(blockBytesRemaining, SeekOrigin.Current);
                        }
                    }

                    roughPosition += (int)largeSize;
                }

                return ret;
            }

        }

        /// <summary>
        /// Reads a header with a version, whose version 1 form uses 64-bit times and duration,
        /// followed by a 16.16 width and height. The stream returns to RecordStart afterwards.
        /// Flags holds the 32-bit field read after the modification time.
        /// </summary>
        class DatedRecordInfo : RecordHeader
        {

            public DateTime Created;
            public DateTime Modified;
            public ulong BytesPerFrame;
            public uint Flags;
            public uint Width;
            public uint Height;

            public DatedRecordInfo(Stream stream)
                : base(stream)
            {


                ulong duration2 = 0;

                int index = 0;

                //rest of data
                if (Version == 1)
                {

                    // Version 1 layout: created (8), modified (8), a 32-bit field (4), reserved
                    // (4), duration (8), 32 bytes in all.
                    stream.ReadExactly(SharedBuffer, 0, 32);

                    Created = CoreHelpers.FromMacEpochSeconds(CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(SharedBuffer, index)));
                    index += 8;

                    Modified = CoreHelpers.FromMacEpochSeconds(CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(SharedBuffer, index)));
                    index += 8;

                    Flags = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, index));
                    index += 4;

                    index += 4; //reserved

                    duration2 = CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(SharedBuffer, index));
                    index += 8;

                }
                else
                {

                    // Any version other than 1 takes the 32-bit layout: created (4), modified (4),
                    // field (4), reserved (4), duration (4), 20 bytes in all.
                    stream.ReadExactly(SharedBuffer, 0, 20);

                    Created = CoreHelpers.FromMacEpochSeconds(CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, index)));
                    index += 4;

                    Modified = CoreHelpers.FromMacEpochSeconds(CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, index)));
                    index += 4;

                    Flags = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, index));
                    index += 4;

                    index += 4; //reserved

                    duration2 = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, index));
                    index += 4;

                }

                // Stores the raw duration. No time-scale division happens here, unlike the other
                // two record types.
                BytesPerFrame = duration2;

                // Reads the next 60 bytes. Width and height are the last two 32-bit values, at
                // offsets 52 and 56.
                stream.ReadExactly(SharedBuffer, 0, 60);

                index = 8 + 44;

                Width = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, index));
                index += 4;
                // The top 16 bits of the 16.16 fixed-point value are its integer part. 0x01400000
                // becomes 320, and the fraction is dropped.
                Width = Width >> 16;

                Height = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, index));
                index += 4;

                Height = Height >> 16;

                //go back to start of box
                stream.Seek(RecordStart, SeekOrigin.Begin);

            }
        }

        /// <summary>
        /// Reads creation and modification times, a time scale and a duration. It keeps the
        /// duration divided by the time scale and seeks back to RecordStart.
        /// </summary>
        class CompactRecordInfo : RecordHeader
        {

            public DateTime Created;
            public DateTime Modified;
            public ulong BytesPerSample;

            public CompactRecordInfo(Stream stream)
                : base(stream)
            {


                ulong duration2 = 0;
                uint timeScale2 = 0;

                // Reads 32 bytes whichever version is present. Version 1 uses 28 of them and the
                // other layout 16.
                stream.ReadExactly(SharedBuffer, 0, 32);
                int index = 0;

                //rest of data
                if (Version == 1)
                {

                    Created = CoreHelpers.FromMacEpochSeconds(CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(SharedBuffer, index)));
                    index += 8;

                    Modified = CoreHelpers.FromMacEpochSeconds(CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(SharedBuffer, index)));
                    index += 8;

                    timeScale2 = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, index));
                    index += 4;

                    duration2 = CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(SharedBuffer, index));
                    index += 8;

                }
                else
                {

                    Created = CoreHelpers.FromMacEpochSeconds(CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, index)));
                    index += 4;

                    Modified = CoreHelpers.FromMacEpochSeconds(CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, index)));
                    index += 4;

                    timeScale2 = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, index));
                    index += 4;

                    duration2 = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, index));
                    index += 4;

                }

                // Integer division truncates: a duration of 90000 at time scale 600 gives 150, and
                // 90050 also gives 150. A zero time scale divides by 1, so the raw duration is
                // kept.
                BytesPerSample = duration2 / (timeScale2 > 0 ? timeScale2 : 1u);

                //go back to start of box
                stream.Seek(RecordStart, SeekOrigin.Begin);

            }
        }

        /// <summary>
        /// Same layout and arithmetic as CompactRecordInfo. Read2 reads its result from
        /// BytesPerFrame rather than BytesPerSample.
        /// </summary>
        class SimpleRecordInfo : RecordHeader
        {

            public DateTime Created;
            public DateTime Modified;
            public ulong BytesPerFrame;

            public SimpleRecordInfo(Stream stream)
                : base(stream)
            {


                ulong duration2 = 0;
                uint timeScale2 = 0;

                stream.ReadExactly(SharedBuffer, 0, 32);
                int index = 0;

                //rest of data
                if (Version == 1)
                {

                    Created = CoreHelpers.FromMacEpochSeconds(CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(SharedBuffer, index)));
                    index += 8;

                    Modified = CoreHelpers.FromMacEpochSeconds(CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(SharedBuffer, index)));
                    index += 8;

                    timeScale2 = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, index));
                    index += 4;

                    duration2 = CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(SharedBuffer, index));
                    index += 8;

                }
                else
                {

                    Created = CoreHelpers.FromMacEpochSeconds(CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, index)));
                    index += 4;

                    Modified = CoreHelpers.FromMacEpochSeconds(CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, index)));
                    index += 4;

                    timeScale2 = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, index));
                    index += 4;

                    duration2 = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, index));
                    index += 4;

                }

                // Same truncating division as CompactRecordInfo. A time scale of 0 is treated as 1
                // instead of throwing.
                BytesPerFrame = duration2 / (timeScale2 > 0 ? timeScale2 : 1u);

                //go back to start of box
                stream.Seek(RecordStart, SeekOrigin.Begin);

            }
        }

        /// <summary>
        /// Base for the record types. It reads the leading 4-byte version-and-flags word and
        /// remembers where it started, so subclasses can seek back there.
        /// </summary>
        class RecordHeader
        {

            protected long RecordStart;

            protected int Version;
            protected int DataLength;

            public RecordHeader(Stream stream)
            {

                // Recorded before the 4-byte word is read. Subclasses seek back to this point, and
                // the box's payload start is what callers expect.
                RecordStart = stream.Position;

                stream.ReadExactly(SharedBuffer, 0, 4);

                // The high byte of the word is the version. Subclasses test it for 1 to choose the
                // 64-bit layout.
                Version = SharedBuffer[0];

                // The low 24 bits of the same big-endian word. For 01 00 00 07 the version is 1
                // and this value is 7.
                DataLength = (int)CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 0)) & 0xFFFFFF;
            }

        }

    }
}
