/*
 * Recognizes TIFF-structured picture files from their first bytes, then walks their IFD chains to
 * list tags, work out the file length and load an image. Detect checks the byte-order header and
 * then text markers to pick one of the thirteen signatures the constructor registers, and on one
 * branch it parses tags through ReadTiffHeader. ReadTiffHeader reads the 8-byte header and follows
 * up to 32 chained IFDs through ReadIfd. ReadIfd recurses into sub-IFDs and maker notes, raises
 * the shared len to the furthest byte any structure references, and appends formatted TagValue
 * items to one shared list. Read2 reports those tags under names from GetTagName, then loads
 * either an embedded preview or the whole stream as a Bitmap. Every stream read goes through the
 * inherited SharedBuffer, so each value is decoded before the next read overwrites it.
 */
using App.Core;
using App.Views;
using ObriRa.Formats;
using Imaging;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Strings = AppResources.Strings;
namespace FileSignatures
{
	/// <summary>
	/// Format handler whose Signatures() list Detect reads by position, so the order of the Add
	/// calls in the constructor is part of how detection results are chosen.
	/// </summary>
	public class TiffImageFormat : FormatHandler
	{
		/// <summary>
		/// Byte size of one value for each TIFF field type code, indexed by the type read from an
		/// IFD entry: 1 for types 1, 2, 6 and 7; 2 for 3 and 8; 4 for 4, 9 and 11; 8 for 5, 10 and
		/// 12; and 0 for index 0. ReadIfd drops entries with type 13 or higher before anything
		/// indexes this array, and the size decides whether a value sits inline in the entry or at
		/// ValueOffset.
		/// </summary>
		private readonly int[] tagLengths = new int[13]
		{
			0, 1, 1, 2, 4, 8, 1, 1, 2, 4,
			8, 4, 8
		};
		/// <summary>
		/// Registers thirteen Pictures signatures that share the Strings.nG() argument. Detect
		/// returns them by index 0 to 12, so inserting or reordering an Add shifts which signature
		/// each detection branch returns.
		/// </summary>
		public TiffImageFormat()
		{
			base.Signatures().Add(new FormatSignature(this, FormatType.Pictures, true, Strings.nG(), Strings.qT()));
			base.Signatures().Add(new FormatSignature(this, FormatType.Pictures, true, Strings.nG(), Strings.qt()));
			base.Signatures().Add(new FormatSignature(this, FormatType.Pictures, true, Strings.nG(), Strings.qU()));
			base.Signatures().Add(new FormatSignature(this, FormatType.Pictures, true, Strings.nG(), Strings.qu()));
			base.Signatures().Add(new FormatSignature(this, FormatType.Pictures, true, Strings.nG(), Strings.qV()));
			base.Signatures().Add(new FormatSignature(this, FormatType.Pictures, true, Strings.nG(), Strings.qv()));
			base.Signatures().Add(new FormatSignature(this, FormatType.Pictures, true, Strings.nG(), Strings.qW()));
			base.Signatures().Add(new FormatSignature(this, FormatType.Pictures, true, Strings.nG(), Strings.qw()));
			// Index 8 is the only registration that passes false for the third argument; Detect
			// returns it for the little-endian marker followed by bytes 85 and 0.
			base.Signatures().Add(new FormatSignature(this, FormatType.Pictures, false, Strings.nG(), Strings.qX()));
			base.Signatures().Add(new FormatSignature(this, FormatType.Pictures, true, Strings.nG(), Strings.qx()));
			base.Signatures().Add(new FormatSignature(this, FormatType.Pictures, true, Strings.nG(), Strings.qY()));
			base.Signatures().Add(new FormatSignature(this, FormatType.Pictures, true, Strings.nG(), Strings.qy()));
			base.Signatures().Add(new FormatSignature(this, FormatType.Pictures, true, Strings.nG(), Strings.qZ()));
		}
		/// <summary>
		/// Returns the matching signature, or null when the first bytes match neither header form.
		/// bytes must hold at least eleven bytes, because a header match reads bytes[8] to
		/// bytes[10]. file and len are used only on the branch that parses tags; with a null file
		/// that branch stays at index 9.
		/// </summary>
		public override FormatSignature Detect(byte[] bytes, DiskVolume file, long len)
		{
			FormatSignature result = null;
			// Accepts either byte-order form of the TIFF header: the little-endian marker (73, 73)
			// followed by 42 as a little-endian 16-bit value, or the big-endian marker (77, 77)
			// followed by 42 big-endian.
			if (bytes[0] == 73 && bytes[1] == 73 && bytes[2] == 42 && bytes[3] == 0 || bytes[0] == 77 && bytes[1] == 77 && bytes[2] == 0 && bytes[3] == 42)
			{
				// A fixed three-byte pattern right after the header, at offsets 8 to 10, takes
				// priority over every text marker below.
				if (bytes[8] == 67 && bytes[9] == 82 && bytes[10] == 2)
				{
					result = base.Signatures()[1];
				}
				else if (CoreHelpers.FindAsciiBytes(bytes, Strings.qz(), 0, 0) >= 0)
				{
					// Index 9 is the provisional answer for this marker. The tag parse below can
					// only change it to index 2, and any exception during the parse is swallowed,
					// so the result set so far stands.
					result = base.Signatures()[9];
					if (file != null)
					{
						try
						{
							// Parses the file through a VolumeStream bounded by len. The length
							// that ReadTiffHeader writes back into num plays no part in detection.
							using (VolumeStream diskStream = new VolumeStream(file, len))
							{
								long num = 0L;
								bool bigEndian = false;
								List<TagValue> tagList = new List<TagValue>();
								// lastTag is 0 here, so tags from the top-level chain carry
								// IfdIndex 0.
								ReadTiffHeader(diskStream, 0, ref tagList, ref num, ref bigEndian);
								foreach (TagValue item in tagList)
								{
									// ReadIfd formats tag 36864 as decoded text when its values
									// are printable bytes, so values 48, 50, 50, 48 give "0220",
									// which converts to 220 and selects index 2. Text that is not
									// a number throws, the catch ends the loop, and the current
									// result is kept. Every item is checked, so any qualifying
									// occurrence decides.
									if (item.Tag == 36864 && Convert.ToInt32(item.Value) < 231)
									{
										result = base.Signatures()[2];
									}
								}
							}
						}
						catch
						{
						}
					}
				}
				else if (CoreHelpers.FindAsciiBytes(bytes, Strings.RA(), 0, 0) >= 0)
				{
					result = base.Signatures()[3];
				}
				else if (CoreHelpers.FindAsciiBytes(bytes, Strings.Ra(), 0, 0) >= 0)
				{
					result = base.Signatures()[4];
				}
				else if (CoreHelpers.FindAsciiBytes(bytes, Strings.RB(), 0, 0) >= 0)
				{
					result = base.Signatures()[5];
				}
				else if (CoreHelpers.FindAsciiBytes(bytes, Strings.Rb(), 0, 0) >= 0)
				{
					result = base.Signatures()[11];
				}
				else if (CoreHelpers.FindAsciiBytes(bytes, Strings.RC(), 0, 0) >= 0 || CoreHelpers.FindAsciiBytes(bytes, Strings.Rc(), 0, 0) >= 0)
				{
					result = base.Signatures()[12];
				}
				else
				{
					// No marker was found, so a plain header match gives index 0. The markers are
					// tested in a fixed order, so a buffer containing several gets the first one
					// in the chain.
					result = base.Signatures()[0];
				}
			}
			else if (bytes[0] == 73 && bytes[1] == 73)
			{
				// Little-endian marker without the 42 magic. Two specific byte pairs at offsets 2
				// and 3 select index 7 or index 8; any other pair leaves the result null.
				if (bytes[2] == 82 && (bytes[3] == 79 || bytes[3] == 83))
				{
					result = base.Signatures()[7];
				}
				else if (bytes[2] == 85 && bytes[3] == 0)
				{
					result = base.Signatures()[8];
				}
			}
			return result;
		}
		/// <summary>
		/// Starts by clearing img and setting fileStatus to Variant.ZeroAlt, and leaves description
		/// untouched. Tags are parsed from the stream's current position, so the stream should be
		/// positioned at the TIFF header. Exceptions from the header parse are not caught here.
		/// Preview and full-image decoding failures are swallowed and only leave img null or
		/// unchanged.
		/// </summary>
		public override void Read2(Stream stream, ref Image img, ref string description, ref Variant fileStatus, InfoReport owner, bool getJustThePreview)
		{
			img = null;
			fileStatus = Variant.ZeroAlt;
			long num = 0L;
			bool bigEndian = false;
			List<TagValue> list = new List<TagValue>();
			ReadTiffHeader(stream, 0, ref list, ref num, ref bigEndian);
			foreach (TagValue item in list)
			{
				// Each tag is reported under a name chosen from its number, the tag that led to
				// its IFD and its section, with the text ReadIfd formatted. Nothing is reported
				// when owner is null.
				owner?.AddItem(GetTagName(item.Tag, item.IfdIndex, item.BigEndian), item.Value);
			}
			try
			{
				// Tags 513 and 514 give the absolute offset and the byte length of an embedded
				// image. If several IFDs carry them, the last occurrence in list order wins.
				int num2 = 0;
				int num3 = 0;
				foreach (TagValue item2 in list)
				{
					if (item2.Tag == 513)
					{
						num2 = Convert.ToInt32(item2.Value);
					}
					else if (item2.Tag == 514)
					{
						num3 = Convert.ToInt32(item2.Value);
					}
				}
				// Both values must be positive. For example, offset 8000 and length 12000 copy
				// bytes 8000 to 19999 into memory and decode them as a Bitmap.
				if (num2 > 0 && num3 > 0)
				{
					using (MemoryStream memoryStream = new MemoryStream())
					{
						// The offset is treated as absolute within the stream, as ReadIfd treats
						// every offset.
						stream.Seek(num2, SeekOrigin.Begin);
						CoreHelpers.CopyBytes(stream, memoryStream, num3);
						// The copy is rewound so Bitmap reads it from its first byte.
						memoryStream.Seek(0L, SeekOrigin.Begin);
						img = new Bitmap(memoryStream);
					}
				}
			}
			catch
			{
			}
			// A caller asking only for a preview stops here once the embedded image has decoded.
			// Otherwise, or when no preview exists, the full stream is decoded and, if that works,
			// replaces the preview.
			if (getJustThePreview && img != null)
			{
				return;
			}
			try
			{
				// Full decoding is tried only for streams under 50,000,000 bytes, so larger ones
				// keep the preview if there is one. If the Bitmap constructor throws, img is not
				// reassigned and still holds the preview.
				if (stream.Length < 50000000)
				{
					// Rewound because the tag parse and the preview copy left the stream at
					// another position.
					stream.Seek(0L, SeekOrigin.Begin);
					img = new Bitmap(stream);
				}
			}
			catch
			{
			}
		}
		/// <summary>
		/// Renames entry after the first of tags 36867, 36868 and 306 that is present, tried in
		/// that order. A null tagList, or no matching tag, leaves entry unchanged.
		/// </summary>
		public static void ApplyTags(EntryFlags entry, List<TagValue> tagList)
		{
			if (tagList == null)
			{
				return;
			}
			string tag = GetTag(tagList, 36867, 36868, 306);
			if (tag != null)
			{
				// Colons in the tag value become dashes before sanitizing, so "12:34:56" becomes
				// "12-34-56", and the result is prefixed with Strings.RE().
				entry.entryName = Strings.RE() + CoreHelpers.SanitizeFileName(tag.Replace(':', '-'));
			}
		}
		/// <summary>
		/// Tries the ids in the order given, not in list order, and returns the trimmed Value of
		/// the first TagValue whose Tag matches. When a tag appears in several IFDs, List.Find
		/// returns the one appended first. Returns null when no id matches.
		/// </summary>
		private static string GetTag(List<TagValue> tags, params int[] ids)
		{
			int[] array = ids;
			for (int i = 0; i < array.Length; i++)
			{
				int id = array[i];
				TagValue tagValue = tags.Find((TagValue tagFind) => tagFind.Tag == id);
				if (tagValue != null)
				{
					return tagValue.Value.Trim();
				}
			}
			return null;
		}
		/// <summary>
		/// Delegates naming to the base ComposeFileName with the fixed Strings.nK() argument.
		/// </summary>
		public override string BuildFileName(EntryFlags file)
		{
			return base.ComposeFileName(file, Strings.nK());
		}
		/// <summary>
		/// Fills tagList and sets len to the furthest byte offset referenced by any IFD,
		/// out-of-line value, offset/size block or embedded image, rounded up to an even number;
		/// bigEndian reports the header's byte order. lastTag becomes the IfdIndex of the tags in
		/// the top-level chain. If the first two bytes are neither 73, 73 nor 77, 77, it returns
		/// with len 0 and with tagList and bigEndian unchanged. The header is read from the current
		/// position, but every IFD is found by absolute seek, so the stream must begin at the
		/// header.
		/// </summary>
		public void ReadTiffHeader(Stream stream, ushort lastTag, ref List<TagValue> tagList, ref long len, ref bool bigEndian)
		{
			len = 0L;
			int num = 0;
			// The eight header bytes hold the byte-order pair, a 16-bit magic and the 32-bit
			// offset of the first IFD.
			stream.ReadExactly(SharedBuffer, 0, 8);
			if (SharedBuffer[0] == 73 && SharedBuffer[1] == 73)
			{
				bigEndian = false;
			}
			else
			{
				if (SharedBuffer[0] != 77 || SharedBuffer[1] != 77)
				{
					return;
				}
				bigEndian = true;
			}
			// Skips the byte-order pair and the magic to reach the first IFD offset at header
			// bytes 4 to 7.
			num += 4;
			uint num2 = (bigEndian ? CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, num)) : CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, num)));
			// Follows next-IFD links for at most 32 IFDs and stops early when an IFD returns 0 as
			// its next offset. The cap bounds the walk even when the links loop back on
			// themselves.
			for (int i = 0; i < 32; i++)
			{
				num2 = ReadIfd(stream, num2, lastTag, 0u, TagSection.Standard, bigEndian, ref len, ref tagList, 0);
				if (num2 == 0)
				{
					break;
				}
			}
			// Extends len to cover the embedded image named by tags 513 and 514, using the last
			// occurrence of each; offset 5000 with length 3000 raises a len of 7000 to 8000. A
			// non-numeric value throws in Convert.ToInt32, and the catch keeps len as it was.
			try
			{
				int num3 = 0;
				int num4 = 0;
				foreach (TagValue tag in tagList)
				{
					if (tag.Tag == 513)
					{
						num3 = Convert.ToInt32(tag.Value);
					}
					else if (tag.Tag == 514)
					{
						num4 = Convert.ToInt32(tag.Value);
					}
				}
				if (num3 + num4 > len)
				{
					len = num3 + num4;
				}
			}
			catch
			{
			}
			// An odd length is padded by one byte, so 8001 becomes 8002.
			if (len % 2 != 0L)
			{
				len++;
			}
		}
		/// <summary>
		/// Parses one IFD at absolute offset start. It returns the offset of the next IFD in its
		/// chain, or 0 when the chain ends, the entry table is cut short or depth exceeds 8. Usable
		/// entries are collected, and len is raised to cover the IFD and every out-of-line value.
		/// The entries are then interpreted: offset/size pairs extend len, pointer tags recurse
		/// with depth + 1, tag 37500 may recurse into a maker note, and every other tag becomes a
		/// formatted TagValue in tagList. baseValueOffset is added to out-of-line offsets so
		/// offsets relative to a maker note can be followed.
		/// </summary>
		public uint ReadIfd(Stream stream, uint start, ushort lastTag, uint baseValueOffset, TagSection ifdType, bool bigEndian, ref long len, ref List<TagValue> tagList, int depth)
		{
			uint result = 0u;
			if (depth > 8)
			{
				return 0u;
			}
			int num = 0;
			// Each IFD is found by absolute seek, so chained and nested IFDs can be visited in any
			// order.
			stream.Seek(start, SeekOrigin.Begin);
			stream.ReadExactly(SharedBuffer, 0, 2);
			ushort val = (bigEndian ? CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(SharedBuffer, 0)) : CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, 0)));
			// An IFD takes a 2-byte count, 12 bytes per entry and a 4-byte next offset, so 10
			// entries at offset 8 end at 8 + 2 + 120 + 4 = 134. The sum uses the raw count read
			// from the file.
			if (start + 2 + val * 12 + 4 > len)
			{
				len = start + 2 + val * 12 + 4;
			}
			List<IfdEntry> list = new List<IfdEntry>();
			bool truncated = false;
			for (int i = 0; i < val; i++)
			{
				// An entry that would run past the end of the stream stops the loop and marks the
				// IFD truncated, which also skips the next-IFD read below.
				if (stream.Position + 12 > stream.Length)
				{
					truncated = true;
					break;
				}
				stream.ReadExactly(SharedBuffer, 0, 12);
				num = 0;
				IfdEntry tagInfo = new IfdEntry();
				tagInfo.Tag = (bigEndian ? CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(SharedBuffer, num)) : CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, num)));
				num += 2;
				tagInfo.Type = (bigEndian ? CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(SharedBuffer, num)) : CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, num)));
				num += 2;
				// Count is read as unsigned and cast to int, so counts above int.MaxValue turn
				// negative and are rejected by the check below.
				tagInfo.Count = (int)(bigEndian ? CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, num)) : CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, num)));
				num += 4;
				tagInfo.ValueOffset = (bigEndian ? CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, num)) : CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, num)));
				num += 4;
				// Entries with an unknown type code or a negative count are dropped entirely: they
				// get no TagValue and do not affect len. The check also keeps tagLengths from
				// being indexed out of range.
				if (tagInfo.Type >= tagLengths.Length || tagInfo.Count < 0)
				{
					continue;
				}
				list.Add(tagInfo);
				// Values that fit in the 4-byte value field are stored inline and add nothing to
				// len: up to four 1-byte values, up to two 2-byte values, or one 4-byte value.
				// 8-byte types never fit and always fall through.
				if (tagLengths[tagInfo.Type] == 1 && tagInfo.Count <= 4)
				{
					continue;
				}
				if (tagLengths[tagInfo.Type] == 2 && tagInfo.Count <= 2)
				{
					continue;
				}
				if (tagLengths[tagInfo.Type] == 4 && tagInfo.Count == 1)
				{
					continue;
				}
				// Only out-of-line offsets are rebased by baseValueOffset, while inline values
				// stay as raw bytes. The entry itself is changed, so the value readers later seek
				// to the rebased position.
				tagInfo.ValueOffset = tagInfo.ValueOffset + baseValueOffset;
				// The end of the value block is computed in 64-bit arithmetic. For example, type 3
				// with count 5 at offset 1000 ends at 1000 + 2 × 5 = 1010.
				if ((long)((ulong)tagInfo.ValueOffset + (ulong)((long)tagLengths[tagInfo.Type] * (long)tagInfo.Count)) > len)
				{
					len = tagInfo.ValueOffset + tagLengths[tagInfo.Type] * tagInfo.Count;
				}
			}
			// The 4-byte next-IFD offset follows the last entry. It is read only when the loop
			// above consumed all entries and the bytes are present; otherwise the chain ends here.
			if (!truncated && stream.Position + 4 <= stream.Length)
			{
				stream.ReadExactly(SharedBuffer, 0, 4);
				result = (bigEndian ? CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 0)) : CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 0)));
			}
			// Offset lists and matching size lists for the three pairs 273/279, 324/325 and
			// 288/289. They are filled during the entry pass and combined after it, so the order
			// of a pair's tags within the IFD does not matter.
			List<uint> list2 = null;
			List<uint> list3 = null;
			List<uint> list4 = null;
			List<uint> list5 = null;
			List<uint> list6 = null;
			List<uint> list7 = null;
			// Values are interpreted only after the whole entry table and the next offset have
			// been read, because each value reader seeks the stream away from the table.
			foreach (IfdEntry item in list)
			{
				switch (item.Tag)
				{
				case 273:
					list2 = ReadOffset(item, stream, bigEndian);
					break;
				case 279:
					list3 = ReadOffset(item, stream, bigEndian);
					break;
				case 324:
					list4 = ReadOffset(item, stream, bigEndian);
					break;
				case 325:
					list5 = ReadOffset(item, stream, bigEndian);
					break;
				case 288:
					list6 = ReadOffset(item, stream, bigEndian);
					break;
				case 289:
					list7 = ReadOffset(item, stream, bigEndian);
					break;
				default:
				{
					// Pointer tags 330, 34853, 40965 and 34665 hold IFD offsets. Up to 32 offsets
					// are followed, each through its own chain of up to 32 IFDs, one depth level
					// deeper. The pointer tag becomes the lastTag of those IFDs, so their tags
					// carry it as IfdIndex, and the pointer itself gets no TagValue. Nested chains
					// only grow len and tagList; they never change this IFD's return value.
					if (item.Tag == 330 || item.Tag == 34853 || item.Tag == 40965 || item.Tag == 34665)
					{
						List<uint> list8 = ReadOffset(item, stream, bigEndian);
						int num3 = list8.Count;
						if (num3 > 32)
						{
							num3 = 32;
						}
						for (int num4 = 0; num4 < num3; num4++)
						{
							uint num5 = list8[num4];
							for (int j = 0; j < 32; j++)
							{
								num5 = ReadIfd(stream, num5, item.Tag, 0u, TagSection.Standard, bigEndian, ref len, ref tagList, depth + 1);
								if (num5 == 0)
								{
									break;
								}
							}
						}
						break;
					}
					// Tag 37500 is read as raw bytes and checked for two prefix layouts. It adds
					// no TagValue of its own, and notes of 16 bytes or fewer, inline ones
					// included, are ignored.
					if (item.Tag == 37500)
					{
						byte[] array = ReadBytes(item, stream, bigEndian);
						if (array.Length > 16)
						{
							// First layout: a four-byte ASCII prefix, then at note byte 8 a 32-bit
							// offset that is always read little-endian, whatever the file's byte
							// order. The IFD starts at the note's position plus that offset.
							// item.ValueOffset is passed as the base, so the IFD's out-of-line
							// offsets count from the start of the note, and its tags are marked
							// MakerNote.
							if (array[0] == 70 && array[1] == 85 && array[2] == 74 && array[3] == 73)
							{
								uint start2 = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(array, 8));
								ReadIfd(stream, item.ValueOffset + start2, item.Tag, item.ValueOffset, TagSection.MakerNote, bigEndian, ref len, ref tagList, depth + 1);
							}
							// Second layout: a five-byte ASCII prefix with bytes 5 and 6 equal to
							// 0 and 2, then an embedded TIFF header at note bytes 10 to 13 whose
							// byte order replaces the file's. An unrecognized embedded header
							// falls back to little-endian. The tags found are marked with
							// TagSection.Nikon.
							if (array[0] == 78 && array[1] == 105 && array[2] == 107 && array[3] == 111 && array[4] == 110 && (array[5] != 0 || array[6] != 1) && (array[5] == 0 && array[6] == 2))
							{
								bool bigEndian2 = false;
								if (array[10] == 73 && array[11] == 73 && array[12] == 42 && array[13] == 0)
								{
									bigEndian2 = false;
								}
								else if (array[10] == 77 && array[11] == 77 && array[12] == 0 && array[13] == 42)
								{
									bigEndian2 = true;
								}
								// The IFD offset at note bytes 14 to 17 is read in the embedded
								// header's byte order and counts from that header, so the IFD
								// starts at ValueOffset + 10 + offset.
								uint num6 = (bigEndian2 ? CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(array, 14)) : CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(array, 14)));
								ReadIfd(stream, item.ValueOffset + 10 + num6, item.Tag, item.ValueOffset + 2 + num6, TagSection.Nikon, bigEndian2, ref len, ref tagList, depth + 1);
							}
						}
						break;
					}
					// Every other tag is decoded into list9 according to its field type. Type 0
					// matches no case, so list9 stays empty and the text stays at Strings.l().
					List<object> list9 = new List<object>();
					switch (item.Type)
					{
					// ASCII values become a single string item.
					case 2:
						list9.Add(ReadString(item, stream, bigEndian));
						break;
					case 5:
					{
						List<double> list11 = ReadFractionInts(item, stream, bigEndian);
						foreach (double item4 in list11)
						{
							list9.Add(item4);
						}
						break;
					}
					// Unsigned bytes, shorts and longs come back as uint. Types 6 to 9 go through
					// the signed reader, so a type 7 byte of 200 shows as -56.
					case 1:
					case 3:
					case 4:
					{
						List<uint> list10 = ReadOffset(item, stream, bigEndian);
						foreach (uint item3 in list10)
						{
							list9.Add(item3);
						}
						break;
					}
					case 6:
					case 7:
					case 8:
					case 9:
					{
						List<int> list12 = ReadSignedOffset(item, stream, bigEndian);
						foreach (int item5 in list12)
						{
							list9.Add(item5);
						}
						break;
					}
					case 10:
					{
						List<double> list13 = ReadSignedFractionInts(item, stream, bigEndian);
						foreach (double item6 in list13)
						{
							list9.Add(item6);
						}
						break;
					}
					case 11:
					{
						List<double> list14 = ReadFloats(item, stream, bigEndian);
						foreach (double item7 in list14)
						{
							list9.Add(item7);
						}
						break;
					}
					case 12:
					{
						List<double> list15 = ReadDoubles(item, stream, bigEndian);
						foreach (double item8 in list15)
						{
							list9.Add(item8);
						}
						break;
					}
					}
					// Formatting uses at most the first 128 values. A single value prints with
					// ToString, and several are joined with the Strings.ak() separator.
					string text = Strings.l();
					int num7 = list9.Count;
					if (num7 > 128)
					{
						num7 = 128;
					}
					if (num7 == 1)
					{
						text = list9[0].ToString() ?? Strings.l();
					}
					else if (num7 > 1)
					{
						try
						{
							byte[] array2 = new byte[num7];
							string text2 = Strings.l();
							// flag turns false at the first double, after which no more bytes are
							// collected. A byte position keeps 0 when its value falls outside 32
							// to 255.
							bool flag = true;
							for (int k = 0; k < num7; k++)
							{
								if (k > 0)
								{
									text += Strings.ak();
								}
								if (list9[k] is double)
								{
									flag = false;
								}
								// A uint above int.MaxValue throws here, and the catch leaves text
								// as the numbers joined so far, without the decoded form.
								int num8 = Convert.ToInt32(list9[k]);
								text += list9[k].ToString();
								if (flag && num8 >= 32 && num8 < 256)
								{
									array2[k] = (byte)num8;
								}
							}
							// When every value is an integer, the collected bytes are also decoded
							// as Windows-1252, with Strings.X() removed and the result trimmed.
							// For tag 36864 that text replaces the number list, so 48, 50, 50, 48
							// give "0220". For any other tag, a non-empty decoding is shown next
							// to the numbers, framed by Strings.aB(), Strings.Re() and
							// Strings.ag().
							if (flag)
							{
								text2 = CoreHelpers.Windows1252Encoding.GetString(array2).Replace(Strings.X(), Strings.l()).Trim();
								if (text2.Length > 0)
								{
									if (flag && item.Tag == 36864)
									{
										text = text2;
									}
									else
									{
										text = Strings.aB() + text2 + Strings.Re() + text + Strings.ag();
									}
								}
							}
						}
						catch
						{
						}
					}
					// IfdIndex records the tag that led to this IFD, and the BigEndian field
					// stores the section rather than a byte order. GetTagName uses both to choose
					// a name table.
					TagValue tagInfo2 = new TagValue
					{
						Tag = item.Tag,
						Value = text,
						IfdIndex = lastTag,
						BigEndian = ifdType
					};
					tagList.Add(tagInfo2);
					// Raw byte values are kept only for tag 45058 in an IFD reached under lastTag
					// 4660. The cast unboxes each item as int, which holds for types 6 to 9. For
					// other item types it throws, the catch ends the copy, and RawBytes keeps its
					// zero-filled array.
					if (item.Tag == 45058 && lastTag == 4660 && list9.Count > 0)
					{
						try
						{
							tagInfo2.RawBytes = new byte[list9.Count];
							for (int l = 0; l < list9.Count; l++)
							{
								tagInfo2.RawBytes[l] = (byte)(int)list9[l];
							}
						}
						catch
						{
						}
					}
					break;
				}
				}
			}
			// Each offset is paired with the size at the same index to raise len to the end of
			// that block. Offsets 100 and 5000 with sizes 4900 and 3000 end at 5000 and 8000, so
			// len becomes at least 8000. The size list must be at least as long as the offset
			// list.
			if (list2 != null && list3 != null)
			{
				for (int num9 = 0; num9 < list2.Count; num9++)
				{
					uint num10 = list2[num9];
					uint num11 = list3[num9];
					if (num10 + num11 > len)
					{
						len = num10 + num11;
					}
				}
			}
			// Same end computation for the second pair, offsets from 324 and sizes from 325.
			if (list4 != null && list5 != null)
			{
				for (int num12 = 0; num12 < list4.Count; num12++)
				{
					uint num13 = list4[num12];
					uint num14 = list5[num12];
					if (num13 + num14 > len)
					{
						len = num13 + num14;
					}
				}
			}
			// Same end computation for the third pair, offsets from 288 and sizes from 289.
			if (list6 != null && list7 != null)
			{
				for (int num15 = 0; num15 < list6.Count; num15++)
				{
					uint num16 = list6[num15];
					uint num17 = list7[num15];
					if (num16 + num17 > len)
					{
						len = num16 + num17;
					}
				}
			}
			return result;
		}
		/// <summary>
		/// Returns an entry's values as unsigned numbers, or an empty list when Count exceeds
		/// 10000. ValueOffset is turned back into four bytes with the same byte-order helper that
		/// decoded it, and inline values are taken from those bytes in order; type 3 with count 2
		/// yields the two 16-bit halves. Larger values are read one after another from ValueOffset,
		/// which ReadIfd has already rebased. No branch reads 8-byte types, so for them the result
		/// is empty after the seek.
		/// </summary>
		private List<uint> ReadOffset(IfdEntry tag, Stream stream, bool bigEndian)
		{
			List<uint> list = new List<uint>();
			if (tag.Count > 10000)
			{
				return list;
			}
			byte[] bytes = ((!bigEndian) ? BitConverter.GetBytes(CoreHelpers.ToLittleEndianUInt32(tag.ValueOffset)) : BitConverter.GetBytes(CoreHelpers.ToBigEndianUInt32(tag.ValueOffset)));
			if (tagLengths[tag.Type] == 1 && tag.Count <= 4)
			{
				for (int i = 0; i < tag.Count; i++)
				{
					list.Add(bytes[i]);
				}
				return list;
			}
			if (tagLengths[tag.Type] == 2 && tag.Count <= 2)
			{
				for (int j = 0; j < tag.Count; j++)
				{
					list.Add(bigEndian ? CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(bytes, j * 2)) : CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, j * 2)));
				}
				return list;
			}
			if (tagLengths[tag.Type] == 4 && tag.Count == 1)
			{
				list.Add(tag.ValueOffset);
				return list;
			}
			// Out-of-line values are read back to back from the rebased offset, each corrected for
			// the file's byte order.
			stream.Seek(tag.ValueOffset, SeekOrigin.Begin);
			for (int k = 0; k < tag.Count; k++)
			{
				if (tagLengths[tag.Type] == 1)
				{
					stream.ReadExactly(SharedBuffer, 0, 1);
					list.Add(SharedBuffer[0]);
				}
				else if (tagLengths[tag.Type] == 2)
				{
					stream.ReadExactly(SharedBuffer, 0, 2);
					list.Add(bigEndian ? CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(SharedBuffer, 0)) : CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, 0)));
				}
				else if (tagLengths[tag.Type] == 4)
				{
					stream.ReadExactly(SharedBuffer, 0, 4);
					list.Add(bigEndian ? CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 0)) : CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 0)));
				}
			}
			return list;
		}
		/// <summary>
		/// Signed counterpart of ReadOffset: 1-byte values go through sbyte, so 200 becomes -56;
		/// 2-byte values go through short, and 4-byte values through an int cast. It has the same
		/// limits: empty above 10000 values, inline reads for values that fit in four bytes,
		/// sequential reads from ValueOffset otherwise.
		/// </summary>
		private List<int> ReadSignedOffset(IfdEntry tag, Stream stream, bool bigEndian)
		{
			List<int> list = new List<int>();
			if (tag.Count > 10000)
			{
				return list;
			}
			byte[] bytes = ((!bigEndian) ? BitConverter.GetBytes(CoreHelpers.ToLittleEndianUInt32(tag.ValueOffset)) : BitConverter.GetBytes(CoreHelpers.ToBigEndianUInt32(tag.ValueOffset)));
			if (tagLengths[tag.Type] == 1 && tag.Count <= 4)
			{
				for (int i = 0; i < tag.Count; i++)
				{
					list.Add((sbyte)bytes[i]);
				}
				return list;
			}
			if (tagLengths[tag.Type] == 2 && tag.Count <= 2)
			{
				for (int j = 0; j < tag.Count; j++)
				{
					list.Add((short)(bigEndian ? CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(bytes, j * 2)) : CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(bytes, j * 2))));
				}
				return list;
			}
			if (tagLengths[tag.Type] == 4 && tag.Count == 1)
			{
				list.Add((int)tag.ValueOffset);
				return list;
			}
			stream.Seek(tag.ValueOffset, SeekOrigin.Begin);
			for (int k = 0; k < tag.Count; k++)
			{
				if (tagLengths[tag.Type] == 1)
				{
					stream.ReadExactly(SharedBuffer, 0, 1);
					list.Add((sbyte)SharedBuffer[0]);
				}
				else if (tagLengths[tag.Type] == 2)
				{
					stream.ReadExactly(SharedBuffer, 0, 2);
					list.Add((short)(bigEndian ? CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(SharedBuffer, 0)) : CoreHelpers.ToLittleEndianUInt16(BitConverter.ToUInt16(SharedBuffer, 0))));
				}
				else if (tagLengths[tag.Type] == 4)
				{
					stream.ReadExactly(SharedBuffer, 0, 4);
					list.Add((int)(bigEndian ? CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 0)) : CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 0))));
				}
			}
			return list;
		}
		/// <summary>
		/// Returns Strings.l() for a Count of 0 or above 4096. Strings of up to four bytes come
		/// from the inline value bytes, and longer ones are read from ValueOffset. The last byte,
		/// the terminator counted in Count, is dropped, so Count 5 decodes 4 characters and Count 1
		/// decodes none.
		/// </summary>
		private string ReadString(IfdEntry tag, Stream stream, bool bigEndian)
		{
			if (tag.Count == 0 || tag.Count > 4096)
			{
				return Strings.l();
			}
			byte[] array;
			if (tag.Count <= 4)
			{
				array = ((!bigEndian) ? BitConverter.GetBytes(CoreHelpers.ToLittleEndianUInt32(tag.ValueOffset)) : BitConverter.GetBytes(CoreHelpers.ToBigEndianUInt32(tag.ValueOffset)));
			}
			else
			{
				stream.Seek(tag.ValueOffset, SeekOrigin.Begin);
				array = new byte[tag.Count];
				stream.ReadExactly(array, 0, tag.Count);
			}
			return CoreHelpers.Windows1252Encoding.GetString(array, 0, tag.Count - 1);
		}
		/// <summary>
		/// Raw bytes of an entry, used for the maker note checks. It returns a one-byte array for a
		/// Count of 0 or above 64000, and the four inline value bytes whenever Count is at most 4;
		/// both results are too short for the 16-byte check in ReadIfd. Otherwise it reads Count ×
		/// type size bytes from ValueOffset.
		/// </summary>
		private byte[] ReadBytes(IfdEntry tag, Stream stream, bool bigEndian)
		{
			byte[] array = new byte[1];
			if (tag.Count == 0 || tag.Count > 64000)
			{
				return array;
			}
			if (tag.Count <= 4)
			{
				array = ((!bigEndian) ? BitConverter.GetBytes(CoreHelpers.ToLittleEndianUInt32(tag.ValueOffset)) : BitConverter.GetBytes(CoreHelpers.ToBigEndianUInt32(tag.ValueOffset)));
			}
			else
			{
				stream.Seek(tag.ValueOffset, SeekOrigin.Begin);
				array = new byte[tag.Count * tagLengths[tag.Type]];
				stream.ReadExactly(array, 0, array.Length);
			}
			return array;
		}
		/// <summary>
		/// Reads Count pairs of unsigned 32-bit numerator and denominator from ValueOffset, 8 bytes
		/// per pair, and returns their quotients: 72 and 1 give 72.0. A zero denominator is
		/// replaced by 1, so 5 over 0 gives 5.0 rather than infinity. One pair already exceeds four
		/// bytes, so there is no inline case; more than 1024 pairs give an empty list.
		/// </summary>
		private List<double> ReadFractionInts(IfdEntry tag, Stream stream, bool bigEndian)
		{
			List<double> list = new List<double>();
			if (tag.Count > 1024)
			{
				return list;
			}
			stream.Seek(tag.ValueOffset, SeekOrigin.Begin);
			for (int i = 0; i < tag.Count; i++)
			{
				uint num = 0u;
				uint num2 = 1u;
				stream.ReadExactly(SharedBuffer, 0, 8);
				num = (bigEndian ? CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 0)) : CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 0)));
				num2 = (bigEndian ? CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 4)) : CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 4)));
				if (num2 == 0)
				{
					num2 = 1u;
				}
				list.Add((double)num / (double)num2);
			}
			return list;
		}
		/// <summary>
		/// Signed counterpart: both halves are cast to int before dividing, so a numerator word of
		/// 0xFFFFFFFF over 2 gives -0.5. Zero denominators again become 1, and more than 1024 pairs
		/// give an empty list.
		/// </summary>
		private List<double> ReadSignedFractionInts(IfdEntry tag, Stream stream, bool bigEndian)
		{
			List<double> list = new List<double>();
			if (tag.Count > 1024)
			{
				return list;
			}
			stream.Seek(tag.ValueOffset, SeekOrigin.Begin);
			for (int i = 0; i < tag.Count; i++)
			{
				int num = 0;
				int num2 = 1;
				stream.ReadExactly(SharedBuffer, 0, 8);
				num = (int)(bigEndian ? CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 0)) : CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 0)));
				num2 = (int)(bigEndian ? CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 4)) : CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 4)));
				if (num2 == 0)
				{
					num2 = 1;
				}
				list.Add((double)num / (double)num2);
			}
			return list;
		}
		/// <summary>
		/// A single float is decoded from the four inline bytes rebuilt from ValueOffset. Two or
		/// more are read as 32-bit words from ValueOffset, corrected for byte order and
		/// reinterpreted with BitConverter.ToSingle. Counts above 1024 give an empty list, and
		/// Count 0 seeks and returns an empty list.
		/// </summary>
		private List<double> ReadFloats(IfdEntry tag, Stream stream, bool bigEndian)
		{
			List<double> list = new List<double>();
			if (tag.Count > 1024)
			{
				return list;
			}
			byte[] array = (bigEndian ? BitConverter.GetBytes(CoreHelpers.ToBigEndianUInt32(tag.ValueOffset)) : BitConverter.GetBytes(CoreHelpers.ToLittleEndianUInt32(tag.ValueOffset)));
			if (tag.Count == 1)
			{
				list.Add(BitConverter.ToSingle(array, 0));
			}
			else
			{
				stream.Seek(tag.ValueOffset, SeekOrigin.Begin);
				for (int i = 0; i < tag.Count; i++)
				{
					stream.ReadExactly(SharedBuffer, 0, 4);
					uint num2 = (bigEndian ? CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 0)) : CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(SharedBuffer, 0)));
					// The corrected word is turned back into bytes so BitConverter.ToSingle reads
					// it as a 32-bit float.
					list.Add(BitConverter.ToSingle(BitConverter.GetBytes(num2), 0));
				}
			}
			return list;
		}
		/// <summary>
		/// Reads Count 8-byte values from ValueOffset as doubles. There is no inline case, and
		/// counts above 1024 give an empty list.
		/// </summary>
		private List<double> ReadDoubles(IfdEntry tag, Stream stream, bool bigEndian)
		{
			List<double> list = new List<double>();
			if (tag.Count > 1024)
			{
				return list;
			}
			stream.Seek(tag.ValueOffset, SeekOrigin.Begin);
			for (int i = 0; i < tag.Count; i++)
			{
				stream.ReadExactly(SharedBuffer, 0, 8);
				list.Add(BitConverter.ToDouble(SharedBuffer, 0));
			}
			return list;
		}
		/// <summary>
		/// Builds a display name for a tag. The fallback is the decimal number, Strings.aG(), the
		/// lowercase hex number and Strings.ag(), so 41728 pairs with "a300"; it is kept whenever
		/// the chosen table has no case for the tag. The table is chosen by ifd, the tag that led
		/// to the IFD: 34853, 37500 split by section, 4660, or the general table for any other
		/// value, including the 0 that Read2 passes for the top-level chain. Tags under 37500 whose
		/// section is neither MakerNote nor Nikon keep the numeric name.
		/// </summary>
		public static string GetTagName(int tag, int ifd, TagSection ifdType)
		{
			string text = tag.ToString() + Strings.aG() + Convert.ToString(tag, 16) + Strings.ag();
			if (ifd == 34853)
			{
				switch (tag)
				{
				case 0:
					text = Strings.RF();
					break;
				case 1:
					text = Strings.Rf();
					break;
				case 2:
					text = Strings.RG();
					break;
				case 3:
					text = Strings.Rg();
					break;
				case 4:
					text = Strings.RH();
					break;
				case 5:
					text = Strings.Rh();
					break;
				case 6:
					text = Strings.RI();
					break;
				case 7:
					text = Strings.Ri();
					break;
				case 8:
					text = Strings.RJ();
					break;
				case 9:
					text = Strings.Rj();
					break;
				case 10:
					text = Strings.RK();
					break;
				case 11:
					text = Strings.Rk();
					break;
				case 12:
					text = Strings.RL();
					break;
				case 13:
					text = Strings.Rl();
					break;
				case 14:
					text = Strings.RM();
					break;
				case 15:
					text = Strings.Rm();
					break;
				case 16:
					text = Strings.RN();
					break;
				case 17:
					text = Strings.Rn();
					break;
				case 18:
					text = Strings.RO();
					break;
				case 19:
					text = Strings.Ro();
					break;
				case 20:
					text = Strings.RP();
					break;
				case 21:
					text = Strings.Rp();
					break;
				case 22:
					text = Strings.RQ();
					break;
				case 23:
					text = Strings.Rq();
					break;
				case 24:
					text = Strings.RR();
					break;
				case 25:
					text = Strings.Rr();
					break;
				case 26:
					text = Strings.RS();
					break;
				case 27:
					text = Strings.Rs();
					break;
				case 28:
					text = Strings.RT();
					break;
				case 29:
					text = Strings.Rt();
					break;
				case 30:
					text = Strings.RU();
					break;
				}
			}
			else if (ifd == 37500)
			{
				if (ifdType == TagSection.MakerNote)
				{
					// The same tag number means different things in each maker note layout, so
					// MakerNote and Nikon have separate tables, and a few entries reuse the same
					// string methods.
					switch (tag)
					{
					case 0:
						text = Strings.Ru();
						break;
					case 16:
						text = Strings.RV();
						break;
					case 4096:
						text = Strings.Rv();
						break;
					case 4097:
						text = Strings.RW();
						break;
					case 4098:
						text = Strings.Rw();
						break;
					case 4099:
						text = Strings.RX();
						break;
					case 4100:
						text = Strings.Rx();
						break;
					case 4112:
						text = Strings.RY();
						break;
					case 4113:
						text = Strings.Ry();
						break;
					case 4128:
						text = Strings.RZ();
						break;
					case 4129:
						text = Strings.Rz();
						break;
					case 4144:
						text = Strings.rA();
						break;
					case 4145:
						text = Strings.ra();
						break;
					case 4146:
						text = Strings.rB();
						break;
					case 4352:
						text = Strings.rb();
						break;
					case 4353:
						text = Strings.rC();
						break;
					case 4624:
						text = Strings.rc();
						break;
					case 4864:
						text = Strings.rD();
						break;
					case 4865:
						text = Strings.rd();
						break;
					case 4866:
						text = Strings.rE();
						break;
					case 5120:
						text = Strings.re();
						break;
					case 5121:
						text = Strings.rF();
						break;
					case 5122:
						text = Strings.rf();
						break;
					case 5123:
						text = Strings.rG();
						break;
					case 5124:
						text = Strings.rg();
						break;
					case 5125:
						text = Strings.rH();
						break;
					case 5126:
						text = Strings.rh();
						break;
					case 5127:
						text = Strings.rI();
						break;
					case 32768:
						text = Strings.ri();
						break;
					case 32770:
						text = Strings.rJ();
						break;
					case 32771:
						text = Strings.rj();
						break;
					}
				}
				else if (ifdType == TagSection.Nikon)
				{
					switch (tag)
					{
					case 1:
						text = Strings.Ru();
						break;
					case 2:
						text = Strings.rK();
						break;
					case 3:
						text = Strings.rk();
						break;
					case 4:
						text = Strings.Rv();
						break;
					case 5:
						text = Strings.Rw();
						break;
					case 6:
						text = Strings.rL();
						break;
					case 7:
						text = Strings.Rz();
						break;
					case 8:
						text = Strings.rl();
						break;
					case 9:
						text = Strings.rM();
						break;
					case 11:
						text = Strings.rm();
						break;
					case 12:
						text = Strings.rN();
						break;
					case 13:
						text = Strings.rn();
						break;
					case 14:
						text = Strings.rO();
						break;
					case 15:
						text = Strings.ro();
						break;
					case 16:
						text = Strings.rP();
						break;
					case 17:
						text = Strings.rp();
						break;
					case 18:
						text = Strings.rQ();
						break;
					case 19:
						text = Strings.rq();
						break;
					case 22:
						text = Strings.rR();
						break;
					case 23:
						text = Strings.rr();
						break;
					case 24:
						text = Strings.rS();
						break;
					case 25:
						text = Strings.rs();
						break;
					case 26:
						text = Strings.rT();
						break;
					case 27:
						text = Strings.rt();
						break;
					case 28:
						text = Strings.rU();
						break;
					case 29:
						text = Strings.RV();
						break;
					case 30:
						text = Strings.ru();
						break;
					case 31:
						text = Strings.rV();
						break;
					case 32:
						text = Strings.rv();
						break;
					case 33:
						text = Strings.rW();
						break;
					case 34:
						text = Strings.rw();
						break;
					case 35:
						text = Strings.rX();
						break;
					case 36:
						text = Strings.rx();
						break;
					case 37:
						text = Strings.rY();
						break;
					case 42:
						text = Strings.ry();
						break;
					case 43:
						text = Strings.rZ();
						break;
					case 53:
						text = Strings.rz();
						break;
					case 57:
						text = Strings.SA();
						break;
					case 128:
						text = Strings.Sa();
						break;
					case 129:
						text = Strings.SB();
						break;
					case 130:
						text = Strings.Sb();
						break;
					case 131:
						text = Strings.SC();
						break;
					case 132:
						text = Strings.Sc();
						break;
					case 133:
						text = Strings.SD();
						break;
					case 134:
						text = Strings.Sd();
						break;
					case 135:
						text = Strings.SE();
						break;
					case 136:
						text = Strings.Se();
						break;
					case 137:
						text = Strings.SF();
						break;
					case 139:
						text = Strings.Sf();
						break;
					case 140:
						text = Strings.SG();
						break;
					case 141:
						text = Strings.Sg();
						break;
					case 143:
						text = Strings.SH();
						break;
					case 144:
						text = Strings.Sh();
						break;
					case 145:
						text = Strings.SI();
						break;
					case 146:
						text = Strings.Si();
						break;
					case 147:
						text = Strings.SJ();
						break;
					case 148:
						text = Strings.Sj();
						break;
					case 149:
						text = Strings.SK();
						break;
					case 150:
						text = Strings.Sk();
						break;
					case 151:
						text = Strings.SL();
						break;
					case 152:
						text = Strings.Sl();
						break;
					case 153:
						text = Strings.SM();
						break;
					case 154:
						text = Strings.Sm();
						break;
					case 156:
						text = Strings.SN();
						break;
					case 158:
						text = Strings.Sn();
						break;
					case 160:
						text = Strings.RV();
						break;
					case 162:
						text = Strings.SO();
						break;
					case 165:
						text = Strings.qs();
						break;
					case 166:
						text = Strings.So();
						break;
					case 167:
						text = Strings.SP();
						break;
					case 168:
						text = Strings.Sp();
						break;
					case 169:
						text = Strings.SQ();
						break;
					case 170:
						text = Strings.Sj();
						break;
					case 171:
						text = Strings.Sq();
						break;
					case 172:
						text = Strings.SR();
						break;
					case 173:
						text = Strings.Sr();
						break;
					case 176:
						text = Strings.SS();
						break;
					case 177:
						text = Strings.Ss();
						break;
					case 179:
						text = Strings.ST();
						break;
					case 182:
						text = Strings.St();
						break;
					case 183:
						text = Strings.SU();
						break;
					case 184:
						text = Strings.Su();
						break;
					case 185:
						text = Strings.SV();
						break;
					case 189:
						text = Strings.Sv();
						break;
					case 3584:
						text = Strings.SW();
						break;
					case 3585:
						text = Strings.Sw();
						break;
					case 3593:
						text = Strings.SX();
						break;
					case 3598:
						text = Strings.Sx();
						break;
					case 3600:
						text = Strings.SY();
						break;
					case 3603:
						text = Strings.Sy();
						break;
					case 3613:
						text = Strings.SZ();
						break;
					case 3614:
						text = Strings.Sz();
						break;
					case 3618:
						text = Strings.sA();
						break;
					}
				}
			}
			else if (ifd == 4660)
			{
				switch (tag)
				{
				case 45056:
					text = Strings.sa();
					break;
				case 45057:
					text = Strings.sB();
					break;
				case 45058:
					text = Strings.sb();
					break;
				case 45059:
					text = Strings.sC();
					break;
				case 45060:
					text = Strings.sc();
					break;
				case 45313:
					text = Strings.sD();
					break;
				}
			}
			else
			{
				// General table for every IFD not matched above, including the top-level chain and
				// IFDs reached through 34665, 40965 and 330. A few names pass through
				// Localization.Translate; the rest are used as the string methods return them.
				switch (tag)
				{
				case 1:
					text = Strings.sd();
					break;
				case 2:
					text = Strings.sE();
					break;
				case 11:
					text = Strings.se();
					break;
				case 254:
					text = Strings.sF();
					break;
				case 255:
					text = Strings.sf();
					break;
				case 256:
					text = Localization.Translate(Strings.KV());
					break;
				case 257:
					text = Localization.Translate(Strings.Kv());
					break;
				case 258:
					text = Localization.Translate(Strings.QZ());
					break;
				case 259:
					text = Strings.sG();
					break;
				case 262:
					text = Strings.sg();
					break;
				case 263:
					text = Strings.sH();
					break;
				case 264:
					text = Strings.sh();
					break;
				case 265:
					text = Strings.sI();
					break;
				case 266:
					text = Strings.si();
					break;
				case 269:
					text = Strings.sJ();
					break;
				case 270:
					text = Strings.sj();
					break;
				case 271:
					text = Localization.Translate(Strings.sK());
					break;
				case 272:
					text = Localization.Translate(Strings.sk());
					break;
				case 274:
					text = Strings.sL();
					break;
				case 277:
					text = Strings.sl();
					break;
				case 278:
					text = Strings.sM();
					break;
				case 280:
					text = Strings.sm();
					break;
				case 281:
					text = Strings.sN();
					break;
				case 282:
					text = Strings.sn();
					break;
				case 283:
					text = Strings.sO();
					break;
				case 284:
					text = Strings.so();
					break;
				case 285:
					text = Strings.sP();
					break;
				case 286:
					text = Strings.sp();
					break;
				case 287:
					text = Strings.sQ();
					break;
				case 290:
					text = Strings.sq();
					break;
				case 291:
					text = Strings.sR();
					break;
				case 292:
					text = Strings.sr();
					break;
				case 293:
					text = Strings.sS();
					break;
				case 296:
					text = Strings.ss();
					break;
				case 297:
					text = Strings.sT();
					break;
				case 301:
					text = Strings.st();
					break;
				case 305:
					text = Localization.Translate(Strings.sU());
					break;
				case 306:
					text = Localization.Translate(Strings.kE());
					break;
				case 315:
					text = Strings.Pd();
					break;
				case 316:
					text = Strings.su();
					break;
				case 317:
					text = Strings.sV();
					break;
				case 318:
					text = Strings.sv();
					break;
				case 319:
					text = Strings.sW();
					break;
				case 320:
					text = Strings.sw();
					break;
				case 321:
					text = Strings.sX();
					break;
				case 322:
					text = Strings.sx();
					break;
				case 323:
					text = Strings.sY();
					break;
				case 332:
					text = Strings.sy();
					break;
				case 333:
					text = Strings.sZ();
					break;
				case 334:
					text = Strings.sz();
					break;
				case 336:
					text = Strings.TA();
					break;
				case 337:
					text = Strings.Ta();
					break;
				case 338:
					text = Strings.TB();
					break;
				case 339:
					text = Strings.Tb();
					break;
				case 340:
					text = Strings.TC();
					break;
				case 341:
					text = Strings.Tc();
					break;
				case 342:
					text = Strings.TD();
					break;
				case 343:
					text = Strings.Td();
					break;
				case 344:
					text = Strings.TE();
					break;
				case 345:
					text = Strings.Te();
					break;
				case 346:
					text = Strings.fB();
					break;
				case 347:
					text = Strings.TF();
					break;
				case 351:
					text = Strings.Tf();
					break;
				case 400:
					text = Strings.TG();
					break;
				case 401:
					text = Strings.Tg();
					break;
				case 402:
					text = Strings.TH();
					break;
				case 403:
					text = Strings.Th();
					break;
				case 404:
					text = Strings.TI();
					break;
				case 405:
					text = Strings.Ti();
					break;
				case 433:
					text = Strings.TJ();
					break;
				case 434:
					text = Strings.Tj();
					break;
				case 512:
					text = Strings.TK();
					break;
				case 513:
					text = Strings.Tk();
					break;
				case 514:
					text = Strings.TL();
					break;
				case 515:
					text = Strings.Tl();
					break;
				case 517:
					text = Strings.TM();
					break;
				case 518:
					text = Strings.Tm();
					break;
				case 519:
					text = Strings.TN();
					break;
				case 520:
					text = Strings.Tn();
					break;
				case 521:
					text = Strings.TO();
					break;
				case 529:
					text = Strings.To();
					break;
				case 530:
					text = Strings.TP();
					break;
				case 531:
					text = Strings.Tp();
					break;
				case 532:
					text = Strings.TQ();
					break;
				case 559:
					text = Strings.Tq();
					break;
				case 700:
					text = Strings.TR();
					break;
				case 4096:
					text = Strings.Tr();
					break;
				case 4097:
					text = Strings.TS();
					break;
				case 4098:
					text = Strings.Ts();
					break;
				case 18246:
					text = Strings.TT();
					break;
				case 18247:
					text = Strings.Tt();
					break;
				case 18248:
					text = Strings.TU();
					break;
				case 18249:
					text = Strings.Tu();
					break;
				case 32781:
					text = Strings.TV();
					break;
				case 32932:
					text = Strings.Tv();
					break;
				case 33421:
					text = Strings.TW();
					break;
				case 33422:
					text = Strings.Tw();
					break;
				case 33423:
					text = Strings.TX();
					break;
				case 33432:
					text = Strings.Tx();
					break;
				case 33434:
					text = Strings.TY();
					break;
				case 33437:
					text = Strings.Ty();
					break;
				case 33445:
					text = Strings.TZ();
					break;
				case 33446:
					text = Strings.Tz();
					break;
				case 33447:
					text = Strings.tA();
					break;
				case 33448:
					text = Strings.ta();
					break;
				case 33449:
					text = Strings.tB();
					break;
				case 33450:
					text = Strings.tb();
					break;
				case 33451:
					text = Strings.tC();
					break;
				case 33452:
					text = Strings.tc();
					break;
				case 33550:
					text = Strings.tD();
					break;
				case 33723:
					text = Strings.td();
					break;
				case 34377:
					text = Strings.tE();
					break;
				case 34675:
					text = Strings.te();
					break;
				case 34732:
					text = Strings.tF();
					break;
				case 34850:
					text = Strings.tf();
					break;
				case 34852:
					text = Strings.tG();
					break;
				case 34853:
					text = Strings.tg();
					break;
				case 34855:
					text = Strings.tH();
					break;
				case 34856:
					text = Strings.th();
					break;
				case 34857:
					text = Strings.tI();
					break;
				case 34858:
					text = Strings.ti();
					break;
				case 34859:
					text = Strings.tJ();
					break;
				case 34864:
					text = Strings.tj();
					break;
				case 34865:
					text = Strings.tK();
					break;
				case 34866:
					text = Strings.tk();
					break;
				case 34867:
					text = Strings.tL();
					break;
				case 34868:
					text = Strings.tl();
					break;
				case 34869:
					text = Strings.tM();
					break;
				case 36864:
					text = Strings.tm();
					break;
				case 36867:
					text = Strings.tN();
					break;
				case 36868:
					text = Strings.tn();
					break;
				case 37121:
					text = Strings.tO();
					break;
				case 37122:
					text = Strings.to();
					break;
				case 37377:
					text = Strings.tP();
					break;
				case 37378:
					text = Strings.tp();
					break;
				case 37379:
					text = Strings.tQ();
					break;
				case 37380:
					text = Strings.tq();
					break;
				case 37381:
					text = Strings.tR();
					break;
				case 37382:
					text = Strings.tr();
					break;
				case 37383:
					text = Strings.tS();
					break;
				case 37384:
					text = Strings.Sh();
					break;
				case 37385:
					text = Strings.ts();
					break;
				case 37386:
					text = Strings.tT();
					break;
				case 37387:
					text = Strings.tt();
					break;
				case 37388:
					text = Strings.tU();
					break;
				case 37389:
					text = Strings.tu();
					break;
				case 37390:
					text = Strings.tV();
					break;
				case 37391:
					text = Strings.tv();
					break;
				case 37392:
					text = Strings.tW();
					break;
				case 37393:
					text = Strings.tw();
					break;
				case 37394:
					text = Strings.tX();
					break;
				case 37395:
					text = Strings.tx();
					break;
				case 37396:
					text = Strings.tY();
					break;
				case 37397:
					text = Strings.ty();
					break;
				case 37398:
					text = Strings.tZ();
					break;
				case 37399:
					text = Strings.tz();
					break;
				case 37500:
					text = Strings.UA();
					break;
				case 37510:
					text = Strings.Ua();
					break;
				case 37520:
					text = Strings.UB();
					break;
				case 37521:
					text = Strings.Ub();
					break;
				case 37522:
					text = Strings.UC();
					break;
				case 40091:
					text = Strings.Uc();
					break;
				case 40092:
					text = Strings.UD();
					break;
				case 40093:
					text = Strings.Ud();
					break;
				case 40094:
					text = Strings.UE();
					break;
				case 40095:
					text = Strings.Ue();
					break;
				case 40960:
					text = Strings.UF();
					break;
				case 40961:
					text = Strings.ru();
					break;
				case 40962:
					text = Strings.Uf();
					break;
				case 40963:
					text = Strings.UG();
					break;
				case 40964:
					text = Strings.Ug();
					break;
				case 41483:
					text = Strings.tt();
					break;
				case 41484:
					text = Strings.tU();
					break;
				case 41486:
					text = Strings.UH();
					break;
				case 41487:
					text = Strings.Uh();
					break;
				case 41488:
					text = Strings.tW();
					break;
				case 41492:
					text = Strings.tY();
					break;
				case 41493:
					text = Strings.ty();
					break;
				case 41495:
					text = Strings.tz();
					break;
				case 41728:
					text = Strings.ri();
					break;
				case 41729:
					text = Strings.UI();
					break;
				case 41730:
					text = Strings.Ui();
					break;
				case 41985:
					text = Strings.UJ();
					break;
				case 41986:
					text = Strings.Uj();
					break;
				case 41987:
					text = Strings.Rw();
					break;
				case 41988:
					text = Strings.UK();
					break;
				case 41989:
					text = Strings.Uk();
					break;
				case 41990:
					text = Strings.UL();
					break;
				case 41991:
					text = Strings.Ul();
					break;
				case 41992:
					text = Strings.UM();
					break;
				case 41993:
					text = Strings.Sj();
					break;
				case 41994:
					text = Strings.RW();
					break;
				case 41995:
					text = Strings.Um();
					break;
				case 41996:
					text = Strings.UN();
					break;
				case 42016:
					text = Strings.Un();
					break;
				case 42240:
					text = Strings.UO();
					break;
				case 45569:
					text = Strings.Uo();
					break;
				case 45570:
					text = Strings.UP();
					break;
				case 45571:
					text = Strings.Up();
					break;
				case 45572:
					text = Strings.UQ();
					break;
				case 45573:
					text = Strings.Uq();
					break;
				case 45574:
					text = Strings.UR();
					break;
				case 45575:
					text = Strings.Ur();
					break;
				case 45576:
					text = Strings.US();
					break;
				case 45577:
					text = Strings.Us();
					break;
				case 45578:
					text = Strings.UT();
					break;
				case 45579:
					text = Strings.Ut();
					break;
				case 45580:
					text = Strings.UU();
					break;
				case 45581:
					text = Strings.Uu();
					break;
				case 50341:
					text = Strings.UV();
					break;
				case 50706:
					text = Strings.Uv();
					break;
				case 50707:
					text = Strings.UW();
					break;
				case 50708:
					text = Strings.Uw();
					break;
				case 50709:
					text = Strings.UX();
					break;
				case 50710:
					text = Strings.Ux();
					break;
				case 50711:
					text = Strings.UY();
					break;
				case 50712:
					text = Strings.Uy();
					break;
				case 50713:
					text = Strings.UZ();
					break;
				case 50714:
					text = Strings.Uz();
					break;
				case 50715:
					text = Strings.uA();
					break;
				case 50716:
					text = Strings.ua();
					break;
				case 50717:
					text = Strings.uB();
					break;
				case 50718:
					text = Strings.ub();
					break;
				case 50719:
					text = Strings.uC();
					break;
				case 50720:
					text = Strings.uc();
					break;
				case 50721:
					text = Strings.uD();
					break;
				case 50722:
					text = Strings.ud();
					break;
				case 50723:
					text = Strings.uE();
					break;
				case 50724:
					text = Strings.ue();
					break;
				case 50725:
					text = Strings.uF();
					break;
				case 50726:
					text = Strings.uf();
					break;
				case 50727:
					text = Strings.uG();
					break;
				case 50728:
					text = Strings.ug();
					break;
				case 50729:
					text = Strings.uH();
					break;
				case 50730:
					text = Strings.uh();
					break;
				case 50731:
					text = Strings.uI();
					break;
				case 50732:
					text = Strings.ui();
					break;
				case 50733:
					text = Strings.uJ();
					break;
				case 50734:
					text = Strings.uj();
					break;
				case 50735:
					text = Strings.uK();
					break;
				case 50736:
					text = Strings.uk();
					break;
				case 50737:
					text = Strings.uL();
					break;
				case 50738:
					text = Strings.ul();
					break;
				case 50739:
					text = Strings.uM();
					break;
				case 50740:
					text = Strings.um();
					break;
				case 50741:
					text = Strings.uN();
					break;
				case 50752:
					text = Strings.un();
					break;
				case 50778:
					text = Strings.uO();
					break;
				case 50779:
					text = Strings.uo();
					break;
				case 50780:
					text = Strings.uP();
					break;
				case 50781:
					text = Strings.up();
					break;
				case 50784:
					text = Strings.uQ();
					break;
				case 50827:
					text = Strings.uq();
					break;
				case 50828:
					text = Strings.uR();
					break;
				case 50829:
					text = Strings.ur();
					break;
				case 50830:
					text = Strings.uS();
					break;
				case 50831:
					text = Strings.us();
					break;
				case 50832:
					text = Strings.uT();
					break;
				case 50833:
					text = Strings.ut();
					break;
				case 50834:
					text = Strings.uU();
					break;
				case 50879:
					text = Strings.uu();
					break;
				case 50898:
					text = Strings.uV();
					break;
				case 50899:
					text = Strings.uv();
					break;
				case 50931:
					text = Strings.uW();
					break;
				case 50932:
					text = Strings.uw();
					break;
				case 50933:
					text = Strings.uX();
					break;
				case 50934:
					text = Strings.ux();
					break;
				case 50935:
					text = Strings.uY();
					break;
				case 50936:
					text = Strings.uy();
					break;
				case 50937:
					text = Strings.uZ();
					break;
				case 50938:
					text = Strings.uz();
					break;
				case 50939:
					text = Strings.VA();
					break;
				case 50940:
					text = Strings.Va();
					break;
				case 50941:
					text = Strings.VB();
					break;
				case 50942:
					text = Strings.Vb();
					break;
				case 50964:
					text = Strings.VC();
					break;
				case 50965:
					text = Strings.Vc();
					break;
				case 50966:
					text = Strings.VD();
					break;
				case 50967:
					text = Strings.Vd();
					break;
				case 50968:
					text = Strings.VE();
					break;
				case 50969:
					text = Strings.Ve();
					break;
				case 50970:
					text = Strings.VF();
					break;
				case 50971:
					text = Strings.Vf();
					break;
				case 50972:
					text = Strings.VG();
					break;
				case 50973:
					text = Strings.Vg();
					break;
				case 50974:
					text = Strings.VH();
					break;
				case 50975:
					text = Strings.Vh();
					break;
				case 50981:
					text = Strings.VI();
					break;
				case 50982:
					text = Strings.Vi();
					break;
				case 51008:
					text = Strings.VJ();
					break;
				case 51009:
					text = Strings.Vj();
					break;
				case 51022:
					text = Strings.VK();
					break;
				case 51041:
					text = Strings.Vk();
					break;
				case 59932:
					text = Strings.VL();
					break;
				case 59933:
					text = Strings.Vl();
					break;
				case 65000:
					text = Strings.VM();
					break;
				case 65001:
					text = Strings.Vm();
					break;
				case 65002:
					text = Strings.VN();
					break;
				case 65024:
					text = Strings.Vn();
					break;
				case 65100:
					text = Strings.VO();
					break;
				case 65101:
					text = Strings.Vo();
					break;
				case 65102:
					text = Strings.VP();
					break;
				case 65105:
					text = Strings.Vp();
					break;
				case 65106:
					text = Strings.VQ();
					break;
				case 65107:
					text = Strings.tQ();
					break;
				case 65108:
					text = Strings.UM();
					break;
				case 65109:
					text = Strings.Sj();
					break;
				case 65110:
					text = Strings.RW();
					break;
				case 65111:
					text = Strings.Vq();
					break;
				case 65112:
					text = Strings.VR();
					break;
				}
			}
			return text;
		}
		/// <summary>
		/// One 12-byte IFD entry as read from the file: a 2-byte tag, a 2-byte type, a 4-byte count
		/// and the 4-byte value field. ValueOffset holds either inline value bytes or, after
		/// ReadIfd rebases it, the absolute position of the value block.
		/// </summary>
		private class IfdEntry
		{
			public ushort Tag;
			public ushort Type;
			public int Count;
			public uint ValueOffset;
		}
		/// <summary>
		/// One formatted tag handed to callers. IfdIndex is the tag that pointed to the IFD it came
		/// from, and the field named BigEndian carries its TagSection. RawBytes is set only for tag
		/// 45058 under 4660, and Value starts as Strings.l() until ReadIfd sets it.
		/// </summary>
		public class TagValue
		{
			public int Tag;
			public int IfdIndex;
			public TagSection BigEndian;
			public byte[] RawBytes;
			public string Value = Strings.l();
		}
		/// <summary>
		/// Labels the parse path that produced an IFD. ReadIfd uses Standard for the header chain
		/// and pointer tags and uses MakerNote and Nikon for the two maker note layouts; GetTagName
		/// reads the label to pick a name table for tags under 37500.
		/// </summary>
		public enum TagSection
		{
			Standard = 0,
			MakerNote = 1,
			Secondary = 2,
			Tertiary = 3,
			Nikon = 4
		}
	}
}
