/*
 * Recognises HTML documents by one of three fixed 6-byte openings and reads the whole stream back
 * as text into associatedText, producing no image.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using App.Core;
using ObriRa.Formats;
using Imaging;

namespace FileFormats
{
    /// <summary>
    /// html documents
    /// </summary>
    public class MarkupTextFormat : FormatHandler
    {
        char[] whitespace = [' ', '\t', '\r', '\n'];
        public MarkupTextFormat()
            : base()
        {
            Signatures().Add(new FormatSignature(this, FormatType.Documents, true, AppResources.Strings.GetKnownFileTypesDescriptionText(), AppResources.Strings.GetHtmlDescription()));
        }
        /// <summary>
        /// Each line of the condition is a complete six-byte alternative, because &amp;&amp; binds
        /// tighter than ||. bytes needs at least 6 entries, and the comparison is case-sensitive
        /// byte by byte.
        /// </summary>
        public override FormatSignature Detect(byte[] bytes, DiskVolume p, long sectorIndex)
        {
            //<HTML>
            if (
                bytes[0] == 0x3C && bytes[1] == 0x21 && bytes[2] == 0x44 && bytes[3] == 0x4F && bytes[4] == 0x43 && bytes[5] == 0x54 ||
                bytes[0] == 0x3C && bytes[1] == 0x68 && bytes[2] == 0x74 && bytes[3] == 0x6D && bytes[4] == 0x6C && bytes[5] == 0x3E ||
                bytes[0] == 0x3C && bytes[1] == 0x48 && bytes[2] == 0x54 && bytes[3] == 0x4D && bytes[4] == 0x4C && bytes[5] == 0x3E)
            {
                return Signatures()[0];
            }
            else
            {
                return null;
            }
        }
        public override void Read2(Stream stream, ref Image image, ref String associatedText, ref Variant extraFileExtension, InfoReport propertyList, bool getAllProperties)
        {
            image = null;
            extraFileExtension = Variant.Zero;
            // StreamReader uses its default encoding with byte-order-mark detection and reads from
            // the current position to the end. The reader is not disposed, so the caller's stream
            // stays open.
            StreamReader streamReader = new StreamReader(stream);
            //hopefully it isn't too large a file.  this is the reality-ness of it!
            associatedText = streamReader.ReadToEnd();            
        }
    }
}
