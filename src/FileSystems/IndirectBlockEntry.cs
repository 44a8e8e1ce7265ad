/*
 * Adds a list of block numbers to FileEntry. Its metadata report writes the base fields first,
 * then all the numbers joined into one line with the Strings.K() separator.
 */
using System.Collections.Generic;
using Imaging;
using App.Core;
using AppResources;

namespace FileSystems
{
    public class IndirectBlockEntry : FileEntry
    {
        public List<long> BlockPointers = new List<long>();

        public override void WriteMetadata(InfoReport report)
        {
            base.WriteMetadata(report);
            report.AddItem(Strings.Wp(), string.Join(Strings.K(), BlockPointers));
        }
    }
}
