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
            TestApp.LoadLocale();
            Assert.Contains(AppResources.Strings.DefaultLanguage, Localization.AvailableCultures);
            Assert.Equal("SomeKey", Localization.Translate("SomeKey"));
        }
    }
}
