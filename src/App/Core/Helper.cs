/*
 * Static helpers for a desktop app, plus a small localization loader. CoreHelpers detects the OS
 * and launches files or URLs through it. It reads integers from byte arrays in little, big or
 * mixed byte order, and formats and parses sizes and times. It keeps a bounded in-memory log that
 * can also be written to a file, searches byte patterns in arrays and streams, extracts printable
 * text and runs a child process. Localization builds per-culture tables from XML bytes supplied by
 * a delegate. Translate loads them lazily while the default-language table is unset, and logs
 * through CoreHelpers.Log.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System.Buffers;
using System.IO.Compression;

namespace App.Core
{
    public static class CoreHelpers
    {
        /// <summary>
        /// Computed once when the class initializes; OpenInDefaultApp and Log branch on these
        /// flags.
        /// </summary>
        public static readonly bool IsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        public static readonly bool IsMacOS = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        public static readonly bool IsLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        public static readonly char DirectorySeparator = Path.DirectorySeparatorChar;
        /// <summary>
        /// On .NET Core-based runtimes code page 1252 is available only after a code-pages encoding
        /// provider has been registered, so that must happen before this class is first used.
        /// </summary>
        public static readonly Encoding Windows1252Encoding = Encoding.GetEncoding(1252);

        /// <summary>
        /// Mutable box whose IsSet flag lets a caller tell "never assigned" apart from an assigned
        /// null Value.
        /// </summary>
        public class Holder
        {
            public object Value;
            public bool IsSet;
        }

        /// <summary>
        /// Selects the layout for the Read methods. MixedEndian stores 16-bit words most
        /// significant word first, with each word's bytes in little-endian order.
        /// </summary>
        public enum ByteOrder
        {
            LittleEndian = 0,
            BigEndian = 1,
            MixedEndian = 2,
        }

        /// <summary>
        /// A blank path returns at once, and an OS other than the three checked does nothing. Every
        /// exception is swallowed, so a failed launch is silent. The Windows branch passes the path
        /// unquoted, while macOS and Linux pass it through GetQuotedPathArg.
        /// </summary>
        public static void OpenInDefaultApp(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                    return;

                if (IsWindows)
                {
                    System.Diagnostics.Process.Start(AppResources.Strings.explorer, path);
                }
                else if (IsMacOS)
                {
                    System.Diagnostics.Process.Start(AppResources.Strings.open, GetQuotedPathArg(path));
                }
                else if (IsLinux)
                {
                    try
                    {
                        System.Diagnostics.Process.Start(AppResources.Strings.xdg, GetQuotedPathArg(path));
                    }
                    catch
                    {
                        // Reached only if starting the first Linux opener throws; it runs the same
                        // quoted path through a shell command built from resource strings.
                        System.Diagnostics.Process.Start(AppResources.Strings.sh(), AppResources.Strings.sh_c + GetQuotedPathArg(path));
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Quotes a path for use as a command line argument to a new process.
        /// </summary>
        /// <param name="path">The path.</param>
        private static string GetQuotedPathArg(string path)
        {
            // Any quote string already inside the path is replaced before wrapping, so an embedded
            // quote cannot end the argument early; a null path becomes the empty resource string.
            return AppResources.Strings.sh_dquote + (path ?? AppResources.Strings.empty).Replace(AppResources.Strings.sh_dquote, AppResources.Strings.sh_dquote_rep) + AppResources.Strings.sh_dquote;
        }

        /// <summary>
        /// Unlike OpenInDefaultApp, exceptions from Process.Start are not caught here and reach the
        /// caller.
        /// </summary>
        public static void OpenWithShellExecute(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                // hyperlinks always needs `UseShellExecute`
                // see https://github.com/dotnet/corefx/issues/10361
                var psi = new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true };
                System.Diagnostics.Process.Start(psi);
            }
        }

        /// <summary>
        /// Invariant culture makes "1.5" parse the same under every user locale. NumberStyles.Float
        /// allows surrounding whitespace, a sign, a decimal point and an exponent, but not
        /// thousands separators.
        /// </summary>
        public static bool TryParseFloat(string value, out float result)
        {
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        #region Numbers

        /// <summary>
        /// Swaps the two bytes, e.g. 0x1234 becomes 0x3412.
        /// </summary>
        private static ushort SwitchEndianness(ushort v)
        {
            return (ushort)(((ushort)((ushort)(v << 8) & 0xFF00)) | 
                            ((ushort)((ushort)(v >> 8) & 0x00FF)));
        }
        /// <summary>
        /// Reverses byte order, e.g. 0x11223344 becomes 0x44332211.
        /// </summary>
        private static uint SwitchEndianness(uint v)
        {
            return ((v & 0x000000ff) << 24) |
                    ((v & 0x0000ff00) << 8) |
                    ((v & 0x00ff0000) >> 8) |
                    ((v & 0xff000000) >> 24);
        }
        /// <summary>
        /// Reverses all eight bytes, moving each masked byte to its mirrored position.
        /// </summary>
        private static ulong SwitchEndianness(ulong v)
        {
            return ((v & 0x00000000000000ff) << 56) | 
                    ((v & 0x000000000000ff00) << 40) |
                    ((v & 0x0000000000ff0000) << 24) | 
                    ((v & 0x00000000ff000000) << 8) |
                    ((v & 0x000000ff00000000) >> 8) |
                    ((v & 0x0000ff0000000000) >> 24) | 
                    ((v & 0x00ff000000000000) >> 40) |
                    ((v & 0xff00000000000000) >> 56);
        }

        /// <summary>
        /// The ToLittleEndian methods return the value unchanged and the ToBigEndian ones always
        /// swap. The read methods therefore give the stated order only where BitConverter reads
        /// little-endian, which is the host byte order on common x86 and ARM machines.
        /// </summary>
        public static ushort ToLittleEndianUInt16(ushort v)
        {
            return v;
        }

        public static uint ToLittleEndianUInt32(uint v)
        {
            return v;
        }

        public static ulong ToLittleEndianUInt64(ulong v)
        {
            return v;
        }

        public static ushort ToBigEndianUInt16(ushort v)
        {
            return SwitchEndianness(v);
        }

        public static uint ToBigEndianUInt32(uint v)
        {
            return SwitchEndianness(v);
        }

        public static ulong ToBigEndianUInt64(ulong v)
        {
            return SwitchEndianness(v);
        }

        /// <summary>
        /// Clears the top four bits, so the result is never negative; e.g. 0xF000_0000_0000_0001
        /// gives 1.
        /// </summary>
        public static long MaskTo60Bits(ulong v)
        {
            return (long)v & 0x0fffffff_ffffffffL;
        }

        /// <summary>
        /// Bytes 01 02 03 04 give 0x02010403: the first byte pair forms the high word and the
        /// second pair the low word, each little-endian.
        /// </summary>
        public static uint ReadUInt32Mixed(byte[] data, int offset)
        {
            return (uint)data[offset] << 16 |
                   (uint)data[offset + 1] << 24 |
                   data[offset + 2] |
                   (uint)data[offset + 3] << 8;
        }

        /// <summary>
        /// Four little-endian 16-bit words, most significant word first; bytes 01 through 08 give
        /// 0x0201040306050807.
        /// </summary>
        public static ulong ReadUInt64Mixed(byte[] data, int offset)
        {
            return (ulong)data[offset] << 48 |
                   (ulong)data[offset + 1] << 56 |
                   (ulong)data[offset + 2] << 32 |
                   (ulong)data[offset + 3] << 40 |
                   (ulong)data[offset + 4] << 16 |
                   (ulong)data[offset + 5] << 24 |
                   data[offset + 6] |
                   (ulong)data[offset + 7] << 8;
        }

        /// <summary>
        /// MixedEndian deliberately falls through to the little-endian path, because a single
        /// 16-bit word has the same layout in both.
        /// </summary>
        public static ushort ReadUInt16(byte[] data, int offset, ByteOrder order)
        {
            if (order == ByteOrder.BigEndian)
                return ToBigEndianUInt16(BitConverter.ToUInt16(data, offset));
            return ToLittleEndianUInt16(BitConverter.ToUInt16(data, offset));
        }

        /// <summary>
        /// The BitConverter paths throw an argument exception when fewer than four bytes remain
        /// after offset; the mixed path throws IndexOutOfRangeException instead.
        /// </summary>
        public static uint ReadUInt32(byte[] data, int offset, ByteOrder order)
        {
            if (order == ByteOrder.BigEndian)
                return ToBigEndianUInt32(BitConverter.ToUInt32(data, offset));
            if (order == ByteOrder.MixedEndian)
                return ReadUInt32Mixed(data, offset);
            return ToLittleEndianUInt32(BitConverter.ToUInt32(data, offset));
        }

        public static ulong ReadUInt64(byte[] data, int offset, ByteOrder order)
        {
            if (order == ByteOrder.BigEndian)
                return ToBigEndianUInt64(BitConverter.ToUInt64(data, offset));
            if (order == ByteOrder.MixedEndian)
                return ReadUInt64Mixed(data, offset);
            return ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset));
        }

        /// <summary>
        /// Builds an unsigned 24-bit value without sign extension, so the result lies in 0 to
        /// 16,777,215. Bytes 01 02 03 give 0x010203 big-endian, 0x010302 mixed and 0x030201
        /// little-endian.
        /// </summary>
        public static int ReadInt24(byte[] data, int offset, ByteOrder order)
        {
            int value;
            if (order == ByteOrder.BigEndian)
            {
                // offset is a by-value parameter, so these increments do not move the caller's
                // position.
                value = data[offset++] << 16;
                value |= data[offset++] << 8;
                value |= data[offset++];
            }
            else if (order == ByteOrder.MixedEndian)
            {
                value = data[offset++] << 16;
                value |= data[offset++];
                value |= data[offset++] << 8;
            }
            else
            {
                value = data[offset++];
                value |= data[offset++] << 8;
                value |= data[offset++] << 16;
            }
            return value;
        }

        public static Guid ReadGuid(byte[] data, int offset)
        {
            byte[] guidBytes = new byte[16];
            // Copies exactly 16 bytes into a fresh array because the Guid byte-array constructor
            // reads from index 0 and needs a length of 16. That constructor reads the first three
            // GUID fields little-endian.
            Array.Copy(data, offset, guidBytes, 0, 16);
            return new Guid(guidBytes);
        }

        #endregion

        #region Formatting

        /// <summary>
        /// Uses decimal units. Values below one billion, including negatives, are shown in MB, so
        /// 500,000 prints 0.50 MB and 2,500,000,000 falls in the GB branch as 2.50. No culture is
        /// passed, so the current culture sets the separators.
        /// </summary>
        public static string FormatByteCount(long value)
        {
            string ret;
            if (value < 1000000000)
            {
                ret = ((double)(value / 1000000.0)).ToString(AppResources.Strings.N2) + AppResources.Strings.MBs;
            }
            else if (value < 1000000000000)
            {
                ret = ((double)(value / 1000000000.0)).ToString(AppResources.Strings.N2) + AppResources.Strings.GBs;
            }
            else
            {
                ret = ((double)(value / 1000000000000.0)).ToString(AppResources.Strings.N3) + AppResources.Strings.TBs;
            }

            return ret;
        }

        /// <summary>
        /// Input is lowercased and trimmed first. Hex input is parsed base 16, while the kilo and
        /// mega suffixes strip the suffix, parse the rest recursively and shift it. The shifts are
        /// binary multiples (4 with the kilo suffix gives 4 &lt;&lt; 10 = 4096), unlike
        /// FormatByteCount's powers of 1000. A null string throws NullReferenceException, and bad
        /// text throws FormatException or OverflowException from Convert.
        /// </summary>
        public static long ParseByteCount(string strValue)
        {
            string val = strValue.ToLower().Trim();

            if (val.StartsWith(AppResources.Strings.val_startsWith_0x) || val.StartsWith(AppResources.Strings.val_startsWith_0X) || val.EndsWith(AppResources.Strings.Hex))
            {
                val = val.Replace(AppResources.Strings.val_startsWith_0x, AppResources.Strings.empty).Replace(AppResources.Strings.Hex, AppResources.Strings.empty).Replace(AppResources.Strings.val_startsWith_0X, AppResources.Strings.empty);
                return Convert.ToInt64(val, 16);
            }
            else if (val.EndsWith(AppResources.Strings.KB()))
            {
                return ParseByteCount(val.Replace(AppResources.Strings.KB(), AppResources.Strings.empty)) << 10;
            }
            else if (val.EndsWith(AppResources.Strings.MB()))
            {
                return ParseByteCount(val.Replace(AppResources.Strings.MB(), AppResources.Strings.empty)) << 20;
            }
            // skip GB and TB to avoid oflows
            else
            {
                // Plain decimal parse using the current culture.
                return Convert.ToInt64(val);
            }
        }

        /// <summary>
        /// Treats length as seconds. 3725 gives hours 1, minutes 62 % 60 = 2 and seconds 5, shown
        /// as 1, 02, 05 with the resource separator; 125 gives 2 and 05 without an hours field.
        /// Hours are not zero-padded.
        /// </summary>
        public static string FormatTimecode(ulong length)
        {
            var midRes = length / 60;
            var endRes = midRes / 60;
            if (endRes > 0)
            {
                return endRes.ToString() + AppResources.Strings.colon + (midRes % 60).ToString(AppResources.Strings.D02) + AppResources.Strings.colon + (length % 60).ToString(AppResources.Strings.D02);
            }
            else
            {
                return midRes.ToString() + AppResources.Strings.colon + (length % 60).ToString(AppResources.Strings.D02);
            }
        }

        /// <summary>
        /// Counts seconds from 1904-01-01 UTC. If the sum falls outside DateTime's range,
        /// AddSeconds throws and is caught, and the epoch itself is returned.
        /// </summary>
        public static DateTime FromMacEpochSeconds(ulong creation)
        {
            var dtDateTime = new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            try
            {
                dtDateTime = dtDateTime.AddSeconds(creation);
            }
            catch
            {
                // Do not fail, instead keep default
            }

            return dtDateTime;
        }

        /// <summary>
        /// Input is in ticks since 1601 (a file time). If the sum is out of DateTime range, the
        /// result is DateTime.MinValue rather than an exception. A valid result is converted to
        /// local time.
        /// </summary>
        public static DateTime FromFileTimeTicks(long dt)
        {
            DateTime dtDateTime;
            try
            {
                // Adding the constant moves the 1601-based input onto DateTime's own tick scale,
                // which starts at year 1.
                dtDateTime = new DateTime(dt + 504911232000000000L, DateTimeKind.Utc);
                dtDateTime = dtDateTime.ToLocalTime();
            }
            catch
            {
                return DateTime.MinValue;
            }
            return dtDateTime;
        }

        #endregion



        /// <summary>
        /// Holds at most the 256 most recent lines; it also serves as the lock that serializes
        /// every Log call.
        /// </summary>
        static readonly Queue<string> _buffer = new Queue<string>();
        /// <summary>
        /// Read on each Log call. When it is true, the first logged line creates the log file,
        /// overwriting any earlier one since append is false.
        /// </summary>
        public static bool LogToFile = false;
        /// <summary>
        /// Created lazily inside Log. If creating it fails it stays null, and creation is retried
        /// on the next logged line.
        /// </summary>
        static StreamWriter _debug;

        /// <summary>
        /// Null lines are ignored, and on non-Windows systems every line is also echoed to the
        /// console. The queue update and file write happen under one lock, so file order matches
        /// enqueue order across threads.
        /// </summary>
        public static void Log(string line)
        {
            if (line == null)
                return;

            if (!IsWindows)
                Console.WriteLine(line);

            lock (_buffer)
            {
                _buffer.Enqueue(line);

                if (_buffer.Count > 256)
                {
                    _buffer.Dequeue();
                }

                if (LogToFile)
                {
                    if (_debug == null)
                    {
                        try
                        {
                            _debug = new StreamWriter(AppResources.Strings.System_StartupPath_debug_log, false);
                        }
                        catch
                        {
                            // ignore
                        }
                    }

                    if (_debug != null)
                    {
                        lock (_debug)
                        {
                            _debug.WriteLine(line);
                            // Flushing after every line keeps the file current even if the process
                            // ends without closing the writer.
                            _debug.Flush();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the message and stack trace as two entries; inner exceptions are not logged. An
        /// exception that was never thrown has a null StackTrace, which Log silently drops.
        /// </summary>
        public static void LogException(Exception ex)
        {
            Log(ex.Message);
            Log(ex.StackTrace);
        }

        /// <summary>
        /// Accepts null, and any exception raised by Dispose is swallowed.
        /// </summary>
        public static void DisposeQuietly(IDisposable stream)
        {
            try
            {
                if (stream != null)
                    stream.Dispose();
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Naive forward search with end exclusive; an end of 0 or one past the array means the
        /// whole array. It returns the first index i from offset with i + match.Length &lt;= end,
        /// or -1. For example, array length 10, match length 3 and end 10 try i = 0 to 7. An empty
        /// match returns offset.
        /// </summary>
        public static int FindBytes(byte[] array, byte[] match, int offset = 0, int end = 0)
        {
            if (end == 0 || end > array.Length)
                end = array.Length;

            int found = -1;
            int len = end - (match.Length - 1);

            for (int i = offset; i < len; i++)
            {
                bool match1 = true;
                for (int j = 0; j < match.Length; j++)
                {
                    if (i + j >= end)
                    {
                        match1 = false;
                        break;
                    }
                    if (array[i + j] != match[j])
                    {
                        match1 = false;
                        break;
                    }
                }
                if (match1)
                {
                    found = i;
                    break;
                }
            }

            return found;
        }

        public static int FindAsciiBytes(byte[] array, string match, int offset = 0, int end = 0)
        {
            // Encoding.ASCII turns any non-ASCII character into '?', so such a pattern searches
            // for literal question marks.
            byte[] matchBytes = System.Text.Encoding.ASCII.GetBytes(match);
            return FindBytes(array, matchBytes, offset, end);
        }

        /// <summary>
        /// Scans through a 64 KiB buffer split into two halves. Each pass shifts the newer half
        /// down, reads the next 32 KiB after it and searches the whole buffer, so a match crossing
        /// a read boundary is still found. Only whole chunks are read: length 100,000 gives 3
        /// passes covering 98,304 bytes. re is the caller's running position and advances with each
        /// read. ReadExactly throws if the stream ends early.
        /// </summary>
        public static bool SeekBytesInStream(Stream file, byte[] find, long length, ref long re, byte fill = 0)
        {
            const int dv = 2;
            byte[] tmp = new byte[65_536];

            // On the first pass the lower half holds only fill bytes (zero by default) and is
            // searched too. A fill byte that cannot start the pattern keeps that region from
            // producing a match.
            if (fill != 0)
            {
                for (int i = 0; i < tmp.Length; i++)
                {
                    tmp[i] = fill;
                }
            }

            int l = tmp.Length / dv;
            long maxLoops = length / l;

            for (int i = 0; i < maxLoops; i++)
            {
                Array.Copy(tmp, l, tmp, 0, l);
                file.ReadExactly(tmp, l, l);
                re += l;

                int ind = FindBytes(tmp, find, 0, 0);

                if (ind >= 0)
                {
                    // After the read the stream sits just past the buffer's end, so the match
                    // starts tmp.Length - ind bytes back. For ind 40,000 that means seeking back
                    // 25,536 bytes, and re is reduced by the same amount so it still tracks the
                    // position.
                    file.Seek(-(tmp.Length - ind), SeekOrigin.Current);
                    re -= tmp.Length - ind;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compares len bytes starting at a and b. A len of zero or less returns true, and reading
        /// past either array throws.
        /// </summary>
        public static bool MatchesAt(byte[] array1, int a, byte[] array2, int b, int len)
        {
            bool ret = true;

            for (int i = 0; i < len; i++)
            {
                if (array1[a] != array2[b])
                {
                    ret = false;
                    break;
                }
                a++;
                b++;
            }

            return ret;
        }

        /// <summary>
        /// Copies up to length bytes in chunks of at most 32 KiB. A short Read is handled by the
        /// loop, and end of input stops the copy early without an error.
        /// </summary>
        public static void CopyBytes(Stream inFile, Stream outFile, int length)
        {
            byte[] tmp = new byte[32_768];
            while (length > 0)
            {
                int count = length;

                if (count > tmp.Length)
                    count = tmp.Length;

                int n = inFile.Read(tmp, 0, count);

                if (n == 0) break;

                outFile.Write(tmp, 0, n);

                length -= n;
            }
        }

        /// <summary>
        /// Rewinds the stream, so it needs a seekable stream with a known Length, then extracts
        /// text in 1 KiB blocks. It stops once the text exceeds limit, so the result can overshoot
        /// by one block's output. A run crossing a block boundary is split in two, and a block's
        /// trailing run is appended without a newline.
        /// </summary>
        public static string ReadPrintableStrings(Stream file, int limit)
        {
            file.Seek(0, SeekOrigin.Begin);

            byte[] getit = new byte[1024];
            int reads = 0;

            int batch;

            System.Text.StringBuilder sb = new System.Text.StringBuilder(1024);

            while (reads < file.Length)
            {
                batch = getit.Length;

                if (batch + reads > file.Length)
                    batch = (int)(file.Length - reads);

                file.ReadExactly(getit, 0, batch);

                reads += batch;

                sb.Append(ExtractPrintableStrings(getit, 0, batch));

                if (sb.Length > limit)
                    break;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Keeps runs of printable ASCII (space to '~') and tab, one run per line. A run of one
        /// character is dropped when a non-printable byte ends it, but the final run is kept at any
        /// length and has no trailing newline. For example, the bytes "ab\0c\0xyz" give "ab\nxyz".
        /// </summary>
        public static string ExtractPrintableStrings(byte[] array, int index, int length)
        {
            int y = index;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(1024);
            System.Text.StringBuilder word = new System.Text.StringBuilder(32);
            while (y < index + length)
            {
                // Each byte is cast straight to a char, so bytes 0x80 and above fall outside the
                // printable range and end the current run.
                char ch = (char)array[y++];

                if ((ch >= ' ' && ch <= '~') || ch == '\t')
                {
                    word.Append(ch);
                }
                else if (word.Length > 0)
                {
                    if (word.Length > 1)
                    {
                        sb.Append(word);
                        sb.Append('\n');
                    }
                    word.Clear();
                }
            }

            if (word.Length > 0)
            {
                sb.Append(word);
                word.Clear();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the text before the first NUL, e.g. "abc\0def" gives "abc"; a null argument
        /// throws.
        /// </summary>
        public static string TrimAtNull(string run)
        {
            int nu = run.IndexOf('\0');

            if (nu < 0)
                return run;

            return run.Substring(0, nu);
        }

        public static string FormatKilobytes(long length)
        {
            // Rounds up to whole thousands: 1 gives 1, 1001 gives 2 and 0 gives 0, while -1500
            // gives -1 because Ceiling rounds toward positive infinity.
            long don = (long)(Math.Ceiling(((double)length) / 1000.0));
            return don.ToString(AppResources.Strings.N) + AppResources.Strings.KB();
        }

        public static string SanitizeFileName(string fileName)
        {
            // filter one of the longer file names to be nicer
            string nf = fileName ?? AppResources.Strings.empty;

            // Names longer than 64 characters are cut to 64. If the part after the last dot is
            // shorter than 16 characters, it is appended after a resource separator so the
            // extension survives; an 80-character name ending in .txt keeps its first 64
            // characters plus the separator and txt.
            if (nf.Length > 64)
            {
                string[] ar = nf.Split('.');
                if (ar.Length > 1 && ar[ar.Length - 1].Length < 16)
                {
                    nf = nf.Substring(0, 64) + AppResources.Strings.ugh_amp + ar[ar.Length - 1];
                }
                else
                {
                    nf = nf.Substring(0, 64);
                }
            }

            // Every character the platform reports as invalid is replaced by the resource string,
            // and ':' is replaced separately. This matters because on Linux and macOS
            // GetInvalidFileNameChars lists only '/' and NUL.
            return string.Join(AppResources.Strings.us(), nf.Split(Path.GetInvalidFileNameChars())).Replace(':', '_');
        }

        /// <summary>
        /// Reads stdout and stderr together. Any stderr text throws, even if stdout has output.
        /// </summary>
        public static string RunProcess(string filename, string arguments = "")
        {
            using (var p = new System.Diagnostics.Process())
            {
                p.StartInfo.FileName = filename;
                p.StartInfo.Arguments = arguments;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = true;
                p.Start();

                // Stderr is drained asynchronously while stdout is read synchronously, so a child
                // that fills either pipe cannot block waiting on the other.
                var errTask = p.StandardError.ReadToEndAsync();
                string resStd = p.StandardOutput.ReadToEnd();
                string resErr = errTask.Result;

                // Runs only after both streams reach end of file; the exit code is not examined.
                p.WaitForExit();

                if (!string.IsNullOrEmpty(resErr))
                {
                    // The thrown message is a resource prefix followed by the whole stderr text.
                    throw new Exception(AppResources.Strings.hmm7 + resErr);
                }

                return resStd;
            }
        }
    }

    /// <summary>
    /// Static translation state. ResourceProvider must be assigned before the first Load or
    /// Translate call, or no tables are ever built.
    /// </summary>
    public static class Localization
    {
        /// <summary>
        /// Returns the raw bytes of the locales XML document.
        /// </summary>
        public delegate byte[] ResourceSource();
        public static ResourceSource ResourceProvider;
        public static string CurrentCultureName;
        static Dictionary<string, string> CurTranslator;
        static Dictionary<string, string> EnTranslator;

        /// <summary>
        /// Maps a culture name to that culture's key-to-text table; AvailableCultures lists the
        /// same names.
        /// </summary>
        static Dictionary<string, Dictionary<string, string>> XMLTranslator;
        public static List<string> AvailableCultures;

        /// <summary>
        /// Expects a root element named by the resources string. Each child entry's first attribute
        /// is a key, and its child elements are named by culture with the translation as their
        /// text. A culture's table is created only while reading the entry whose key equals the
        /// Name string, so that entry must precede the others. Entries in cultures without a table
        /// are skipped, and a duplicate key within one culture makes Add throw.
        /// </summary>
        public static void Load()
        {
            CoreHelpers.Log(AppResources.Strings.SetLanguage7);

            // The default name is set first so it survives if reading the thread culture throws.
            CurrentCultureName = AppResources.Strings.DefaultLanguage;

            try
            {
                CurrentCultureName = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
            }
            catch
            {
            }

            CoreHelpers.Log(AppResources.Strings.Current_language6 + CurrentCultureName);

            // quit early
            if (ResourceProvider == null)
                return;

            // implementation provides parser
            XMLTranslator = new Dictionary<string, Dictionary<string, string>>();
            AvailableCultures = new List<string>();

            CoreHelpers.Log(AppResources.Strings.Parsing_Locales_XML0);

            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(ResourceProvider()))
            {
                System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
                // A null resolver stops the parser from fetching external DTDs or entities.
                xml.XmlResolver = null;
                xml.Load(ms);

                foreach (System.Xml.XmlNode node in xml.ChildNodes)
                {
                    if (node.Name == AppResources.Strings.resources)
                    {
                        foreach (System.Xml.XmlNode data in node.ChildNodes)
                        {
                            for (int i = 0; i < data.ChildNodes.Count; i++)
                            {
                                if (!XMLTranslator.ContainsKey(data.ChildNodes[i].Name))
                                {
                                    if (data.Attributes[0].Value == AppResources.Strings.Name)
                                    {
                                        XMLTranslator.Add(data.ChildNodes[i].Name, new Dictionary<string, string>());
                                        AvailableCultures.Add(data.ChildNodes[i].Name);
                                    }
                                }
                                XMLTranslator.TryGetValue(data.ChildNodes[i].Name, out var curTrans);
                                curTrans?.Add(data.Attributes[0].Value, data.ChildNodes[i].InnerText);
                            }
                        }
                    }
                }

                // If the XML has no table for the default language, this throws
                // KeyNotFoundException out of Load, and therefore out of Translate.
                EnTranslator = XMLTranslator[AppResources.Strings.DefaultLanguage];

                // After sorting, the first culture sharing the current language part wins, even
                // over an exact match: a current culture of pt-PT with both pt-BR and pt-PT
                // available selects pt-BR.
                AvailableCultures.Sort();

                try
                {
                    string fb = CurrentCultureName.Split('-')[0];

                    for (int i = 0; i < AvailableCultures.Count; i++)
                    {
                        if (AvailableCultures[i].Split('-')[0] == fb)
                        {
                            CurTranslator = XMLTranslator[AvailableCultures[i]];
                            CoreHelpers.Log(AppResources.Strings.Assumed_Language3 + AvailableCultures[i]);
                            break;
                        }
                    }
                }
                catch
                {
                    // Fallback that looks for a table named exactly after the current culture.
                    if (XMLTranslator.TryGetValue(CurrentCultureName, out var curTrans))
                    {
                        CurTranslator = curTrans;
                    }

                    CoreHelpers.Log(AppResources.Strings.Direct_Language_Support1 + CurrentCultureName);
                }
            }
        }

        /// <summary>
        /// Looks in the current culture's table, then the default language's table, and finally
        /// returns the key itself, so a key missing from both comes back unchanged.
        /// </summary>
        public static string Translate(string v)
        {
            if (EnTranslator == null)
                Load();

            string res = null;

            if (CurTranslator != null)
                CurTranslator.TryGetValue(v, out res);

            if (res is null && EnTranslator != null)
                EnTranslator.TryGetValue(v, out res);

            return res ?? v;
        }
    }
}
