/*
 * Represents one entry of a partition table as a row, holding only the entry index and the table
 * and fetching the partition info on first use. TypeLabel and SizeText both go through
 * GetPartitionInfo, which keeps a successful lookup in a field. If the lookup throws, the
 * exception is swallowed and the field stays null, so both methods show a fallback string. Because
 * a null result is not kept, each later call retries the lookup.
 */
using FileSystems;

namespace App.Views
{
    public class ItemRowModel
    {
        public ItemRowModel(int entryIndex, PartitionTableBase partitionTable)
        {
            this.entryIndex = entryIndex;
            this.partitionTable = partitionTable;
        }

        private PartitionTableBase.PartitionInfoBase GetPartitionInfo()
        {
            if (this.partitionInfo == null)
            {
                try
                {
                    // Any exception from GetPartition is discarded here, and the caller then
                    // receives null.
                    this.partitionInfo = this.partitionTable.GetPartition(this.entryIndex);
                }
                catch
                {
                }
            }
            return this.partitionInfo;
        }

        public int EntryIndex()
        {
            return this.entryIndex;
        }

        // The names that BrowserView.xaml binds its columns to.
        public string Index => IndexText();
        public string Type => TypeLabel();
        public string RecordCount => SizeText();

        public string IndexText()
        {
            return this.entryIndex.ToString();
        }

        public string TypeLabel()
        {
            PartitionTableBase.PartitionInfoBase info = this.GetPartitionInfo();
            string label;
            if (info == null)
            {
                label = AppResources.Strings.bI();
            }
            else
            {
                // Kinds other than the four listed cases get their own default label, distinct
                // from the label used when no info object could be fetched.
                switch (info.GetKind())
                {
                    case PartitionTableBase.PartitionKind.Primary:
                        label = AppResources.Strings.Je();
                        break;
                    case PartitionTableBase.PartitionKind.None:
                        label = AppResources.Strings.JF();
                        break;
                    case PartitionTableBase.PartitionKind.Unknown:
                        label = AppResources.Strings.Jf();
                        break;
                    case PartitionTableBase.PartitionKind.Extended:
                        label = AppResources.Strings.JG();
                        break;
                    default:
                        label = AppResources.Strings.Jg();
                        break;
                }
            }

            return label;
        }

        public string SizeText()
        {
            PartitionTableBase.PartitionInfoBase info = this.GetPartitionInfo();
            string label;
            if (info == null)
            {
                label = AppResources.Strings.bI();
            }
            else
            {
                // The value shown is the number of extents, not a byte size, so a partition with
                // three extents shows "3"; RecordCount binds to this method.
                label = info.Extents.Length.ToString();
            }
            return label;
        }

        private readonly int entryIndex;

        private readonly PartitionTableBase partitionTable;

        /// <summary>
        /// Null until a lookup succeeds, and written only by GetPartitionInfo.
        /// </summary>
        private PartitionTableBase.PartitionInfoBase partitionInfo;
    }
}
