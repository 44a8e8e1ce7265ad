/*
 * Holds a fixed pair of strings, readable through properties or the matching getter methods, which
 * return the same fields.
 */
namespace App.Views
{
    public class StringPair
    {
        private readonly string key;
        private readonly string value;

        /// <summary>
        /// Arguments are stored as given, null included, with no check.
        /// </summary>
        public StringPair(string key, string value)
        {
            this.key = key;
            this.value = value;
        }

        public string Key => key;
        public string Value => value;

        public string GetKey()
        {
            return key;
        }

        public string GetValue()
        {
            return value;
        }
    }
}
