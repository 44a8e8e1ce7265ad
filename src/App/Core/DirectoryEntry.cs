namespace App.Core;

/// <summary>
/// A single entry reported by the helper daemon
/// </summary>
public sealed class DirectoryEntry
{
    /// <summary>
    /// GetFileList fills these in wire order: Size, Attributes, IsDirectory, then the three
    /// strings.
    /// </summary>
    public long Size;
    public int Attributes;
    public bool IsDirectory;
    public string Name = AppResources.Strings.l();
    public string Path = AppResources.Strings.l();
    public string Label = AppResources.Strings.l();
}
