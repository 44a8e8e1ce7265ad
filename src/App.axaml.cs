using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Imaging;

namespace FileSystemAnalyzer
{
    public partial class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new global::App.Views.MainWindow2();
            }
            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>Loads an image asset through the program's asset cache.</summary>
        public static Bitmap LoadBitmap(string path) => AssetImageCache.Load(path);
    }
}
