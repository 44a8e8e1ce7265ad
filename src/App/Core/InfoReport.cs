using System.Collections.Generic;

namespace App.Core
{
    /// <summary>
    /// An ordered list of named values that a scanner or a format handler writes about a volume,
    /// an entry or a file. Numbers are written in decimal, or in hex with a 0x prefix.
    /// </summary>
    public class InfoReport
    {
        public class ReportItem
        {
            private readonly string key;
            private readonly string value;

            public ReportItem(string key, string value)
            {
                this.key = key;
                this.value = value;
            }

            public string GetKey() => key;
            public string GetValue() => value;
            public string PropertyKey => key;
            public string PropertyValue => value;
        }

        private readonly List<ReportItem> items = new List<ReportItem>();

        public void AddItem(string key, string value)
        {
            items.Add(new ReportItem(key, value));
        }

        public void AddItem(string key, long value, bool hex)
        {
            AddItem(key, hex ? "0x" + value.ToString("X") : value.ToString());
        }

        public void AddItem(string key, ulong value, bool hex)
        {
            AddItem(key, hex ? "0x" + value.ToString("X") : value.ToString());
        }

        /// <summary>A text with the raw number it was made from, e.g. "Directory (0x10)".</summary>
        public void AddItem(string key, string text, long raw, bool hex)
        {
            AddItem(key, text + " (" + (hex ? "0x" + raw.ToString("X") : raw.ToString()) + ")");
        }

        public IEnumerable<ReportItem> GetItems() => items;
    }
}
