/*
 * Recognises gzip data by its header and, when a disk volume is given, decompresses the start of
 * the data to pick a more specific signature. Detect runs the cheap header test and hands off to
 * DetectFormat. DetectFormat returns entries of the constructor's signature list by index.
 * DetectFormat and Read2 both decompress into the inherited SharedBuffer, overwriting it, and log
 * exceptions instead of throwing them.
 */
using System;
using System.Drawing;
using System.IO;
using App.Core;
using ObriRa.Formats;
using Imaging;

namespace FileFormats
{
    /// <summary>
    /// gzip archives
    /// </summary>
    public class GzipArchiveFormat : FormatHandler
    {
        /// <summary>
        /// Order matters: Detect and DetectFormat return these by index. Index 0 is the generic
        /// fallback, 1, 2 and 5 are chosen by text markers, 3 by a binary header and 4 by the
        /// marker at offset 257, so inserting or reordering here shifts every later result.
        /// </summary>
        public GzipArchiveFormat()
            : base()
        {
            Signatures().Add(new FormatSignature(this, FormatType.Other, false, AppResources.Strings.GetOtherSettingsDescriptionText(), AppResources.Strings.GetGzipDescription()));
            Signatures().Add(new FormatSignature(this, FormatType.Other, true, AppResources.Strings.GetMiscSettingsDescriptionText(), AppResources.Strings.GetGzipVariant1Description()));
            Signatures().Add(new FormatSignature(this, FormatType.Other, true, AppResources.Strings.GetMiscSettingsDescriptionText(), AppResources.Strings.GetGzipVariant2Description()));
            Signatures().Add(new FormatSignature(this, FormatType.Pictures, true, AppResources.Strings.GetPicturesSettingsDescriptionText(), AppResources.Strings.GetEmzDescription()));
            Signatures().Add(new FormatSignature(this, FormatType.Other, false, AppResources.Strings.GetOtherSettingsDescriptionText(), AppResources.Strings.GetTarGzDescription()));
            Signatures().Add(new FormatSignature(this, FormatType.Other, true, AppResources.Strings.GetPicturesSettingsDescriptionText(), AppResources.Strings.GetGzipVariant3Description()));
        }
        public override FormatSignature Detect(byte[] bytes, DiskVolume p, long sectorIndex)
        {
            if (bytes[0] == 0x1F && bytes[1] == 0x8B && bytes[2] == 0x08)
            {
                // The data is rejected only when both exclusion lookups return a value above zero
                // within the first 512 bytes; one marker alone does not reject it.
                if (CoreHelpers.FindAsciiBytes(bytes, AppResources.Strings.GetGzipExclusionMarker1(), 0, 512) > 0 && CoreHelpers.FindAsciiBytes(bytes, AppResources.Strings.GetGzipExclusionMarker2(), 0, 512) > 0)
                {
                    return null;
                }
                // In the gzip header byte 8 holds the extra flags and byte 9 the operating-system
                // id. Only flag values 0, 2 and 4 pass, with ids up to 13 or exactly 255.
                if (bytes[8] == 0x00 || bytes[8] == 0x02 || bytes[8] == 0x04)
                {
                    if (bytes[9] <= 13 || bytes[9] == 0xFF)
                    {
                        // Without a volume nothing can be decompressed, so the generic signature
                        // is returned.
                        if (p != null)
                        {
                            return DetectFormat(p, sectorIndex);
                        }
                        else
                        {
                            return Signatures()[0];
                        }
                    }
                }
            }
            return null;
        }

        public FormatSignature DetectFormat(DiskVolume p, long sectorIndex)
        {
            FormatSignature result = null;
            try
            {
                VolumeStream volumeStream = new VolumeStream(p, sectorIndex);
                int len = 0;
                using (var gs = new System.IO.Compression.GZipStream(volumeStream, System.IO.Compression.CompressionMode.Decompress, true))
                {
                    // A single Read may return fewer than 4096 bytes, so len is only what this
                    // call produced. The volume stream is left open, and corrupt compressed data
                    // throws into the catch below.
                    len = gs.Read(SharedBuffer, 0, 4096);
                }
                // Classification needs more than 512 decompressed bytes; with, say, 300 every test
                // is skipped and the generic fallback below applies.
                if (len > 512)
                {
                    // The tests run in order: the bytes at offsets 257 to 261, then the header
                    // bytes at 0, 1 and 40 to 43, then the text markers, so an earlier match
                    // always wins.
                    if (SharedBuffer[257] == 0x75 && SharedBuffer[258] == 0x73 && SharedBuffer[259] == 0x74 && SharedBuffer[260] == 0x61 && SharedBuffer[261] == 0x72)
                    {
                        result = Signatures()[4];
                    }
                    else if (SharedBuffer[0] == 0x01 && SharedBuffer[1] == 0x00 && SharedBuffer[40] == 0x20 && SharedBuffer[41] == 0x45 && SharedBuffer[42] == 0x4D && SharedBuffer[43] == 0x46)
                    {
                        result = Signatures()[3];
                    }
                    else
                    {
                        // Markers 1 and 2 may sit anywhere in the len bytes, while marker 3 must
                        // begin at offset 0.
                        string text = System.Text.Encoding.ASCII.GetString(SharedBuffer, 0, len);
                        if (text.Contains(AppResources.Strings.GetGzipVariant1Marker()))
                        {
                            result = Signatures()[1];
                        }
                        else if (text.Contains(AppResources.Strings.GetGzipVariant2Marker()))
                        {
                            result = Signatures()[2];
                        }
                        else if (text.StartsWith(AppResources.Strings.GetGzipVariant3Prefix()))
                        {
                            result = Signatures()[5];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CoreHelpers.Log(AppResources.Strings.GetGzipDetectErrorText() + Signatures()[0].Extra03() + AppResources.Strings.GetErrorSeparator() + ex.Message);
            }
            // Also reached after a logged exception, so a failed decompression still yields the
            // generic signature rather than null.
            if (result == null)
            {
                result = Signatures()[0];
            }
            return result;
        }

        /// <summary>
        /// Up to 4096 bytes are decompressed in one Read, leaving the caller's stream open.
        /// associatedText is replaced only when more than 256 bytes came out; otherwise, or on an
        /// exception, it keeps the value the caller passed in.
        /// </summary>
        public override void Read2(Stream stream, ref Image image, ref String associatedText, ref Variant extraFileExtension, InfoReport propertyList, bool getAllProperties)
        {
            image = null;
            extraFileExtension = Variant.Zero;
            try
            {
                int len = 0;
                using (var gs = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress, true))
                {
                    len = gs.Read(SharedBuffer, 0, 4096);
                }
                if (len > 256)
                    associatedText = System.Text.Encoding.ASCII.GetString(SharedBuffer, 0, len);
            }
            catch (Exception ex)
            {
                CoreHelpers.Log(AppResources.Strings.GetGzipReadErrorText() + Signatures()[0].Extra03() + AppResources.Strings.GetErrorSeparator() + ex.Message);
            }
        }
    }
}
