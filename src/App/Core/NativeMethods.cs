using System.Runtime.InteropServices;
using System;
using System.ComponentModel;
using System.IO;
using System.Text;

namespace App.Core
{
    // P/Invoke Wrapper
    // Windows and Linux specific functions to interface with the OS
    //
    public static class NativeMethods
    {
        [DllImport("Kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool DeviceIoControl(IntPtr hDevice, IoControlCode dwIoControlCode, IntPtr lpInBuffer, Int32 nInBufferSize,
            IntPtr lpOutBuffer, Int32 nOutBufferSize,
            ref Int32 lpBytesReturned, IntPtr lpOverlapped
            );
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateFile", SetLastError = true)]
        public static extern IntPtr CreateFile(String lpFileName, UInt32 dwDesiredAccess, UInt32 dwShareMode, IntPtr lpSecurityAttributes, UInt32 dwCreationDisposition, UInt32 dwFlagsAndAttributes, IntPtr hTemplateFile);
        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);
        [DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
        public static extern bool ReadFile(IntPtr hFile, [Out] byte[] lpBuffer, uint nNumberOfBytesToRead, IntPtr lpNumberOfBytesRead, IntPtr lpOverlapped);
        [DllImport("kernel32.dll", EntryPoint = "GetOverlappedResult", SetLastError = true)]
        public static extern bool GetOverlappedResult(IntPtr hFile, IntPtr lpOverlapped, out Int32 lpNumberOfBytesTransferred, Boolean bWait);
        [DllImport("kernel32.dll", EntryPoint = "GetFileSizeEx", SetLastError = true)]
        public static extern bool GetFileSizeEx(IntPtr hFile, out Int64 lpFileSize);

        [DllImport("kernel32.dll", EntryPoint = "CreateEvent")]
        public static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, IntPtr lpName);

