namespace Views;

/// <summary>
/// Meta reuses the Imaging category enum rather than a type of its own.
/// </summary>
public class FileRecord : App.FileDrop.DescribedEntry {
    public int Index;
    public Imaging.Category Meta;
}
