/*
 * Recognises CMMM image containers by their magic and version, then builds a preview by decoding
 * up to 16 embedded images with CmmmImageReader and tiling them into one picture. Every failure,
 * from a bad header to a corrupt entry, is swallowed, so the caller just gets a null image.
 */
using System.Collections.Generic;
using App.Core;
using ObriRa.Formats;
using Imaging;

namespace FileSignatures
{
	public class CmmmContainerFormat : FormatHandler
	{
		public CmmmContainerFormat()
		{
			Signatures().Add(new FormatSignature(this, FormatType.Photos, true, AppResources.Strings.str_ImageContainers, new List<string> { AppResources.Strings.FORMAT_CMMM_1, AppResources.Strings.FORMAT_CMMM_2 }));
		}

		public override FormatSignature Detect(byte[] bytes, DiskVolume record, long position)
		{
			FormatSignature result = null;
			// Matches only when the first four bytes spell CMMM and the value at offset 4, after
			// CoreHelpers.ToLittleEndianUInt32, lies in 20..34; anything else returns null.
			if (bytes[0] == 'C' && bytes[1] == 'M' && bytes[2] == 'M' && bytes[3] == 'M')
			{
				uint version = CoreHelpers.ToLittleEndianUInt32(System.BitConverter.ToUInt32(bytes, 4));
				if (version >= 20 && version <= 34)
				{
					result = Signatures()[0];
				}
			}
			return result;
		}

		public override void Read2(System.IO.Stream stream, ref System.Drawing.Image image, ref string text, ref Variant thumbnailType, InfoReport context, bool highPriority)
		{
			thumbnailType = Variant.ZeroAlt;
			image = null;

			try
			{
				// At most 16 decoded images are kept and at most 256 entries are tried, so broken
				// entries can be skipped without scanning a huge container.
				const int MAXBITMAPS = 16;
				const int MAXIMAGESREAL = 256;
				using (CmmmImageReader m = new CmmmImageReader(stream))
				{
					context?.AddItem(AppResources.Strings.PROPERTY_Image_Count, m.Count, true);
					int imagesetting = MAXIMAGESREAL;
					if (imagesetting > m.Count)
					{
						imagesetting = m.Count;
					}
					if (imagesetting <= 0)
					{
						return;
					}

					List<System.Drawing.Image> images = new List<System.Drawing.Image>();
					for (int i = 0; i < imagesetting; i++)
					{
						if (images.Count >= MAXBITMAPS)
						{
							break;
						}
						try
						{
							System.Drawing.Image img = m.GetImage(i);
							if (img != null)
							{
								images.Add(img);
							}
						}
						catch
						{
						}
					}
					image = ImageConverter.TileImages(images);
				}
			}
			catch
			{
			}
		}
	}
}