        [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", SetLastError = true, ExactSpelling = true)]
        public static extern Int32 WaitForSingleObject(IntPtr hHandle, Int32 dwMilliseconds);

        [DllImport("kernel32.dll", EntryPoint = "CancelIo")]
        public static extern bool CancelIo(IntPtr hFile);

        public struct ExtentInfo
        {
            public Int64 Offset;
            public UInt32 Flags;
            public Int32 Kind;
            public Int32 Index;
            public Int32 Extra;
        };

        public struct GeometryInfo
        {
            public Int64 Offset;
            public UInt32 Flags;
            public Int32 Kind;
            public Int32 Index;
            public Int32 Extra;
            public Int64 Length;
        };


        [DllImport("user32.dll", EntryPoint = "GetIconInfo")]
        public static extern bool GetIconInfo(IntPtr hIcon, out IconInfo pIconInfo);

        [DllImport("gdi32.dll", EntryPoint = "GetObject")]
        public static extern Int32 GetObject(IntPtr hgdiobj, Int32 cbBuffer, ref BitmapObject lpvObject);

        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        public static extern bool DeleteObject(IntPtr hObject);

        [DllImport("user32.dll", EntryPoint = "GetDC")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
        public static extern Int32 ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hDC);

        [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
        public static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll", EntryPoint = "SelectObject")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

        [DllImport("gdi32.dll", EntryPoint = "GetDIBits")]
        public static extern Int32 GetDIBits(IntPtr hdc, IntPtr hbmp, uint uStartScan,
            uint cScanLines, [Out] byte[] lpvBits, ref BitmapInfo lpbi,
            uint uUsage);

        public struct IoctlInput
        {
            public UInt32 StartOffset;
            public UInt32 Length;
            public byte Mode;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct PackedValue
        {
            public Int64 Value;
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        public static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [Flags]
        public enum IoControlCode : uint
        {
            Code45 = 45,
            Code2967552 = 2967552,
            Code2951168 = 2951168,
            Code2967556 = 2967556,
            Code2967560 = 2967560,
            Code2967564 = 2967564,
            Code2951180 = 2951180,
            Code2967568 = 2967568,
            Code2967572 = 2967572,
            Code2967576 = 2967576,
            Code2951488 = 2951488,
            Code2951492 = 2951492,
            Code2952192 = 2952192,
            Code2952196 = 2952196,
            Code2969600 = 2969600,
            Code2969604 = 2969604,
            Code2953344 = 2953344,
            Code2953472 = 2953472,
            Code3002368 = 3002368,
            Code3002372 = 3002372,
            Code2954240 = 2954240,
            Code2 = 2,
            Code147540 = 147540,
            Code7 = 7,
            Code458912 = 458912,
            Code458752 = 458752,
            Code475228 = 475228,
            Code475140 = 475140,
            Code507912 = 507912,
            Code475148 = 475148,
            Code507920 = 507920,
            Code458772 = 458772,
            Code507928 = 507928,
            Code507932 = 507932,
            Code458784 = 458784,
            Code458788 = 458788,
            Code458792 = 458792,
            Code507948 = 507948,
            Code458800 = 458800,
            Code458804 = 458804,
            Code458808 = 458808,
            Code458812 = 458812,
            Code458816 = 458816,
            Code458820 = 458820,
            Code475264 = 475264,
            Code508036 = 508036,
            Code508040 = 508040,
            Code508104 = 508104,
            Code508112 = 508112,
            Code475348 = 475348,
            Code508120 = 508120,
            Code508160 = 508160,
            Code508876 = 508876,
            Code459744 = 459744,
            Code477184 = 477184,
            Code477188 = 477188,
            Code477192 = 477192,
            Code477196 = 477196,
            Code477200 = 477200,
            Code477204 = 477204,
            Code477208 = 477208,
            Code461824 = 461824,
            Code48 = 48,
            Code3162112 = 3162112,
            Code3162116 = 3162116,
            Code3162120 = 3162120,
            Code3194896 = 3194896,
            Code3194900 = 3194900,
            Code3162136 = 3162136,
            Code3162140 = 3162140,
            Code3162144 = 3162144,
            Code3162148 = 3162148,
            Code3162152 = 3162152,
            Code3194924 = 3194924,
            Code589824 = 589824,
            Code589828 = 589828,
            Code589832 = 589832,
            Code589836 = 589836,
            Code589840 = 589840,
            Code589844 = 589844,
            Code589848 = 589848,
            Code589852 = 589852,
            Code589856 = 589856,
            Code589864 = 589864,
            Code589868 = 589868,
            Code589872 = 589872,
            Code589883 = 589883,
            Code589884 = 589884,
            Code639040 = 639040,
            Code589903 = 589903,
            Code589904 = 589904,
            Code589908 = 589908,
            Code589912 = 589912,
            Code589916 = 589916,
            Code589920 = 589920,
            Code589924 = 589924,
            Code589928 = 589928,
            Code589935 = 589935,
            Code589939 = 589939,
            Code589940 = 589940,
            Code589944 = 589944,
            Code589948 = 589948,
            Code589955 = 589955,
            Code589959 = 589959,
            Code589963 = 589963,
            Code589967 = 589967,
            Code589975 = 589975,
            Code589976 = 589976,
            Code589980 = 589980,
            Code589984 = 589984,
            Code589988 = 589988,
            Code589992 = 589992,
            Code589996 = 589996,
            Code590003 = 590003,
            Code606391 = 606391,
            Code590011 = 590011,
            Code590012 = 590012,
            Code590016 = 590016,
            Code590020 = 590020,
            Code622792 = 622792,
            Code606415 = 606415,
            Code622800 = 622800,
            Code590039 = 590039,
            Code590043 = 590043,
            Code590047 = 590047,
            Code590051 = 590051,
            Code590055 = 590055,
            Code590059 = 590059,
            Code590063 = 590063,
            Code590064 = 590064,
            Code590068 = 590068,
            Code590072 = 590072,
            Code590076 = 590076,
            Code590080 = 590080,
            Code639236 = 639236,
            Code639240 = 639240,
            Code622860 = 622860,
            Code639251 = 639251,
            Code590103 = 590103,
            Code606488 = 606488,
            Code2294932 = 2294932,
            Code2294936 = 2294936,
            Code2294940 = 2294940,
            Code5636096 = 5636096,
            Code5685256 = 5685256,
            Code5685260 = 5685260
        };
        [DllImport("libc", EntryPoint = "open", SetLastError = true)]
        public static extern int Open(string pathname, int flags);

        [DllImport("libc", EntryPoint = "close", SetLastError = true)]
        public static extern int Close(int fd);

        [DllImport("libc", EntryPoint = "lseek64", SetLastError = true)]
        public static extern Int64 LSeek64(Int32 fd, Int64 offset, Int32 whence);

        [DllImport("libc", EntryPoint = "lseek", SetLastError = true)]
        public static extern Int64 LSeek(Int32 fd, Int64 offset, Int32 whence);

        public delegate Int64 SeekCallback(Int32 fd, Int64 offset, Int32 whence);

        [DllImport("libc", EntryPoint = "read", SetLastError = true)]
        public static extern uint Read(Int32 fd, [Out] byte[] buffer, uint count);

        [DllImport("libc", EntryPoint = "chmod", SetLastError = true)]
        public static extern int Chmod(string path, uint mode);

        [DllImport("libc", EntryPoint = "chown", SetLastError = true)]
        public static extern int Chown(string path, uint owner, uint group);

        [DllImport("libc", EntryPoint = "kill", SetLastError = true)]
        public static extern int Kill(Int32 pid, Int32 sig);

        [DllImport("libc", EntryPoint = "geteuid", SetLastError = true)]
        public static extern UInt32 GetEuid();

        public static IntPtr InvalidHandleValue = (IntPtr)(-1);

        public static string GetDeviceName(DriveInfo drive)
        {
            string volumeLabel = AppResources.Strings.l();

            // Open volume handle
            IntPtr handle = CreateFile(AppResources.Strings.Bc() + drive.Name.Replace(AppResources.Strings.aW(), AppResources.Strings.l()), 0x80000000 /* GENERIC_READ */,
                3,
                IntPtr.Zero,
                3,
                0,
                IntPtr.Zero);

            if (handle == InvalidHandleValue)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            CoreHelpers.Log(AppResources.Strings.Bd() + drive.Name + AppResources.Strings.BE());

            IntPtr pVolumeName = Marshal.AllocHGlobal(256);
            byte[] buffer = new byte[4096];
            IntPtr pVolumeQueryBuffer = Marshal.AllocHGlobal(buffer.Length);
            int bytesReturned = 0;

            // Get volume name
            NativeMethods.IoctlInput volNameInput;
            volNameInput.StartOffset = 0;
            volNameInput.Length = 0;
            volNameInput.Mode = 0;

            Marshal.StructureToPtr(volNameInput, pVolumeName, false);
            try
            {
                if (DeviceIoControl(handle, NativeMethods.IoControlCode.Code2954240, pVolumeName,
                                        Marshal.SizeOf(volNameInput), pVolumeQueryBuffer,
                                        buffer.Length, ref bytesReturned, IntPtr.Zero))
                {
                    Marshal.Copy(pVolumeQueryBuffer, buffer, 0, bytesReturned);

                    int index = 0;

                    CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(buffer, index));
                    index += 4;
                    CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(buffer, index));
                    index += 4;

                    // Skip over unused fields
                    index += 4;

                    CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(buffer, index));
                    index += 4;
                    CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(buffer, index));
                    index += 4;
                    CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(buffer, index));
                    index += 4;

                    int volumeNameLength = (int)CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(buffer, index));
                    index += 4;

                    CoreHelpers.ToLittleEndianUInt32(BitConverter.ToUInt32(buffer, index));
                    index += 4;

                    if (volumeNameLength > 0)
                    {
                        int end = volumeNameLength;

                        // Find end of name (usually filled with nulls)
                        while (buffer[end++] != 0) { }

                        // End is one character past the terminating null.  
                        // Volume should be at least 1 character followed by nulls
                        if (end > volumeNameLength + 1)
                        {
                            volumeLabel = Encoding.ASCII.GetString(buffer, volumeNameLength, end - volumeNameLength - 1).Trim();
                        }
                    }
                }
            }
            catch { }

