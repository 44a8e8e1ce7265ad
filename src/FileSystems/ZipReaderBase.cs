/*
 * Abstract base for archive readers. Subclasses provide entry counting, cluster lookup and entry
 * reading, while the base offers a shared converter from packed DOS date and time values.
 */
using System;
using App.Core;
using Archive;

namespace FileSystems
{
    public abstract class ZipReaderBase : PartitionScanner
    {
        public abstract int CountEntries();

        public abstract long GetNextCluster(long pos);

        public abstract long GetClusterOffset(long pos);

        public abstract EntryBase ReadEntry(long childObjNum, bool fromBackupPointer = false);

        public abstract int IndexOf(EntryBase rootDirectory);

        public ZipReaderBase(DiskVolume volume, long offset)
            : base(volume, offset)
        {
        }

        /// <summary>
        /// The date holds years after 1980 in bits 15–9, the month in 8–5 and the day in 4–0. The
        /// time holds the hour in bits 15–11, the minute in 10–5 and two-second units in 4–0.
        /// tenMillisecond adds value / 100 seconds and value % 100 × 10 ms: a seconds field of 29
        /// with 150 gives 58 + 1 = 59 s and 500 ms. A zero date, an out-of-range part, or a day
        /// past the month's end returns the base value unchanged.
        /// </summary>
        public static DateTime DosToDateTime(ushort date, ushort time, byte tenMillisecond)
        {
            DateTime result = new DateTime(1980, 1, 1);
            int year = 1980 + ((date & 65024) >> 9);
            int month = (date & 480) >> 5;
            int day = date & 31;
            int hour = (time & 63488) >> 11;
            int minute = (time & 2016) >> 5;
            int second = (time & 31) * 2 + tenMillisecond / 100;
            if (date == 0 || month < 1 || month > 12 || day < 1 || hour > 23 || minute > 59 || second > 59)
            {
                return result;
            }
            try
            {
                int daysInMonth = DateTime.DaysInMonth(year, month);
                if (day <= daysInMonth)
                {
                    result = new DateTime(year, month, day, hour, minute, second, tenMillisecond % 100 * 10);
                }
            }
            catch
            {
            }
            return result;
        }
    }
}
