/*
 * Carries one opened image's size, chunk layout, access text, identifier, group and checksum as
 * plain public fields.
 */
namespace App.Core;

/// <summary>
/// Information about an opened image
/// </summary>
public sealed class FileInfoRecord
{
    public long Size;
    public long ChunkCount;
    public int ChunkSize;
    public bool IsSparse;
    public bool IsEncrypted;
    public string Identifier = AppResources.Strings.l();
    /// <summary>
    /// Caption and DeviceName both read Identifier, so setting Caption changes all three.
    /// </summary>
    public string Caption { get => Identifier; set => Identifier = value; }
    public string DeviceName => Identifier;
    public string Access = AppResources.Strings.l();
    public string Group = AppResources.Strings.l();
    public string Checksum = AppResources.Strings.l();
}