            Marshal.FreeHGlobal(pVolumeName);
            Marshal.FreeHGlobal(pVolumeQueryBuffer);

            CloseHandle(handle);

            return volumeLabel;
        }

        public static string GetLabel(int code)
        {
            switch (code)
            {
                case 1: return AppResources.Strings.Cj();
                case 2: return AppResources.Strings.CK();
                case 3: return AppResources.Strings.Ck();
                case 4: return AppResources.Strings.CL();
                case 5: return AppResources.Strings.Cl();
                case 6: return AppResources.Strings.CM();
                case 7: return AppResources.Strings.Cm();
                case 8: return AppResources.Strings.CN();
                case 9: return AppResources.Strings.Cn();
                case 10: return AppResources.Strings.CO();
                case 11: return AppResources.Strings.Co();
                case 12: return AppResources.Strings.CP();
                case 13: return AppResources.Strings.Cp();
                case 14: return AppResources.Strings.CQ();
                case 15: return AppResources.Strings.Cq();
                case 16: return AppResources.Strings.CR();
                case 17: return AppResources.Strings.Cr();
                case 18: return AppResources.Strings.CS();
                case 19: return AppResources.Strings.Cs();
                case 20: return AppResources.Strings.CT();
                default: return AppResources.Strings.Ct();
            }
        }

        public static IntPtr GetWindowLong(IntPtr hWnd, int nIndex)
        {
            return GetWindowLongPtr(hWnd, nIndex);
        }

        public static string GetMessage(int code)
        {
            switch (code)
            {
                case 0: return AppResources.Strings.CU();
                case 1: return AppResources.Strings.Cu();
                case 2: return AppResources.Strings.CV();
                case 3: return AppResources.Strings.Cv();
                case 4: return AppResources.Strings.CW();
                case 5: return AppResources.Strings.Cw();
                case 6: return AppResources.Strings.CX();
                case 7: return AppResources.Strings.Cx();
                case 8: return AppResources.Strings.CY();
                case 9: return AppResources.Strings.Cy();
                case 10: return AppResources.Strings.CZ();
                case 11: return AppResources.Strings.Cz();
                case 12: return AppResources.Strings.cA();
                case 13: return AppResources.Strings.ca();
                case 14: return AppResources.Strings.cB();
                case 15: return AppResources.Strings.cb();
                case 16: return AppResources.Strings.cC();
                case 17: return AppResources.Strings.cc();
                case 18: return AppResources.Strings.cD();
                case 19: return AppResources.Strings.cd();
                case 20: return AppResources.Strings.cE();
                case 21: return AppResources.Strings.ce();
                case 22: return AppResources.Strings.cF();
                case 23: return AppResources.Strings.cf();
                case 24: return AppResources.Strings.cG();
                case 25: return AppResources.Strings.cg();
                case 26: return AppResources.Strings.cH();
                case 27: return AppResources.Strings.ch();
                case 28: return AppResources.Strings.cI();
                case 29: return AppResources.Strings.ci();
                case 30: return AppResources.Strings.cJ();
                case 31: return AppResources.Strings.cj();
                case 32: return AppResources.Strings.cK();
                case 33: return AppResources.Strings.ck();
                case 34: return AppResources.Strings.cL();
                case 35: return AppResources.Strings.cl();
                case 36: return AppResources.Strings.cM();
                case 37: return AppResources.Strings.cm();
                case 38: return AppResources.Strings.cN();
                case 39: return AppResources.Strings.cn();
                case 40: return AppResources.Strings.cO();
                case 42: return AppResources.Strings.co();
                case 43: return AppResources.Strings.cP();
                case 44: return AppResources.Strings.cp();
                case 45: return AppResources.Strings.cQ();
                case 46: return AppResources.Strings.cq();
                case 47: return AppResources.Strings.cR();
                case 48: return AppResources.Strings.cr();
                case 49: return AppResources.Strings.cS();
                case 50: return AppResources.Strings.cs();
                case 51: return AppResources.Strings.cT();
                case 52: return AppResources.Strings.ct();
                case 53: return AppResources.Strings.cU();
                case 54: return AppResources.Strings.cu();
                case 55: return AppResources.Strings.cV();
                case 56: return AppResources.Strings.cv();
                case 57: return AppResources.Strings.cW();
                case 59: return AppResources.Strings.cw();
                case 60: return AppResources.Strings.cX();
                case 61: return AppResources.Strings.cx();
                case 62: return AppResources.Strings.cY();
                case 63: return AppResources.Strings.cy();
                case 64: return AppResources.Strings.cZ();
                case 65: return AppResources.Strings.cz();
                case 66: return AppResources.Strings.DA();
                case 67: return AppResources.Strings.Da();
                case 68: return AppResources.Strings.DB();
                case 69: return AppResources.Strings.Db();
                case 70: return AppResources.Strings.DC();
                case 71: return AppResources.Strings.Dc();
                case 72: return AppResources.Strings.DD();
                case 73: return AppResources.Strings.Dd();
                case 74: return AppResources.Strings.DE();
                case 75: return AppResources.Strings.De();
                case 76: return AppResources.Strings.DF();
                case 77: return AppResources.Strings.Df();
                case 78: return AppResources.Strings.DG();
                case 79: return AppResources.Strings.Dg();
                case 80: return AppResources.Strings.DH();
                case 81: return AppResources.Strings.Dh();
                case 82: return AppResources.Strings.DI();
                case 83: return AppResources.Strings.Di();
                case 84: return AppResources.Strings.DJ();
                case 85: return AppResources.Strings.Dj();
                case 86: return AppResources.Strings.DK();
                case 87: return AppResources.Strings.Dk();
                case 88: return AppResources.Strings.DL();
                case 89: return AppResources.Strings.Dl();
                case 90: return AppResources.Strings.DM();
                case 91: return AppResources.Strings.Dm();
                case 92: return AppResources.Strings.DN();
                case 93: return AppResources.Strings.Dn();
                case 94: return AppResources.Strings.DO();
                case 95: return AppResources.Strings.Do();
                case 96: return AppResources.Strings.DP();
                case 97: return AppResources.Strings.Dp();
                case 98: return AppResources.Strings.DQ();
                case 99: return AppResources.Strings.Dq();
                case 100: return AppResources.Strings.DR();
                case 101: return AppResources.Strings.Dr();
                case 102: return AppResources.Strings.DS();
                case 103: return AppResources.Strings.Ds();
                case 104: return AppResources.Strings.DT();
                case 105: return AppResources.Strings.Dt();
                case 106: return AppResources.Strings.DU();
                case 107: return AppResources.Strings.Du();
                case 108: return AppResources.Strings.DV();
                case 109: return AppResources.Strings.Dv();
                case 110: return AppResources.Strings.DW();
                case 111: return AppResources.Strings.Dw();
                case 112: return AppResources.Strings.DX();
                case 113: return AppResources.Strings.Dx();
                case 114: return AppResources.Strings.DY();
                case 115: return AppResources.Strings.Dy();
                case 116: return AppResources.Strings.DZ();
                case 117: return AppResources.Strings.Dz();
                case 118: return AppResources.Strings.dA();
                case 119: return AppResources.Strings.da();
                case 120: return AppResources.Strings.dB();
                case 121: return AppResources.Strings.db();
                case 122: return AppResources.Strings.dC();
                case 123: return AppResources.Strings.dc();
                case 124: return AppResources.Strings.dD();
                case 125: return AppResources.Strings.dd();
                case 126: return AppResources.Strings.dE();
                case 127: return AppResources.Strings.de();
                case 128: return AppResources.Strings.dF();
                case 129: return AppResources.Strings.df();
                case 130: return AppResources.Strings.dG();
                case 131: return AppResources.Strings.dg();
                default: return AppResources.Strings.dH();
            }
        }
        #region  User32.dll

        public struct BitmapObject
        {
            public Int32 Type;
            public Int32 Width;
            public Int32 Height;
            public Int32 WidthBytes;

            public UInt16 Planes;
            public UInt16 BitsPerPixel;
            public IntPtr Bits;
        }

        public struct IconInfo
        {
            public bool IsIcon;
            public Int32 HotspotX;
            public Int32 HotspotY;
            public IntPtr MaskBitmap;
            public IntPtr ColorBitmap;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct NativeHandles
        {
            private IntPtr buffer;
            private IntPtr dst;
            public Int64 Count;
            public IntPtr Owner;
        };

        public struct BitmapInfoHeader
        {
            public UInt32 Size;
            public Int32 Width;
            public Int32 Height;
            public UInt16 Planes;
            public UInt16 BitCount;
            public UInt32 Compression;
            public UInt32 ImageSize;
            public Int32 XPelsPerMeter;
            public Int32 YPelsPerMeter;
            public UInt32 ColorsUsed;
            public UInt32 ColorsImportant;
        }

        public struct BitmapInfo
        {
            public BitmapInfoHeader Header;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public UInt32[] Palette;
        }
        #endregion
    }
}
