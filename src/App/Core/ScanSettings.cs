namespace App.Core
{
    /// <summary>The program's global options, set from the first screen and the dialogs.</summary>
    public static class ScanSettings
    {
        /// <summary>The program's name: window and dialog titles, and the root of its assets.</summary>
        public static string DefaultLabel { get; } = "FileSystemAnalyzer";

        /// <summary>A device or image path to open before the probed ones; none by default.</summary>
        public static string CurrentLabel { get; set; }

        public static long MaxFileSize { get; set; } = 50000000L;
        public static bool AllowOverwrite { get; set; }
        public static bool DeepScan { get; set; }
        public static bool ExpandSubvolumes { get; set; }
        public static bool UseCache { get; set; }
    }
}
