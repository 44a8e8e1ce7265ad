using System;
using System.Text;
using App.Core;
using Avalonia;

namespace FileSystemAnalyzer
{
    internal static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // CoreHelpers.Windows1252Encoding needs code page 1252 before anything touches CoreHelpers.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            if (args.Length > 0)
            {
                // A device or image path to list ahead of the probed drives.
                ScanSettings.CurrentLabel = args[0];
            }
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
    }
}
