/*
 * Matches one file kind on eight fixed leading bytes and returns its single registered signature
 * or null; reading extracts nothing and leaves the text argument as passed in.
 */
namespace FileFormats
{
    using App.Core;
    using Imaging;
    using System.IO;

    public class BudSignature : FormatHandler
    {
        public BudSignature()
        {
            Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Other, true,
                AppResources.Strings.lc(), AppResources.Strings.MT()));
        }

        public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
        {
            FormatSignature signature = null;
            // All eight bytes must match exactly, so the buffer must hold at least eight bytes;
            // any difference yields null.
            if (bytes[0] == 0 && bytes[1] == 0 && bytes[2] == 0 && bytes[3] == 1 && bytes[4] == 66 && bytes[5] == 117 && bytes[6] == 100 && bytes[7] == 49)
            {
                signature = Signatures()[0];
            }
            return signature;
        }

        public override void Read2(Stream stream, ref System.Drawing.Image image, ref string text, ref Variant variant, 
            InfoReport report, bool flag)
        {
            image = null;
            variant = Variant.Unknown;
        }
    }
}
