/*
 * Holds the state for a file-system scan window and for several small dialogs, and defines a
 * confirmation window. ScanViewModel shares one results collection through a getter and through
 * ViewerProperties, and it stores FitImageToWindow in its isScanning flag. TemplateChoice,
 * LabelledNote and ToggleNote keep the text given to their constructors, and their notes start as
 * "Unknown error". ConfirmDialog binds a DisplayOption built from its message and closes with the
 * DialogChoice that matches the button clicked. Change notification comes from ViewModelBase,
 * which derives from ObservableObject.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using ObriRa.Collections;
using App.Core;
using App.Dialogs;
using App.Views;
using FileSystems;
using Imaging;

namespace FileSystems
{
    public class ScanViewModel : ViewModelBase
    {
        /// <summary>
        /// Returns the same instance that ViewerProperties exposes, so items added through either
        /// one are seen by both.
        /// </summary>
        public SemiObservableCollection<InfoReport.ReportItem> GetResults()
        {
            return results;
        }

        public bool GetHasResults()
        {
            return hasResults;
        }

        public SemiObservableCollection<InfoReport.ReportItem> ViewerProperties => results;

        /// <summary>The preview fits the image to the window; off, it shows it at actual size.</summary>
        public bool FitImageToWindow { get => isScanning; set => SetIsScanning(value); }

        public bool GetIsScanning()
        {
            return isScanning;
        }

        /// <summary>
        /// Only the name ShowSlowScanDrives is announced, so a binding that listens under another
        /// name is not told of this change.
        /// </summary>
        public void SetIsScanning(bool value)
        {
            isScanning = value;
            base.OnPropertyChanged("ShowSlowScanDrives");
        }

        public Bitmap Logo
        {
            get
            {
                // The avares URI resolves against the application's embedded assets, and Load runs
                // on every get.
                return AssetImageCache.Load("avares://FileSystemAnalyzer/Assets/icon.ico");
            }
        }
        private readonly SemiObservableCollection<InfoReport.ReportItem> results = new SemiObservableCollection<InfoReport.ReportItem>();
        /// <summary>
        /// Both flags start true, so a new instance reports results and scanning before anything
        /// sets them.
        /// </summary>
        private bool hasResults = true;
        private bool isScanning = true;
    }

    public class TemplateChoice : ViewModelBase
    {
        private string title;
        private ControlTemplate template;
        private PromptWindow.ButtonSet buttons;

        public TemplateChoice(string title, ControlTemplate template, PromptWindow.ButtonSet buttons)
        {
            this.title = title;
            this.template = template;
            this.buttons = buttons;
        }

        public ControlTemplate Icon => template;
        public string Message => title;
        /// <summary>
        /// True only when buttons is OkCancel, so every other ButtonSet hides the cancel button.
        /// </summary>
        public bool CancelButtonVisible => IsAccepted();

        public string GetTitle()
        {
            return title;
        }

        public ControlTemplate GetTemplate()
        {
            return template;
        }

        public bool IsAccepted()
        {
            return buttons == PromptWindow.ButtonSet.OkCancel;
        }
    }
}

namespace App.Models
{
    public class LabelledNote : ViewModelBase
    {
        private string label;
        private string note;

        public LabelledNote(string label)
        {
            this.label = label;
            // The note keeps this default until SetNote or ReplyText replaces it.
            note = "Unknown error";
        }

        public string Message => label;
        public string ReplyText { get => note; set => note = value; }

        public string GetLabel()
        {
            return label;
        }

        public string GetNote()
        {
            return note;
        }

        public void SetNote(string value)
        {
            note = value;
        }
    }

    public class ToggleNote : ViewModelBase
    {
        private string name;
        private bool enabled;
        private string note;

        public ToggleNote(string name, bool enabled = true)
        {
            this.name = name;
            this.enabled = enabled;
            note = "Unknown error";
        }

        public string SizeWarningMessage => name;
        /// <summary>
        /// These setters write the fields directly and raise no notification. Only SetNote and
        /// SetEnabled announce changes.
        /// </summary>
        public string FileSizeText { get => note; set => note = value; }
        public bool AskAgain { get => enabled; set => enabled = value; }

        public string GetName()
        {
            return name;
        }

        public string GetNote()
        {
            return note;
        }

        public void SetNote(string value)
        {
            note = value;
            base.OnPropertyChanged("Condition");
        }

        public bool IsEnabled()
        {
            return enabled;
        }

        public void SetEnabled(bool value)
        {
            enabled = value;
            base.OnPropertyChanged("DisplayNeverShowMeAgainPrompt");
        }
    }

    public class PlaceholderItem : ViewModelBase
    {
        public PlaceholderItem()
        {
        }
    }
}

namespace App.Dialogs
{
    /// <summary>
    /// Gives every view model here OnPropertyChanged through CommunityToolkit's ObservableObject.
    /// </summary>
    public class ViewModelBase : ObservableObject
    {
        public ViewModelBase()
        {
        }
    }

    public partial class ConfirmDialog : Window
    {
        private DisplayOption option;

        public ConfirmDialog(string message, string title)
        {
            // The XAML is loaded first, so Title and DataContext are applied to the finished
            // controls.
            InitializeComponent(true);
            Title = title;
            option = new DisplayOption(message);
            DataContext = option;
        }

        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
            // When TryGetPlatformHandle returns null, the null-conditional yields a null handle,
            // and that null is passed on as it is.
            var handle = TryGetPlatformHandle()?.Handle;
            WindowStyler.RemoveMinMaxButtons(handle);
        }

        protected override void OnClosing(WindowClosingEventArgs e)
        {
        }

        /// <summary>
        /// Close with a value ends an awaiting ShowDialog call and gives it this choice as the
        /// result.
        /// </summary>
        private void AcceptButtonClicked(object? sender, RoutedEventArgs e)
        {
            Close(DialogChoice.Accept);
        }

        private void DeclineButtonClicked(object? sender, RoutedEventArgs e)
        {
            Close(DialogChoice.Decline);
        }

        private void CancelButtonClicked(object? sender, RoutedEventArgs e)
        {
            Close(DialogChoice.Cancel);
        }

        /// <summary>
        /// These are the results handed to the caller that awaited the dialog, one for each button.
        /// </summary>
        public enum DialogChoice
        {
            Accept,
            Decline,
            Cancel
        }
    }
}
