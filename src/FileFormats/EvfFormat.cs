/*
 * Recognizes an EVF disk image by its six leading bytes and lists its sections as properties.
 * Detect only checks the signature. Read2 clears the thumbnail outputs and hands the stream to
 * Generate. Generate checks a 13-byte file header, then walks a chain of 76-byte section
 * descriptors. Each descriptor is followed by a body that is summarized, decoded or skipped. The
 * inherited SharedBuffer holds each header, descriptor and small body in turn, so reading a body
 * overwrites the descriptor whose fields were already taken out of it.
 */
using App.Core;
using ObriRa.Formats;
using Imaging;
using System;
using System.IO;
using System.IO.Compression;
using Strings = AppResources.Strings;

namespace FileFormats
{
    public class EvfFormat : FormatHandler
    {
        public EvfFormat()
        {
            Signatures().Add(new FormatSignature(this, FormatType.Other, true, Strings.BinaryDiskImage(), Strings.EvfDiskImage()));
        }

        public override FormatSignature Detect(byte[] buffer, DiskVolume dirEntry, long clusterIndex)
        {
            FormatSignature result = null;

            // The buffer must hold at least six bytes; on any mismatch null is returned.
            if (buffer[0] == 'E' && buffer[1] == 'V' && buffer[2] == 'F' && buffer[3] == 9 && buffer[4] == 0xd && buffer[5] == 0xa)
            {
                result = Signatures()[0];
            }

            return result;
        }

        public override void Read2(Stream stream, ref System.Drawing.Image thumbnail, ref string fileName, ref Variant thumbnailProcessingState, InfoReport propertyList, bool filenameOnly)
        {
            thumbnail = null;
            thumbnailProcessingState = Variant.Unknown;
            long length = 0;

            Generate(stream, ref length, propertyList);
        }

        private void Generate(Stream stream, ref long length, InfoReport propertyList)
        {
            length = 0;

            try
            {
                stream.ReadExactly(SharedBuffer, 0, 13);

                // Byte 8 must be 1, the UInt16 at offset 9 nonzero and the UInt16 at offset 11
                // zero. Otherwise the thrown exception is caught at the end of the method and only
                // logged, so no properties are added.
                if (SharedBuffer[8] != 1 || CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, 9)) == 0 || CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, 11)) != 0)
                {
                    throw (new ApplicationException(Strings.InvalidEvfFile()));
                }

                length += 13;

                uint size = 76;
                int offset;
                uint chunkCount = 0, sectorsPerChunk = 0, bytesPerSector = 512;

                // Each pass reads one descriptor: a 16-byte ASCII id with padding removed, 8 bytes
                // read and dropped, the 8-byte section size, 40 skipped bytes and a 4-byte field
                // read and dropped (16+8+8+40+4 = 76). ReadExactly throws on a short stream, which
                // ends the walk through the outer catch.
                while (stream.Position < stream.Length)
                {
                    stream.ReadExactly(SharedBuffer, 0, (int)size);
                    length += (int)size;

                    offset = 0;
                    string chunkId = System.Text.Encoding.ASCII.GetString(SharedBuffer, offset, 16).Replace(Strings.SectionIdPadding(), Strings.EmptyText());
                    offset += 16;

                    CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(SharedBuffer, offset));
                    offset += 8;

                    ulong contentSize = CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(SharedBuffer, offset));
                    offset += 8;
                    offset += 40;

                    CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, offset));
                    offset += 4;

                    if (chunkId.Equals(Strings.SectionDone()) || contentSize == 0)
                    {
                        break;
                    }

                    // The section size includes the 76-byte descriptor, so the body is the
                    // remainder. A size of 1076 leaves 1000 body bytes, while a size under 76 goes
                    // negative and stops the walk.
                    long nextChunkOffset = (long)contentSize - size;
                    if (nextChunkOffset < 0)
                    {
                        break;
                    }

                    length += nextChunkOffset;

                    string chunkText = Strings.EmptyText();

                    // These ids are handled before the SharedBuffer size check, so their bodies
                    // may be of any length. Only the first 24 bytes are read, the first UInt32 is
                    // shown as a count, and the rest of the body is skipped.
                    if (chunkId.Equals(Strings.SectionSectors()) || chunkId.Equals(Strings.SectionTable()))
                    {
                        stream.ReadExactly(SharedBuffer, 0, 24);
                        uint v = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 0));
                        chunkText = Strings.CountPrefix() + v.ToString();
                        stream.Seek(nextChunkOffset - 24, SeekOrigin.Current);
                    }
                    else if (nextChunkOffset < SharedBuffer.Length)
                    {
                        stream.ReadExactly(SharedBuffer, 0, (int)nextChunkOffset);

                        if (chunkId.Equals(Strings.SectionHeader()) || chunkId.Equals(Strings.SectionHeader2())) // metadata in here
                        {
                            try
                            {
                                // Decompression starts two bytes into the body. The first header
                                // id is decoded as ASCII, the second as UTF-16. Any failure leaves
                                // chunkText empty without ending the walk.
                                MemoryStream ms1 = new MemoryStream(SharedBuffer, 2, (int)nextChunkOffset - 2);
                                MemoryStream ms2 = new MemoryStream();

                                using (DeflateStream decompress = new DeflateStream(ms1, CompressionMode.Decompress, true))
                                {
                                    decompress.CopyTo(ms2);
                                }
                                ms2.Seek(0, SeekOrigin.Begin);
                                byte[] data = new byte[ms2.Length];
                                ms2.ReadExactly(data, 0, data.Length);

                                chunkText = chunkId.Equals(Strings.SectionHeader()) ? System.Text.Encoding.ASCII.GetString(data) : System.Text.Encoding.Unicode.GetString(data);
                            }
                            catch
                            {
                            }
                        }
                        else if (chunkId.Equals(Strings.SectionVolume()))
                        {
                            // The three values shown are the little-endian UInt32 fields at body
                            // offsets 4, 8 and 12.
                            offset = 4;
                            chunkCount = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, offset));
                            offset += 4;
                            sectorsPerChunk = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, offset));
                            offset += 4;
                            bytesPerSector = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, offset));
                            offset += 4;
                            chunkText = Strings.VolumeTextPrefix() + chunkCount.ToString() + Strings.VolumeTextSeparator() + sectorsPerChunk.ToString() + Strings.VolumeTextSeparator2() + bytesPerSector.ToString();
                        }
                    }
                    else if (chunkId.Equals(Strings.SectionNext()))
                    {
                        stream.Seek(nextChunkOffset, SeekOrigin.Current);
                    }
                    else
                    {
                        stream.Seek(nextChunkOffset, SeekOrigin.Current);
                    }

                    // Each section walked, skipped ones included, adds its id and summary text; a
                    // null propertyList is allowed.
                    propertyList?.AddItem(chunkId, chunkText);
                }
            }
            catch (Exception ex)
            {
                // Any read or format failure ends the walk here with only a log line; properties
                // added before the failure remain.
                CoreHelpers.Log(Strings.CouldntRead() + Signatures()[0].Extra03() + Strings.DashSpace() + ex.Message);
            }
        }
    }
}
