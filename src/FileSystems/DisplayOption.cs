/*
 * Display option with a fixed label whose Enabled state is the global ScanSettings.AllowOverwrite
 * flag, so every instance shows and changes one shared value; setting it raises a property change
 * notification.
 */
using App.Core;
using App.Dialogs;

namespace FileSystems
{
    public class DisplayOption : ViewModelBase
    {
        private readonly string label;

        public DisplayOption(string label)
        {
            this.label = label;
        }
        public string Label => label;
        public bool Enabled { get => GetEnabled(); set => SetEnabled(value); }

        public string GetLabel()
        {
            return label;
        }

        public bool GetEnabled()
        {
            return ScanSettings.AllowOverwrite;
        }

        public void SetEnabled(bool value)
        {
            ScanSettings.AllowOverwrite = value;
            OnPropertyChanged(AppResources.Strings.ZU());
        }
    }
}
