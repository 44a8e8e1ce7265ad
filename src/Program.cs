using System;
using System.Text;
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
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
    }
}
