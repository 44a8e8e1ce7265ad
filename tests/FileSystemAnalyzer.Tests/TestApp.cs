using System.Text;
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

        public static AppBuilder BuildAvaloniaApp()
        {
            return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
        }
    }
}
