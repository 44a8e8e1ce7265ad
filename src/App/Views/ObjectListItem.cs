/*
 * Wraps one object number of a ZFS volume as a row for a list view. It fetches the dnode, and a
 * file node when the dnode's bonus type allows one, only when a property first asks for it, and
 * keeps each result in a field. Name shows the dnode type, Summary the generation, Description the
 * modified time, and Icon a bitmap chosen by link or container status. Any missing record falls
 * back to placeholder text or a placeholder icon.
 */
using App.FileDrop;
using Avalonia.Media.Imaging;
using ObriRa.FileSystem.Zfs;
using FileSystems;
using Imaging;

namespace App.Views
{
    public class ObjectListItem
    {
        private readonly int _id;
        private readonly ZfsVolume _volume;
        /// <summary>
        /// Filled on the first successful fetch; it stays null if the fetch throws, so the fetch is
        /// tried again on the next access.
        /// </summary>
        private DnodeRecord _dnode;
        /// <summary>
        /// Stays null for objects whose bonus type carries no file attributes, and also when
        /// building the node throws.
        /// </summary>
        private ZfsNode _file;

        public ObjectListItem(int id, ZfsVolume volume)
        {
            this._id = id;
            this._volume = volume;
        }

        public int Id => this._id;

        private DnodeRecord GetDnode()
        {
            if (this._dnode == null)
            {
                // Any exception from the fetch is swallowed and the field stays null, so callers
                // show the placeholder instead of an error.
                try { this._dnode = this._volume.FetchDnode(this._id); }
                catch { }
            }
            return this._dnode;
        }

        private ZfsNode GetFileRecord()
        {
            if (this._file == null)
            {
                DnodeRecord d = this.GetDnode();
                if (d != null)
                {
                    // Only these two bonus types lead to a file node; any other object shows the
                    // no-file text and icon.
                    if (d.BonusType == ObjectType.DMU_OT_ZNODE || d.BonusType == ObjectType.SystemAttributes)
                    {
                        try { this._file = new ZfsNode(this._volume, d, 0L); }
                        catch { }
                    }
                }
            }
            return this._file;
        }

        public string Name
        {
            get
            {
                DnodeRecord d = this.GetDnode();
                return d == null ?
                    AppResources.Strings.NoObjectText() : d.DnodeType.ToString();
            }
        }

        public string Summary
        {
            get
            {
                ZfsNode frz = this.GetFileRecord();
                return frz == null ?
                    AppResources.Strings.NoFileText() : frz.Generation.ToString();
            }
        }

        public string Description
        {
            get
            {
                ZfsNode frz = this.GetFileRecord();
                return frz == null ?
                    AppResources.Strings.NoFileText() : frz.ModifiedTime.ToString();
            }
        }

        public Bitmap Icon
        {
            get
            {
                ZfsNode frz = this.GetFileRecord();
                if (frz == null) return FileSystemAnalyzer.App.LoadBitmap(AppResources.Strings.NoFileIcon());
                // Link is tested before container, so an object that reports both gets the link
                // icon.
                if (this._volume.IsLink(frz)) return FileSystemAnalyzer.App.LoadBitmap(AppResources.Strings.PreviewIcon());
                if (this._volume.IsContainer(frz)) return FileSystemAnalyzer.App.LoadBitmap(AppResources.Strings.RecoverableIcon());
                return FileSystemAnalyzer.App.LoadBitmap(AppResources.Strings.OtherIcon());
            }
        }
    }
}
