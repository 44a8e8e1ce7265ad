using System.IO;
using App.Core;

namespace FileFormats
{
    public class DeviceStream : DiskVolume
    {
        public DeviceStream(string path, int mode) : base((DriveInfo)null, path, mode)
        {
            SetDeviceName(AppResources.Strings.KQ());
            SetDescription(AppResources.Strings.Kq());
        }
    }
}
