/*
 * Identifies ELF and PE executables from their leading bytes and, for PE files, pulls an icon
 * thumbnail and version strings out of the resource section. ElfFormat picks one of three
 * signatures from the header's type field and extracts nothing else.
 * PortableExecutableFormat.Detect validates the MZ header and the header at the offset stored at
 * byte 60, then picks a signature from the characteristics bits. Read2 runs GenerateThumbnail,
 * which walks the section table and estimates the file length. It then reads the resource section,
 * gathers blobs with CollectResources, draws icons through user32 and parses version blobs.
 */
using App.Core;
using ObriRa.Formats;
using Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Strings = AppResources.Strings;

namespace FileFormats
{
    public class ElfFormat : FormatHandler
    {
        /// <summary>
        /// Signatures are added in the order Detect indexes them: index 0, 1 and 2.
        /// </summary>
        public ElfFormat()
        {
            Signatures().Add(new FormatSignature(this, FormatType.Other, true, Strings.BinaryExecutable(), Strings.ElfExecutable()));
            Signatures().Add(new FormatSignature(this, FormatType.Other, true, Strings.BinaryExecutable(), Strings.ElfSharedObject()));
            Signatures().Add(new FormatSignature(this, FormatType.Other, true, Strings.BinaryExecutable(), Strings.ElfCoreDump()));
        }

