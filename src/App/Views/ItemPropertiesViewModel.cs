/*
 * Wraps one partition node and turns its fields into an icon and display strings for a browser
 * row. Every getter reads the node afresh through Item(), so nothing is cached, and a change to
 * the node shows on the next read. The checks follow one fixed order: LeftChild first, then
 * RightChild, then Label or EndLba, and a placeholder string when none of them applies. When both
 * children are set, LeftChild always wins. Text values come from ToString on the fields of
 * whichever child was chosen.
 */
using Avalonia.Media.Imaging;
using FileSystems;

namespace App.Views
{
    public class ItemPropertiesViewModel
    {
        public ItemPropertiesViewModel(PartitionTableBase.PartitionNode node)
        {
            this.node = node;
        }

        public Bitmap Icon
        {
            get
            {
                // Order matters here: a node with both LeftChild and RightChild set gets the
                // LeftChild icon, and the Label/EndLba icon is reached only when neither child
                // exists.
                if (this.Item().LeftChild != null)
                {
                    return FileSystemAnalyzer.App.LoadBitmap(AppResources.Strings.iY());
                }
                if (this.Item().RightChild != null)
                {
                    return FileSystemAnalyzer.App.LoadBitmap(AppResources.Strings.ix());
                }
                // Either a Label or a nonzero EndLba selects the third icon; a node with no Label
                // and an EndLba of 0 falls through to the last icon.
                if (this.Item().Label != null || this.Item().EndLba > 0U)
                {
                    return FileSystemAnalyzer.App.LoadBitmap(AppResources.Strings.iX());
                }
                return FileSystemAnalyzer.App.LoadBitmap(AppResources.Strings.iw());
            }
        }

        public PartitionTableBase.PartitionNode Item()
        {
            return this.node;
        }

        // The names that BrowserView.xaml binds its columns to, in column order. CnidText shows
        // the child node of an index record too, and ParentIdText the parent ID from the key.
        public string Name => DisplayName();
        public string Size => SizeText();
        public string Cnid => CnidText();
        public string ParentId => ParentIdText();
        public string Created => CreatedText();
        public string Modified => ModifiedText();
        public string Accessed => AccessedText();

        public string DisplayName()
        {
            // An empty Title falls back to the Label text, and after that to a fixed string
            // resource.
            if (this.Item().Title.Length > 0)
            {
                return this.Item().Title;
            }
            if (this.Item().Label != null)
            {
                return this.Item().Label.Text;
            }
            return AppResources.Strings.JH();
        }

        public string SizeText()
        {
            // Only a file (LeftChild) has a size; a folder (RightChild) shows the placeholder.
            if (this.Item().LeftChild != null)
            {
                return this.Item().LeftChild.fileSize.ToString();
            }
            return AppResources.Strings.l();
        }

        public string CnidText()
        {
            if (this.Item().LeftChild != null)
            {
                return this.Item().LeftChild.StartOffset.ToString();
            }
            if (this.Item().RightChild != null)
            {
                return this.Item().RightChild.StartOffset.ToString();
            }
            // A node with no child but a nonzero EndLba shows a prefix string followed by the
            // number, so an EndLba of 2048 gives the prefix then "2048"; an EndLba of zero gives
            // the placeholder.
            if (this.Item().EndLba > 0U)
            {
                return AppResources.Strings.Jh() + this.Item().EndLba;
            }
            return AppResources.Strings.l();
        }

        /// <summary>
        /// The parent ID is the node's StartLba value.
        /// </summary>
        public string ParentIdText()
        {
            // Unlike the other text methods, this one has no placeholder case, so a StartLba of
            // zero is shown as "0".
            return this.Item().StartLba.ToString();
        }

        public string CreatedText()
        {
            // CreatedText, ModifiedText and AccessedText share one pattern: the LeftChild's time
            // if present, else the RightChild's, else the placeholder string.
            if (this.Item().LeftChild != null)
            {
                return this.Item().LeftChild.creationTime.ToString();
            }
            if (this.Item().RightChild != null)
            {
                return this.Item().RightChild.creationTime.ToString();
            }
            return AppResources.Strings.l();
        }

        public string ModifiedText()
        {
            if (this.Item().LeftChild != null)
            {
                return this.Item().LeftChild.lastModifiedTime.ToString();
            }
            if (this.Item().RightChild != null)
            {
                return this.Item().RightChild.lastModifiedTime.ToString();
            }
            return AppResources.Strings.l();
        }

        public string AccessedText()
        {
            if (this.Item().LeftChild != null)
            {
                return this.Item().LeftChild.lastAccessTime.ToString();
            }
            if (this.Item().RightChild != null)
            {
                return this.Item().RightChild.lastAccessTime.ToString();
            }
            return AppResources.Strings.l();
        }

        /// <summary>
        /// Set once by the constructor and returned unchanged by Item(); every getter reads the
        /// node through it.
        /// </summary>
        private readonly PartitionTableBase.PartitionNode node;
    }
}
