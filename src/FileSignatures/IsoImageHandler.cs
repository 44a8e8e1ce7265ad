/*
 * Recognises a disc image by six fixed bytes and reports the text fields of its primary volume
 * descriptor. Detect only matches bytes and returns the single registered signature. Read2 clears
 * the preview outputs and calls ReadVolumeDescriptor. ReadVolumeDescriptor seeks from the stream's
 * current position into the FormatHandler SharedBuffer and walks a cursor through fixed field
 * offsets.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using App.Core;
using Imaging;

namespace FileSignatures
{
    /// <summary>
    /// Recognises optical disc images and reports the fields of their primary volume descriptor.
    /// </summary>
    /// <seealso cref="FormatHandler"/>
    /// <seealso cref="FormatSignature"/>
    public class IsoImageHandler : FormatHandler
    {
        /// <summary>
        /// The class constructor.  Registers the format signature.
        /// </summary>
        public IsoImageHandler()
        {
            // Only one signature is registered, so Detect and ReadVolumeDescriptor's callers can
            // rely on Signatures()[0].
            this.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.DiskImages, true, global::AppResources.Strings.KR(), new List<string> { global::AppResources.Strings.Nz() }, 32 * 1024));
        }

        /// <summary>
        /// Determines if this reader can handle the given data.
        /// </summary>
        /// <param name="bytes">the first bytes of the data</param>
        /// <param name="q">the volume the data was read from, or null</param>
        /// <param name="cS">the offset of the data on the volume</param>
        /// <returns>The format information or null</returns>
        public override FormatSignature Detect(byte[] bytes, DiskVolume q, long cS)
        {
            // Stays null unless all six bytes match. The buffer must hold at least six bytes or
            // the indexing throws.
            FormatSignature fd = null;

            // volume descriptor type 1 followed by the standard identifier
            if ((bytes[0] == 0x01) && (bytes[1] == 0x43) && (bytes[2] == 0x44) &&
                (bytes[3] == 0x30) && (bytes[4] == 0x30) && (bytes[5] == 0x31))
            {
                fd = this.Signatures()[0];
            }

            return fd;
        }

        /// <summary>
        /// Reads the volume descriptor and adds its fields to the report.
        /// No preview image is produced.
        /// </summary>
        public override void Read2(Stream stream, ref Image image, ref string name, ref Variant variant, InfoReport report, bool flag)
        {
            image = null;
            variant = Variant.ZeroAlt;

            // ReadVolumeDescriptor sets this to the size in bytes, or to 0 when the stored copies
            // disagree.
            long volumeSize = 0;
            ReadVolumeDescriptor(stream, ref volumeSize, report);
        }

        /// <summary>
        /// pos is a running cursor, so each increment must equal its field's width or every later
        /// field shifts. propertyList may be null; the fields are then parsed but not reported.
        /// </summary>
        private void ReadVolumeDescriptor(Stream j, ref long n, InfoReport propertyList)
        {
            n = 0;
            // The seek is relative, so the stream must sit at the start of the image. 32768 bytes
            // is 16 sectors of 2048.
            j.Seek(32768, SeekOrigin.Current);

            // This overwrites the first 1024 bytes of the buffer that FormatHandler shares with
            // other handlers. ReadExactly throws if the stream ends first.
            j.ReadExactly(SharedBuffer, 0, 1024);
            int pos = 1;

            // get standard identifier
            string d0 = System.Text.Encoding.ASCII.GetString(SharedBuffer, pos, 5);
            pos += 5;
            // On a mismatch the method returns with n still 0 and nothing reported.
            if (d0 != global::AppResources.Strings.nA())
                return;
            // Skips the version byte and one unused byte, so the system identifier starts at 8 and
            // the volume identifier at 40.
            pos++;
            pos++;

            // get system identifier
            string systemId = System.Text.Encoding.ASCII.GetString(SharedBuffer, pos, 32).Trim();
            pos += 32;

            // get volume identifier
            string volumeId = System.Text.Encoding.ASCII.GetString(SharedBuffer, pos, 32).Trim();
            pos += 32;

            pos += 8; // unused

            // The block count is stored twice, little-endian at 80 and big-endian at 84, so it can
            // be cross-checked.
            uint blockCountLe = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, pos));
            pos += 4;
            uint blockCountBe = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, pos));
            pos += 4;

            pos += 32;

            // Skips two 4-byte fields at 120 and 124, leaving the block size at 128 and 130.
            pos += 4;
            pos += 4;

            uint blockSizeLe = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, pos));
            pos += 2;
            uint blockSizeBe = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(SharedBuffer, pos));
            pos += 2;

            if (blockCountLe == blockCountBe && blockSizeLe == blockSizeBe)
            {
                // Widening to long stops the product from wrapping. For example, 3,000,000 blocks
                // of 2048 bytes is 6,144,000,000, which is above the uint range.
                n = (long)blockCountLe * (long)blockSizeLe;
            }

            pos += 8;

            // These four skips pass from 140 to 156. The 34-byte skip below then brings the text
            // fields to 190.
            pos += 4;

            pos += 4;

            pos += 4;

            pos += 4;

            pos += 34;

            // Four trimmed 128-byte fields start at 190, 318, 446 and 574.
            string t1 = System.Text.Encoding.ASCII.GetString(SharedBuffer, pos, 128).Trim();
            pos += 128;
            string t2 = System.Text.Encoding.ASCII.GetString(SharedBuffer, pos, 128).Trim();
            pos += 128;
            string t3 = System.Text.Encoding.ASCII.GetString(SharedBuffer, pos, 128).Trim();
            pos += 128;
            string t4 = System.Text.Encoding.ASCII.GetString(SharedBuffer, pos, 128).Trim();
            pos += 128;
            // Three 37-byte fields at 702, 739 and 776 are read as their first 36 bytes.
            string t5 = System.Text.Encoding.ASCII.GetString(SharedBuffer, pos, 36).Trim();
            pos += 37;
            string t6 = System.Text.Encoding.ASCII.GetString(SharedBuffer, pos, 36).Trim();
            pos += 37;
            string t7 = System.Text.Encoding.ASCII.GetString(SharedBuffer, pos, 36).Trim();
            pos += 37;
            // Four 17-byte fields at 813, 830, 847 and 864 are read as 16 characters each. The
            // last ends at 881, inside the 1024 bytes read.
            string t8 = System.Text.Encoding.ASCII.GetString(SharedBuffer, pos, 16).Trim();
            pos += 17;
            string t9 = System.Text.Encoding.ASCII.GetString(SharedBuffer, pos, 16).Trim();
            pos += 17;
            string t10 = System.Text.Encoding.ASCII.GetString(SharedBuffer, pos, 16).Trim();
            pos += 17;
            string t11 = System.Text.Encoding.ASCII.GetString(SharedBuffer, pos, 16).Trim();
            pos += 17;

            // Each field is added only when it differs from the resource string l(). Only the
            // labels for t5 and t8 go through Localization.Translate.
            if (propertyList != null)
            {
                if (systemId != global::AppResources.Strings.l())
                    propertyList.AddItem(global::AppResources.Strings.na(), systemId);
                if (volumeId != global::AppResources.Strings.l())
                    propertyList.AddItem(global::AppResources.Strings.nB(), volumeId);
                if (t1 != global::AppResources.Strings.l())
                    propertyList.AddItem(global::AppResources.Strings.nb(), t1);
                if (t2 != global::AppResources.Strings.l())
                    propertyList.AddItem(global::AppResources.Strings.nC(), t2);
                if (t3 != global::AppResources.Strings.l())
                    propertyList.AddItem(global::AppResources.Strings.nc(), t3);
                if (t4 != global::AppResources.Strings.l())
                    propertyList.AddItem(global::AppResources.Strings.nD(), t4);
                if (t5 != global::AppResources.Strings.l())
                    propertyList.AddItem(Localization.Translate(global::AppResources.Strings.kg()), t5);
                if (t6 != global::AppResources.Strings.l())
                    propertyList.AddItem(global::AppResources.Strings.nd(), t6);
                if (t7 != global::AppResources.Strings.l())
                    propertyList.AddItem(global::AppResources.Strings.nE(), t7);
                if (t8 != global::AppResources.Strings.l())
                    propertyList.AddItem(Localization.Translate(global::AppResources.Strings.kE()), t8);
                if (t9 != global::AppResources.Strings.l())
                    propertyList.AddItem(global::AppResources.Strings.ne(), t9);
                if (t10 != global::AppResources.Strings.l())
                    propertyList.AddItem(global::AppResources.Strings.nF(), t10);
                if (t11 != global::AppResources.Strings.l())
                    propertyList.AddItem(global::AppResources.Strings.nf(), t11);
            }
        }
    }
}
