/*
 * Classifies plain-text markup files into one of four signatures and previews them as text. Detect
 * picks the signature from the leading bytes. Read2 loads up to 32 KB into SharedBuffer and keeps
 * only the leading run of printable ASCII, whose length GetMaxLength measures.
 */
using System;
using System.Collections.Generic;
using App.Core;
using ObriRa.Formats;
using Imaging;

namespace FileSignatures
{
    public class TextMarkupFormat : FormatHandler
    {
        public TextMarkupFormat()
        {
            // Signature order matters because Detect returns them by index 0 to 3, so inserting or
            // reordering here changes which type a match reports.
            Signatures().Add(new FormatSignature(this, FormatType.Other, true, AppResources.Strings.str_Documents, AppResources.Strings.FORMAT_TextMarkup_1));
            Signatures().Add(new FormatSignature(this, FormatType.Other, true, AppResources.Strings.str_Documents, new List<string> { AppResources.Strings.FORMAT_TextMarkup_2a, AppResources.Strings.FORMAT_TextMarkup_2b }));
            Signatures().Add(new FormatSignature(this, FormatType.Other, true, AppResources.Strings.str_Documents, AppResources.Strings.FORMAT_TextMarkup_3));
            Signatures().Add(new FormatSignature(this, FormatType.Other, true, AppResources.Strings.str_Documents, AppResources.Strings.FORMAT_TextMarkup_4));
        }

        public override FormatSignature Detect(byte[] bytes, DiskVolume record, long position)
        {
            FormatSignature result = null;
            if (bytes[0] == '-' && bytes[1] == '-' && bytes[2] == '-' && bytes[3] == '-' && bytes[4] == '-')
            {
                // Takes the 64 bytes after the five dashes, so the buffer must hold at least 69
                // bytes; markers are tested in order and the first prefix match wins.
                string rendererLine = System.Text.Encoding.ASCII.GetString(bytes, 5, 0x40);
                if (rendererLine.StartsWith(AppResources.Strings.FORMAT_TextMarkup_Marker1, StringComparison.InvariantCulture))
                {
                    result = Signatures()[0];
                }
                else if (rendererLine.StartsWith(AppResources.Strings.FORMAT_TextMarkup_Marker2, StringComparison.InvariantCulture))
                {
                    result = Signatures()[1];
                }
                else if (rendererLine.StartsWith(AppResources.Strings.FORMAT_TextMarkup_Marker3, StringComparison.InvariantCulture))
                {
                    result = Signatures()[2];
                }
            }
            else if (bytes[0] == 'c' && bytes[1] == 'l' && bytes[2] == 'i' && bytes[3] == 'e' && bytes[4] == 'n' && bytes[5] == 't')
            {
                // The word client must end its line, and both keywords must occur within the first
                // 64 bytes for signature 3.
                if (bytes[6] == '\n' || bytes[6] == '\r')
                {
                    string headerLine = System.Text.Encoding.ASCII.GetString(bytes, 0, 0x40);
                    if (headerLine.Contains(AppResources.Strings.FORMAT_TextMarkup_Keyword1) && headerLine.Contains(AppResources.Strings.FORMAT_TextMarkup_Keyword2))
                    {
                        result = Signatures()[3];
                    }
                }
            }
            return result;
        }

        public override void Read2(System.IO.Stream stream, ref System.Drawing.Image image, ref string text, ref Variant thumbnailType, InfoReport context, bool highPriority)
        {
            image = null;
            thumbnailType = Variant.Zero;
            // Files under 16 bytes get no text.
            if (stream.Length < 16)
            {
                return;
            }
            stream.ReadExactly(SharedBuffer, 0, Math.Min(32768, (int)stream.Length));
            long max = 0;
            GetMaxLength(SharedBuffer, ref max);
            // Clamping to the stream length drops bytes past what was actually read, which could
            // be left in SharedBuffer from an earlier call.
            max = Math.Min(max, stream.Length);
            text = System.Text.Encoding.ASCII.GetString(SharedBuffer, 0, (int)max);
        }

        private static void GetMaxLength(byte[] bytes, ref long maxLength)
        {
            int result = 0;
            // Counts bytes from the start while each is 0x20–0x7F or tab, LF, form feed or CR, up
            // to 32768. Example: "ab\tc\0x" gives 4.
            while (result < 32768 && (((bytes[result] >= 0x20 && bytes[result] < 0x80) || bytes[result] == 9 || bytes[result] == 10 || bytes[result] == 12 || bytes[result] == 13)))
            {
                result++;
            }
            maxLength = result;
        }
    }
}
