using Imaging;

namespace App.Views
{
    /// <summary>
    /// What every listed item carries: its name, where its data starts, its size, the format it
    /// was recognised as, and the flags that the tree and the scanners set on it.
    /// </summary>
    public class EntryFlags
    {
        public string entryName;
        public long entryOffset;
        public long fileSize;
        public FormatSignature formatSignature;

        public string Description;

        private bool deleted;
        private bool noChain;
        private bool expanded;
        protected string rootPath;

        public long Offset { get => entryOffset; set => entryOffset = value; }
        public long Size { get => fileSize; set => fileSize = value; }
        public FormatSignature Format { get => formatSignature; set => formatSignature = value; }

        public void SetDeleted(bool value) => deleted = value;
        public bool IsDeleted() => deleted;

        /// <summary>A second flag that a scanner sets and hands on to the children (exFAT: an entry not in use).</summary>
        public void A(bool value) => noChain = value;
        public bool a() => noChain;

        public void Expand(bool value) => expanded = value;
        public bool Expanded() => expanded;

        public string RootPath() => rootPath ?? entryName;
    }
}
