using System.Collections.Generic;
using ObriRa.Formats;

namespace Imaging
{
    /// <summary>One kind of file that a handler recognises: its category, names and size.</summary>
    public class FormatSignature
    {
        private readonly FormatType type;
        private readonly bool carvable;
        private readonly string category;
        private readonly List<string> names;
        private readonly int size;
        private string description;

        public FormatHandler Handler { get; }
        public bool Enabled { get; set; }

        public FormatSignature(FormatHandler owner, FormatType type, bool carvable, string category, string name, int size = 0)
            : this(owner, type, carvable, category, new List<string> { name }, size)
        {
        }

        public FormatSignature(FormatHandler owner, FormatType type, bool carvable, string category, List<string> names, int size = 0)
        {
            Handler = owner;
            this.type = type;
            this.carvable = carvable;
            this.category = category;
            this.names = names;
            this.size = size;
        }

        /// <summary>True where the item's end is known from its own data, so no size limit is asked for.</summary>
        public bool IsAnchored() => !carvable;

        public bool HasFixedSize() => size > 0;

        /// <summary>The name that an exported item's extension is made from.</summary>
        public string Extra03() => names.Count > 0 ? names[0] : category;

        public void Label(string text) => description = text;
    }
}
