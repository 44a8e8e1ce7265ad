/*
 * Presents one archive-volume entry as a display row: it stores only the entry index and volume,
 * reads the entry header on first use, caches it, and formats header fields with resource strings.
 */
using FileSystems;

namespace App.Views;

public class ScanRow
{
    private readonly int index;
    private readonly ArchiveVolume volume;
    private ArchiveVolume.EntryHeader header;

    public ScanRow(int index, ArchiveVolume volume)
    {
        this.index = index;
        this.volume = volume;
    }

    public int Index => index;

    private ArchiveVolume.EntryHeader Header
    {
        get
        {
            // Lazy read: rows whose text is never requested cause no volume read, and a null
            // result is read again on the next access.
            if (header == null)
            {
                header = volume.ReadEntryHeader(index);
            }
            return header;
        }
    }

    public string ToDisplayString =>
        $"{index}{AppResources.Strings.IndexSeparator()}{index.ToString(AppResources.Strings.NumberFormat())}{AppResources.Strings.IndexSuffix()}";

    public string GetNameText => Header.Kind.ToString();

    public string GetSizeText => AppResources.Strings.ValuePrefix() + Header.Index.ToString(AppResources.Strings.NumberFormat());

    public string GetTotalText => AppResources.Strings.ValuePrefix() + Header.Next.ToString(AppResources.Strings.NumberFormat());

    public string GetCountText => Header.Status.ToString();
}