        public override FormatSignature Detect(byte[] bytes, DiskVolume dirEntry, long clusterIndex)
        {
            FormatSignature fileTypeResult = null;
            if (bytes[0] == 0x7f && bytes[1] == 0x45 && bytes[2] == 0x4c && bytes[3] == 0x46)
            {
                fileTypeResult = Signatures()[0];
                // A value of 2 at byte 5 selects big-endian reading of the UInt16 type at offset
                // 16; any other value reads little-endian. Type 3 returns the second signature,
                // type 4 the third, and every other type the first. Machine and version are read
                // too, so bytes must hold at least 24 entries.
                bool bigEndian = bytes[5] == 2;
                int offset = 16;
                ushort type = bigEndian ? CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(bytes, offset)) : CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, offset));
                offset += 2;
                ushort machine = bigEndian ? CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(bytes, offset)) : CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, offset));
                offset += 2;
                uint version = bigEndian ? CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(bytes, offset)) : CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bytes, offset));
                offset += 4;

                if (type == 3)
                    fileTypeResult = Signatures()[1];
                else if (type == 4)
                    fileTypeResult = Signatures()[2];
            }
            return fileTypeResult;
        }

        public override void Read2(Stream stream, ref System.Drawing.Image thumbnail, ref string fileName, ref Variant thumbnailProcessingState, InfoReport propertyList, bool filenameOnly)
        {
            // Only the thumbnail outputs are reset; no properties are added for ELF files.
            thumbnail = null;
            thumbnailProcessingState = Variant.Unknown;
        }
    }

    public class PortableExecutableFormat : FormatHandler
    {
        public PortableExecutableFormat()
        {
            // Index 0 is the executable signature and index 1 the DLL signature, matching what
            // Detect returns.
            Signatures().Add(new FormatSignature(this, FormatType.Other, true, Strings.BinaryExecutable(), Strings.WindowsExecutable()));
            Signatures().Add(new FormatSignature(this, FormatType.Other, true, Strings.BinaryExecutable(), Strings.WindowsDll()));
        }

        /// <summary>
        /// These declarations are used by GenerateThumbnail to turn an icon blob into an icon
        /// handle and release it afterwards. Because user32 is a Windows library, their use is
        /// guarded by CoreHelpers.IsWindows.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "CreateIconFromResourceEx")]
        private static extern IntPtr CreateIconFromResourceEx(
            byte[] presbits,
            UInt32 dwResSize,
            bool fIcon, // true if its an icon; otherwise false
            UInt32 dwVer, // should set to 0x00030000
            int cx, // the Width desired
            int cy, // the Height desired
            UInt32 flags // Load Flags, 0 or 3
            );

        [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        public override FormatSignature Detect(byte[] bytes, DiskVolume dirEntry, long clusterIndex)
        {
            FormatSignature fileTypeResult = null;
            if (bytes[0] == 0x4d && bytes[1] == 0x5a) // all dos and windows exes begin with MZ
            {
                // The MZ header is walked field by field, keeping only the block sizes, the two
                // memory paragraph counts and the UInt32 at byte 60. Reads reach byte 63 before
                // any length check, so bytes must hold at least 64 entries.
                int offset = 2;

                ushort lastBlockSize = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, offset));
                offset += 2;

                ushort fileBlockSize = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, offset));
                offset += 2;

                CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, offset));
                offset += 2;

                CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, offset));
                offset += 2;

                ushort minMemoryParagraphs = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, offset));
                offset += 2;

                ushort maxMemoryParagraphs = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, offset));
                offset += 2;

                CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, offset));
                offset += 2;

                CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, offset));
                offset += 2;

                CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, offset));
                offset += 2;

                CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, offset));
                offset += 2;

                CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, offset));
                offset += 2;

                CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, offset));
                offset += 2;

                CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, offset));
                offset += 2;
                offset += 8;

                CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, offset));
                offset += 2;

                CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, offset));
                offset += 2;
                offset += 20;

                // After the 13 two-byte fields and the 8- and 20-byte gaps, offset is 60 here.
                int exeHeaderOffset = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bytes, offset));
                offset += 4;

                // These are plausibility checks on the MZ fields. A last-block size above 512, a
                // zero block count, or a minimum above the maximum rejects the file.
                if (lastBlockSize > 512 || fileBlockSize == 0 || minMemoryParagraphs > maxMemoryParagraphs)
                    return fileTypeResult;

                // The new header read below spans 24 bytes: 4+2+2+4+4+4+2+2 for the signature,
                // machine, section count, time stamp, symbol pointer, symbol count, optional
                // header size and characteristics.
                if (bytes.Length < exeHeaderOffset + 24) // not enough bytes to read exeHeader
                    return fileTypeResult;

                offset = exeHeaderOffset;

                if (offset < 0)
                    return fileTypeResult;

                uint ntSignature = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bytes, offset));
                offset += 4;

                CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, offset));
                offset += 2;

                CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, offset));
                offset += 2;

                CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bytes, offset));
                offset += 4;

                CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bytes, offset));
                offset += 4;

                CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(bytes, offset));
                offset += 4;

                CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, offset));
                offset += 2;

                ushort characteristics = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, offset));
                offset += 2;

                if (ntSignature != 0x00004550) // all new exes (win9x, winnt) begin with PE00
                    return fileTypeResult;

                // The 0x2000 bit is tested first, so a file with both bits gets the DLL signature.
                // For example, 0x2102 gives index 1, 0x0102 gives index 0, and 0x0100 gives null
                // despite a valid header.
                if ((characteristics & 0x2000) != 0)
                    fileTypeResult = Signatures()[1];
                else if ((characteristics & 0x0002) != 0)
                    fileTypeResult = Signatures()[0];
            }

            return fileTypeResult;
        }

        public override void Read2(Stream stream, ref System.Drawing.Image thumbnail, ref string fileName, ref Variant thumbnailProcessingState, InfoReport propertyList, bool filenameOnly)
        {
            thumbnail = null;
            thumbnailProcessingState = Variant.Unknown;

            long length = stream.Length;
            string winFileName = null;
            GenerateThumbnail(stream, ref length, ref thumbnail, true, true, propertyList, ref winFileName);
        }

        private void GenerateThumbnail(Stream stream, ref long length, ref System.Drawing.Image thumbnail, bool getIcon, bool getNames, InfoReport propertyList, ref string fileName)
        {
            length = 0;

            // The stream must start at the file's first byte. After this 64-byte read, the
            // relative seek below by headerOffset minus 64 lands exactly on headerOffset.
            stream.ReadExactly(SharedBuffer, 0, 64);

            int offset = 2;

            ushort lastBlockSize = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, offset));
            offset += 2;

            ushort fileBlockSize = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, offset));
            offset += 2;

            CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, offset));
            offset += 2;

            CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, offset));
            offset += 2;

            ushort minMemoryParagraphs = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, offset));
            offset += 2;

            ushort maxMemoryParagraphs = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, offset));
            offset += 2;

            CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, offset));
            offset += 2;

            CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, offset));
            offset += 2;

            CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, offset));
            offset += 2;

            CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, offset));
            offset += 2;

            CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, offset));
            offset += 2;

            CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, offset));
            offset += 2;

            CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, offset));
            offset += 2;
            offset += 8;

            CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, offset));
            offset += 2;

            CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, offset));
            offset += 2;
            offset += 20;

            uint headerOffset = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, offset));
            offset += 4;

            // The same MZ plausibility rules as Detect apply; failing them returns with no
            // thumbnail and no properties.
            if (lastBlockSize > 512 || fileBlockSize == 0 || minMemoryParagraphs > maxMemoryParagraphs)
                return;

            stream.Seek(headerOffset - offset, SeekOrigin.Current);

            stream.ReadExactly(SharedBuffer, 0, 24);

            offset = 0;

            uint ntSignature = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, offset));
            offset += 4;

            ushort imageFileMachine = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, offset));
            offset += 2;

            ushort numberOfSections = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, offset));
            offset += 2;

            uint timeDateStamp = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, offset));
            offset += 4;

            uint pointerToSymbolTable = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, offset));
            offset += 4;

            uint numberOfSymbols = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, offset));
            offset += 4;

            ushort sizeOfOptionalHeader = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, offset));
            offset += 2;

            ushort characteristics = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, offset));
            offset += 2;

            // Skipping the optional header leaves the stream at the section table, which is read
            // 40 bytes per section.
            stream.Seek(sizeOfOptionalHeader, SeekOrigin.Current);

            uint rsrcOffset = 0, rsrcSize = 0, rsrcRawOffset = 0;

            length = 0;

            // More than 256 sections ends the method, which also bounds the loop below.
            if (numberOfSections > 256)
                return;

            for (int i = 0; i < numberOfSections; i++)
            {
                stream.ReadExactly(SharedBuffer, 0, 40);

                // A section table reaching the end of the stream ends the method before any
                // resources are read.
                if (stream.Position >= stream.Length)
                    return;

                offset = 0;

                string sectionName = System.Text.Encoding.ASCII.GetString(SharedBuffer, offset, 8);
                offset += 8;
                int terminatingNullPos = sectionName.IndexOf('\0');
                if (terminatingNullPos >= 0)
                    sectionName = sectionName.Substring(0, terminatingNullPos);

                uint virtualSize = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, offset));
                offset += 4;

                uint virtualAddress = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, offset));
                offset += 4;

                uint sizeOfRawData = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, offset));
                offset += 4;

                uint rawDataOffset = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, offset));
                offset += 4;

                uint rawDataPtrRelocations = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, offset));
                offset += 4;

                uint pointerToLineNumbers = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, offset));
                offset += 4;

                ushort numberOfRelocations = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, offset));
                offset += 2;

                ushort numberOfLineNumbers = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, offset));
                offset += 2;

                uint flags = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, offset));
                offset += 4;

                // The resource section's file offset, virtual address and raw size are kept. If
                // several sections share the name, the last one wins.
                if (sectionName == Strings.RsrcSectionName())
                {
                    rsrcOffset = rawDataOffset;
                    rsrcRawOffset = virtualAddress;
                    rsrcSize = sizeOfRawData;
                }

                // heuristic to try to figure out how long the exe file is
                if (sizeOfRawData > 0 && sizeOfRawData % 32 == 0 && rawDataOffset + sizeOfRawData > length)
                    length = rawDataOffset + sizeOfRawData;

                // length becomes the largest end offset seen. A section at 0x400 with 0x200 raw
                // bytes gives 0x600, while a raw size that isn't a multiple of 32 is ignored. The
                // relocation pointer plus the relocation count can also raise length.
                if (numberOfRelocations > 0 && rawDataPtrRelocations + numberOfRelocations > length)
                    length = rawDataPtrRelocations + numberOfRelocations;
            }

            // Symbols count as 18 bytes each, so 10 symbols at 0x1000 push length to at least
            // 0x10B4.
            if (numberOfSymbols > 0 && numberOfSymbols < 65536)
            {
                if (pointerToSymbolTable + (18 * numberOfSymbols) > length)
                    length = pointerToSymbolTable + (18 * numberOfSymbols);
            }

            if (!getNames) // don't need the resources tree
                return;

            // The resource section must end within the estimated length and be at most 16 MiB. A
            // low length estimate therefore skips icon and version extraction entirely.
            if (rsrcOffset == 0 || rsrcSize == 0 || rsrcOffset + rsrcSize > length || rsrcSize > 16 * 1024 * 1024)
                return;

            byte[] resourceData = new byte[(int)rsrcSize];

            stream.Seek(rsrcOffset, SeekOrigin.Begin);
            stream.ReadExactly(resourceData, 0, (int)rsrcSize);

            List<byte[]> iconResources = new List<byte[]>();
            List<byte[]> versionResources = new List<byte[]>();

            try
            {
                // Type 3 blobs are gathered as icons and type 16 blobs as version data. An
                // exception in the first call also skips the second, and both lists keep what was
                // added before it.
                CollectResources(resourceData, rsrcRawOffset, 0, 0, 3, iconResources);
                CollectResources(resourceData, rsrcRawOffset, 0, 0, 16, versionResources);
            }
            catch (Exception ex)
            {
                CoreHelpers.LogException(ex);
            }

            if (CoreHelpers.IsWindows)
            {
                if (getIcon && iconResources.Count > 0)
                {
                    System.Drawing.Image curIconImage;
                    ushort biggestOffset = 0;
                    for (int i = 0; i < iconResources.Count; i++)
                    {
                        try
                        {
                            // Width and height are the UInt32 values at bytes 4 and 8 of the blob.
                            // When the height is twice the width it is halved, so 32 by 64 is
                            // requested as 32 by 32. The UInt16 at byte 14 drives the choice
                            // below.
                            int width = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(iconResources[i], 4));
                            int height = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(iconResources[i], 8));
                            ushort offset2 = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(iconResources[i], 14));

                            if (width == height / 2)
                                height /= 2;

                            IntPtr iconPtr = CreateIconFromResourceEx(iconResources[i], (uint)(iconResources[i].Length), true, 0x00030000, width, height, 0);
                            if (iconPtr == IntPtr.Zero)
                                continue;

                            try
                            {
                                curIconImage = ImageConverter.CaptureWindow(iconPtr);
                            }
                            finally
                            {
                                // The handle is released even if capture throws. An exception for
                                // one blob skips only that blob.
                                DestroyIcon(iconPtr);
                            }

                            // For blobs with (offset2, image width) of (8, 32), (32, 16) and (32,
                            // 48), the first is taken. The second replaces it because 32 > 8. The
                            // third replaces that because the offsets tie and 48 > 16.
                            if (thumbnail == null)
                            {
                                thumbnail = curIconImage;
                                biggestOffset = offset2;
                            }
                            else if (offset2 > biggestOffset) // use higher offset because it is probably 32-bit color
                            {
                                thumbnail = curIconImage;
                                biggestOffset = offset2;
                            }
                            else if ((curIconImage != null) && (curIconImage.Width > thumbnail.Width))
                            {
                                if (offset2 >= biggestOffset) // use greater size because it is higher resolution
                                {
                                    thumbnail = curIconImage;
                                    biggestOffset = offset2;
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // attempt to find a filename from the version tag
            try
            {
                // Every string from every version blob is added to propertyList. A match on the
                // filename key sets fileName without its extension, and later matches overwrite
                // it. An empty name sets fileName to null and stops after the current blob. Errors
                // end the scan silently.
                foreach (byte[] versionData in versionResources)
                {
                    List<VersionEntry> versionStrings = new List<VersionEntry>();

                    GenerateVersionTable(versionData, 0, versionStrings);

                    bool stop = false;
                    foreach (VersionEntry versionStringItem in versionStrings)
                    {
                        if (versionStringItem.key == Strings.OriginalFilename())
                        {
                            fileName = Path.GetFileNameWithoutExtension(versionStringItem.value);
                            if (fileName.Length == 0)
                            {
                                fileName = null;
                                stop = true;
                            }
                        }

                        propertyList?.AddItem(versionStringItem.key, versionStringItem.value);
                    }

                    if (stop)
                        break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Holds one key and value string taken from a version block's children.
        /// </summary>
        private struct VersionEntry
        {
            public string key;
            public string value;
        }

        /// <summary>
        /// Appends the key/value strings of the version block found by searching data from
        /// realSectionOffset2 for the signature bytes. After each string the offset is rounded up
        /// to a multiple of 4 with (x + 3) &amp; ~3, so 37 becomes 40 and 36 stays 36.
        /// </summary>
        private void GenerateVersionTable(byte[] data, int realSectionOffset2, List<VersionEntry> strings)
        {
            int newOffset = realSectionOffset2;

            realSectionOffset2 = CoreHelpers.FindAsciiBytes(data, Strings.Signature_VS_VERSION_INFO(), realSectionOffset2, 0);
            if (realSectionOffset2 < 0)
                return;

            // The match position is moved 30 bytes on and aligned. The 6-byte header read there
            // gives wLength, which bounds the child loop below.
            realSectionOffset2 += 30;

            realSectionOffset2 = (realSectionOffset2 + 3) & ~3;

            ushort wLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, realSectionOffset2));
            realSectionOffset2 += 2;
            ushort wValueLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, realSectionOffset2));
            realSectionOffset2 += 2;
            ushort wType = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, realSectionOffset2));
            realSectionOffset2 += 2;

            // The scan steps two bytes at a time to the first 0x0000 code unit. This locates the
            // end of the block's name so the children can be found after it.
            int nullPosition = realSectionOffset2;
            while (nullPosition < data.Length - 1)
            {
                if (data[nullPosition] == 0 && data[nullPosition + 1] == 0)
                    break;
                nullPosition += 2;
            }

            if (nullPosition - realSectionOffset2 - 2 < 0)
                return;

            string s = Encoding.Unicode.GetString(data, realSectionOffset2, nullPosition - realSectionOffset2 - 2);

            realSectionOffset2 = nullPosition + 2;

            realSectionOffset2 = (realSectionOffset2 + 3) & ~3;

            // size is wLength less the bytes consumed since the starting offset. For example,
            // wLength 500 with children starting 60 bytes in leaves 440. Each child then subtracts
            // what it consumed.
            int size = wLength - (realSectionOffset2 - newOffset);

            while (size > 0)
            {
                int ChildrenEndOffset = realSectionOffset2;

                ushort childWLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, realSectionOffset2));
                realSectionOffset2 += 2;
                ushort childWValueLength = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, realSectionOffset2));
                realSectionOffset2 += 2;
                ushort childWType = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(data, realSectionOffset2));
                realSectionOffset2 += 2;

                // A zero child length ends the loop, since otherwise the offset could stop
                // advancing.
                if (childWLength == 0)
                    break;

                // Type 0 children are skipped whole by their length without alignment; the 6
                // header bytes are already consumed, hence the minus 6.
                if (childWType == 0)
                {
                    size -= childWLength;

                    realSectionOffset2 += childWLength - 6;
                    continue;
                }

                // A child at offset 100 with an 8-character key has its terminator at 122, so the
                // offset moves to 124 after 24 bytes. A value is read only if childWLength exceeds
                // those 24 bytes. Because such children advance only past what was parsed, blocks
                // nested inside them are visited by this same loop in turn.
                if (childWLength > 6)
                {
                    nullPosition = realSectionOffset2;
                    while (true)
                    {
                        if (data[nullPosition] == 0 && data[nullPosition + 1] == 0)
                            break;
                        nullPosition += 2;
                    }

                    string key = Encoding.Unicode.GetString(data, realSectionOffset2, nullPosition - realSectionOffset2);

                    realSectionOffset2 = nullPosition + 2;

                    realSectionOffset2 = (realSectionOffset2 + 3) & ~3;

                    if (childWLength > realSectionOffset2 - ChildrenEndOffset) // not zero-length value
                    {
                        nullPosition = realSectionOffset2;
                        while (nullPosition < data.Length - 1)
                        {
                            if (data[nullPosition] == 0 && data[nullPosition + 1] == 0)
                                break;
                            nullPosition += 2;
                        }

                        VersionEntry sv = new VersionEntry
                        {
                            key = key,
                            value = Encoding.Unicode.GetString(data, realSectionOffset2, nullPosition - realSectionOffset2)
                        };

                        strings.Add(sv);

                        realSectionOffset2 = nullPosition + 2;

                        realSectionOffset2 = (realSectionOffset2 + 3) & ~3;
                    }
                }

                size -= (realSectionOffset2 - ChildrenEndOffset);
            }
        }

        /// <summary>
        /// Walks the resource directory tree in resourceData recursively, adding a copy of each
        /// reached data blob to resources. A directory is a 16-byte header followed by 8-byte
        /// entries. At level 0 only entries whose id equals resourceType are followed, and below
        /// that every entry is. Levels deeper than 2 are not read.
        /// </summary>
        public void CollectResources(byte[] resourceData, uint realVAddress, uint currentOffset, int level, int resourceType, List<byte[]> resources)
        {
            if (level > 2) // parse only first three levels
                return;
            if (currentOffset + 16 >= resourceData.Length)
                return;

            int offset = (int)currentOffset;

            uint characteristics = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(resourceData, offset));
            offset += 4;
            uint timeDateStamp = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(resourceData, offset));
            offset += 4;
            ushort majorVersion = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(resourceData, offset));
            offset += 2;
            ushort minorVersion = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(resourceData, offset));
            offset += 2;
            ushort numberOfNameEntries = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(resourceData, offset));
            offset += 2;
            ushort numberOfIdEntries = CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(resourceData, offset));
            offset += 2;

            int count = numberOfNameEntries + numberOfIdEntries;

            if (count > 256) // read max of 256 entries
                count = 256;

            List<uint> childTableAddresses = new List<uint>();
            List<uint> childDataAddresses = new List<uint>();

            for (int i = 0; i < count; i++)
            {
                if (offset >= resourceData.Length) // not enough data left
                    break;

                uint id = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(resourceData, offset));
                offset += 4;
                uint RVA = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(resourceData, offset));
                offset += 4;

                // A masked offset above 256 MiB stops reading the remaining entries of this
                // directory.
                if ((RVA & 0x7fffffff) > 256 * 1024 * 1024)
                    break;

                id &= 0x7fffffff;

                if (level == 0)
                {
                    if (id == resourceType)
                    {
                        // A set high bit marks a subdirectory at the masked offset within
                        // resourceData; otherwise the value is the offset of a data entry.
                        if ((RVA & 0x80000000) != 0)
                            childTableAddresses.Add(RVA & 0x7fffffff);
                        else
                            childDataAddresses.Add(RVA);
                    }
                }
                else
                {
                    if ((RVA & 0x80000000) != 0)
                        childTableAddresses.Add(RVA & 0x7fffffff);
                    else
                        childDataAddresses.Add(RVA);
                }
            }

            // Subdirectories are walked before this directory's data entries, so blobs are added
            // depth-first in entry order.
            foreach (uint childOffset in childTableAddresses)
            {
                CollectResources(resourceData, realVAddress, childOffset, level + 1, resourceType, resources);
            }

            foreach (uint childDataAddress in childDataAddresses)
            {
                // Each of these checks ends the whole remaining list at this level, not just one
                // entry: more than 64 blobs, an entry outside resourceData, a size over 60000, or
                // a blob ending past the data.
                if (resources.Count > 64)
                    return;
                if (childDataAddress >= resourceData.Length)
                    return;

                offset = (int)childDataAddress;
                uint dataRVA = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(resourceData, offset));
                offset += 4;
                uint dataSize = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(resourceData, offset));
                offset += 4;

                if (dataSize > 60000)
                    return;

                // dataRVA is a virtual address, and subtracting the section's virtual address
                // gives the index in resourceData. For example, 0x3120 with the section at 0x3000
                // copies from index 0x120.
                if (dataRVA - realVAddress + dataSize >= resourceData.Length)
                    return;

                byte[] data = new byte[(int)dataSize];

                Array.Copy(resourceData, dataRVA - realVAddress, data, 0, dataSize);

                resources.Add(data);
            }
        }
    }
}
