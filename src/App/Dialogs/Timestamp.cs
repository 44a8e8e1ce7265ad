/*
 * Holds a 12-byte time value, made of 64-bit seconds followed by 32-bit nanoseconds, counted from
 * the Unix epoch in UTC.
 */
using App.Core;
using System;

namespace App.Dialogs
{
	public struct Timestamp
	{
		public static Timestamp Read(byte[] data, int offset)
		{
			return new Timestamp
			{
				Seconds = (long)CoreHelpers.ToLittleEndianUInt64(BitConverter.ToUInt64(data, offset)),
				Nanoseconds = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, offset + 8))
			};
		}

		public readonly DateTime ToDateTime()
		{
			var dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			DateTime result;
			try
			{
				// Nanoseconds become 100 ns ticks by integer division, so 250 ns adds 2 ticks. A
				// result outside DateTime's range falls back to the epoch itself.
				result = dateTime.AddSeconds((double)this.Seconds).AddTicks((long)(this.Nanoseconds / 100));
			}
			catch
			{
				result = dateTime;
			}
			return result;
		}

		public long Seconds;

		public int Nanoseconds;
	}
}
