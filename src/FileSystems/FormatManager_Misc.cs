/*
 * Recognises three document-style formats by their leading bytes and supplies simple previews.
 * WpcDocumentFormat and WriterDocumentFormat match fixed byte prefixes; the first previews
 * printable strings and the second only sets a type. MarkupFormat matches data starting with
 * '<?xml' and splits the buffer into tags with SplitMarkupTags. It picks a more specific signature
 * from the name of the first qualifying tag and otherwise falls back to its generic one. Its
 * preview is the stream read as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Drawing;

using App.Core;
using Imaging;
using ObriRa.Formats;

namespace FileSystems
{
    #region Document Formats

    public class WpcDocumentFormat : FormatHandler
    {
        public WpcDocumentFormat()
        {
            Signatures().Add(new FormatSignature(this, FormatType.Documents, true, AppResources.Strings.lc(), AppResources.Strings.vi()));
        }

        public override FormatSignature Detect(byte[] bytes, DiskVolume diskInteractionsController, long blockSourcePosition)
        {

            FormatSignature type = null;
            // Four fixed bytes at offsets 0–3; anything else returns null.
            if (bytes[0] == 0xff && bytes[1] == 0x57 && bytes[2] == 0x50 && bytes[3] == 0x43)
                type = Signatures()[0];
            return type;

        }
        public override void Read2(Stream destinationStream, ref Image imageToPreview, ref string textToPreview, ref Variant fileType, InfoReport propertyList, bool headerOnly)
        {
            imageToPreview = null;
            fileType = Variant.Zero;
            // The preview text is whatever ReadPrintableStrings extracts from the stream, with
            // 0xffff passed as its second argument.
            textToPreview = CoreHelpers.ReadPrintableStrings(destinationStream, 0xffff);
        }


    }

    public class WriterDocumentFormat : FormatHandler
    {
        public WriterDocumentFormat()
        {
            Signatures().Add(new FormatSignature(this, FormatType.Documents, true, AppResources.Strings.lc(), AppResources.Strings.vJ()));
        }

        public override FormatSignature Detect(byte[] bytes, DiskVolume diskInteractionsController, long blockSourcePosition)
        {

            FormatSignature type = null;

            // The first byte may be either of two values; bytes 1–5 are fixed.
            if ((bytes[0] == 0x31 || bytes[0] == 0x32)
                && bytes[1] == 0xbe && bytes[2] == 0x00 && bytes[3] == 0x00
                    && bytes[4] == 0x00 && bytes[5] == 0xab)
            {
                type = Signatures()[0];
            }

            return type;

        }

        public override void Read2(Stream destinationStream, ref Image imageToPreview, ref string textToPreview, ref Variant fileType, InfoReport propertyList, bool headerOnly)
        {
            imageToPreview = null;
            // No preview is produced; only the type is set.
            fileType = Variant.ZeroAlt;
        }

    }

    public class MarkupFormat : FormatHandler
    {
        /// <summary>
        /// Whitespace used to cut the first tag down to its name, dropping any attributes.
        /// </summary>
        readonly char[] delimitchars = { ' ', '\t', '\r', '\n' };

        public MarkupFormat()
        {
            // Index 0 is the fallback for any XML not recognised in Detect. Indexes 1–4 pair with
            // the names from vN(), vn(), vO() and vo() in that order, so this list must stay in
            // step with those checks.
            Signatures().Add(new FormatSignature(this, FormatType.Documents, true, AppResources.Strings.Ne(), AppResources.Strings.vj()));
            Signatures().Add(new FormatSignature(this, FormatType.Pictures, true, AppResources.Strings.Md(), AppResources.Strings.vK()));
            Signatures().Add(new FormatSignature(this, FormatType.Other, true, AppResources.Strings.lc(), AppResources.Strings.vk()));
            Signatures().Add(new FormatSignature(this, FormatType.Other, true, AppResources.Strings.Md(), AppResources.Strings.vL()));
            Signatures().Add(new FormatSignature(this, FormatType.Other, true, AppResources.Strings.Ne(), AppResources.Strings.vl()));
        }


        public override FormatSignature Detect(byte[] bytes, DiskVolume diskInteractionsController, long blockSourcePosition)
        {
            FormatSignature type = null;
            if (bytes[0] == '<' && bytes[1] == '?' && bytes[2] == 'x' && bytes[3] == 'm' && bytes[4] == 'l')
            {
                try
                {

                    // Only the bytes in the buffer are scanned, so a root tag beyond its end is
                    // not seen and the generic signature results.
                    var tags = SplitMarkupTags(bytes, bytes.Length);

                    if (tags.Count > 0)
                    {
                        string firstTag = AppResources.Strings.l();
                        // A tag is skipped if it contains vM() or vm() or starts with '?'. ASCII
                        // decoding turns bytes above 127 into '?', so a tag starting with a
                        // non-ASCII byte is skipped too. An empty tag such as '<>' makes
                        // tags[i][0] throw, which lands in the catch below.
                        for (int i = 1; i < tags.Count; i++) // skip the first tag (xml declaration)
                            if (!(tags[i].Contains(AppResources.Strings.vM()) || tags[i].Contains(AppResources.Strings.vm()) || tags[i][0] == '?'))
                            {
                                firstTag = tags[i].Trim();
                                break;
                            }

                        // For example, 'svg width="10"' splits to 'svg'. Split always returns at
                        // least one element; if no tag qualified, firstTag stays as l() and is
                        // compared as it is.
                        var tok = firstTag.Split(delimitchars);
                        if (tok.Length > 0)
                            firstTag = tok[0];

                        // Names are compared in lower case, so any capitalisation matches, and the
                        // first equal entry wins.
                        if (type == null && firstTag.ToLower() == AppResources.Strings.vN())
                            type = Signatures()[1];
                        if (type == null && firstTag.ToLower() == AppResources.Strings.vn())
                            type = Signatures()[2];
                        if (type == null && firstTag.ToLower() == AppResources.Strings.vO())
                            type = Signatures()[3];
                        if (type == null && firstTag.ToLower() == AppResources.Strings.vo())
                            type = Signatures()[4];


                    }

                }
                catch (Exception ex)
                {
                    // The exception is logged with the generic signature's Extra03() and the
                    // volume's ToString(), and detection continues to the fallback.
                    CoreHelpers.Log(string.Format(AppResources.Strings.kd(), Signatures()[0].Extra03(), diskInteractionsController.ToString(), ex.Message));
                }

                // Every buffer starting with '<?xml' gets a signature; the generic one is used
                // when nothing more specific matched or parsing failed.
                if (type == null)
                    type = Signatures()[0];

            }
            return type;

        }

        public override void Read2(Stream destinationStream, ref Image imageToPreview, ref string textToPreview, ref Variant fileType, InfoReport propertyList, bool headerOnly)
        {
            fileType = Variant.Zero;
            StreamReader sr = new StreamReader(destinationStream);
            // Reads from the current position to the end. StreamReader defaults to UTF-8 and
            // follows a byte-order mark if one is present.
            textToPreview = sr.ReadToEnd();
        }

        /// <summary>
        /// Collects the text between each outermost '&lt;' and its matching '&gt;' within the first
        /// bytesRead bytes. It tracks nesting, so '&lt;a&lt;b&gt;&gt;' yields the single entry
        /// 'a&lt;b&gt;'. A '&gt;' with no open '&lt;' resets the depth to 0 and still adds the text
        /// from the last recorded '&lt;'. Text is decoded as ASCII. Exceptions are logged and
        /// whatever was collected so far is returned.
        /// </summary>
        public List<string> SplitMarkupTags(byte[] bytes, int bytesRead)
        {
            var list = new List<string>();
            try
            {
                int i = 0;
                int tagStart = 0;
                int gtCount = 0;
                for (; i < bytesRead; i++)
                {
                    if (bytes[i] == '<') // tag open
                    {
                        // Only an outermost '<' records the start position.
                        if (gtCount == 0)
                            tagStart = i;
                        gtCount++;
                    }
                    else if (bytes[i] == '>') // tag close
                    {
                        gtCount--;
                        if (gtCount <= 0)
                        {
                            gtCount = 0;
                            list.Add(Encoding.ASCII.GetString(bytes, tagStart + 1, i - tagStart - 1));
                        }
                    }
                }
                // After the scan, the text from the last recorded '<' to the end of the range is
                // added when it is non-empty, which keeps a final tag cut off by the buffer end.
                if (i > tagStart + 1)
                    list.Add(Encoding.ASCII.GetString(bytes, tagStart + 1, i - tagStart - 1));
            }
            catch (Exception ex)
            {
                CoreHelpers.Log(string.Format(AppResources.Strings.vq(), Signatures()[0].Extra03(), ex.Message));
            }
            return list;
        }

    }
    #endregion

}
