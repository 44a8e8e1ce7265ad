using System;
using App.Core;
using Avalonia.Headless.XUnit;
using Avalonia.Platform;
using Xunit;

namespace FileSystemAnalyzer.Tests
{
    public class StartTests
    {
        [AvaloniaFact]
        public void LocaleAssetRegistersTheDefaultCultureAndKeysTranslateToThemselves()
        {
            // As MainWindow2's constructor sets it.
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
            Assert.Contains(AppResources.Strings.DefaultLanguage, Localization.AvailableCultures);
            Assert.Equal("SomeKey", Localization.Translate("SomeKey"));
        }
    }
}
