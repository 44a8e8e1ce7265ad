/*
 * Reads a 48-byte record at pos: a 32-byte ASCII name cut at its first null and trimmed, a 64-bit
 * time converted by ApfsScanner.ConvertTimestamp, and a 64-bit sequence value. WriteTo adds the
 * three values to a report under a caller prefix.
 */
using App.Core;
using FileSystems;
using System;
using System.Text;

namespace App.Dialogs
{
    public class NamedTimestamp
    {
        public string Name;
        public DateTime Timestamp;
        public ulong Sequence;

        public NamedTimestamp(byte[] bytes, int pos)
        {
            this.Name = CoreHelpers.TrimAtNull(Encoding.ASCII.GetString(bytes, pos, 32)).Trim();
            pos += 32;

            this.Timestamp = ApfsScanner.ConvertTimestamp(CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(bytes, pos)));
            pos += 8;

            this.Sequence = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(bytes, pos));
            pos += 8;

        }

        public void WriteTo(string name, InfoReport swriter)
        {
            swriter.AddItem(name + AppResources.Strings.HA(), this.Name);
            swriter.AddItem(name + AppResources.Strings.Ha(), Timestamp.ToString());
            swriter.AddItem(name + AppResources.Strings.HB(), (long)Sequence, true);
        }
    }
}
