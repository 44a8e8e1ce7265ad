/*
 * Reads the common header at the start of each object block and checks a block's checksum. The
 * constructor records the block number, then reads the checksum, object id, transaction id, a
 * 16-bit type, 16-bit flags and a 16-bit subtype: 30 bytes from sectorStart. Subclasses begin
 * their own fields at sectorStart + 32. WriteFields is virtual, and each subclass override calls
 * it first so these fields lead the report.
 */
using App.Core;
using Archive;
using ObriRa.FileSystem.Apfs;
using System;

namespace Views
{
    public class ObjectHeader : EntryBase
    {
        public long Address;
        public ulong Checksum;
        public ulong ObjectId;
        public ulong TransactionId;
        public ObriRa.FileSystem.Apfs.BlockType ObjectType;
        public ObriRa.FileSystem.Apfs.BlockType ContentType;
        public ushort Flags;

        // The names under which the APFS scanner reads the type and subtype.
        public ObriRa.FileSystem.Apfs.BlockType Type => ObjectType;
        public ObriRa.FileSystem.Apfs.BlockType Subtype => ContentType;

        public ObjectHeader(long blockNum, byte[] fileBytes, int sectorStart)
        {
            Address = blockNum;

            int pos = sectorStart;

            Checksum = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            ObjectId = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;
            TransactionId = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(fileBytes, pos)); pos += 8;

            ObjectType = (ObriRa.FileSystem.Apfs.BlockType)CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(fileBytes, pos)); pos += 2;
            Flags = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(fileBytes, pos)); pos += 2;
            ContentType = (ObriRa.FileSystem.Apfs.BlockType)CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(fileBytes, pos)); pos += 2;
        }

        /// <summary>
        /// Keeps two running sums modulo 4294967295 over 32-bit words, first from byte 8 to the
        /// end, then over the two words at 0 and 4 that the constructor reads as Checksum, and
        /// passes only if both sums end at zero. Example: words 5 then 3 give sum1 5 then 8 and
        /// sum2 5 then 13. A length under 32, a length not a multiple of 4, or a range past the
        /// array returns false before anything is read.
        /// </summary>
        public static bool ValidateChecksum(byte[] block, int start, int length)
        {
            if (length < 32 || length % 4 != 0 || start < 0 || start + length > block.Length)
            {
                return false;
            }

            ulong sum1 = 0;
            ulong sum2 = 0;
            for (int pos = 8; pos < length; pos += 4)
            {
                sum1 = (sum1 + CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(block, start + pos))) % 4294967295;
                sum2 = (sum2 + sum1) % 4294967295;
            }

            for (int pos = 0; pos < 8; pos += 4)
            {
                sum1 = (sum1 + CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(block, start + pos))) % 4294967295;
                sum2 = (sum2 + sum1) % 4294967295;
            }

            return (sum1 == 0 && sum2 == 0);
        }

        public virtual void WriteFields(InfoReport swriter)
        {
            swriter.AddItem(AppResources.Strings.acH(), (long)ObjectId, true);
            swriter.AddItem(AppResources.Strings.ach(), (long)TransactionId, true);
            swriter.AddItem(AppResources.Strings.acI(), ObjectType.ToString());
            swriter.AddItem(AppResources.Strings.aci(), Flags, true);
            swriter.AddItem(AppResources.Strings.acJ(), ContentType.ToString());
        }
    }
}
