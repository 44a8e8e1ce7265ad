/*
 * Builds a message prompt. The constructor picks an icon template from the window's resources by
 * kind and puts it, with the message and button set, into the data context. After loading, the
 * native handle goes to a styling helper, and the button handlers close the window with a result.
 */
using Avalonia.Controls;
using Avalonia;
using Avalonia.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using App.Views;
using FileSystems;

namespace App.Dialogs;

public partial class PromptWindow : Window
{
    public enum IconKind { Info, Warning, Error, Success }
    public enum ButtonSet { Ok, OkCancel }
    public enum DialogResult { Cancel, Ok, Yes, No, Retry }

    /// <summary>
    /// Uses empty text, the Info icon and a single Ok button.
    /// </summary>
    public PromptWindow() : this(string.Empty, string.Empty, IconKind.Info, ButtonSet.Ok)
    {
    }

    public PromptWindow(string msg, string title, IconKind icon, ButtonSet buttons)
    {
        // Must run before Resources is read, since the icon templates come from the loaded markup.
        InitializeComponent();
        Title = title;

        ControlTemplate iconTemplate;
        switch (icon)
        {
            case IconKind.Warning:
                iconTemplate = Resources["WarningIcon"] as ControlTemplate;
                break;
            case IconKind.Error:
                iconTemplate = Resources["ErrorIcon"] as ControlTemplate;
                break;
            case IconKind.Success:
                iconTemplate = Resources["SuccessIcon"] as ControlTemplate;
                break;
            // Covers Info and any value outside the enum.
            default:
                iconTemplate = Resources["InfoIcon"] as ControlTemplate;
                break;
        }

        DataContext = new TemplateChoice(msg, iconTemplate, buttons);
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Passes null when no platform handle is available.
        WindowStyler.RemoveMinMaxButtons(TryGetPlatformHandle()?.Handle);
    }
    
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        
    }

    /// <summary>
    /// The value given to Close becomes the result that ShowDialog returns to its caller.
    /// </summary>
    private void OK(object? s, RoutedEventArgs e) => Close(DialogResult.Ok);
    private void Cancel(object? s, RoutedEventArgs e) => Close(DialogResult.Cancel);
}
