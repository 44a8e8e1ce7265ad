/*
 * Decodes an 18-byte block of B-tree settings, starting at a caller-given offset, into six fields
 * and adds them to an InfoReport under a caller-supplied label prefix. The constructor reads the
 * values in a fixed order, each through BitConverter and a CoreHelpers byte-order helper, so the
 * array must hold 18 bytes from pos onward.
 */
using App.Core;
using System;

namespace App.Dialogs
{
    public class BTreeInfo
    {
        public ushort Flags;
        public ushort Depth;
        public uint NodeSize;
        public uint KeySize;
        public uint RecordCount;
        public ushort Reserved;

        /// <summary>
        /// pos is a local copy, so the caller's offset does not move; VolumeSuperblock advances its
        /// own position past this block.
        /// </summary>
        public BTreeInfo(byte[] bytes, int pos)
        {
            this.Flags = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, pos));
            pos += 2;
            this.Depth = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, pos));
            pos += 2;

            this.NodeSize = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bytes, pos));
            pos += 4;
            this.KeySize = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bytes, pos));
            pos += 4;
            this.RecordCount = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bytes, pos));
            pos += 4;

            this.Reserved = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, pos));
            pos += 2;

        }
        /// <summary>
        /// Each label is the prefix followed by a resource string, so one report can hold several
        /// such blocks under different prefixes.
        /// </summary>
        public void WriteTo(string name, InfoReport swriter)
        {
            swriter.AddItem(name + AppResources.Strings.Hb(), this.Flags, true);
            swriter.AddItem(name + AppResources.Strings.HC(), this.Depth, true);

            swriter.AddItem(name + AppResources.Strings.Hc(), this.NodeSize, true);
            swriter.AddItem(name + AppResources.Strings.HD(), this.KeySize, true);
            swriter.AddItem(name + AppResources.Strings.Hd(), this.RecordCount, true);
            swriter.AddItem(name + AppResources.Strings.HE(), this.Reserved, true);

        }
    }
}
