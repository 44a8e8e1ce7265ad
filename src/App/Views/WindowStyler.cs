using System;
using App.Core;

namespace App.Views
{
    /// <summary>Window style changes that only Windows offers.</summary>
    public static class WindowStyler
    {
        private const int GWL_STYLE = -16;
        private const long WS_MAXIMIZEBOX = 0x10000;
        private const long WS_MINIMIZEBOX = 0x20000;

        /// <summary>Takes the minimise and maximise buttons off a dialog's title bar; nothing elsewhere.</summary>
        public static void RemoveMinMaxButtons(IntPtr? handle)
        {
            if (!OperatingSystem.IsWindows() || handle == null)
            {
                return;
            }
            long style = (long)NativeMethods.GetWindowLong(handle.Value, GWL_STYLE);
            NativeMethods.SetWindowLongPtr(handle.Value, GWL_STYLE, (IntPtr)(style & ~(WS_MAXIMIZEBOX | WS_MINIMIZEBOX)));
        }
    }
}
