/*
 * Presents disks, devices and image files as a sector-addressed byte source with a cursor and a
 * read cache. DiskVolume opens a target through an IStreamAccess backend picked per platform,
 * records its geometry, and serves reads by refilling a cache window around the cursor from that
 * backend. Reads go SeekTo or Skip, then ReadBytes or CopyTo2, which call EnsureCached; Open must
 * have run first so the cache buffer exists. Create tries several image formats before a raw
 * device. VolumeStream wraps a byte range of a volume as a read-only seekable Stream.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using App.Views;
using Archive;
using FileFormats;

namespace App.Core
{
	/// <summary>
	/// Callers share one Cursor per volume, so interleaved readers must serialize SeekTo and the
	/// following read.
	/// </summary>
	public class DiskVolume
	{
		public List<PartitionScanner> Extents = new List<PartitionScanner>();
		protected long Cursor;
		/// <summary>
		/// Sentinel meaning no window is cached; any real cursor is below it, so the first read
		/// always triggers a fill.
		/// </summary>
		protected long CacheWindowStart = 0x0FFFFFFFFFFFFFFF;
		/// <summary>
		/// Reset by Open according to the volume size; also the cache buffer length.
		/// </summary>
		protected int BlockSize = 1024 * 1024;
		protected byte[]? CacheBuffer = null;
		/// <summary>
		/// Scratch buffer for ReadByte, reused on every call.
		/// </summary>
		private readonly byte[] singleByte = new byte[16];
		public delegate bool ReadErrorHandler(DiskVolume volume, int errorCode);
		private IStreamAccess access = new DiskDevice();
		private string? deviceName;
		private string? caption;
		private string? mediaType;
		private string? fileSystem;
		private long length;
		private int sectorSize;
		private long totalSize;
		private string? description;
		private string? target;
		private ReadErrorHandler? readErrorHandler = null;
		public static bool ForceRepair = false;
		private bool isSparse;
		private bool isEncrypted;

		/// <summary>
		/// Fills defaults, picks a target and backend, queries the backend for geometry, and throws
		/// if the result is unusable.
		/// </summary>
		public DiskVolume(DriveInfo? info, string path, int? bs = null)
		{
			// Start with default values
			this.SetSectorSize(512);

			this.SetLength(0);
			this.SetSize(0);
			this.SetDeviceName(AppResources.Strings.l());
			this.SetMediaType(AppResources.Strings.l());
			this.SetTarget(AppResources.Strings.l());
			this.SetFileSystem(AppResources.Strings.l());
			this.SetCaption(AppResources.Strings.l());

			string volumeLabel = AppResources.Strings.l();

			// Overwrite defaults if a drive was given
			if (CoreHelpers.IsWindows && info != null)
			{
				if (info.DriveType == DriveType.Removable)
				{
					this.SetMediaType(AppResources.Strings.BB());
				}
				else if (info.DriveType == DriveType.CDRom)
				{
					this.SetMediaType(AppResources.Strings.Bb());
				}
				else
				{
					this.SetMediaType(AppResources.Strings.BC());
				}
				this.SetTarget(AppResources.Strings.Bc() + info.Name.Replace(AppResources.Strings.aW(), AppResources.Strings.l()));
				try
				{
					volumeLabel = info.VolumeLabel;
				}
				catch
				{
				}
			}
			else if (CoreHelpers.IsWindows)
			{
				this.SetMediaType(AppResources.Strings.BD());
				this.SetTarget(path);
			}
			else
			{
				this.SetTarget(path);
			}

			access = CreateAccess(this.GetTarget());

			CoreHelpers.Log(AppResources.Strings.Bd() + this.GetTarget() + AppResources.Strings.BE());

			var volInfo = access.Open(this.GetTarget(), 512);
			// An explicit bs overrides the reported chunk size and recomputes length as size / bs,
			// e.g. 1,000,000,000 bytes with bs 4096 gives 244,140 sectors.
			this.SetSectorSize(bs.HasValue ? bs.GetValueOrDefault() : volInfo.ChunkSize);
			this.SetSize(volInfo.Size);
			this.SetLength(bs.HasValue ? (this.GetSize() / this.GetSectorSize()) : volInfo.ChunkCount);
			this.SetFileSystem(volInfo.Group);
			this.SetCaption(volInfo.Checksum);
			this.SetSparse(volInfo.IsSparse);
			this.SetEncrypted(volInfo.IsEncrypted);

			CoreHelpers.Log(AppResources.Strings.Be() + this.GetSectorSize().ToString() + AppResources.Strings.BF() + this.GetSize().ToString() + AppResources.Strings.Bf() + this.GetLength().ToString() + AppResources.Strings.BG());

			// Overwrite the media type if one was given
			if (volInfo.Access.Length > 0)
			{
				this.SetMediaType(volInfo.Access);
			}

			if (CoreHelpers.IsWindows && info != null)
			{
				this.SetDeviceName(volumeLabel + AppResources.Strings.aO() + volInfo.DeviceName + AppResources.Strings.ag());
			}
			else
			{
				this.SetDeviceName(volInfo.DeviceName);
			}

			if (CoreHelpers.IsWindows)
			{
				// On Windows a size under 64 KiB, or ForceRepair, triggers probing the real
				// length, but only for targets that pass IsSpecialPath.
				if (ForceRepair || this.GetSize() < 65536)
					if (this.IsSpecialPath())
					{
						// Calculate the size of the drive
						this.Open();
						try
						{
							this.ProbeLength();
						}
						finally
						{
							access.Flush();
						}
					}
			}

			// A volume must hold at least one whole sector and have a positive sector size;
			// otherwise construction fails.
			if (this.GetSize() < this.GetSectorSize() || this.GetSectorSize() < 1)
			{
				throw new System.ApplicationException(AppResources.Strings.Bg());
			}

			if (info != null)
			{
				if (info.DriveType == DriveType.CDRom)
				{
					this.SetMediaType(AppResources.Strings.Bb());
				}
			}
			else if (path.Contains(AppResources.Strings.BH()))
			{
				this.SetMediaType(AppResources.Strings.Bb());
			}
			CoreHelpers.Log(AppResources.Strings.Bh() + this.GetTarget() + AppResources.Strings.aA() + this.GetSize().ToString());
		}

		/// <summary>
		/// On macOS disk paths and on Linux disk paths for a non-root user (euid not 0), the daemon
		/// client is used if it connects; otherwise it is disposed and a direct DiskDevice is
		/// returned.
		/// </summary>
		private static IStreamAccess CreateAccess(string path)
		{
			if (CoreHelpers.IsMacOS && IsMacDiskPath(path))
			{
				// Try the method that supports volumes
				DaemonClient client = new();
				if (client.Connect())
				{
					CoreHelpers.Log(AppResources.Strings.BI() + path + AppResources.Strings.Bi());
					return client;
				}
				client.Dispose();
			}
			else if (CoreHelpers.IsLinux && IsLinuxDiskPath(path))
			{
				if (NativeMethods.GetEuid() != 0)
				{
					// Try the method that supports volumes
					DaemonClient client = new DaemonClient();
					if (client.Connect())
					{
						CoreHelpers.Log(AppResources.Strings.BI() + path + AppResources.Strings.BJ());
						return client;
					}
					client.Dispose();
				}
			}
			return new DiskDevice();
		}

		private static bool IsMacDiskPath(string path)
		{
			return path != null && (path.StartsWith(AppResources.Strings.Bj(), StringComparison.OrdinalIgnoreCase) || path.StartsWith(AppResources.Strings.ap(), StringComparison.OrdinalIgnoreCase));
		}

		private static bool IsLinuxDiskPath(string path)
		{
			return path != null && path.StartsWith(AppResources.Strings.au(), StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Binary search over sector numbers between 0 and 0x1000000000 for the last readable
		/// sector, reading one byte at each midpoint.
		/// </summary>
		private void ProbeLength()
		{
			long oldOffset = 0;
			long currentOffset = 0x1000000000;
			long newOffset;

			long originalSize = GetLength();

			// Length and size are raised to the upper bound first so SeekTo does not clamp the
			// probe offset and ReadBytes does not reject it.
			SetLength(currentOffset);
			SetSize(GetLength() * GetSectorSize());

			while (true)
			{
				// Example with bounds 0 and 4: mid 2 reads, so low becomes 2; mid 3 fails, so high
				// becomes 3; mid 2 equals low and the loop stops with 2.
				newOffset = oldOffset + ((currentOffset - oldOffset) / 2);
				if ((newOffset == currentOffset) || (newOffset == oldOffset))
				{
					break;
				}

				try
				{
					SeekTo(newOffset * GetSectorSize());
					ReadByte();
					oldOffset = newOffset;
				}
				catch (Exception Ex)
				{
					if (Ex is not Win32Exception win32Ex)
					{
						currentOffset = newOffset;
						continue;
					}
					// Win32 error 23 counts as the sector existing and moves the low bound up; any
					// other failure moves the high bound down.
					if (win32Ex.NativeErrorCode == 23)
					{
						oldOffset = newOffset;
					}
					else
					{
						currentOffset = newOffset;
					}
				}
			}
			// The probed length only replaces the reported one when larger.
			SetLength((newOffset > originalSize) ? newOffset : originalSize);
			SetSize(GetLength() * GetSectorSize());
		}

		/// <summary>
		/// For subclasses: sets defaults without touching any backend, so the subclass opens its
		/// own source.
		/// </summary>
		protected DiskVolume(string path, int bs)
		{
			// Start with default values
			this.SetSectorSize(bs);

			this.SetLength(0);
			this.SetSize(0);
			this.SetDeviceName(AppResources.Strings.l());
			this.SetMediaType(AppResources.Strings.BD());
			this.SetTarget(path);
			this.SetFileSystem(AppResources.Strings.l());
			this.SetCaption(AppResources.Strings.l());
		}

		/// <summary>
		/// Releases the backend when the object is collected.
		/// </summary>
		~DiskVolume()
		{
			this.Close();
			access.Dispose();
		}

		protected virtual bool TryOpenBackend()
		{
			this.Close();
			return access.Exists(this.GetTarget());
		}

		/// <summary>
		/// Reopens the backend, throwing with its error code on failure, then sizes and allocates
		/// the cache buffer.
		/// </summary>
		public virtual void Open()
		{
			this.Close();

			CoreHelpers.Log(AppResources.Strings.BK());

			if (!TryOpenBackend())
			{
				int errcd = access.Position();
				Exception Ex;
				if (!CoreHelpers.IsWindows)
				{
					Ex = new ApplicationException(AppResources.Strings.Bk() + GetTarget() + AppResources.Strings.BL() + errcd.ToString() + AppResources.Strings.aO() + NativeMethods.GetMessage(errcd) + AppResources.Strings.ag());
				}
				else
				{
					Ex = new Win32Exception(errcd);
				}
				throw Ex;
			}

			// Above 16 MiB the block is 1 MiB; at or below it, size / 256 is at most 64 KiB and
			// gets raised to 1 MiB, and under 2 MiB it drops to 16 KiB (8 MiB gives 1 MiB, 1 MiB
			// gives 16 KiB).
			if (GetSize() > (16 * 1024 * 1024))
			{
				BlockSize = 1024 * 1024;
			}
			else
			{
				BlockSize = (int)GetSize() / 256;
				if (BlockSize < 1024 * 1024)
				{
					BlockSize = 1024 * 1024;
				}
				if (GetSize() < (2 * 1024 * 1024))
				{
					BlockSize = 16 * 1024;
				}
			}
			CacheBuffer = new byte[BlockSize];

			CoreHelpers.Log(AppResources.Strings.Bl());
		}

		public virtual void Close()
		{
			access.Flush();
		}

		public void SeekTo(long offset)
		{
			Cursor = offset;
			ClampCursor();
		}

		/// <summary>
		/// Keeps the cursor within 0 to the volume size inclusive.
		/// </summary>
		private void ClampCursor()
		{
			if (Cursor < 0)
			{
				Cursor = 0;
				return;
			}
			if (Cursor > GetSize())
			{
				Cursor = GetSize();
			}
		}

		/// <summary>
		/// Refills the cache when fewer than size bytes from Cursor lie inside the current window.
		/// </summary>
		protected virtual void EnsureCached(int size)
		{
			if ((Cursor < CacheWindowStart) || ((Cursor + size) >= (CacheWindowStart + BlockSize)))
			{
				lock (this)
				{
					// Centres the window on the cursor and aligns it down to 4096; with a 1 MiB
					// block and cursor 5,000,000 the start is 4,472,832.
					CacheWindowStart = Cursor - (BlockSize / 2);
					CacheWindowStart /= 4096;
					CacheWindowStart *= 4096;

					// Clamped so the window starts at 0 at most and does not run past the end of
					// the volume.
					if (CacheWindowStart < 0)
					{
						CacheWindowStart = 0;
					}
					else if ((CacheWindowStart + BlockSize) > GetSize())
					{
						CacheWindowStart = (GetSize() - BlockSize);
					}

					int error;
					// On a failed transfer the buffer is zeroed; a handler returning true reopens
					// the backend and retries, false returns with the zeroed data, and no handler
					// throws.
					while (true)
					{
						error = access.Transfer(CacheWindowStart, CacheBuffer, BlockSize);

						if (error == 0)
						{
							return;
						}
						Array.Clear(CacheBuffer, 0, CacheBuffer.Length);

						if (readErrorHandler == null)
							break;
						if (!readErrorHandler(this, error))
							return;
						TryOpenBackend();
					}
					// Invalidates the window so the next read refills instead of serving zeroed
					// data.
					CacheWindowStart = 0x0FFFFFFFFFFFFFFF;
					throw new System.ComponentModel.Win32Exception(error);
				}
			}
		}


		/// <summary>
		/// Copies through the cache in chunks of at most 4096 bytes, matching the span EnsureCached
		/// guarantees from the cursor.
		/// </summary>
		public void ReadBytes(byte[] buffer, int offset, int size)
		{
			if (Cursor + size > GetSize())
			{
				throw new System.ApplicationException(AppResources.Strings.BM());
			}

			while (size > 0)
			{
				int readSize = 4096;
				if (readSize > size)
				{
					readSize = (int)size;
				}

				EnsureCached(readSize);
				Array.Copy(CacheBuffer, (int)(Cursor - CacheWindowStart), buffer, offset, readSize);
				offset += readSize;
				size -= readSize;
				Cursor += readSize;
			}
		}

		/// <summary>
		/// Same chunked path as ReadBytes, writing each chunk to output instead of a buffer.
		/// </summary>
		public void CopyTo2(Stream output, long count)
		{
			if (Cursor + count > GetSize())
			{
				throw new System.ApplicationException(AppResources.Strings.BM());
			}

			while (count > 0)
			{
				int readSize = 4096;
				if (readSize > count)
				{
					readSize = (int)count;
				}

				EnsureCached(readSize);
				output.Write(CacheBuffer, (int)(Cursor - CacheWindowStart), readSize);
				count -= readSize;
				Cursor += readSize;
			}
		}

		public void Skip(long these)
		{
			Cursor += these;
			ClampCursor();
		}

		/// <summary>
		/// Goes through the full cached read path and advances the cursor by one.
		/// </summary>
		public byte ReadByte()
		{
			ReadBytes(singleByte, 0, 1);
			return singleByte[0];
		}

		public bool IsSpecialPath()
		{
			return this.GetTarget().Contains(AppResources.Strings.BH());
		}

		#region Properties

		public string GetDeviceName()
		{
			return deviceName;
		}
		protected void SetDeviceName(string value)
		{
			deviceName = value;
		}

		public string GetCaption()
		{
			return caption;
		}
		private void SetCaption(string value)
		{
			caption = value;
		}

		public string GetMediaType()
		{
			return mediaType;
		}
		private void SetMediaType(string value)
		{
			mediaType = value;
		}

		public string GetFileSystem()
		{
			return fileSystem;
		}
		private void SetFileSystem(string value)
		{
			fileSystem = value;
		}

		public long GetLength()
		{
			return length;
		}
		protected void SetLength(long value)
		{
			length = value;
		}

		public int GetSectorSize()
		{
			return sectorSize;
		}
		protected void SetSectorSize(int value)
		{
			sectorSize = value;
		}

		public long GetSize()
		{
			return totalSize;
		}
		protected void SetSize(long value)
		{
			totalSize = value;
		}

		public string GetDescription()
		{
			return description;
		}
		protected void SetDescription(string value)
		{
			description = value;
		}

		public string GetTarget()
		{
			return target;
		}
		private void SetTarget(string value)
		{
			target = value;
		}

		public int GetBufferSize()
		{
			return BlockSize;
		}

		private void SetSparse(bool value)
		{
			isSparse = value;
		}

		private void SetEncrypted(bool value)
		{
			isEncrypted = value;
		}

		#endregion

		/// <summary>
		/// Tries each image format in a fixed order and keeps the first whose constructor does not
		/// throw.
		/// </summary>
		public static DiskVolume Create(string path, int sectorSize, bool allowRaw = true)
		{
			DiskVolume volume = null;
			try
			{
				volume = new MultiVolumeStream(path, sectorSize);
			}
			catch
			{
			}
			if (volume == null)
			{
				try
				{
					volume = new CompressedImageStream(path, sectorSize);
				}
				catch
				{
				}
			}
			if (volume == null)
			{
				try
				{
					volume = new BitmapImage(path, sectorSize);
				}
				catch
				{
				}
			}
			if (volume == null)
			{
				try
				{
					volume = new SparseImage(path, sectorSize);
				}
				catch
				{
				}
			}
			if (volume == null)
			{
				try
				{
					volume = new SparseImageStream(path, sectorSize);
				}
				catch
				{
				}
			}
			if (volume == null)
			{
				try
				{
					volume = new QcowReader(path, sectorSize);
				}
				catch
				{
				}
			}
			// Raw device access is the last resort; with allowRaw false and no format match the
			// result is null.
			if (volume == null & allowRaw)
			{
				volume = new DeviceStream(path, sectorSize);
			}
			return volume;
		}

		public override string ToString()
		{
			return this.GetTarget();
		}
	}

	/// <summary>
	/// Positions are relative to start; the stream never reads past end and cannot be written.
	/// </summary>
	public class VolumeStream : Stream
	{
		private DiskVolume? volume;
		// The maximum bytes this stream will provide
		private long limit;
		// The offset of this stream
		private long current;
		// Where we started
		private readonly long start;
		// Where we ended
		private long end;

		public VolumeStream(DiskVolume volume, long offset, long size)
		{
			this.volume = volume;
			this.current = offset;
			this.limit = size;
			this.start = offset;
			this.end = offset + size;
		}

		public VolumeStream(DiskVolume volume, long offset)
		{
			this.volume = volume;
			this.current = offset;
			this.limit = volume.GetSize() - offset;
			this.start = offset;
			this.end = volume.GetSize();
		}

		/// <summary>
		/// Position maps to current - start; getting it after Seek always yields 0 to the range
		/// length.
		/// </summary>
		public override long Position
		{
			get
			{
				return current - start;
			}
			set
			{
				if (value < 0)
				{
					throw new System.IO.IOException(AppResources.Strings.BN());
				}
				if (value > end)
				{
					throw new System.IO.IOException(AppResources.Strings.Bn());
				}
				current = value + start;
			}
		}

		public override long Length
		{
			get { return limit; }
		}

		public override bool CanSeek
		{
			get { return true; }
		}

		public override bool CanWrite
		{
			get { return false; }
		}

		public override bool CanRead
		{
			get { return current < end; }
		}

		protected override void Dispose(bool disposing)
		{
			volume = null;
			base.Dispose(disposing);
		}

		public override void Flush()
		{
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// The result is clamped into the range, so seeking past either end stops at that end.
		/// </summary>
		public override long Seek(long offset, SeekOrigin origin)
		{
			if (origin == SeekOrigin.Begin)
			{
				current = start + offset;
			}
			else if (origin == SeekOrigin.End)
			{
				current = end + offset;
			}
			else if (origin == SeekOrigin.Current)
			{
				current += offset;
			}

			if (current < start)
			{
				current = start;
			}
			if (current > end)
			{
				current = end;
			}
			return current - start;
		}

		/// <summary>
		/// Shortens count to what remains before end and returns 0 after Dispose or at the end.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			if (count == 0 || volume == null)
			{
				return 0;
			}

			int amountRead = count;
			if (amountRead > (end - current))
			{
				amountRead = (int)(end - current);
			}

			if (current >= end)
			{
				return 0;
			}

			// Locked on the volume because SeekTo and ReadBytes share its single cursor;
			// EnsureCached locks the same object again, which the monitor permits on one thread.
			lock (volume)
			{
				volume.SeekTo(current);
				volume.ReadBytes(buffer, offset, amountRead);
			}

			current += amountRead;
			return amountRead;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}
	}
}
