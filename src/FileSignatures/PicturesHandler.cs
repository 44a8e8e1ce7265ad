using System;
using System.Drawing;
using System.IO;
using App.Core;
using Imaging;


namespace FileSignatures
{
    /// <summary>
    /// Recognises a picture format by its 8 byte signature.
    /// No preview is produced for this format.
    /// </summary>
    /// <seealso cref="FormatHandler"/>
    /// <seealso cref="FormatSignature"/>
    public class PicturesHandler : FormatHandler
    {
        /// <summary>
        /// The class constructor.  Registers the format signature.
        /// </summary>
        public PicturesHandler()
        {
            this.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Pictures, true, global::AppResources.Strings.Md(), global::AppResources.Strings.NZ()));
        }

        /// <summary>
        /// Determines if this reader can handle the given data.
        /// </summary>
        /// <param name="bytes">the first bytes of the file</param>
        /// <param name="q">the volume the data was read from, or null</param>
        /// <param name="cS">the offset of the file on the volume</param>
        /// <returns>The format information or null</returns>
        public override FormatSignature Detect(byte[] bytes, DiskVolume q, long cS)
        {
            // Reads bytes[0] to bytes[7], so the caller must pass at least eight bytes.
            FormatSignature fd = null;
            if ((bytes[0] == 0x06) && (bytes[1] == 0x06) && (bytes[2] == 0xED) && (bytes[3] == 0xF5) &&
                (bytes[4] == 0xD8) && (bytes[5] == 0x1D) && (bytes[6] == 0x46) && (bytes[7] == 0xE5))
            {
                // With a volume, the match is confirmed by reading the volume at cS + 4096;
                // without one, the first 8 bytes are enough.
                if (q != null)
                {
                    try
                    {
                        // the same signature must appear again 4096 bytes past the start
                        q.SeekTo(cS);
                        q.Skip(4096);
                        // Overwrites FormatHandler.SharedBuffer and moves q's position; only the
                        // first 8 of the 32 bytes are compared.
                        q.ReadBytes(FormatHandler.SharedBuffer, 0, 32);
                        if ((FormatHandler.SharedBuffer[0] == 0x06) && (FormatHandler.SharedBuffer[1] == 0x06) && (FormatHandler.SharedBuffer[2] == 0xED) && (FormatHandler.SharedBuffer[3] == 0xF5) &&
                             (FormatHandler.SharedBuffer[4] == 0xD8) && (FormatHandler.SharedBuffer[5] == 0x1D) && (FormatHandler.SharedBuffer[6] == 0x46) && (FormatHandler.SharedBuffer[7] == 0xE5))
                        {
                            fd = this.Signatures()[0];
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception from the volume reads is logged, and fd stays null.
                        CoreHelpers.Log(global::AppResources.Strings.MJ() + this.Signatures()[0].Extra03() + global::AppResources.Strings.mN() + e.Message);
                    }
                }
                else
                {
                    fd = this.Signatures()[0];
                }
            }

            return fd;
        }

        /// <summary>
        /// Produces no preview for this format.
        /// </summary>
        public override void Read2(Stream stream, ref Image image, ref string name, ref Variant variant, InfoReport report, bool flag)
        {
            image = null;
            variant = Variant.ZeroAlt;
        }
    }
}
