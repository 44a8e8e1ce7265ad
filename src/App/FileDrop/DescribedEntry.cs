/*
 * Ties a FileEntry to an EntryBase owned by a PartitionScanner, and reports the wrapped entry's
 * metadata followed by a link-target line when one is set.
 */
using Imaging;
using App.Core;
using Archive;
using AppResources;

namespace App.FileDrop
{
    public class DescribedEntry : EntryBase
    {
        public string LinkTarget;

        private FileEntry entry;

        public DescribedEntry(PartitionScanner scanner, FileEntry fileEntry)
            : base(scanner)
        {
            entry = fileEntry;
        }

        public FileEntry GetEntry()
        {
            return entry;
        }

        public virtual void WriteMetadata(InfoReport report)
        {
            // A null entry adds nothing to the report. LinkTarget is reported only when it is
            // non-null and non-empty.
            GetEntry()?.WriteMetadata(report);
            if (LinkTarget != null && LinkTarget.Length > 0)
            {
                report.AddItem(Strings.acB(), LinkTarget);
            }
        }
    }
}
