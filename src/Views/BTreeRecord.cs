/*
 * Parses one catalog B-tree record: a key of parent ID and name, then either a child node number
 * for index records or a typed leaf payload. Leaf types 2 and 1 become FileEntry (LeftChild) and
 * FolderEntry (RightChild), and types 3 and 4 become CatalogThread labels. Each payload is parsed
 * only when the buffer holds enough bytes for it.
 */
using App.Core;
using FileRecords;
using FileSystems;
using System;
using System.Text;
using Strings = AppResources.Strings;

namespace Views;

public class BTreeRecord : PartitionTableBase.PartitionNode
{
    public BTreeRecord(PartitionScanner owner, int nodeId, byte[] data, int offset, bool isIndex)
    {
        int pos = offset;
        int keyLength = data[pos++];
        pos++;
        // The key length counts the bytes after the length byte. It must cover the reserved byte,
        // the 4-byte parent ID and the name length, and the key must fit within the buffer.
        if (keyLength >= 6 && offset + 1 + keyLength <= data.Length)
        {
            StartLba = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos));
            pos += 4;
            Title = ReadPascalString(data, pos);
            // Skips the rest of the key, keyLength - 5 bytes, because the reserved byte and parent
            // ID were already read. Example: keyLength 10 moves the cursor from offset + 6 to
            // offset + 11, which is offset + 1 + keyLength.
            pos += keyLength - 5;
            if (isIndex)
            {
                if (pos + 4 <= data.Length)
                {
                    EndLba = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos));
                    pos += 4;
                }
            }
            else
            {
                // Leaf data starts on an even position, so an odd pos gains one byte.
                pos += pos % 2;
                if (pos >= data.Length)
                {
                    return;
                }
                byte recordType = data[pos++];
                pos++;
                int available = data.Length - pos;
                switch (recordType)
                {
                    // The minimum sizes match what each parser reads: 96 bytes for files, 52 for
                    // folders, and 13 for threads (8 skipped, a 4-byte ID and a length byte).
                    case 2:
                        if (available >= 96)
                        {
                            LeftChild = new FileEntry(owner, data, pos);
                            LeftChild.entryName = Title;
                            LeftChild.Number = nodeId;
                        }
                        break;
                    case 1:
                        if (available >= 52)
                        {
                            RightChild = new FolderEntry(owner, data, pos);
                            RightChild.entryName = Title;
                            RightChild.Number = nodeId;
                        }
                        break;
                    case 3:
                        if (available >= 13)
                        {
                            Label = new CatalogThread(data, pos);
                        }
                        break;
                    case 4:
                        if (available >= 13)
                        {
                            Label = new CatalogThread(data, pos);
                        }
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Reads a length byte and that many characters, capped to the bytes left, and decodes them
    /// with the configured encoding. It applies the same character replacement used for other
    /// names. Example: length 200 with 50 bytes left reads 50.
    /// </summary>
    public static string ReadPascalString(byte[] data, int offset)
    {
        string text = Strings.l();
        int pos = offset;
        ushort length = data[pos++];
        int count = Math.Min(length, data.Length - pos);
        if (count > 0)
        {
            text = Encoding.GetEncoding(Strings.Hp()).GetString(data, pos, count);
        }
        return text.Replace(Strings.X(), Strings.l());
    }
}
