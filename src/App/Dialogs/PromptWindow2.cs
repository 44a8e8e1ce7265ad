/*
 * Shows a message with an input box for the scan size limit. The box starts with the current
 * ScanSettings.MaxFileSize, and OK parses it back into that setting. Both buttons close the window
 * with a PromptWindow.DialogResult.
 */
using App.Core;
using App.Models;
using App.Views;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;

namespace App.Dialogs;

public partial class PromptWindow2 : Window
{
	public readonly ToggleNote ViewModel;

	public PromptWindow2() : this(string.Empty, string.Empty)
	{
	}

	public PromptWindow2(string message, string title)
	{
		InitializeComponent(true);
		Title = title;
		ViewModel = new ToggleNote(message, true);
		DataContext = ViewModel;
		// The input starts with the current limit, so pressing OK without editing keeps it.
		ViewModel.SetNote(ScanSettings.MaxFileSize.ToString());
	}

	protected override void OnLoaded(RoutedEventArgs e)
	{
		base.OnLoaded(e);
		_sizeInput.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
		IPlatformHandle handle = TryGetPlatformHandle();
		// Passes null when the platform exposes no handle.
		nint? windowHandle = handle != null ? handle.Handle : null;
		WindowStyler.RemoveMinMaxButtons(windowHandle);
	}

	private void OnOkClick(object sender, RoutedEventArgs e)
	{
		try
		{
			// If parsing throws, the earlier value stays in place.
			ScanSettings.MaxFileSize = CoreHelpers.ParseByteCount(ViewModel.GetNote());
		}
		catch
		{
		}
		// A negative result is replaced by the fixed default 50000000.
		if (ScanSettings.MaxFileSize < 0)
		{
			ScanSettings.MaxFileSize = 50000000L;
		}
		Close(PromptWindow.DialogResult.Ok);
	}

	private void OnCancelClick(object sender, RoutedEventArgs e)
	{
		Close(PromptWindow.DialogResult.Cancel);
	}
}
