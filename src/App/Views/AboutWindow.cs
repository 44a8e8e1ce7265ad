using App.Models;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace App.Views
{
    /// <summary>Help > About: the program's name and version from AppInfoViewModel.</summary>
    public class AboutWindow : Window
    {
        public AboutWindow()
        {
            DataContext = new AppInfoViewModel();
            Title = "About";
            Width = 320;
            Height = 160;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            TextBlock name = new TextBlock { FontSize = 18, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center };
            name.Bind(TextBlock.TextProperty, new Binding(nameof(AppInfoViewModel.AppName)));
            TextBlock version = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
            version.Bind(TextBlock.TextProperty, new Binding(nameof(AppInfoViewModel.VersionText)));
            Button ok = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Center, MinWidth = 80 };
            ok.Click += (sender, e) => Close();
            Content = new StackPanel
            {
                Spacing = 12,
                Margin = new Avalonia.Thickness(20),
                VerticalAlignment = VerticalAlignment.Center,
                Children = { name, version, ok }
            };
        }
    }
}
