using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using App.Core;
namespace App.Views
{
    public sealed class DiskDevice : IStreamAccess, IDisposable
    {
        NativeMethods.NativeHandles overlapped;

        nint handle = NativeMethods.InvalidHandleValue;
        // Unmanaged copy of the overlapped structure passed to ReadFile
        nint overlappedBuffer = IntPtr.Zero;
        // lseek64, or lseek where lseek64 is not available
        NativeMethods.SeekCallback seek = new NativeMethods.SeekCallback(NativeMethods.LSeek64);

        int lastError;

        public int Position { get { return lastError; } private set { lastError = value; } }
        int IStreamAccess.Position() => lastError;

        public bool IsOpen { get { return handle != NativeMethods.InvalidHandleValue; } }


        public FileInfoRecord Open(String path, int chunkSize)
        {
            FileInfoRecord info = new FileInfoRecord { ChunkSize = chunkSize };

            if (CoreHelpers.IsWindows) { QueryWindowsDevice(path, info); } else { QueryUnixDevice(path, info); }

            return info;
        }



        static void QueryWindowsDevice(String path, FileInfoRecord info)
        {

            nint device = NativeMethods.CreateFile(path, 2147483648u, 3u, IntPtr.Zero, 3u, 0u, IntPtr.Zero);
            if (device == NativeMethods.InvalidHandleValue)
            {
                throw (new Win32Exception(Marshal.GetLastWin32Error()));
            }
            CoreHelpers.Log(AppResources.Strings.OpeningDevicePrefix() + path + AppResources.Strings.MessageSuffix());

            nint input = Marshal.AllocHGlobal(new byte[256].Length);
            byte[] data = new byte[4096];
            nint output = Marshal.AllocHGlobal(data.Length);
            try
            {
                NativeMethods.ExtentInfo geometry;
                geometry = default;
                NativeMethods.GeometryInfo geometryEx;
                geometryEx = default;
                int bytesReturned = 0;
                if (info.Size == 0)
                {
                    CoreHelpers.Log(AppResources.Strings.QueryingGeometryEx());
                    if (NativeMethods.DeviceIoControl(device, NativeMethods.IoControlCode.Code458912, IntPtr.Zero, 0, input, Marshal.SizeOf(geometryEx), ref bytesReturned, IntPtr.Zero))
                    {
                        geometryEx = (NativeMethods.GeometryInfo)Marshal.PtrToStructure(input, geometryEx.GetType());
                        if (geometryEx.Flags == 0)
                        {
                            info.Access = AppResources.Strings.DiskTypePhysical();
                        }
                        else if (geometryEx.Flags == 11)
                        {
                            info.Access = AppResources.Strings.DiskTypeRemovable();
                        }
                        else if (geometryEx.Flags == 12)
                        {
                            info.Access = AppResources.Strings.DiskTypePhysical();
                        }
                        else
                        {
                            info.Access = AppResources.Strings.DiskTypeOther();
                        }
                        info.ChunkSize = geometryEx.Extra;
                        if (info.ChunkSize == 0)
                        {
                            CoreHelpers.Log(AppResources.Strings.InvalidSectorSizePrefix() + info.ChunkSize.ToString() + AppResources.Strings.MessageSuffix());
                            info.ChunkSize = 512;
                        }
                        info.Size = geometryEx.Length;
                        info.ChunkCount = info.Size / info.ChunkSize;
                        if (info.ChunkCount == 0)
                        {
                            info.ChunkCount = geometry.Offset * geometry.Kind * geometry.Index;
                        }
                        if (info.ChunkCount == 0)
                        {
                            CoreHelpers.Log(AppResources.Strings.SectorCountFallback());
                            info.ChunkCount = 10000000;
                        }
                        info.Size = info.ChunkCount * info.ChunkSize;
                    }
                }
                if (info.Size == 0)
                {
                    CoreHelpers.Log(AppResources.Strings.QueryingGeometry());
                    if (NativeMethods.DeviceIoControl(device, NativeMethods.IoControlCode.Code458752, IntPtr.Zero, 0, input, Marshal.SizeOf(geometry), ref bytesReturned, IntPtr.Zero))
                    {
                        geometry = (NativeMethods.ExtentInfo)Marshal.PtrToStructure(input, geometry.GetType());
                        if (geometry.Flags == 0)
                        {
                            info.Access = AppResources.Strings.DiskTypePhysical();
                        }
                        else if (geometry.Flags == 11)
                        {
                            info.Access = AppResources.Strings.DiskTypeRemovable();
                        }
                        else if (geometry.Flags == 12)
                        {
                            info.Access = AppResources.Strings.DiskTypePhysical();
                        }
                        else
                        {
                            info.Access = AppResources.Strings.DiskTypeOther();
                        }
                        info.ChunkSize = geometry.Extra;
                        if (info.ChunkSize == 0)
                        {
                            CoreHelpers.Log(AppResources.Strings.InvalidSectorSizePrefix() + info.ChunkSize.ToString() + AppResources.Strings.MessageSuffix());
                            info.ChunkSize = 512;
                        }
                        info.ChunkCount = geometry.Offset * geometry.Kind * geometry.Index;
                        if (info.ChunkCount == 0)
                        {
                            CoreHelpers.Log(AppResources.Strings.SectorCountFallback());
                            info.ChunkCount = 10000000;
                        }
                        info.Size = info.ChunkCount * info.ChunkSize;
                    }
                }
                NativeMethods.IoctlInput query;
                NativeMethods.PackedValue lengthInfo;

                if (path.Length < 8 && path.Contains(":"))
                {
                    CoreHelpers.Log(AppResources.Strings.QueryingLengthInfo());

                    lengthInfo = default;
                    if (NativeMethods.DeviceIoControl(device, NativeMethods.IoControlCode.Code475228, IntPtr.Zero, 0, input, Marshal.SizeOf(lengthInfo), ref bytesReturned, IntPtr.Zero))
                    {
                        lengthInfo = (NativeMethods.PackedValue)Marshal.PtrToStructure(input, lengthInfo.GetType());
                        if (lengthInfo.Value > 0)
                        {
                            info.Size = lengthInfo.Value;
                            info.ChunkCount = info.Size / info.ChunkSize;
                        }
                    }

                }
                long fileSize;
                if (info.Size == 0)
                {
                    CoreHelpers.Log(AppResources.Strings.QueryingFileSize());

                    if (!NativeMethods.GetFileSizeEx(device, out fileSize))
                    {
                        throw (new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                    info.Size = fileSize;
                    info.ChunkCount = info.Size / info.ChunkSize;
                }

                NativeMethods.IoctlInput emptyQuery;
                emptyQuery = default(NativeMethods.IoctlInput);
                emptyQuery.StartOffset = 0;
                emptyQuery.Length = 0U;
                emptyQuery.Mode = 0;
                query = emptyQuery;

                Marshal.StructureToPtr(query, input, false);
                try
                {
                    if (NativeMethods.DeviceIoControl(device, NativeMethods.IoControlCode.Code2954240, input, Marshal.SizeOf(query), output, data.Length, ref bytesReturned, IntPtr.Zero))
                    {
                        Marshal.Copy(output, data, 0, bytesReturned);
                        int i = 0;
                        CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, i));
                        i += 4;
                        CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, i));
                        i += 4;

                        _ = data[i++];
                        _ = data[i++];
                        _ = data[i++];
                        _ = data[i++];

                        var venderOffset = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, i));
                        i += 4;
                        var productOffset = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, i));
                        i += 4;

                        CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, i));
                        i += 4;

                        var serialOffset = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, i));
                        i += 4;

                        var busType = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, i));
                        i += 4;


                        var vender = AppResources.Strings.Empty();
                        var model = AppResources.Strings.Empty();
                        if (venderOffset > 0)
                        {
                            int j = venderOffset;
                            while (data[j++] != 0) ;
                            if (j > venderOffset + 1)
                            {
                                vender = System.Text.Encoding.ASCII.GetString(data, venderOffset, j - venderOffset - 1).Trim();
                            }
                        }
                        if (productOffset > 0)
                        {
                            int j = productOffset;
                            while (data[j++] != 0) ;
                            if (j > productOffset + 1)
                            {
                                model = System.Text.Encoding.ASCII.GetString(data, productOffset, j - productOffset - 1).Trim();
                            }
                        }
                        if (serialOffset > 0)
                        {
                            int j = serialOffset;
                            while (data[j++] != 0) ;
                            if (j > serialOffset + 1)
                            {
                                info.Group = System.Text.Encoding.ASCII.GetString(data, serialOffset, j - serialOffset - 1).Trim();
                            }
                        }
                        info.Checksum = NativeMethods.GetLabel(busType);

                        info.Caption = vender + (vender.Length == 0 ? AppResources.Strings.Empty() : AppResources.Strings.Separator()) + model + (model.Length == 0 ? AppResources.Strings.Empty() : AppResources.Strings.Separator()) + info.Checksum;
                        if (model.ToLower().Contains(AppResources.Strings.VirtualModelMarker()) && info.Access == AppResources.Strings.DiskTypePhysical())
                        {
                            info.Access = AppResources.Strings.DiskTypeVirtual();
                        }
                    }
                }
                catch { }

                query.StartOffset = 7;
                query.Length = 0U;
                query.Mode = 0;
                Marshal.StructureToPtr(query, input, false);
                try
                {
                    if (NativeMethods.DeviceIoControl(device, NativeMethods.IoControlCode.Code2954240, input, Marshal.SizeOf(query), output, data.Length, ref bytesReturned, IntPtr.Zero))
                    {
                        Marshal.Copy(output, data, 0, bytesReturned);
                        int i = 0;
                        CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, i));
                        i += 4;
                        CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, i));
                        i += 4;
                        var incurs_seek_penalty = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, i));
                        i += 4;
                        info.IsSparse = incurs_seek_penalty != 0;
                    }
                }
                catch { }
                // Get trim support
                query.StartOffset = 8;
                query.Length = 0U;
                query.Mode = 0;
                Marshal.StructureToPtr(query, input, false);
                
                try 
                {
                    if (NativeMethods.DeviceIoControl(device, NativeMethods.IoControlCode.Code2954240, input, Marshal.SizeOf(query), output, data.Length, ref bytesReturned, IntPtr.Zero))
                    {
                        Marshal.Copy(output, data, 0, bytesReturned);
                        int i = 0;
                        CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, i));
                        i += 4;
                        CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, i));
                        i += 4;
                        var trim_enabled = CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(data, i));
                        i += 4;
                        info.IsEncrypted = trim_enabled != 0;
                    }
                }
                catch { }

            }
            finally
    {
                Marshal.FreeHGlobal(input);
                Marshal.FreeHGlobal(output);
                NativeMethods.CloseHandle(device);
            }

        }



        static void QueryUnixDevice(String path, FileInfoRecord info)
        {
            int fd = NativeMethods.Open(path, 0);
            if (fd == (int)NativeMethods.InvalidHandleValue)
            {
                int errorCode = Marshal.GetLastWin32Error();
                throw (new ApplicationException(AppResources.Strings.OpenFailedPrefix() + path + AppResources.Strings.OpenFailedReason() + NativeMethods.GetMessage(errorCode) + AppResources.Strings.ErrorCodePrefix() + errorCode.ToString() + AppResources.Strings.ErrorCodeSuffix()));
            }

            info.Access = AppResources.Strings.DiskTypePhysical();
            try
            {


                CoreHelpers.Log(AppResources.Strings.OpeningDevicePrefix() + path + AppResources.Strings.MessageSuffix());




                NativeMethods.SeekCallback j = new NativeMethods.SeekCallback(NativeMethods.LSeek64);
                try
                {
                    j(fd, 0L, 2);
                }
                catch
                {
                    CoreHelpers.Log(AppResources.Strings.Seek64Unavailable());
                    j = new NativeMethods.SeekCallback(NativeMethods.LSeek);
                }

                if (info.Size == 0)
                {
                    CoreHelpers.Log(AppResources.Strings.QueryingSizeBySeek());
                    long end = j(fd, 0L, 2);
                    if (end > 0L)
                    {
                        info.Size = end;
                        CoreHelpers.Log(AppResources.Strings.SizeFoundPrefix() + info.Size.ToString());
                    }
                }


                info.ChunkSize = DetectSectorSize(fd, j);
                CoreHelpers.Log(AppResources.Strings.SectorSizePrefix() + info.ChunkSize.ToString());

                if (info.Size == 0)
                {
                    CoreHelpers.Log(AppResources.Strings.ProbingSize());
                    info.Size = ProbeDeviceSize(fd, j, info.ChunkSize);
                }

                if (info.ChunkSize > 0)
                {
                    info.ChunkCount = info.Size / info.ChunkSize;
                }

                if (info.Size < 24000000000L)
                {
                    info.Access = AppResources.Strings.DiskTypeRemovable();
                }
                DiskDevice.ReadSysfsInfo(path, info);
                if (info.Caption.Length == 0)
                {
                    info.Caption = path;
                }

            }
            finally
            {
                NativeMethods.Close(fd);
            }

        }



        static void ReadSysfsInfo(String path, FileInfoRecord info)
        {
            try
            {
                String name = System.IO.Path.GetFileName(path);
                if (String.IsNullOrEmpty(name))
                {
                    return;
                }
                String folder = AppResources.Strings.SysBlockPrefix() + name + AppResources.Strings.DeviceFolderSuffix();
                String vendor = DiskDevice.ReadTextFile(folder + AppResources.Strings.VendorFile());
                String model = DiskDevice.ReadTextFile(folder + AppResources.Strings.ModelFile());
                String serial = DiskDevice.ReadTextFile(folder + AppResources.Strings.SerialFile());
                if (serial.Length == 0)
                {
                    serial = DiskDevice.ReadTextFile(folder + AppResources.Strings.AlternateSerialFile());
                }
                info.Group = serial;
                info.Caption = ((vendor.Length > 0) ? (vendor + AppResources.Strings.Separator()) : AppResources.Strings.Empty()) + model;
                CoreHelpers.Log(AppResources.Strings.DeviceInfoPrefix() + info.Caption + AppResources.Strings.DeviceInfoSeparator() + info.Group);
            }
            catch (Exception e)
            {
                CoreHelpers.Log(AppResources.Strings.DeviceInfoFailedPrefix() + e.Message);
            }
        }



        static string ReadTextFile(String path)
        {
            try { return System.IO.File.ReadAllText(path).Trim(); } catch { return AppResources.Strings.Empty(); }
        }



        static int DetectSectorSize(int fd, NativeMethods.SeekCallback j)
        {
            int size = 512;
            byte[] array = new byte[16384];

					while (size < 16384)
					{
                    try
                    {
                        j(fd, size, 0);
                        if ((long)NativeMethods.Read(fd, array, (uint)size) == (long)size)
                        {
                            return size;
                        }
                    }
                    catch (System.IO.IOException)
                    {
                    }
                    size *= 2;
                }
            return 512;
        }



            static long ProbeDeviceSize(int fd, NativeMethods.SeekCallback j, int sectorSize)
            {
                byte[] array = new byte[sectorSize];
                long low = 0L;
                long high = 9223372036854775807L / sectorSize * sectorSize;
                long lastReadable = 0L;
                while (low <= high)
                {
                    long middle = low + (high - low) / 2L;
                    middle = middle / sectorSize * sectorSize;
                    try
                    {
                        j(fd, middle, 0);
                        if ((long)NativeMethods.Read(fd, array, (uint)array.Length) == (long)sectorSize)
                        {
                            lastReadable = middle;
                            low = middle + sectorSize;
                        }
                        else
                        {
                            high = middle - sectorSize;
                        }
                    }
                    catch (System.IO.IOException)
                    {
                        high = middle - sectorSize;
                    }
                    if (high - low < sectorSize)
                    {
                        return lastReadable + sectorSize;
                    }
                }

                return lastReadable;
            }



        public bool Exists(string path)
        {
            this.Flush();

            if (CoreHelpers.IsWindows)
            {
                overlapped = new NativeMethods.NativeHandles()
                {
                    Owner = NativeMethods.CreateEvent(IntPtr.Zero, false, false, IntPtr.Zero),
                };
                // Allocate memory for the overlap
                overlappedBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(overlapped));

                handle = NativeMethods.CreateFile(
                    path,
                    2147483648u,
                    3u,
                    IntPtr.Zero,
                    3u,
                    1073741824u,
                    IntPtr.Zero
                );
            }
            else
            {
                handle = NativeMethods.Open(path, 0);
                if (handle != NativeMethods.InvalidHandleValue)
                {
                    seek = new NativeMethods.SeekCallback(NativeMethods.LSeek64);
                    try
                    {
                        seek((int)handle, 0L, 2);
                    }
                    catch
                    {
                        seek = new NativeMethods.SeekCallback(NativeMethods.LSeek);
                    }
                }
            }



            if (handle == NativeMethods.InvalidHandleValue)
            {
                Position = Marshal.GetLastWin32Error();
                FreeOverlappedBuffer();
                return false;
            }
            Position = 0;
            return true;
        }



        public void Flush()
        {
            if (IsOpen)
            {
                try
                {

                    if (CoreHelpers.IsWindows)
                    {
                        NativeMethods.CloseHandle(handle);
                        if (overlapped.Owner != IntPtr.Zero)
                        {
                            NativeMethods.CloseHandle(overlapped.Owner);
                            overlapped.Owner = IntPtr.Zero;
                        }

                    }
                    else
                    {
                        NativeMethods.Close((int)handle);
                    }

                }
                catch { }
                handle = NativeMethods.InvalidHandleValue;
            }
            FreeOverlappedBuffer();
        }



        public int Transfer(long offset, byte[] buffer, int count)
        {
            if (!IsOpen)
            {
                Position = 38;
                return Position;
            }


            if (CoreHelpers.IsWindows)
            {
                overlapped.Count = offset;
                Marshal.StructureToPtr(overlapped, overlappedBuffer, false);
                bool completed = NativeMethods.ReadFile(handle, buffer, (uint)count, IntPtr.Zero, overlappedBuffer);
                if (completed)
                { 
                    Position = 0;
                    return 0;
                }
                int lastWin32Error = Marshal.GetLastWin32Error();

                if (lastWin32Error == 997)
                {

                    int waitResult = NativeMethods.WaitForSingleObject(overlapped.Owner, 7000);

                    if (waitResult != 0)
                    {
                        NativeMethods.CancelIo(handle);
                        Position = waitResult;
                        return waitResult;
                    }

                    int bytesRead;
                    bool finished = NativeMethods.GetOverlappedResult(handle, overlappedBuffer, out bytesRead, false);
                    if (finished && bytesRead == count)
                    {
                        Position = 0;
                        return 0;
                    }

                    lastWin32Error = Marshal.GetLastWin32Error();
                    if (lastWin32Error == 0 && bytesRead > 0)
                    {
                        Array.Clear(buffer, bytesRead, count - bytesRead);
                        Position = 0;
                        return 0;
                    }

                    if (lastWin32Error == 38)
                    {
                        Array.Clear(buffer, 0, count);
                        Position = 0;
                        return 0;
                    }

                    NativeMethods.CancelIo(handle);
                    Position = lastWin32Error;
                    return lastWin32Error;
                }

                if (lastWin32Error == 0)
                {
                    Position = 0;
                    return 0;
                }

                NativeMethods.CancelIo(handle);
                Position = lastWin32Error;
                return lastWin32Error;
            }

            if (seek((int)handle, offset, 0) != offset)
            {
                Position = Marshal.GetLastWin32Error();
                return Position;
            }


            if ((long)NativeMethods.Read((int)handle, buffer, (uint)count) != (long)count)
            {
                Position = Marshal.GetLastWin32Error();
                return Position;
            }

            Position = 0;
            return 0;
        }



        void FreeOverlappedBuffer()
        {
            if (overlappedBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(overlappedBuffer);
                overlappedBuffer = IntPtr.Zero;
            }
        }



        public void Dispose()
        {
            Flush();
        }
    }
}
