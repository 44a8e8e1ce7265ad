using System;
using System.Text;
using App.Core;
using Avalonia.Platform;
using Avalonia;
using Avalonia.Headless;
using FileSystemAnalyzer.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FileSystemAnalyzer.Tests
{
    /// <summary>The program's Application class on the headless platform, started as Program.Main starts it.</summary>
    public static class TestApp
    {
        /// <summary>As Program.Main does, before anything touches CoreHelpers.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterEncodings()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>The locale asset loaded as MainWindow2's constructor loads it.</summary>
        public static void LoadLocale()
        {
            Localization.ResourceProvider = delegate
            {
                using (System.IO.Stream stream = AssetLoader.Open(new Uri(AppResources.Strings.zs())))
                {
                    byte[] data = new byte[stream.Length];
                    stream.ReadExactly(data, 0, data.Length);
                    return data;
                }
            };
            Localization.Load();
        }

        public static AppBuilder BuildAvaloniaApp()
        {
            return AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
        }
    }
}
