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
        public PartitionScanner aku;
        public List<EntryBase> akv;
        public string akw;
        public string akx;
        public DateTime aky;
        public DateTime akz;
        public DateTime ala;

        public string overrideLabel;
        public long RefDiskData;
        public int IndexID;
        public int DepthLevel;

        public EntryBase()
        {
        }

        public EntryBase(PartitionScanner owner)
        {
            aku = owner;
        }

        public string Name { get => akn; set => akn = value; }
        public DateTime CreationTime { get => aky; set => aky = value; }
        public DateTime LastModifiedTime { get => akz; set => akz = value; }
        public List<EntryBase> Childs { get => akv; set => akv = value; }
        public List<EntryBase> Children { get => akv; set => akv = value; }
        public string FullPath { get => akx; set => akx = value; }
        public string FileName { get => akn; set => akn = value; }

        /// <summary>The scanner, as the viewer reads an entry's data through it.</summary>
        public PartitionScanner Archive => aku;

        /// <summary>The scanner, as the tree loads an entry's children through it.</summary>
        public PartitionScanner ArchiveProvider => aku;

        /// <summary>True for a folder: its owner lists children for it.</summary>
        public bool f() => aku != null && aku.CanRecover(this);

        public bool IsContainer() => f();

        /// <summary>Sets the path of this entry below the given path of its parent.</summary>
        public void SetRootPath(string parentPath)
        {
            rootPath = string.IsNullOrEmpty(parentPath) ? akn : parentPath + "/" + akn;
        }

        public double IndentAmount => DepthLevel * 16;
        public bool IsExpandable => IsContainer();
        public string ExpanderGlyph => IsExpandable ? (Expanded() ? "▾" : "▸") : string.Empty;
        public Bitmap ItemBitmap => null;
        public string DisplayFileName => !string.IsNullOrEmpty(overrideLabel) ? overrideLabel : akn;
        public string DisplayFileSize => IsContainer() ? string.Empty : akp.ToString("N0");
        public string DisplayDateModified => akz == default ? string.Empty : akz.ToString();
        public string DisplayDateCreated => aky == default ? string.Empty : aky.ToString();
    }
}
