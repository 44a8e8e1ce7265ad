/*
 * Builds byte-pattern signatures from an XML definition file or a byte array, and detects data by
 * those patterns. Each constructor passes a stream to LoadDefinitions, which turns the children of
 * each qualifying element into an XmlSignature and registers a matching FormatSignature, keeping
 * the definitions list and Signatures() in the same order. Detect relies on that order: it tests
 * the enabled entries by index and returns the first whose pattern matches. Read2 produces no
 * image. Load errors are logged, and definitions loaded before an error stay registered.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Text;

using App.Core;
using ObriRa.Formats;
using Imaging;

namespace FileFormats
{
	public class XmlSignatureFormat : FormatHandler
	{
		/// <summary>
		/// Parallel to Signatures(): entry i here describes Signatures()[i].
		/// </summary>
		private readonly List<XmlSignature> definitions;

		public XmlSignatureFormat(string path) {
			this.definitions = new List<XmlSignature>();
			try {
				// A missing file leaves no definitions and logs nothing.
				if (!System.IO.File.Exists(path)) {
					return;
				}
				using (System.IO.MemoryStream memory = new System.IO.MemoryStream()) {
					using (System.IO.FileStream file = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read)) {
						// The file text is written through a StreamWriter into memory, so the XML
						// reader sees the writer's encoding; the memory stream is rewound before
						// parsing.
						string text = new System.IO.StreamReader(file).ReadToEnd();
						System.IO.StreamWriter writer = new System.IO.StreamWriter(memory);
						writer.Write(text);
						writer.Flush();
					}
					memory.Seek(0L, System.IO.SeekOrigin.Begin);
					this.LoadDefinitions(memory, true);
				}
			} catch (System.Exception ex) {
				CoreHelpers.Log(AppResources.Strings.LQ() + ex.Message);
			}
		}

		/// <summary>
		/// Loads quietly: messages for each added definition are not logged, but problems still
		/// are.
		/// </summary>
		public XmlSignatureFormat(byte[] data) {
			this.definitions = new List<XmlSignature>();
			try {
				using (System.IO.MemoryStream memory = new System.IO.MemoryStream(data)) {
					this.LoadDefinitions(memory, false);
				}
			} catch (System.Exception ex) {
				CoreHelpers.Log(AppResources.Strings.LQ() + ex.Message);
			}
		}

		private void LoadDefinitions(System.IO.Stream stream, bool verbose = true) {
			// The outer loop finds each definition element by its resource name. The inner loop
			// reads its children up to the first end tag, which is the definition's own closing
			// tag, because each child's end tag is consumed below.
			System.Xml.XmlReader reader = System.Xml.XmlReader.Create(stream);
			while (reader.Read()) {
				if (reader.NodeType != System.Xml.XmlNodeType.Element || reader.Name != AppResources.Strings.Lq())
					continue;
				XmlSignature signature = new XmlSignature();
				while (reader.Read()) {
					if (reader.NodeType == System.Xml.XmlNodeType.EndElement)
						break;
					if (reader.NodeType != System.Xml.XmlNodeType.Element)
						continue;
					string elementName = reader.Name;
					// Every attribute is read for every child, with a resource default when it is
					// absent; each value is applied only by the child element it concerns.
					string encoding = reader.GetAttribute(AppResources.Strings.LR()) ?? AppResources.Strings.Lr();
					string offset = reader.GetAttribute(AppResources.Strings.LS()) ?? AppResources.Strings.bt();
					string carvable = reader.GetAttribute(AppResources.Strings.Ls()) ?? AppResources.Strings.LT();
					string length = reader.GetAttribute(AppResources.Strings.Lt()) ?? AppResources.Strings.bt();
					string boundaryLength = reader.GetAttribute(AppResources.Strings.LU());
					if (boundaryLength == null)
						length = AppResources.Strings.Lu();
					string maxSize = reader.GetAttribute(AppResources.Strings.LV()) ?? AppResources.Strings.Lv();
					string format = reader.GetAttribute(AppResources.Strings.LW());
					// A format attribute on any child sets the format type; Convert.ToInt32 throws
					// on non-numeric text, which ends loading in the constructor's catch.
					if (format != null)
						signature.Format = (FormatType)System.Convert.ToInt32(format);
					if (!reader.IsEmptyElement) {
						reader.Read();
						string value;
						value = reader.Value;
						if (elementName == AppResources.Strings.Lw()) {
							signature.Name = value;
						} else if (elementName == AppResources.Strings.LX()) {
							signature.Description = value;
						} else if (elementName == AppResources.Strings.Lx()) {
							// With no encoding attribute, the default value selects HexToBytes;
							// one other value, and any unrecognised value, select plain ASCII
							// bytes.
							signature.Offset = System.Convert.ToInt32(offset);
							if (encoding == AppResources.Strings.LY())
								signature.Pattern = System.Text.Encoding.ASCII.GetBytes(value);
							else if (encoding == AppResources.Strings.Lr())
								signature.Pattern = this.HexToBytes(value);
							else
								signature.Pattern = System.Text.Encoding.ASCII.GetBytes(value);
						} else if (elementName == AppResources.Strings.Ly()) {
							signature.MaskOffset = System.Convert.ToInt32(offset);
							if (encoding == AppResources.Strings.LY())
								signature.Mask = System.Text.Encoding.ASCII.GetBytes(value);
							else if (encoding == AppResources.Strings.Lr())
								signature.Mask = this.HexToBytes(value);
							else
								signature.Mask = System.Text.Encoding.ASCII.GetBytes(value);
							signature.MaxSize = System.Convert.ToInt32(maxSize);
						} else if (elementName == AppResources.Strings.LZ()) {
							signature.BoundaryOffset = System.Convert.ToInt32(offset);
							signature.BoundaryLength = System.Convert.ToInt32(boundaryLength);
							signature.IsCarvable = carvable.ToLower() == AppResources.Strings.Lz();
							signature.Length = System.Convert.ToInt32(length);
						}
						// Skips the remaining nodes up to this child's end tag, so the next end
						// tag seen by the inner loop belongs to the parent.
						while (reader.NodeType != System.Xml.XmlNodeType.EndElement && reader.Read()) {
							if (reader.NodeType == System.Xml.XmlNodeType.EndElement)
								break;
						}
					} else if (elementName == AppResources.Strings.LZ()) {
						// An empty boundary element still applies its attributes, since it has no
						// text to read.
						signature.BoundaryOffset = System.Convert.ToInt32(offset);
						signature.BoundaryLength = System.Convert.ToInt32(boundaryLength);
						signature.IsCarvable = carvable.ToLower() == AppResources.Strings.Lz();
						signature.Length = System.Convert.ToInt32(length);
					}
				}
				// A definition without a usable pattern is logged and dropped, so it enters
				// neither list and the indices stay aligned.
				if (signature.Pattern == null) {
					CoreHelpers.Log(AppResources.Strings.lA());
					continue;
				}
				if (signature.Pattern.Length == 0) {
					CoreHelpers.Log(AppResources.Strings.la());
					continue;
				}
				// Patterns or masks shorter than 3 bytes only produce a warning and are still
				// registered.
				if (signature.Pattern.Length < 3)
					CoreHelpers.Log(AppResources.Strings.lB());
				if (signature.Mask != null && signature.Mask.Length < 3)
					CoreHelpers.Log(AppResources.Strings.lb());
				if (signature.Name == null)
					signature.Name = AppResources.Strings.l();
				if (signature.Name.Length == 0)
					signature.Name = AppResources.Strings.lC() + (this.definitions.Count + 1).ToString();
				this.definitions.Add(signature);
				// The flag is true when a mask exists or a boundary offset was given, because
				// BoundaryOffset defaults to -1.
				FormatSignature formatSignature = new FormatSignature(this, signature.Format, signature.Mask != null || signature.BoundaryOffset >= 0, AppResources.Strings.lc(), signature.Name);
				formatSignature.Label(signature.Description);
				this.Signatures().Add(formatSignature);
				if (verbose)
					CoreHelpers.Log(AppResources.Strings.lD() + signature.Name);
			}
		}

		private byte[] HexToBytes(string hex) {
			// Odd-length input throws. Each pair of hex digits becomes one byte, e.g. 0aFF gives
			// 0x0A, 0xFF; a non-hex digit makes Convert.ToByte throw.
			if (hex.Length % 2 != 0)
				throw new System.ApplicationException(AppResources.Strings.ld());
			byte[] result = new byte[hex.Length / 2];
			for (int i = 0; i < hex.Length; i += 2) {
				string pair = hex.Substring(i, 2);
				result[i / 2] = System.Convert.ToByte(pair, 16);
			}
			return result;
		}

		public override FormatSignature Detect(byte[] bytes, DiskVolume volume, long offset) {
			FormatSignature result = null;
			// Loops to definitions.Count and indexes both lists with the same index.
			for (int index = 0; index < this.definitions.Count; index++) {
				if (this.Signatures()[index].Enabled) {
					XmlSignature signature = this.definitions[index];
					bool matches = true;
					// A non-negative offset compares the pattern at that exact position; a
					// negative one searches the whole buffer from 0 with CoreHelpers.FindBytes,
					// where a negative result counts as no match.
					if (signature.Offset >= 0) {
						int position = signature.Offset;
						for (int i = 0; i < signature.Pattern.Length; i++) {
							// A pattern that runs past the end of bytes counts as no match instead
							// of throwing.
							if (position >= bytes.Length || bytes[position++] != signature.Pattern[i]) {
								matches = false;
								break;
							}
						}
					} else if (CoreHelpers.FindBytes(bytes, signature.Pattern, 0, 0) < 0)
						matches = false;
					if (matches) {
						result = this.Signatures()[index];
						break;
					}
				}
			}
			return result;
		}

		public override void Read2(Stream stream, ref System.Drawing.Image image, ref string name, ref Variant variant, InfoReport report, bool preview) {
			image = null;
			variant = Variant.Unknown;
		}

		private class XmlSignature {

			public FormatType Format;

			public string Name = AppResources.Strings.l();

			public string Description = AppResources.Strings.l();

			public byte[] Pattern;

			public int Offset;

			public byte[] Mask;

			public int MaskOffset;

			public bool IsCarvable;

			/// <summary>
			/// -1 means no boundary offset was given.
			/// </summary>
			public int BoundaryOffset = -1;

			public int BoundaryLength = 4;

			public int MaxSize = 10000000;

			public int Length;
		}
	}
}
