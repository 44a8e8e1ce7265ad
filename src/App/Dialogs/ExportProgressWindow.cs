/*
 * Copies recovered entries to a folder on a background thread while a modal window shows progress
 * and handles cancel and error prompts. ShowExportDialog starts the worker and then shows the
 * window. The worker takes one of two paths: ExportAll writes flat groups of leaves read from the
 * disk volume, and ExportEntriesAsync walks a tree of entries through ExportTree. Both paths read
 * the cancel flag and the static continue check before each item. They block on dialogs that run
 * on the UI thread, and in their finally blocks they open the output folder if asked and close the
 * window through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.Core;
using App.Views;
using Archive;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Imaging;

namespace App.Dialogs
{
    public partial class ExportProgressWindow : Window
    {
        /// <summary>
        /// Worker thread started by StartExport; it stays null when a selection list was passed, so
        /// no export runs in that case.
        /// </summary>
        private Thread exportThread;
        /// <summary>
        /// Set from the UI thread by the cancel button or by an Accept choice in ExportTree. The
        /// worker loops check it once per item, so the current file finishes before the export
        /// stops.
        /// </summary>
        private bool cancelRequested;
        private string outputFolder;
        /// <summary>
        /// When true, both export paths open the output folder in the default app once they finish
        /// or fail.
        /// </summary>
        public bool deleteOutputOnExit = true;
        public bool createSubfolder = true;
        public bool exportRecursively;
        public bool groupByType;
        /// <summary>
        /// Holds the localized prefix plus the exception message from the last failed export path,
        /// for the caller to read after the dialog closes.
        /// </summary>
        public string errorMessage;
        /// <summary>
        /// Shared by every instance because it is static. Each loop blocks on it before each item,
        /// and a false result ends that loop the same way a cancel does.
        /// </summary>
        public static ContinueCheck continuePredicate;
        private Dictionary<FormatSignature, List<Leaf>> groups;
        private List<EntryBase> rootEntries;
        private List<EntryFlags> selection;
        private DiskVolume volume;

        public delegate Task<bool> ContinueCheck();

        /// <summary>
        /// Only stores the export inputs and sets the localized title, button and status texts; no
        /// work starts until ShowExportDialog is called.
        /// </summary>
        public ExportProgressWindow(string outputFolder, List<EntryBase> entries, Dictionary<FormatSignature, List<Leaf>> groups, List<EntryFlags> selection, DiskVolume volume)
        {
            this.InitializeComponent(true);
            Title = AppResources.Strings.aK();
            cancelButton.Content = AppResources.Strings.ho();
            statusText.Text = AppResources.Strings.hv();
            this.outputFolder = outputFolder;
            this.rootEntries = entries;
            this.groups = groups;
            this.selection = selection;
            this.volume = volume;
        }

        protected override void OnClosing(WindowClosingEventArgs n) {
        }

        private void OnCancelClick(object sender, RoutedEventArgs e) {
            this.cancelRequested = true;
        }

        /// <summary>
        /// The worker is started before the modal dialog is shown so that it can run while the
        /// owner is blocked. The returned task completes when the worker closes the window through
        /// the dispatcher.
        /// </summary>
        public Task ShowExportDialog(Window owner)
        {
            this.StartExport();
            return base.ShowDialog(owner);
        }

        private void StartExport()
        {
            // The subfolder is appended before the worker starts, so both export paths and the
            // final open-folder call use the same combined path.
            if (createSubfolder)
            {
                outputFolder = Path.Combine(outputFolder, AppResources.Strings.hs());
            }
            // The thread is created only when selection is null: root entries pick the tree
            // export, and otherwise the grouped leaf export runs.
            if (selection == null)
            {
                if (rootEntries != null)
                {
                    exportThread = new Thread(this.ExportEntriesAsync);
                }
                else
                {
                    exportThread = new Thread(this.ExportAll);
                }
            }
            exportThread?.Start();
        }

        /// <summary>
        /// Grouped export for one worker thread. Each non-empty group is written by ExportGroup. An
        /// exception from any group ends the whole run, is logged and is stored in errorMessage.
        /// </summary>
        public void ExportAll()
        {
            CoreHelpers.Log(AppResources.Strings.hT());
            try
            {
                Directory.CreateDirectory(outputFolder);
                foreach (FormatSignature key in groups.Keys)
                {
                    if (groups[key].Count != 0)
                    {
                        string path = outputFolder;
                        // Counts all keys, empty ones included: with two keys where one group is
                        // empty, the non-empty group still gets its own subfolder named by the
                        // signature's extension.
                        if (groups.Keys.Count > 1)
                        {
                            path = Path.Combine(outputFolder, key.Extra03());
                            Directory.CreateDirectory(path);
                        }
                        this.ExportGroup(path, groups[key]);
                    }
                }
            }
            catch (ThreadAbortException)
            {
                return;
            }
            catch (Exception n)
            {
                string text = AppResources.Strings.ht() + n.Message;
                CoreHelpers.Log(text);
                CoreHelpers.Log(n.StackTrace);
                errorMessage = text;
            }
            finally
            {
                if (deleteOutputOnExit)
                {
                    CoreHelpers.OpenInDefaultApp(outputFolder);
                }
                // Posted to the UI thread because the window may only be closed there. It runs on
                // success, on error and on abort.
                Dispatcher.UIThread.InvokeAsync(new Action(Close));
            }
        }

        /// <summary>
        /// Shows the prompt on the UI thread and blocks the worker with Wait until the dialog
        /// closes. It returns true unless the user confirms with Ok, in which case it returns the
        /// view model's enabled state.
        /// </summary>
        private async Task<bool> ConfirmAsync()
        {
            bool result = true;
            Dispatcher.UIThread.Invoke<Task>(async () =>
            {
                PromptWindow2 dialog = new PromptWindow2(Localization.Translate(AppResources.Strings.aCx()), ScanSettings.DefaultLabel);
                if (await dialog.ShowDialog<PromptWindow.DialogResult>(this) == PromptWindow.DialogResult.Ok)
                {
                    result = dialog.ViewModel.IsEnabled();
                }
            }).Wait();
            return result;
        }

        /// <summary>
        /// Writes each leaf to its own file in the folder. The index may be stepped back on error
        /// so that the same leaf is tried again, and an Accept choice in the error dialog rethrows
        /// to end the whole export.
        /// </summary>
        private void ExportGroup(string folder, List<Leaf> entries)
        {
            Leaf entry = null;
            string entryName = null;
            bool askForConfirmation = true;
            for (int index = 0; index < entries.Count; index++)
            {
                if (this.cancelRequested)
                {
                    break;
                }

                bool canContinue = true;
                if (continuePredicate != null)
                {
                    canContinue = continuePredicate().GetAwaiter().GetResult();
                }
                if (!canContinue)
                {
                    break;
                }

                entry = entries[index];
                // The prompt only appears for leaves whose signature is not anchored. Once
                // ConfirmAsync returns false, no further prompts are shown for the rest of this
                // group.
                if (!entry.formatSignature.IsAnchored() && askForConfirmation)
                {
                    askForConfirmation = this.ConfirmAsync().GetAwaiter().GetResult();
                }

                // Posted without waiting, so the UI update does not slow the worker. The cancel
                // check inside skips the update when a cancel arrives before it runs.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (!this.cancelRequested)
                    {
                        this.statusText.Text = string.Format(Localization.Translate(AppResources.Strings.zC()), entry.formatSignature.Handler.BuildFileName(entry));
                        // Integer percentage of items already started: index 3 of 8 entries gives
                        // 300 / 8 = 37.
                        this.exportProgress.Value = (index * 100) / entries.Count;
                    }
                });

                entryName = CoreHelpers.SanitizeFileName(entry.formatSignature.Handler.BuildFileName(entry));
                // The fallback file name uses the sector number: an offset of 1048576 on a volume
                // with 512-byte sectors gives 2048.
                long sector = entry.entryOffset / volume.GetSectorSize();
                string path = Path.Combine(folder, AppResources.Strings.zF() + sector.ToString() + AppResources.Strings.CD() + entry.formatSignature.Extra03().ToLower());
                // A name built by the handler replaces the sector-based name only if it is
                // non-empty after sanitizing. An exception during name probing is swallowed, and
                // the path last assigned is kept.
                if (entryName.Length > 0)
                {
                    try
                    {
                        path = Path.Combine(folder, entryName + AppResources.Strings.CD() + entry.formatSignature.Extra03().ToLower());
                        int counter = 1;
                        // On a clash, numbering starts at 2, so the second file with the same name
                        // gets the counter 2 between its name and extension.
                        while (File.Exists(path))
                        {
                            counter++;
                            path = Path.Combine(folder, entryName + AppResources.Strings.aO() + counter.ToString() + AppResources.Strings.zf() + entry.formatSignature.Extra03().ToLower());
                        }
                    }
                    catch { }
                }
                CoreHelpers.Log(AppResources.Strings.zG() + path);

                try
                {
                    using (FileStream stream = new FileStream(path, FileMode.Create))
                    {
                        CoreHelpers.Log(AppResources.Strings.zg());
                        // When the leaf's size is not known (zero or negative), extraction is
                        // capped at the configured maximum file size.
                        FormatHandler.ExtractTo(volume, entry, stream, entry.fileSize > 0L ? entry.fileSize : ScanSettings.MaxFileSize);
                    }
                    // Key is read as a tick count for both timestamps. Failures here are ignored
                    // so that a written file is kept even when its times cannot be set.
                    if (entry.Key > 0L)
                    {
                        try
                        {
                            File.SetCreationTimeUtc(path, new DateTime(entry.Key));
                            File.SetLastWriteTimeUtc(path, new DateTime(entry.Key));
                        }
                        catch { }
                    }
                    // For one particular lowercase extension, a second copy is written next to the
                    // file with a suffix added. A failed copy is ignored.
                    if (entry.formatSignature.Extra03().ToLower().Equals(AppResources.Strings.zH()))
                    {
                        string copyPath = Path.Combine(folder, path + AppResources.Strings.zh());
                        try
                        {
                            File.Copy(path, copyPath);
                        }
                        catch { }
                    }
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    CoreHelpers.Log(ex.Message);
                    CoreHelpers.Log(ex.StackTrace);
                    // Blocks the worker until the user picks a choice on the UI thread. Accept
                    // rethrows into ExportAll's handler and ends the export. Decline steps the
                    // index back so the loop retries this leaf. Any other choice moves on to the
                    // next leaf.
                    ConfirmDialog.DialogChoice dialogResult = Dispatcher.UIThread.Invoke(async () => await new ConfirmDialog(AppResources.Strings.aCY() + entryName + AppResources.Strings.aCy() + ex.Message + AppResources.Strings.di() + ex.StackTrace, ScanSettings.DefaultLabel).ShowDialog<ConfirmDialog.DialogChoice>(this)).Result;
                    if (dialogResult == ConfirmDialog.DialogChoice.Accept)
                    {
                        throw;
                    }
                    if (dialogResult == ConfirmDialog.DialogChoice.Decline)
                    {
                        index--;
                    }
                }
            }
        }

        /// <summary>
        /// Entry point for the tree export thread. Its finally block mirrors ExportAll, and the
        /// handlers catch failures that ExportTree rethrows through every level of recursion.
        /// </summary>
        public async void ExportEntriesAsync()
        {
            CoreHelpers.Log(AppResources.Strings.zc());
            try
            {
                // This call runs synchronously, so its exceptions reach these handlers.
                ExportTree(rootEntries, outputFolder, 0);
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception n)
            {
                string text = AppResources.Strings.zD() + n.Message;
                CoreHelpers.Log(text);
                CoreHelpers.Log(n.StackTrace);
                errorMessage = text;
            }
            finally
            {
                if (deleteOutputOnExit)
                {
                    CoreHelpers.OpenInDefaultApp(outputFolder);
                }
                Dispatcher.UIThread.InvokeAsync(new Action(Close));
            }
        }

        /// <summary>
        /// Appends a separator before comparing, so that a base of "/out" does not match
        /// "/outside/x". Both paths are made absolute first, and the ordinal comparison is
        /// case-sensitive.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string basePath = Path.GetFullPath(baseFolder);
            if (!Path.EndsInDirectorySeparator(basePath))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.Ordinal);
        }

        /// <summary>
        /// Recursive export of one level of the tree into destinationDirectory. Below a depth of 64
        /// it returns quietly, which also ends very deep or cyclic child chains.
        /// </summary>
        public void ExportTree(List<EntryBase> trackableObjects, string destinationDirectory, int depth)
        {
            if (depth > 64)
            {
                return;
            }
            Directory.CreateDirectory(destinationDirectory);

            for (int i = 0; i < trackableObjects.Count; i++)
            {
                if (this.cancelRequested)
                {
                    break;
                }
                EntryBase trackableObject = trackableObjects[i];

                try
                {
                    // The owner prepares each entry before the container and volume-label check,
                    // so that check runs against the prepared entry.
                    trackableObject.owner?.PrepareEntry(trackableObject);
                    // Containers and volume labels are never written as files. A container's
                    // children are exported into a subfolder only when recursion is enabled, and
                    // otherwise the container is skipped.
                    if (trackableObject.IsContainer() || (trackableObject.owner?.IsVolumeLabel(trackableObject) ?? false))
                    {
                        if (trackableObject.children != null && trackableObject.children.Count > 0 && this.exportRecursively)
                        {
                            string folderName = CoreHelpers.SanitizeFileName(string.IsNullOrEmpty(trackableObject.displayName) ? trackableObject.entryName : trackableObject.displayName);
                            string subfolder = Path.Combine(destinationDirectory, folderName);
                            // A sanitized name that resolves outside the current folder, such as
                            // one that climbs upward, causes the container and all its children to
                            // be skipped.
                            if (IsInsideFolder(destinationDirectory, subfolder))
                            {
                                this.ExportTree(trackableObject.children, subfolder, depth + 1);
                            }
                        }
                        continue;
                    }

                    bool canContinue = true;
                    if (continuePredicate != null)
                    {
                        canContinue = continuePredicate().GetAwaiter().GetResult();
                    }
                    if (!canContinue)
                    {
                        break;
                    }

                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (!this.cancelRequested)
                        {
                            this.statusText.Text = string.Format(Localization.Translate(AppResources.Strings.zC()), trackableObject.entryName);
                            this.exportProgress.Value = (i * 100) / trackableObjects.Count;
                        }
                    });

                    String name = CoreHelpers.SanitizeFileName(trackableObject.entryName);
                    if (name == trackableObject.entryName)
                    {
                        CoreHelpers.Log(AppResources.Strings.zd() + trackableObject.entryName + AppResources.Strings.aB());
                    }
                    else
                    {
                        CoreHelpers.Log(AppResources.Strings.zd() + trackableObject.entryName + AppResources.Strings.zE() + name);
                    }
                    // With grouping on, the file goes under the owner's path for the entry, with
                    // one substring swapped, below the destination. Otherwise it goes directly in
                    // the destination.
                    String objectParentPath = this.groupByType && trackableObject.owner != null ? Path.Combine(destinationDirectory, trackableObject.owner.GetEntryPath(trackableObject).Replace(AppResources.Strings.Gb(), AppResources.Strings.Cd())) : destinationDirectory;

                    if (!Directory.Exists(objectParentPath))
                    {
                        Directory.CreateDirectory(objectParentPath);
                    }
                    String destinationFile = Path.Combine(objectParentPath, Path.GetFileNameWithoutExtension(name) + Path.GetExtension(name));
                    int index = 1;
                    // Numbering on a clash starts at 2. The extension is taken from the original
                    // entry name rather than the sanitized one.
                    while (File.Exists(destinationFile))
                    {
                        index++;
                        destinationFile = Path.Combine(objectParentPath, Path.GetFileNameWithoutExtension(name) + AppResources.Strings.aO() + index.ToString() + AppResources.Strings.ag() + Path.GetExtension(trackableObject.entryName));
                    }

                    using (FileStream zipStream = new FileStream(destinationFile, FileMode.Create))
                    {
                        CoreHelpers.Log(AppResources.Strings.ze() + destinationFile + AppResources.Strings.aB());
                        // The stream is created before the owner writes to it. With no owner, an
                        // empty file is left in place.
                        trackableObject.owner?.WriteContent(trackableObject, zipStream, 0ul);
                    }
                    // Each of the three timestamps is set in a separate try, so one that fails
                    // does not stop the others.
                    try
                    {
                        File.SetCreationTimeUtc(destinationFile, trackableObject.creationTime);
                    }
                    catch { }
                    try
                    {
                        File.SetLastWriteTimeUtc(destinationFile, trackableObject.lastModifiedTime);
                    }
                    catch { }
                    try
                    {
                        File.SetLastAccessTimeUtc(destinationFile, trackableObject.lastAccessTime);
                    }
                    catch { }
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception ex) when (!this.cancelRequested)
                {
                    CoreHelpers.Log(ex.Message);
                    CoreHelpers.Log(ex.StackTrace);
                    ConfirmDialog.DialogChoice dialogResult = Dispatcher.UIThread.Invoke(async () => await new ConfirmDialog(AppResources.Strings.aCY() + trackableObject.entryName + AppResources.Strings.aCy() + ex.Message + AppResources.Strings.di() + ex.StackTrace, ScanSettings.DefaultLabel).ShowDialog<ConfirmDialog.DialogChoice>(this)).Result;
                    if (dialogResult == ConfirmDialog.DialogChoice.Accept)
                    {
                        this.cancelRequested = true;
                        throw;
                    }
                    else if (dialogResult == ConfirmDialog.DialogChoice.Decline)
                    {
                        // Decline steps the index back, so the same entry is prepared and written
                        // again on the next pass.
                        i--;
                    }
                }
            }
        }
    }
}
