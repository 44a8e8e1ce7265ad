/*
 * Presents one NTFS record, identified only by its ID, as a list item: it stores the ID and
 * volume, and loads the record from the volume the first time any display property needs it. Name,
 * size (as formatted kilobytes and as a raw number), creation time and icon all read that cached
 * record.
 */
using App.Core;
using Avalonia.Media.Imaging;
using FileSystems;
using Views;

namespace App.Views
{
    /// <summary>对应一个List的项目</summary>
    public class EntryViewModel
    {
        /// <summary>
        /// Cached record; null until Entry is first read.
        /// </summary>
        private NtfsEntry file;
        private readonly long __ID;
        private readonly NtfsVolume volume;

        /// <summary>构造</summary>
        /// <param name="id">对应的NtfsEntry项的ID</param>
        /// <param name="volume">包含该项的NtfsVolume</param>
        public EntryViewModel(long id ,NtfsVolume volume)
        {
            this.__ID = id;
            this.volume = volume;
        }

        /// <summary>取得对应的NtfsEntry的ID</summary>
        public long Key
        {
            get
            {
                return this.__ID;
            }
        }

        /// <summary>取得对应的NtfsEntry</summary>
        private NtfsEntry Entry
        {
            get
            {
                if (this.file == null)
                {
                    // If this load yields null, the cache stays empty, so the next read tries
                    // again.
                    this.file = this.volume.LoadRecord ( this.__ID , 0 , false );
                }
                return this.file;
            }
        }

        /// <summary>取得目录文件名</summary>
        public string Name
        {
            get
            {
                return this.Entry.FileName;
            }
        }

        /// <summary>获得格式化的值</summary>
        public string FormattedValue
        {
            get
            {
                // The same size appears as raw digits in SecondaryText.
                return CoreHelpers.FormatKilobytes( this.Entry.Size );
            }
        }

        /// <summary>获得次要文本</summary>
        public string SecondaryText
        {
            get
            {
                return this.Entry.Size.ToString();
            }
        }

        /// <summary>获得主要文本</summary>
        public string PrimaryText
        {
            get
            {
                return this.Entry.CreationTime.ToString();
            }
        }

        /// <summary>取得对应图标</summary>
        public Bitmap Icon
        {
            get
            {
                // The link test comes first, so an entry that is both a link and a container gets
                // the go-up icon.
                if ( this.volume.IsLink( this.Entry ) )
                {
                    return FileSystemAnalyzer.App.LoadBitmap( AppResources.Strings.GoUpIcon() );
                }
                if ( this.volume.IsContainer( this.Entry ) )
                {
                    return FileSystemAnalyzer.App.LoadBitmap( AppResources.Strings.FolderIcon() );
                }
                // LoadBitmap is called on every read of Icon; this class keeps no copy of the
                // bitmap.
                return FileSystemAnalyzer.App.LoadBitmap( AppResources.Strings.FileIcon() );
            }
        }

    }
}
