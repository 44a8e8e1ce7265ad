/*
 * Detects JPEG files and their variants, decodes them with their metadata, and feeds their tags
 * into file naming. Detect, Read2 and BuildFileName all call ParseSegments. It walks the marker
 * segments and returns the EXIF and multi-picture tags it reads. It also fills a list of embedded
 * images and reports through ref flags whether several pictures or the end marker were found, and
 * how many header bytes precede the JPEG data. Segment payloads pass through SharedBuffer, each
 * one overwriting the last.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using App.Core;
using App.Views;
using Archive;
using Imaging;

namespace FileSignatures
{
	public class JpegFormat : FormatHandler
	{
		public JpegFormat()
		{
			// Order matters because Detect picks by index. Index 0 is a plain file, 1 is several
			// pictures, 2 is an image behind a 70-byte header, and 3 is an image description
			// ending in this last signature's string.
			base.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Pictures, true, AppResources.Strings.nG(), new List<string>
			{
				AppResources.Strings.ng(),
				AppResources.Strings.nH(),
				AppResources.Strings.nh()
			}));
			base.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Pictures, true, AppResources.Strings.nG(), AppResources.Strings.nI()));
			base.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Pictures, true, AppResources.Strings.nG(), AppResources.Strings.ni()));
			base.Signatures().Add(new FormatSignature(this, ObriRa.Formats.FormatType.Pictures, true, AppResources.Strings.nG(), AppResources.Strings.nJ()));
		}

		public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset)
		{
			FormatSignature result = null;
			// A start-of-image marker followed by 0xFF and a marker byte from 192 to 254. Only the
			// first four bytes are needed for this branch.
			if (bytes[0] == byte.MaxValue && bytes[1] == 216 && bytes[2] == byte.MaxValue && bytes[3] >= 192 && bytes[3] <= 254)
			{
				result = base.Signatures()[0];
				if (volume != null)
				{
					using (VolumeStream volumeStream = new VolumeStream(volume, offset))
					{
						try
						{
							int position = 0;
							bool hasMultiPicture = false;
							bool reachedEnd = false;
							int headerSkip = 0;
							Image image = null;
							List<SegmentInfo> segments = new List<SegmentInfo>();
							// Stops at the scan data and skips thumbnail decoding, which is enough
							// for the multi-picture flag and the tags.
							List<TiffImageFormat.TagValue> properties = this.ParseSegments(volumeStream, ref image, false, ref position, ref segments, true, new InfoReport(), ref hasMultiPicture, ref reachedEnd, ref headerSkip);
							if (hasMultiPicture)
							{
								result = base.Signatures()[1];
							}
							// Tag 270 is the TIFF image description. If it ends with the last
							// signature's string, ignoring case and surrounding spaces, signature
							// 3 replaces whatever was chosen before.
							TiffImageFormat.TagValue obj = properties.Find((TiffImageFormat.TagValue t) => t.Tag == 270);
							if (obj != null && obj.Value.Trim().EndsWith(AppResources.Strings.nJ(), StringComparison.OrdinalIgnoreCase))
							{
								result = base.Signatures()[3];
							}
						}
						catch (Exception ex)
						{
							string str = AppResources.Strings.MJ() + base.Signatures()[0].Extra03() + AppResources.Strings.m() + offset.ToString() + AppResources.Strings.aA() + ex.Message;
							CoreHelpers.Log(str);
						}
					}
				}
			}
			else if (bytes[0] == 7 && bytes[1] == 32 && bytes[2] == 77 && bytes[70] == byte.MaxValue && bytes[71] == 216 && bytes[72] == byte.MaxValue && bytes[73] >= 192 && bytes[73] <= 254)
			{
				// Bytes 0–2 must match a fixed prefix and a JPEG start marker must sit at offset
				// 70. This is the same 70-byte header that ParseSegments skips by setting
				// headerSkip.
				result = base.Signatures()[2];
			}
			return result;
		}

		public override void Read2(Stream stream, ref Image image, ref string fileName, ref Variant variant, InfoReport report, bool thumbnailOnly)
		{
			image = null;
			variant = Variant.Unknown;
			List<SegmentInfo> segments = new List<SegmentInfo>();
			int position = 0;
			bool hasMultiPicture = false;
			bool reachedEnd = false;
			int headerSkip = 0;
			// With extractThumbnail true, image may already hold the EXIF thumbnail, and segments
			// holds one entry per multi-picture image.
			List<TiffImageFormat.TagValue> tags = this.ParseSegments(stream, ref image, true, ref position, ref segments, true, report, ref hasMultiPicture, ref reachedEnd, ref headerSkip);
			foreach (TiffImageFormat.TagValue tag in tags)
			{
				report?.AddItem(TiffImageFormat.GetTagName(tag.Tag, tag.IfdIndex, tag.BigEndian), tag.Value);
			}
			// When only a thumbnail is wanted, one was found and caching is on, the full image is
			// not decoded and no size is reported.
			if (thumbnailOnly && image != null && ScanSettings.UseCache)
			{
				return;
			}
			try
			{
				// Keeps only segments whose Type is 131074. Stepping i back after RemoveAt stops
				// the following element from being skipped.
				for (int i = 0; i < segments.Count; i++)
				{
					if (segments[i].Type != 131074)
					{
						segments.RemoveAt(i);
						i--;
					}
				}
				if (segments.Count < 2)
				{
					if (headerSkip == 0)
					{
						stream.Seek(0L, SeekOrigin.Begin);
						image = new Bitmap(stream);
					}
					else
					{
						using (MemoryStream memoryStream = new MemoryStream())
						{
							// Decoding starts past the 70-byte leading header, so the bitmap sees
							// the start marker first.
							stream.Seek(headerSkip, SeekOrigin.Begin);
							byte[] array = new byte[stream.Length];
							stream.ReadExactly(array, 0, (int)stream.Length - headerSkip);
							memoryStream.Write(array, 0, array.Length);
							memoryStream.Seek(0L, SeekOrigin.Begin);
							image = new Bitmap(memoryStream);
						}
					}
				}
				else
				{
					try
					{
						stream.Seek(0L, SeekOrigin.Begin);
						byte[] array2 = new byte[stream.Length];
						stream.ReadExactly(array2, 0, (int)stream.Length);
						// Each view runs from a segment's offset to the end of the file buffer.
						// Segment 0's offset was forced to 0, so the first view starts at the file
						// start.
						using (MemoryStream memoryStream2 = new MemoryStream(array2, segments[0].Offset, array2.Length - segments[0].Offset))
						{
							using (MemoryStream memoryStream3 = new MemoryStream(array2, segments[1].Offset, array2.Length - segments[1].Offset))
							{
								using (Image first = new Bitmap(memoryStream2))
								{
									using (Image second = new Bitmap(memoryStream3))
									{
										image = Imaging.ImageConverter.JoinSideBySide(first, second);
									}
								}
							}
						}
					}
					catch
					{
						// If either image fails to decode or join, the whole file is decoded as
						// one image instead.
						stream.Seek(0L, SeekOrigin.Begin);
						image = new Bitmap(stream);
					}
				}
				// Width and height are reported from whatever image was produced. Any exception in
				// this block is only logged, leaving image as it stood, possibly the thumbnail or
				// null.
				report?.AddItem(Localization.Translate(AppResources.Strings.KV()), image.Width.ToString());
				report?.AddItem(Localization.Translate(AppResources.Strings.Kv()), image.Height.ToString());
			}
			catch (Exception ex)
			{
				CoreHelpers.Log(AppResources.Strings.nj() + ex.Message);
			}
		}

		public override string BuildFileName(EntryFlags entry)
		{
			EntryBase archiveEntry = entry as EntryBase;
			if (archiveEntry != null)
			{
				try
				{
					using (MemoryStream memoryStream = new MemoryStream())
					{
						// The owner writes the entry's content into memory, with 1048576 as its
						// last argument. With no owner the stream stays empty and parsing returns
						// no tags.
						archiveEntry.owner?.WriteContent(archiveEntry, memoryStream, 1048576UL);
						memoryStream.Seek(0L, SeekOrigin.Begin);
						bool hasMultiPicture = false;
						bool reachedEnd = false;
						int headerSkip = 0;
						Image image = null;
						int position = 0;
						List<SegmentInfo> segments = new List<SegmentInfo>();
						List<TiffImageFormat.TagValue> properties = this.ParseSegments(memoryStream, ref image, false, ref position, ref segments, true, new InfoReport(), ref hasMultiPicture, ref reachedEnd, ref headerSkip);
						// Tags are copied onto the entry before the name is composed. Errors in
						// this block are ignored, so a name is always returned.
						TiffImageFormat.ApplyTags(entry, properties);
					}
				}
				catch
				{
				}
			}
			return this.ComposeFileName(entry, AppResources.Strings.nK());
		}

		/// <summary>
		/// Walks marker segments from the stream's current position and returns the TIFF tags
		/// gathered. position counts bytes consumed. With stopAtScan, parsing returns at the first
		/// 0xFF after the start-of-scan header; otherwise scan data is skipped until the end
		/// marker. headerSkip is never reset here, so callers start it at 0.
		/// </summary>
		private List<TiffImageFormat.TagValue> ParseSegments(Stream stream, ref Image thumbnail, bool extractThumbnail, ref int position, ref List<SegmentInfo> segments, bool stopAtScan, InfoReport propertyList, ref bool hasMultiPicture, ref bool reachedEnd, ref int headerSkip)
		{
			reachedEnd = false;
			hasMultiPicture = false;
			position = 0;
			byte marker;
			ushort length;
			List<TiffImageFormat.TagValue> list = new List<TiffImageFormat.TagValue>();
			try
			{
				stream.ReadExactly(SharedBuffer, 0, 2);
				position = position + 2;
				// This prefix means 68 more header bytes come first. Skipping them leaves position
				// at 72 with the start marker from offsets 70–71 in SharedBuffer, and headerSkip =
				// 70 tells Read2 where decoding starts.
				if (SharedBuffer[0] == 7 && SharedBuffer[1] == 32)
				{
					headerSkip = 70;
					stream.ReadExactly(SharedBuffer, 0, 68);
					position = position + 68;
					stream.ReadExactly(SharedBuffer, 0, 2);
					position = position + 2;
				}
				byte first = SharedBuffer[0];
				marker = SharedBuffer[1];
				if (first != 255 && marker != 216)
				{
					return list;
				}
				bool inScan = false;
				while (true)
				{
					// Searches for the 0xFF prefix of the next marker. It gives up after 65,537
					// bytes in one gap or 100,000,000 bytes in total, which bounds the work on a
					// corrupt stream.
					int count = 0;
					bool foundPrefix = false;
					do
					{
						byte b = (byte)stream.ReadByte();
						position = position + 1;
						count++;
						if (b == 255)
						{
							foundPrefix = true;
							break;
						}
						if (position > 100000000L)
						{
							CoreHelpers.Log(AppResources.Strings.nk());
							return list;
						}
					}
					while (count <= 65536);
					if (!foundPrefix)
					{
						CoreHelpers.Log(AppResources.Strings.nL());
						return list;
					}
					count = 0;
					if (!inScan)
					{
						bool foundMarker = false;
						do
						{
							marker = (byte)stream.ReadByte();
							position = position + 1;
							count++;
							if (marker != 255)
							{
								foundMarker = true;
								break;
							}
							if (position > 100000000L)
							{
								CoreHelpers.Log(AppResources.Strings.nk());
								return list;
							}
						}
						while (count <= 65536);
						if (!foundMarker)
						{
							CoreHelpers.Log(AppResources.Strings.nL());
							return list;
						}
					}
					else
					{
						// Inside scan data, 0xFF followed by 0 is an escaped data byte and
						// scanning resumes. A byte below 192 or another 0xFF there ends parsing.
						if (stopAtScan)
						{
							return list;
						}
						marker = (byte)stream.ReadByte();
						position = position + 1;
						if (marker == 0)
						{
							continue;
						}
						if (marker < 192 || marker == 255)
						{
							CoreHelpers.Log(AppResources.Strings.nl());
							return list;
						}
					}
					// 217 is the end-of-image marker and the only exit that sets reachedEnd.
					if (marker == 217)
					{
						reachedEnd = true;
						break;
					}
					if (marker < 192)
					{
						CoreHelpers.Log(AppResources.Strings.nM());
						return list;
					}
					if (marker == 218)
					{
						inScan = true;
					}
					// Marker 1 and the restart markers 208–215 carry no length field, so nothing
					// more is read for them.
					if (marker != 1)
					{
						if (marker >= 208)
						{
							if (marker <= 215)
							{
								continue;
							}
						}
						stream.ReadExactly(SharedBuffer, 0, 2);
						// The big-endian length counts its own two bytes. As a ushort, a stored 0
						// or 1 wraps to 65534 or 65535 after subtracting 2 and fails the 65533
						// limit. A stored 2 means an empty payload.
						length = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(SharedBuffer, 0));
						position = position + 2;
						length -= 2;
						if (length != 0)
						{
							if (length > 65533)
							{
								CoreHelpers.Log(AppResources.Strings.nm());
								return list;
							}
							stream.ReadExactly(SharedBuffer, 0, (int)length);
							position = position + length;
							if (marker == 224)
							{
								// An APP0 payload with this identifier. Bytes 5–6 give the
								// version, 7 the density units and 8–11 the two densities. Bytes
								// 12–13 give the thumbnail size, reported only when byte 12 is
								// non-zero.
								if (SharedBuffer[0] == 74 && SharedBuffer[1] == 70 && SharedBuffer[2] == 73 && SharedBuffer[3] == 70)
								{
									try
									{
										propertyList?.AddItem(AppResources.Strings.nN(), SharedBuffer[5].ToString() + AppResources.Strings.CD() + SharedBuffer[6].ToString());
										int xDensity = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(SharedBuffer, 8));
										int yDensity = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(SharedBuffer, 10));
										propertyList?.AddItem(AppResources.Strings.nn(), xDensity.ToString() + AppResources.Strings.ak() + ((SharedBuffer[7] == 0) ? AppResources.Strings.l() : ((SharedBuffer[7] == 1) ? AppResources.Strings.no() : AppResources.Strings.nO())));
										propertyList?.AddItem(AppResources.Strings.nP(), yDensity.ToString() + AppResources.Strings.ak() + ((SharedBuffer[7] == 0) ? AppResources.Strings.l() : ((SharedBuffer[7] == 1) ? AppResources.Strings.no() : AppResources.Strings.nO())));
										if (SharedBuffer[12] > 0)
										{
											propertyList?.AddItem(AppResources.Strings.np(), SharedBuffer[12].ToString() + AppResources.Strings.nQ() + SharedBuffer[13].ToString());
										}
										continue;
									}
									catch (Exception ex)
									{
										CoreHelpers.Log(AppResources.Strings.nq() + ex.Message);
										continue;
									}
								}
							}
							else
							{
								// An APP1 payload with this identifier and a byte-order mark at
								// bytes 6–7 holds a TIFF structure starting at byte 6. Without
								// such a mark the segment is skipped.
								if (marker == 225 && SharedBuffer[0] == 69 && SharedBuffer[1] == 120 && SharedBuffer[2] == 105 && SharedBuffer[3] == 102)
								{
									if (SharedBuffer[6] == 77 && SharedBuffer[7] == 77 || SharedBuffer[6] == 73 && SharedBuffer[7] == 73)
									{
										using (MemoryStream exifStream = new MemoryStream())
										{
											exifStream.Write(SharedBuffer, 6, length - 6);
											exifStream.Seek(0L, SeekOrigin.Begin);
											TiffImageFormat tiff = new TiffImageFormat();
											long tiffLength = 0L;
											bool bigEndian = false;
											try
											{
												tiff.ReadTiffHeader(exifStream, 0, ref list, ref tiffLength, ref bigEndian);
											}
											catch (Exception)
											{
												CoreHelpers.Log(AppResources.Strings.nR());
											}
										}
										if (!extractThumbnail)
										{
											continue;
										}
										try
										{
											TiffImageFormat.TagValue offsetTag = list.Find((TiffImageFormat.TagValue t) => t.Tag == 513);
											TiffImageFormat.TagValue lengthTag = list.Find((TiffImageFormat.TagValue t) => t.Tag == 514);
											if (offsetTag != null && lengthTag != null)
											{
												// Tags 513 and 514 give the thumbnail's offset and
												// length from the TIFF start. The thumbnail is
												// decoded only if it fits inside the payload; offset
												// 400 with length 5000 needs a payload of at least
												// 5406 bytes.
												int thumbOffset = Convert.ToInt32(offsetTag.Value);
												int thumbLength = Convert.ToInt32(lengthTag.Value);
												if (thumbOffset + thumbLength <= length - 6)
												{
													using (MemoryStream thumbStream = new MemoryStream())
													{
														thumbStream.Write(SharedBuffer, 6 + thumbOffset, thumbLength);
														thumbStream.Seek(0L, SeekOrigin.Begin);
														thumbnail = new Bitmap(thumbStream);
													}
												}
											}
											continue;
										}
										catch (Exception)
										{
											CoreHelpers.Log(AppResources.Strings.nr());
											continue;
										}
									}
								}
								// An APP2 payload with this identifier and a byte-order mark at
								// bytes 4–5 holds multi-picture data whose TIFF structure starts
								// at byte 4. Its tags get IFD index 4660, so the lookups below
								// never match EXIF tags.
								if (marker == 226 && SharedBuffer[0] == 77 && SharedBuffer[1] == 80 && SharedBuffer[2] == 70 && SharedBuffer[3] == 0 && (SharedBuffer[4] == 77 && SharedBuffer[5] == 77 || SharedBuffer[4] == 73 && SharedBuffer[5] == 73))
								{
									bool bigEndian = false;
									using (MemoryStream mpfStream = new MemoryStream())
									{
										mpfStream.Write(SharedBuffer, 4, length - 4);
										mpfStream.Seek(0L, SeekOrigin.Begin);
										TiffImageFormat tiff = new TiffImageFormat();
										long tiffLength = 0L;
										try
										{
											tiff.ReadTiffHeader(mpfStream, 4660, ref list, ref tiffLength, ref bigEndian);
										}
										catch (Exception)
										{
											CoreHelpers.Log(AppResources.Strings.nS());
										}
									}
									int imageCount = 0;
									TiffImageFormat.TagValue entryTag = list.Find((TiffImageFormat.TagValue t) => t.Tag == 45057 && t.IfdIndex == 4660);
									if (entryTag != null)
									{
										try
										{
											imageCount = Convert.ToInt32(entryTag.Value);
										}
										catch (Exception)
										{
											CoreHelpers.Log(AppResources.Strings.ns());
										}
									}
									entryTag = list.Find((TiffImageFormat.TagValue t) => t.Tag == 45058 && t.IfdIndex == 4660);
									if (entryTag == null)
									{
										continue;
									}
									if (entryTag.RawBytes == null)
									{
										continue;
									}
									// Tag 45058 holds 16 bytes per image. A table shorter than
									// imageCount × 16, such as 40 bytes for 3 images, is ignored.
									if (entryTag.RawBytes.Length < imageCount * 16)
									{
										continue;
									}
									for (int i = 0; i < imageCount; i++)
									{
										SegmentInfo segment = new SegmentInfo(entryTag.RawBytes, i * 16, bigEndian);
										// Entry offsets count from the TIFF start, 4 bytes into
										// this payload, and stream.Position − length is where the
										// payload began. A payload starting at 1000 turns an entry
										// offset of 20000 into 21004.
										segment.Offset += (int)(stream.Position - length + 4);
										segments.Add(segment);
									}
									// The first entry describes the file itself, so its offset is
									// forced to the stream start.
									segments[0].Offset = 0;
									if (segments.Count <= 1)
									{
										continue;
									}
									foreach (SegmentInfo segment in segments)
									{
										if (segment.Type == 131074)
										{
											hasMultiPicture = true;
											break;
										}
									}
									continue;
								}
								if (marker == 236 && SharedBuffer[0] == 68 && SharedBuffer[1] == 117 && SharedBuffer[2] == 99 && SharedBuffer[3] == 107)
								{
									// An APP12 payload with this identifier holds blocks from byte
									// 5. Each block is a big-endian type and length followed by
									// its data. Types 1–3 are reported, and blocks of 4096 bytes
									// or more are stepped over unreported.
									int index = 5;
									try
									{
										while (index < length)
										{
											int blockType = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(SharedBuffer, index));
											index += 2;
											int blockLength = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(SharedBuffer, index));
											index += 2;
											if (blockLength < 4096)
											{
												if (blockType == 1)
												{
													propertyList?.AddItem(AppResources.Strings.nT(), CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, index)).ToString());
												}
												else if (blockType == 2)
												{
													propertyList?.AddItem(AppResources.Strings.nt(), System.Text.Encoding.UTF8.GetString(SharedBuffer, index, blockLength));
												}
												else if (blockType == 3)
												{
													propertyList?.AddItem(AppResources.Strings.nU(), System.Text.Encoding.UTF8.GetString(SharedBuffer, index, blockLength));
												}
											}
											index += blockLength;
										}
										continue;
									}
									catch (Exception ex2)
									{
										CoreHelpers.Log(AppResources.Strings.nu() + ex2.Message);
										continue;
									}
								}
								if (marker == 237 && SharedBuffer[0] == 80 && SharedBuffer[1] == 104 && SharedBuffer[2] == 111 && SharedBuffer[3] == 116)
								{
									// An APP13 payload with this identifier holds resource blocks
									// from byte 14. A block without one of the three signatures
									// stops the walk. The name plus its length byte is padded to
									// an even size, and so is the data: an empty name takes 2
									// bytes and 5 data bytes take 6.
									int index = 14;
									try
									{
										while (index < length)
										{
											string signature = System.Text.Encoding.ASCII.GetString(SharedBuffer, index, 4);
											index += 4;
											if (signature != AppResources.Strings.eL() && signature != AppResources.Strings.ek() && signature != AppResources.Strings.nV())
											{
												break;
											}
											int resourceId = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(SharedBuffer, index));
											index += 2;
											int nameLength = SharedBuffer[index++];
											index += nameLength;
											index += (nameLength + 1) % 2;
											int dataLength = (int)CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, index));
											index += 4;
											if (dataLength < 0)
											{
												break;
											}
											propertyList?.AddItem(signature + AppResources.Strings.nv(), resourceId.ToString());
											index += dataLength;
											index += dataLength % 2;
										}
										continue;
									}
									catch (Exception ex3)
									{
										CoreHelpers.Log(AppResources.Strings.nW() + ex3.Message);
										continue;
									}
								}
								// Comment segments under 1000 bytes are reported as Windows-1252
								// text.
								if (marker == 254 && length > 0)
								{
									if (length < 1000)
									{
										try
										{
											propertyList?.AddItem(AppResources.Strings.ms(), CoreHelpers.Windows1252Encoding.GetString(SharedBuffer, 0, length));
										}
										catch (Exception ex4)
										{
											CoreHelpers.Log(AppResources.Strings.nw() + ex4.Message);
										}
									}
								}
							}
						}
					}
				}
				// Reached only through the end-of-image break. position becomes the end of the
				// last entry, so offset 30000 with length 12000 gives 42000.
				if (segments.Count > 0)
				{
					SegmentInfo last = segments[segments.Count - 1];
					position = last.Offset + last.Length;
				}
			}
			catch (Exception ex5)
			{
				CoreHelpers.Log(AppResources.Strings.mm() + base.Signatures()[0].Extra03() + AppResources.Strings.mN() + ex5.Message);
			}
			return list;
		}

		/// <summary>
		/// Decodes the first 12 bytes of a 16-byte multi-picture entry (flags, length, offset) in
		/// the byte order of the multi-picture TIFF structure.
		/// </summary>
		private class SegmentInfo
		{
			public SegmentInfo(byte[] data, int index, bool bigEndian)
			{
				int pos = index;
				uint flags = bigEndian ? CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos)) : CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos));
				pos += 4;
				Length = (int)(bigEndian ? CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos)) : CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos)));
				pos += 4;
				Offset = (int)(bigEndian ? CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(data, pos)) : CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, pos)));
				pos += 4;
				// The top three flag bits set IsRequired, IsHidden and IsCompressed, and the low
				// 24 bits give Type. Flags 0x80020002 give IsRequired true and Type 131074.
				IsRequired = ((flags & 2147483648u) != 0);
				IsHidden = ((flags & 1073741824u) != 0);
				IsCompressed = ((flags & 536870912u) != 0);
				Type = (int)(flags & 16777215u);
			}

			public int Offset;

			public int Length;

			public bool IsCompressed;

			public bool IsRequired;

			public bool IsHidden;

			public int Type;
		}
	}
}
