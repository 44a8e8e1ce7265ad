/*
 * Shows entries listed by a PartitionScanner in a FileTreeView and handles the view's open
 * actions. Attach stores the presenter and loader and registers the control as the view's handler,
 * and it must come before StartLoading, since without a loader no load starts. StartLoading lists
 * entries on a background thread and posts them back to the UI thread. StopLoading waits up to
 * five seconds, clears the view and detaches the presenter.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using App.Core;
using App.Views;
using Archive;

namespace App.FileDrop
{
    public partial class FileDropControl : UserControl, FileTreeView.IEntryActionHandler
    {
        protected ResultsPanel presenter;
        protected PartitionScanner loader;
        protected FileTreeView contentView;
        private Thread loadThread;
        /// <summary>
        /// Cleared again by StartLoading, so only a load begun before StopLoading has its entries
        /// discarded.
        /// </summary>
        private bool stopRequested;

        public FileDropControl()
        {
            InitializeComponent(true);
            contentView = namedContent;
        }

        public void Attach(ResultsPanel presenter, PartitionScanner loader)
        {
            this.presenter = presenter;
            this.loader = loader;
            contentView.SetActionHandler(this);
        }

        public virtual void StartLoading()
        {
            stopRequested = false;
            if (loader != null)
            {
                // Each call starts a new thread; the field is cleared again on the UI thread when
                // the load finishes.
                loadThread = new Thread(LoadEntries);
                loadThread.Start();
            }
        }

        public virtual void StopLoading()
        {
            stopRequested = true;
            if (loadThread != null && loadThread.IsAlive)
            {
                // Join can time out with the thread still running; the reference is dropped
                // anyway, and stopRequested keeps its late result from being shown.
                loadThread.Join(5000);
                loadThread = null;
            }

            contentView.ClearEntries();
            // Until Attach runs again, Refresh and OpenEntry skip their presenter calls.
            presenter = null;
        }

        private void LoadEntries()
        {
            // If ListEntries throws, the error is logged and this empty list is still posted, so
            // the view shows no entries.
            var entries = new List<EntryBase>();
            try
            {
                entries = loader.ListEntries();
            }
            catch (Exception ex)
            {
                CoreHelpers.Log(AppResources.Strings.aCZ() + ex.Message);
            }
            // Controls are only touched on the UI thread, so the result is posted there.
            Dispatcher.UIThread.Post((Action)delegate
            {
                loadThread = null;
                if (!stopRequested && loader != null)
                {
                    contentView.SetEntries(entries);
                    Refresh();
                }
            });
        }

        public virtual void Refresh()
        {
            if (presenter != null)
                presenter.UpdateWindowState();
        }

        public List<EntryBase> GetCurrentItems()
        {
            return contentView.GetSelectedEntries();
        }

        public virtual void OpenEntry(EntryBase entry)
        {
            try
            {
                // The busy cursor is shown while the presenter selects and applies the entry;
                // exceptions are swallowed, and finally always restores the default cursor.
                base.Cursor = new Cursor(StandardCursorType.AppStarting);
                if (presenter != null)
                    presenter.SelectRecord(entry);
                if (presenter != null)
                    presenter.ApplyRecordChange(entry);
            }
            catch
            {
            }
            finally
            {
                base.Cursor = Cursor.Default;
            }
        }

        public virtual void OpenEntries(List<EntryBase> entries)
        {
            // Passes the resource value that makes SaveFilesAsync open a folder picker, with false
            // so the empty-selection warning and error prompt stay on.
            this.SaveItems(entries, AppResources.Strings.l(), false);
        }
    }
}
