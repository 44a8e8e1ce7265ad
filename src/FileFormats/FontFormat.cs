/*
 * Recognises a big-endian file by four fixed leading bytes and a 16-bit version below 63, and on
 * reading extracts one dotted name for the report and the name output. ParseNameTable walks a
 * counted table of tagged slots and keeps the text entries and the 16-bit index entries, each
 * keyed by its slot number. It then reads an id that selects an index entry, whose value selects a
 * text entry; RecordMatcher carries the id and the record it finds between two List.Find calls.
 * The rest of the method only skips counted records and length-prefixed attributes, stopping at
 * end of stream or at an oversized length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Drawing;

using App.Core;
using ObriRa.Formats;
using Imaging;

namespace FileFormats
{
	public class FontFormat : FormatHandler
	{
		public FontFormat() {
			Signatures().Add (new FormatSignature(this, FormatType.Other, true, AppResources.Strings.Lo(), AppResources.Strings.LP()));
		}

		public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset) {
			FormatSignature result = null;
			// Needs at least 8 bytes: four fixed bytes at the start and the version at offset 6.
			if(bytes[0x00] == 0xCA && bytes[0x01] == 0xFE && bytes[0x02] == 0xBA && bytes[0x03] == 0xBE) {
				CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(bytes, 4)); 
				ushort majorVersion = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(bytes, 6));
				if(majorVersion < 63) {
					result = Signatures()[0];
				}
			}
			return result;
		}

		public override void Read2(Stream stream, ref Image image, ref string name, ref Variant variant, InfoReport report, bool preview) {
			image = null;
			variant = Variant.Unknown;
			long position = 0;
			string className = AppResources.Strings.l();
			// Only the report and, on success, className receive output; no image is produced.
			ParseNameTable(stream, ref position, report, ref className);
		}

		public void ParseNameTable(Stream stream, ref long position, InfoReport propertyList, ref string name) {
			RecordMatcher matcher = new RecordMatcher();
			position = 0;
			// The last two bytes of this 10-byte header (offset 8) give the slot count.
			stream.ReadExactly (FormatHandler.SharedBuffer, 0, 10);
			position += 10;
			List<IndexedValue> values = new List<IndexedValue>();
			List<NameEntry> entries = new List<NameEntry>();
			// Local buffer large enough for any 16-bit text length, up to 65535 bytes.
			byte [] buffer = new byte[65536];
			ushort count = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, 8));
			int tag;
			// Slots are numbered from 1 to count-1, so a count of 0 or 1 reads no entries.
			for(int index = 1 ; index < count ; index++) {
				if(stream.Position >= stream.Length) {
					return;
				}
				stream.ReadExactly (FormatHandler.SharedBuffer, 0, 1);
				position += 1;
				tag = FormatHandler.SharedBuffer [0];
				if(tag == 1) {
					if(stream.Position >= stream.Length) {
						return;
					}
					stream.ReadExactly (FormatHandler.SharedBuffer, 0, 2);
					// Text entry: a 2-byte big-endian length followed by that many UTF-8 bytes,
					// stored under the slot's index.
					ushort textLength = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, 0));
					if(stream.Position >= stream.Length) {
						return;
					}
					stream.ReadExactly (buffer, 0, (int) textLength);
					NameEntry entry = new NameEntry();
					entry.Index = index;
					entry.Text = Encoding.UTF8.GetString(buffer, 0, (int) textLength);

					entries.Add(entry);
					position += (textLength + 2);
				} else if(tag == 7) {
					if(stream.Position >= stream.Length) {
						return;
					}
					stream.ReadExactly (buffer, 0, 2);
					CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, 0));
					IndexedValue value = new IndexedValue();
					value.Index = index;
					// Index entry: one big-endian 16-bit value, used later to find a text entry.
					value.Value = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(buffer, 0));
					values.Add (value);
					position += 2;
				} else if (tag == 8 || tag == 16 || tag == 19 || tag == 20) {
					// Fixed-size entries are skipped by payload size: 2, 4, 8 or 3 bytes depending
					// on the tag.
					stream.Seek (2, SeekOrigin.Current);
					position += 2;
				} else if (tag == 3 || tag == 4 || tag == 9 || tag == 10 ||
				           tag == 11 || tag == 12 || tag == 17 || tag == 18) {
					stream.Seek (4, SeekOrigin.Current);
					position += 4;
				} else if (tag == 5 || tag == 6) {
					stream.Seek (8, SeekOrigin.Current);
					position += 8;
					// An 8-byte entry takes two slots, so the counter advances an extra step; e.g.
					// such an entry at slot 5 makes the next entry slot 7.
					index++;
				} else if (tag == 15) {
					stream.Seek (3, SeekOrigin.Current);
					position += 3;
				} else {
					// An unknown tag leaves the entry size unknown, so parsing stops.
					return;
				}
			}
			if(stream.Position >= stream.Length) {
				return;
			}

			stream.ReadExactly (
				FormatHandler.SharedBuffer, 0, 8);
			position += 8;
			// Of the 8 bytes after the table, offset 2 holds the id to look up among the index
			// entries and offset 6 holds the count used further below.
			matcher.TargetId = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, 2));
			CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, 4));
			// Two-step lookup: e.g. TargetId 4 finds the index entry at slot 4 with Value 9, then
			// the text entry at slot 9, say a/b/C, which becomes a.b.C, and name becomes C.
			matcher.Record = values.Find(matcher.Matches);

			if(matcher.Record != null) {
				NameEntry classEntry = entries.Find(matcher.Matches);
				if(classEntry != null) {
					classEntry.Text = classEntry.Text.Replace('/', '.');
					propertyList?.AddItem(AppResources.Strings.Lp(), classEntry.Text);
					try {
						string[] parts = classEntry.Text.Split('.');
						name = parts[parts.Length - 1];
					}
					catch {
					}
				}
			}
			// SharedBuffer still holds the 8 bytes read above, because nothing in between reads
			// into it.
			ushort interfaceCount = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, 6));
			
			// Each skipped entry is 2 bytes, hence the shift by one.
			stream.Seek(interfaceCount << 1, SeekOrigin.Current);
			position += interfaceCount*2;
			if(stream.Position >= stream.Length) {
				return;
			}

			stream.ReadExactly (
				FormatHandler.SharedBuffer, 0, 2);
			position += 2;
			ushort fieldCount = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, 0));
			for(int field = 0 ; field < fieldCount ; field++) {
				if(stream.Position >= stream.Length) {
					return;
				}
				// Each record is 8 bytes with its attribute count in the last two; each attribute
				// has a 6-byte header with a big-endian 4-byte length at offset 2.
				stream.ReadExactly (FormatHandler.SharedBuffer, 0, 8);
				position += 8;
				ushort fieldAttributeCount = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, 6));
				for(int attribute = 0 ; attribute < fieldAttributeCount ; attribute++) {
					if(stream.Position >= stream.Length) {
						return;
					}

					stream.ReadExactly (
						FormatHandler.SharedBuffer, 0, 6);
					uint attributeLength = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, 2));
					// A length above 10,000,000 ends parsing instead of seeking.
					if (attributeLength > 10000000) {
						return;
					}
					stream.Seek(attributeLength, SeekOrigin.Current);
					position += attributeLength + 6;
				}
			}

			if(stream.Position >= stream.Length) {
				return;
			}

			stream.ReadExactly (
				FormatHandler.SharedBuffer, 0, 2);
			position += 2;
			ushort methodCount = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, 0));
			// Same record layout and length limit as the loop above.
			for(int method = 0 ; method < methodCount ; method++) {
				if(stream.Position >= stream.Length) {
					return;
				}
				stream.ReadExactly (FormatHandler.SharedBuffer, 0, 8);
				position += 8;
				ushort methodAttributeCount = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, 6));
				for(int attribute = 0 ; attribute < methodAttributeCount ; attribute++) {
					if(stream.Position >= stream.Length) {
						return;
					}

					stream.ReadExactly (
						FormatHandler.SharedBuffer, 0, 6);
					uint attributeLength = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, 2));
					if (attributeLength > 10000000) {
						return;
					}
					stream.Seek(attributeLength, SeekOrigin.Current);
					position += attributeLength + 6;
				}
			}

			if(stream.Position >= stream.Length) {
				return;
			}

			stream.ReadExactly (
				FormatHandler.SharedBuffer, 0, 2);
			position += 2;
			ushort classAttributeCount = CoreHelpers.ToBigEndianUInt16(BitConverter.ToUInt16(FormatHandler.SharedBuffer, 0));
			// The final list holds attributes only, with the same 6-byte header and length limit.
			for(int attribute = 0 ; attribute < classAttributeCount ; attribute++) {
				if(stream.Position >= stream.Length) {
					return;
				}

				stream.ReadExactly (
					FormatHandler.SharedBuffer, 0, 6);
				uint attributeLength = CoreHelpers.ToBigEndianUInt32(BitConverter.ToUInt32(FormatHandler.SharedBuffer, 2));
				if (attributeLength > 10000000) {
					return;
				}
				stream.Seek(attributeLength, SeekOrigin.Current);
				position += attributeLength + 6;
			}
		}

		/// <summary>
		/// Slot number and big-endian value of an index entry.
		/// </summary>
		private class IndexedValue {
			public int Index, Value;
		}

		/// <summary>
		/// Slot number and UTF-8 text of a text entry.
		/// </summary>
		private class NameEntry {
			public int Index;
			public string Text;
		}

		/// <summary>
		/// Holds lookup state for List.Find, whose predicate takes a single argument.
		/// </summary>
		private sealed class RecordMatcher {

			/// <summary>
			/// Slot number searched for among the index entries.
			/// </summary>
			public ushort TargetId;
			public IndexedValue Record;

			public bool Matches(IndexedValue value) {
				return value.Index == TargetId;
			}

			public bool Matches(NameEntry entry) {
				// Compares against Record.Value, so Record must be set and non-null before this
				// overload is used.
				return entry.Index == Record.Value;
			}
		}
	}
}
