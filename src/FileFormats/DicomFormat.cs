/*
 * Recognises a file by six fixed bytes after a 128-byte preamble, and walks its tagged elements to
 * copy some short text values into the report before decoding the image. Read2 calls ParseDataSet,
 * which reads a 144-byte header, examines the block whose length sits in that header's last four
 * bytes, and picks an explicit or implicit element layout from that block's text. Both loops reuse
 * FormatHandler.SharedBuffer and stop at end of stream or on an unrecognised header. Read2 then
 * rewinds the stream and hands it to BitmapReader, so the image decode does not depend on where
 * the element walk stopped.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using App.Core;
using ObriRa.Formats;
using Imaging;

namespace FileFormats
{
	public class DicomFormat : FormatHandler
	{
		/// <summary>
		/// Two-character codes whose elements have a 2-byte length right after the code.
		/// ParseDataSet tests this list only after extendedValueRepresentations has failed.
		/// </summary>
		private List<string> valueRepresentations;
		/// <summary>
		/// Codes whose elements carry two ignored bytes and then a 4-byte length. Every entry here
		/// also appears in valueRepresentations, so ParseDataSet must test this list first or these
		/// elements would be read with a 2-byte length.
		/// </summary>
		private List<string> extendedValueRepresentations;
		/// <summary>
		/// Group numbers accepted by the implicit-layout loop; a group not listed here passes only
		/// if its high byte masks to one of four values.
		/// </summary>
		private List<int> knownGroups;

		public DicomFormat() {
			this.valueRepresentations = new List<string>(27)
							{
									AppResources.Strings.lE(),
									AppResources.Strings.le(), AppResources.Strings.lF(), AppResources.Strings.lf(), AppResources.Strings.lG(), AppResources.Strings.lg(), AppResources.Strings.lH(), AppResources.Strings.lh(), AppResources.Strings.lI(), AppResources.Strings.li(), AppResources.Strings.lJ(), AppResources.Strings.lj(), AppResources.Strings.lK(), AppResources.Strings.lk(), AppResources.Strings.lL(), AppResources.Strings.ll(), AppResources.Strings.lM(), AppResources.Strings.lm(), AppResources.Strings.lN(), AppResources.Strings.ln(), AppResources.Strings.lO(), AppResources.Strings.lo(), AppResources.Strings.lP(), AppResources.Strings.lp(), AppResources.Strings.lQ(), AppResources.Strings.lq(), AppResources.Strings.lR()
							};

			this.extendedValueRepresentations = new List<string>(6)
							{
									AppResources.Strings.lK(),
									AppResources.Strings.lL(),
									AppResources.Strings.lk(),
									AppResources.Strings.lN(),
									AppResources.Strings.lR(),
									AppResources.Strings.lQ()
							};

			this.knownGroups = new List<int>(56)
							{
									8,
									16,
									18,
									24, 32, 34, 40, 49, 50, 56, 58, 64, 66, 68, 70, 80, 84, 96, 98,
									100, 102, 112, 114, 116, 136, 256, 1024, 4096, 4112, 8192, 8208, 8224, 8240, 8256, 8272, 8448, 8464, 8480, 8496, 8704,
									12290, 12292, 12294, 12296, 12298, 12300, 12302, 16384, 16392, 20478, 20992, 21504, 22016, 65530, 65532, 65534
							};
			// Detect returns this single signature as Signatures()[0].
			this.Signatures().Add(new FormatSignature(this, FormatType.Pictures, true, AppResources.Strings.KU(), AppResources.Strings.lr()));
		}

		public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset) {
			FormatSignature result = null;
			// Compares the six bytes at offsets 128 to 133, so bytes must hold at least 134
			// entries or the indexing throws.
			if(bytes[128] == 68 && bytes[(128 + 1)] == 73 && bytes[(128 + 2)] == 67 && bytes[(128 + 3)] == 77 && bytes[(128 + 4)] == 2 && bytes[(128 + 5)] == 0) {
				result = this.Signatures()[0];
			}
			return result;
		}

		public override void Read2(Stream stream, ref System.Drawing.Image image, ref string name, ref Variant variant, InfoReport report, bool preview) {
			image = null;
			variant = Variant.Unknown;
			long position = stream.Length;
			string elementName = AppResources.Strings.l();
			// ParseDataSet fills only the report here; its position and name outputs are
			// discarded. It reads from the stream's current position, so the header layout assumes
			// the stream starts at the file's first byte.
			this.ParseDataSet(stream, ref position, report, ref elementName);
			stream.Seek(0L, System.IO.SeekOrigin.Begin);
			image = BitmapReader.ReadBitmap(stream);
		}

		private void ParseDataSet(System.IO.Stream stream, ref long position, InfoReport propertyList, ref string name) {
			if(stream.Position >= stream.Length) {
				return;
			}

			// Reads the 128-byte preamble plus 16 header bytes; the last four (offset 140) hold
			// the length of the block that follows. ReadExactly throws if fewer bytes remain than
			// requested.
			stream.ReadExactly (
				FormatHandler.SharedBuffer, 0, (128 + 16));
			position = (128 + 16);
			bool explicitVr = true;
			uint length;

			length = BitConverter.ToUInt32(FormatHandler.SharedBuffer, 140);
			// A block shorter than 32768 bytes that fits in SharedBuffer is read and searched; any
			// other block is skipped unread, and explicitVr stays true.
			if(length < 32768 && length <= FormatHandler.SharedBuffer.Length) {
				if (stream.Position >= stream.Length) {
					return;
				}
				stream.ReadExactly (
					FormatHandler.SharedBuffer, 0, (int)length);
				// If the resource text appears anywhere in the block, parsing switches to the
				// implicit layout below.
				if (Encoding.ASCII.GetString(FormatHandler.SharedBuffer, 0, (int)length).Contains(AppResources.Strings.dS())) {
					explicitVr = false;
				}
			} else {
				stream.Seek(length, SeekOrigin.Current);
			}
			position += length;


			if(explicitVr) {
				while(true) {
					if(stream.Position >= stream.Length) {
						break;
					}
					// Explicit layout: a 2-byte group and a 2-byte element, followed by a
					// 2-character code that chooses how the length is read.
					stream.ReadExactly (FormatHandler.SharedBuffer, 0, 4);
					ushort group = BitConverter.ToUInt16(FormatHandler.SharedBuffer, 0);
					ushort element = BitConverter.ToUInt16(FormatHandler.SharedBuffer, 2);

					if(stream.Position >= stream.Length) {
						break;
					}
					stream.ReadExactly (
						FormatHandler.SharedBuffer, 0, 2);
					string vr = Encoding.ASCII.GetString(FormatHandler.SharedBuffer, 0, 2);
					// Extended form: 6 more bytes, of which the first two are ignored and a 4-byte
					// length sits at offset 2, giving a header of 4+2+6 = 12 bytes.
					if(this.extendedValueRepresentations.Contains(vr)) {
						if(stream.Position >= stream.Length) {
							break;
						}
						stream.ReadExactly (
							FormatHandler.SharedBuffer, 0, 6);
						length = BitConverter.ToUInt32(FormatHandler.SharedBuffer, 2);
						// An all-ones length is treated as zero, so the bytes that follow are
						// parsed as further element headers rather than skipped.
						if(length == uint.MaxValue) {
							length = 0;
						}
						// Odd lengths are rounded up, e.g. 7 becomes 8.
						if(length % 2 != 0) {
							length += 1;
						}
						position += 12;
					} else if(this.valueRepresentations.Contains(vr)) {
						if(stream.Position >= stream.Length) {
							break;
						}
						stream.ReadExactly (
							FormatHandler.SharedBuffer, 0, 2);
						// Short form: a 2-byte length right after the code, giving a header of
						// 4+2+2 = 8 bytes.
						length = BitConverter.ToUInt16(FormatHandler.SharedBuffer, 0);
						if(length % 2 != 0) {
							length += 1;
						}
						position += 8;
					} else if(group == 65534) {
						// Elements in group 65534 carry no code; only three element numbers are
						// accepted, and any other ends the walk.
						if(element != 57344 && element != 57357 && element != 57565) {
							break;
						}
						if(stream.Position >= stream.Length) {
							break;
						}
						stream.ReadExactly (FormatHandler.SharedBuffer, 2, 2);

						length = BitConverter.ToUInt32(FormatHandler.SharedBuffer, 0);
						if(length == uint.MaxValue) {
							length = 0;
						}
						if(length % 2 != 0) {
							length += 1;
						}
						position += 8;
					} else {
						break;
					}
					// A zero length, including an all-ones length reset above, means there is no
					// value, so the loop goes straight to the next header.
					if(length == 0) {
						continue;
					}

					// Values of 512 bytes or more, or larger than SharedBuffer, are skipped
					// unread; only shorter ones are decoded as text.
					if(length >= 512 || length > FormatHandler.SharedBuffer.Length) {
						stream.Seek(length, SeekOrigin.Current);
					} else {
						if(stream.Position >= stream.Length) {
							break;
						}

						stream.ReadExactly (FormatHandler.SharedBuffer, 0, (int)length);
						// Decoded as Windows-1252 with surrounding whitespace trimmed before it is
						// reported.
						string text = CoreHelpers.Windows1252Encoding.GetString(FormatHandler.SharedBuffer, 0, (int)length).Trim();
						if(propertyList != null && vr != null && vr.Length == 2) {
							// The switch on the first character limits each value to at most two
							// resource comparisons; a code with no matching comparison adds
							// nothing to the report.
							switch(vr[0]) {
								case 'A':
									if(vr == AppResources.Strings.le()) {
										propertyList.AddItem(AppResources.Strings.lS(), text);
									}
									break;
								case 'C':
									if(vr == AppResources.Strings.lf()) {
										propertyList.AddItem(AppResources.Strings.ls(), text);
									}
									break;
								case 'D':
									if(vr == AppResources.Strings.lG()) {
										propertyList.AddItem(AppResources.Strings.lT(), text);
									} else if(vr == AppResources.Strings.lH()) {
										propertyList.AddItem(AppResources.Strings.lt(), text);
									}
									break;
								case 'L':
									if(vr == AppResources.Strings.lJ()) {
										propertyList.AddItem(AppResources.Strings.lU(), text);
									} else if(vr == AppResources.Strings.lj()) {
										propertyList.AddItem(AppResources.Strings.lu(), text);
									}
									break;
								case 'P':
									if(vr == AppResources.Strings.ll()) {
										propertyList.AddItem(AppResources.Strings.lV(), text);
									}
									break;
								case 'S':
									if(vr == AppResources.Strings.lM()) {
										propertyList.AddItem(AppResources.Strings.lv(), text);
									} else if(vr == AppResources.Strings.lO()) {
										propertyList.AddItem(AppResources.Strings.lW(), text);
									}
									break;
								case 'T':
									if(vr == AppResources.Strings.lo()) {
										propertyList.AddItem(AppResources.Strings.lw(), text);
									}
									break;
								case 'U':
									if(vr == AppResources.Strings.lR()) {
										propertyList.AddItem(AppResources.Strings.lX(), text);
									}
									break;
								default:
									break;
							}
						}
					}
					// position follows the stream offset: header bytes were added in the branch
					// above and the value bytes are added here.
					position += length;
				}
			} else {
				while(true) {
					if(stream.Position >= stream.Length) {
						break;
					}
					// Implicit layout: a fixed 8-byte header of group, element and 4-byte length
					// with no code, so values are only skipped and never decoded.
					stream.ReadExactly (FormatHandler.SharedBuffer, 0, 8);
					ushort group = BitConverter.ToUInt16(FormatHandler.SharedBuffer, 0);
					ushort element = BitConverter.ToUInt16(FormatHandler.SharedBuffer, 2);
					length = BitConverter.ToUInt32(FormatHandler.SharedBuffer, 4);
					// Stops on a group that is neither listed nor has a matching high byte; e.g.
					// group 32736 & 65280 gives 32512, so it passes.
					if(!this.knownGroups.Contains(group) && (group & 65280) != 32512 && (group & 65280) != 24576 && (group & 65280) != 20480 && (group & 65280) != 28672) {
						break;
					}

					if(length == uint.MaxValue) {
						length = 0;
					}
					// A length above 16777216 bytes ends the walk instead of seeking.
					if(length > 16777216) {
						break;
					}
					position += 8;
					if(length == 0) {
						continue;
					}
					stream.Seek(length, SeekOrigin.Current);
					position += length;
				}
			}
		}
	}
}
