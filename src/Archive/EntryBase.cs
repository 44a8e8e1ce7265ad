using System;
using System.Collections.Generic;
using App.Core;
using App.Views;
using Avalonia.Media.Imaging;

namespace Archive
{
    /// <summary>
    /// An entry of a file system: a file or folder that a scanner lists, with its children, its
    /// times, and the scanner that owns it. The tree binds the Display properties.
    /// </summary>
    public class EntryBase : EntryFlags
    {
        public PartitionScanner owner;
        public List<EntryBase> children;
        public string displayName;
        public string fullPath;
        public DateTime creationTime;
        public DateTime lastModifiedTime;
        public DateTime lastAccessTime;

        public string overrideLabel;
        public long RefDiskData;
        public int IndexID;
        public int DepthLevel;

        public EntryBase()
        {
        }

        public EntryBase(PartitionScanner owner)
        {
            this.owner = owner;
        }

        public string Name { get => entryName; set => entryName = value; }
        public DateTime CreationTime { get => creationTime; set => creationTime = value; }
        public DateTime LastModifiedTime { get => lastModifiedTime; set => lastModifiedTime = value; }
        public List<EntryBase> Childs { get => children; set => children = value; }
        public List<EntryBase> Children { get => children; set => children = value; }
        public string FullPath { get => fullPath; set => fullPath = value; }
        public string FileName { get => entryName; set => entryName = value; }

        /// <summary>The scanner, as the viewer reads an entry's data through it.</summary>
        public PartitionScanner Archive => owner;

        /// <summary>The scanner, as the tree loads an entry's children through it.</summary>
        public PartitionScanner ArchiveProvider => owner;

        /// <summary>True for a folder: its owner lists children for it.</summary>
        public bool IsContainer() => owner != null && owner.IsContainer(this);

        /// <summary>Sets the path of this entry below the given path of its parent.</summary>
        public void SetRootPath(string parentPath)
        {
            rootPath = string.IsNullOrEmpty(parentPath) ? entryName : parentPath + "/" + entryName;
        }

        public double IndentAmount => DepthLevel * 16;
        public bool IsExpandable => IsContainer();
        public string ExpanderGlyph => IsExpandable ? (Expanded() ? "▾" : "▸") : string.Empty;
        public Bitmap ItemBitmap => null;
        public string DisplayFileName => !string.IsNullOrEmpty(overrideLabel) ? overrideLabel : entryName;
        public string DisplayFileSize => IsContainer() ? string.Empty : fileSize.ToString("N0");
        public string DisplayDateModified => lastModifiedTime == default ? string.Empty : lastModifiedTime.ToString();
        public string DisplayDateCreated => creationTime == default ? string.Empty : creationTime.ToString();
    }
}
