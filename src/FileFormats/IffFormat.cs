/*
 * Recognises IFF-style FORM containers by their group id and form type, and on reading collects
 * properties before handing the stream to a decoder chosen by form type. Detect maps form types to
 * one of the three signatures registered in the constructor. Read2 calls ExtractDataRecursion,
 * which reads the 12-byte group header and then consecutive chunks while their ids appear in
 * multimediaChunks. Along the way it adds text, bitmap-header and sound-header details to
 * propertyList. Read2 then rewinds, so the stream must be seekable. SharedBuffer is reused for
 * every header and chunk body read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using App.Core;
using ObriRa.Formats;
using Imaging;

namespace FileFormats
{
    /// <summary>
    /// IFF containers
    /// </summary>
    public class IffFormat : FormatHandler
    {
        /// <summary>
        /// Chunk ids that keep the chunk walk in ExtractDataRecursion going; the first id read that
        /// is not in this list ends the walk and with it property collection.
        /// </summary>
        private readonly List<string> multimediaChunks;

        public IffFormat()
            : base()
        {
            multimediaChunks = new List<string>
            {
                AppResources.Strings.GetContainerChunkId(),
                AppResources.Strings.GetAudioFormType1(),
                AppResources.Strings.GetAudioFormType2(),
                AppResources.Strings.GetAudioFormType3(),
                AppResources.Strings.GetMediaFormType1(),
                AppResources.Strings.GetKnownChunkId1(),
                AppResources.Strings.GetTextChunkId1(),
                AppResources.Strings.GetKnownChunkId2(),
                AppResources.Strings.GetBitmapHeaderChunkId(),
                AppResources.Strings.GetKnownChunkId3(),
                AppResources.Strings.GetSoundHeaderChunkId(),
                AppResources.Strings.GetKnownChunkId4(),
                AppResources.Strings.GetKnownChunkId5(),
                AppResources.Strings.GetKnownChunkId6(),
                AppResources.Strings.GetTextChunkId3(),
                AppResources.Strings.GetTextChunkId2(),
                AppResources.Strings.GetKnownChunkId7(),
                AppResources.Strings.GetKnownChunkId8(),
                AppResources.Strings.GetKnownChunkId9(),
                AppResources.Strings.GetKnownChunkId10(),
                AppResources.Strings.GetTextChunkId4(),
                AppResources.Strings.GetKnownChunkId11(),
                AppResources.Strings.GetKnownChunkId12(),
                AppResources.Strings.GetKnownChunkId13(),
                AppResources.Strings.GetKnownChunkId14(),
                AppResources.Strings.GetKnownChunkId15(),
                AppResources.Strings.GetKnownChunkId16(),
                AppResources.Strings.GetKnownChunkId17(),
                AppResources.Strings.GetKnownChunkId18(),
                AppResources.Strings.GetKnownChunkId19(),
                AppResources.Strings.GetMediaFormType2(),
                AppResources.Strings.GetIlbmFormType1(),
                AppResources.Strings.GetPlanarFormType1(),
                AppResources.Strings.GetPlanarFormType2(),
                AppResources.Strings.GetIlbmFormType2(),
                AppResources.Strings.GetKnownChunkId20()
            };
            // Detect returns these by index: 0 for audio form types 1 and 2, and 1 for audio form
            // type 3. Index 2, the picture signature built from the list below, covers the media,
            // ILBM and planar form types.
            Signatures().Add(new FormatSignature(this, FormatType.Audio, true, AppResources.Strings.GetAudioSettingsDescriptionText(), AppResources.Strings.GetAudioFormType1()));
            Signatures().Add(new FormatSignature(this, FormatType.Audio, true, AppResources.Strings.GetAudioSettingsDescriptionText(), AppResources.Strings.GetAudioFormType3()));
            var listOfKnownFOURCCs = new List<string>
            {
                AppResources.Strings.GetMediaFormType1(),
                AppResources.Strings.GetVideoType1(),
                AppResources.Strings.GetVideoType2(),
                AppResources.Strings.GetVideoType3(),
                AppResources.Strings.GetVideoType4(),
                AppResources.Strings.GetPlanarFormType2(),
                AppResources.Strings.GetVideoType5(),
                AppResources.Strings.GetVideoType6()
            };
            Signatures().Add(new FormatSignature(this, FormatType.Pictures, true, AppResources.Strings.GetPicturesSettingsDescriptionText(), listOfKnownFOURCCs));
        }
        public override FormatSignature Detect(byte[] bytes, DiskVolume p, long sectorIndex)
        {
            // Four fixed bytes open the group, followed by a 4-byte length. The form type is the 4
            // ASCII bytes at offset 8, so bytes must hold at least 12 bytes.
            if (bytes[0] == 0x46 && bytes[1] == 0x4F && bytes[2] == 0x52 && bytes[3] == 0x4D)
            {
                String formatType = Encoding.ASCII.GetString(bytes, 8, 4);
                if (formatType == AppResources.Strings.GetAudioFormType1() || formatType == AppResources.Strings.GetAudioFormType2())
                {
                    return Signatures()[0];
                }
                else if (formatType == AppResources.Strings.GetAudioFormType3())
                {
                    return Signatures()[1];
                }
                else if (formatType == AppResources.Strings.GetMediaFormType1() || formatType == AppResources.Strings.GetMediaFormType2() || formatType == AppResources.Strings.GetMediaFormType3() || formatType == AppResources.Strings.GetIlbmFormType1() || formatType == AppResources.Strings.GetPlanarFormType1() || formatType == AppResources.Strings.GetPlanarFormType2() || formatType == AppResources.Strings.GetIlbmFormType2())
                {
                    return Signatures()[2];
                }
            }
            return null;
        }
        public override void Read2(Stream stream, ref Image image, ref String associatedText, ref Variant extraFileExtension, InfoReport propertyList, bool getAllProperties)
        {
            extraFileExtension = Variant.ZeroAlt;
            long extractedLength = 0;
            int width = 0, height = 0;

            // Properties are gathered as a side effect, and the returned form type picks the
            // decoder. The group length, width and height filled in by the walk are not used
            // further here.
            String listOrRiff = ExtractDataRecursion(stream, ref extractedLength, false, ref width, ref height, propertyList);
            // The walk leaves the stream part-way through the data, and every decoder expects
            // offset 0, so this rewind must come before any of them.
            stream.Seek(0, SeekOrigin.Begin);
            if (listOrRiff == AppResources.Strings.GetIlbmFormType1() || listOrRiff == AppResources.Strings.GetIlbmFormType2())
            {
                image = IlbmDecoder.Decode(stream, false);
                return;
            }
            else if (listOrRiff == AppResources.Strings.GetPlanarFormType1() || listOrRiff == AppResources.Strings.GetPlanarFormType2())
            {
                image = PlanarImageDecoder.ReadPlanarImage(stream);
                return;
            }
            else
            {
                // Any other form type, including the value returned for an already-exhausted
                // stream, goes to IffImageDecoder with -1.
                image = IffImageDecoder.DecodeImage(stream, false, -1);
            }
        }

        /// <summary>
        /// Converts a 10-byte 80-bit extended float to a double. The sign bit is copied, and the
        /// 15-bit exponent is rebased from bias 0x3fff to 1023. The mantissa's explicit integer bit
        /// is dropped before its top 52 bits become the double fraction. input needs 10 bytes from
        /// startPos or ToUInt64 throws.
        /// </summary>
        private double extendedInstrumentToDouble(byte[] input, int startPos)
        {
            UInt64 output = 0;

            if ((input[startPos] & 0x80) != 0)
            {
                output = 0x8000000000000000;
            }

            UInt64 twofifteen = (UInt64)(((input[startPos] & 0x7F) << 8) | input[startPos + 1]);
            twofifteen -= 0x3fff;
            twofifteen += 1023;

            // For 44100 stored as 40 0E AC 44 followed by six zero bytes, the exponent gives 15 +
            // 1023 = 1038. The mantissa 0xAC44000000000000 becomes 0x5888000000000000 after the
            // left shift and 0x0005888000000000 after the right shift. The assembled bits decode
            // as 2^15 × 1.3458…, that is 44100.
            UInt64 fraction = CoreHelpers.ToBigEndianUInt64(BitConverter.ToUInt64(input, startPos + 2));
            fraction = (fraction << 1) >> 12;

            output |= (twofifteen << 52);
            output |= fraction;

            //now convery to double
            return BitConverter.ToDouble(BitConverter.GetBytes(output), 0);
        }

        /// <summary>
        /// Reads the 12-byte group header, stores the padded group size in amountOfDataExtracted,
        /// then loops over chunks while their ids are listed and returns the form type. ReadExactly
        /// throws if the stream ends in the middle of a field.
        /// </summary>
        private string ExtractDataRecursion(Stream stream, ref long amountOfDataExtracted, bool hasExtractedAllYet, ref int width, ref int height, InfoReport propertyList)
        {
            if (stream.Position >= stream.Length)
                return AppResources.Strings.GetNull();
            stream.ReadExactly(SharedBuffer, 0, 12);
            int cp = 4;
            // The stored length excludes the 8 bytes of id and length field, so 8 is added and an
            // odd total is padded: a length of 1001 gives 1009, then 1010.
            amountOfDataExtracted = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, cp)) + 8;    // chunk length
            cp += 4;
            if ((amountOfDataExtracted % 2) == 1)
                amountOfDataExtracted += 1;
            String list = Encoding.ASCII.GetString(SharedBuffer, cp, 4);
            // With hasExtractedAllYet set, only the header is read and no chunk is examined; Read2
            // passes false.
            if (hasExtractedAllYet) return list;
            String fourC = AppResources.Strings.GetNull();
            uint chunkLength = 0;
            do
            {
                if (stream.Position >= stream.Length) return list;

                stream.ReadExactly(SharedBuffer, 0, 4);
                fourC = Encoding.ASCII.GetString(SharedBuffer, 0, 4);
                // The id is consumed even when it ends the walk, so the stream then sits 4 bytes
                // into that chunk.
                if (!multimediaChunks.Contains(fourC))
                    break;

                stream.ReadExactly(SharedBuffer, 0, 4);
                chunkLength = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 0));
                // Chunk bodies are padded to an even length. Bodies shorter than SharedBuffer are
                // read into it for the branches below, and longer ones are skipped by seeking.
                if ((chunkLength % 2) == 1)
                    chunkLength += 1;
                if (chunkLength < SharedBuffer.Length)
                {
                    // An end-of-stream position here ends the walk with the form type instead of
                    // attempting the read.
                    if (stream.Position >= stream.Length) return list;
                    stream.ReadExactly(SharedBuffer, 0, (int)chunkLength);
                }
                else
                {
                    if (stream.Position >= stream.Length) return list;
                    stream.Seek(chunkLength, SeekOrigin.Current);
                }
                // Text chunks are decoded as Windows-1252 and must have fitted in SharedBuffer.
                // Zero bytes become spaces, so the description stays one unbroken string.
                if (chunkLength < SharedBuffer.Length && (fourC == AppResources.Strings.GetTextChunkId1() || fourC == AppResources.Strings.GetTextChunkId2() || fourC == AppResources.Strings.GetTextChunkId3() || fourC == AppResources.Strings.GetTextChunkId4()))
                {
                    String desc = CoreHelpers.Windows1252Encoding.GetString(SharedBuffer, 0, (int)chunkLength);
                    desc = desc.Replace('\0', ' ');
                    if (propertyList != null) propertyList.AddItem(AppResources.Strings.GetDescription(), desc);
                }
                else if (fourC == AppResources.Strings.GetBitmapHeaderChunkId())
                {
                    // The bitmap header values are read big-endian: width at 0 and height at 2,
                    // then single bytes at 8, 9 and 10 reported as compression, bits per pixel and
                    // planes. Width and height also go back to the caller by ref.
                    width = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(SharedBuffer, 0));
                    height = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(SharedBuffer, 2));
                    if (propertyList != null) propertyList.AddItem(Localization.Translate(AppResources.Strings.GetWidth()), width.ToString());
                    if (propertyList != null) propertyList.AddItem(Localization.Translate(AppResources.Strings.GetHeight()), height.ToString());
                    if (propertyList != null) propertyList.AddItem(AppResources.Strings.GetCompression(), SharedBuffer[8].ToString());
                    if (propertyList != null) propertyList.AddItem(AppResources.Strings.GetBitsPerPixel(), SharedBuffer[9].ToString());
                    if (propertyList != null) propertyList.AddItem(AppResources.Strings.GetPlanes(), SharedBuffer[10].ToString());
                }
                else if (fourC == AppResources.Strings.GetSoundHeaderChunkId())
                {
                    // The sound header gives channels at 0, a 32-bit count at 2, a 16-bit value at
                    // 6 and the extended-float rate at 8. A failed rate conversion is swallowed
                    // and leaves the rate at 0.
                    ushort channels = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(SharedBuffer, 0));
                    uint samplesPerSec = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 2));
                    ushort bitsPerSample = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(SharedBuffer, 6));
                    double sampleRate = 0;
                    try
                    {
                        sampleRate = extendedInstrumentToDouble(SharedBuffer, 8);
                    }
                    catch { }
                    if (propertyList != null) propertyList.AddItem(Localization.Translate(AppResources.Strings.GetChannels()), channels.ToString());
                    if (propertyList != null) propertyList.AddItem(Localization.Translate(AppResources.Strings.GetSampleRate()), sampleRate.ToString());
                    try
                    {
                        // The duration is the 32-bit value at offset 2 divided by the decoded
                        // rate, e.g. 441000 / 44100 = 10, formatted with the resource format
                        // string. Any exception here drops only this property.
                        if (propertyList != null) propertyList.AddItem(Localization.Translate(AppResources.Strings.GetDuration()), ((double)samplesPerSec / sampleRate).ToString(AppResources.Strings.GetDurationFormat()));
                    }
                    catch { }
                }

            } while (multimediaChunks.Contains(fourC));
            // Reached through the break on an unlisted id, since every listed id makes the while
            // test true.
            return list;
        }
    }
}
