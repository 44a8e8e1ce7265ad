/*
 * A dialog window that shows a message, takes typed text and closes with the result of the button
 * that was clicked; callers read the text afterwards through GetInputText.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using App.Models;
using App.Views;

namespace App.Dialogs;

public partial class InputDialog : Window
{
    private readonly LabelledNote note;

    public string GetInputText()
    {
        return note.GetNote();
    }

    public InputDialog() : this(string.Empty, string.Empty)
    {
    }

    public InputDialog(string message, string title)
    {
        InitializeComponent();
        Title = title;
        note = new(message);
        // Binding the note as the data context lets the view edit the same object that
        // GetInputText reads.
        DataContext = note;
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        inputBox.Focus();

        var handle = TryGetPlatformHandle()?.Handle;
        WindowStyler.RemoveMinMaxButtons(handle);
    }

    private void OnOkClick(object? sender, RoutedEventArgs e)
    {
        // Each button handler closes the window with its own result value for the caller.
        Close(PromptWindow.DialogResult.Ok);
    }

    private void OnYesClick(object? sender, RoutedEventArgs e)
    {
        Close(PromptWindow.DialogResult.Yes);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(PromptWindow.DialogResult.Cancel);
    }
}
