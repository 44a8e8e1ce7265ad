using System.Collections.Generic;
using System.IO;
using App.Core;
using App.Views;

namespace Imaging
{
    /// <summary>
    /// A file format: the signatures it recognises at the start of some data, and the reader that
    /// gives a file's image or text and its details.
    /// </summary>
    public abstract class FormatHandler
    {
        /// <summary>A scratch buffer that the readers share for their header reads.</summary>
        public static byte[] SharedBuffer = new byte[1 << 20];

        private readonly List<FormatSignature> signatures = new List<FormatSignature>();

        public List<FormatSignature> Signatures() => signatures;

        /// <summary>The signature that the data at the start of the buffer matches, or null.</summary>
        public abstract FormatSignature Detect(byte[] buffer, DiskVolume volume, long position);

        public abstract void Read2(Stream stream, ref System.Drawing.Image image, ref string text, ref Variant kind, InfoReport report, bool thumbnailOnly);

        /// <summary>The name an exported item gets, without its extension.</summary>
        public virtual string BuildFileName(EntryFlags entry) => ComposeFileName(entry, string.Empty);

        protected string ComposeFileName(EntryFlags entry, string suffix)
        {
            return (string.IsNullOrEmpty(entry.entryName) ? entry.Offset.ToString("X") : entry.entryName) + suffix;
        }

        /// <summary>Copies an item's bytes from the volume: its size, or at most max where it has none.</summary>
        public static void ExtractTo(DiskVolume volume, EntryFlags entry, Stream output, long max)
        {
            long length = entry.Size > 0 && entry.Size < max ? entry.Size : max;
            lock (volume)
            {
                volume.SeekTo(entry.Offset);
                volume.CopyTo2(output, length);
            }
        }
    }
}
