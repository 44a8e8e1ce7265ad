/*
 * Exports the control's selected entries to a folder, which is either found by dragging out of the
 * window or given or picked through a dialog. For a drag-out, HandlePointerPressed drags a small
 * marker file from a new temporary folder and watches every logical drive for a file of the same
 * name to appear. The folder where that copy appears is taken as the drop target, the copy is
 * deleted, and the entries go to ExportWithDialogAsync. ExportCurrentAsync and SaveItems go
 * through SaveFilesAsync, which may open a folder picker before making the same export call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using App.Core;
using App.Dialogs;
using App.Views;
using Archive;

namespace App.FileDrop
{
    partial class FileDropControl
    {
        /// <summary>
        /// Being async void, it catches and logs its own exceptions; with nothing selected it
        /// returns before any temporary folder exists.
        /// </summary>
        public async void HandlePointerPressed(PointerPressedEventArgs e)
        {
            var items = GetCurrentItems();
            if (items.Count == 0)
            {
                return;
            }

            // Declared outside the try so the outer finally can delete the temporary folder on
            // every exit path, including the early returns.
            string tempDirectory = null;
            string markerPath = null;
            try
            {
                CoreHelpers.Log($"【启动】准备拖拽 {items.Count} 个文件");

                // 创建简单水印文件到临时文件夹
                tempDirectory = Path.Combine(Path.GetTempPath(), $"Drag_Watermark_{Guid.NewGuid()}");
                // The GUID gives each drag its own folder, so a leftover folder from an earlier
                // drag cannot clash with this one.
                Directory.CreateDirectory(tempDirectory);
                // The same file name is used as the watchers' Filter and to find the dropped copy
                // afterwards, so all three places must change together.
                markerPath = Path.Combine(tempDirectory, "dae1jr9t2");
                await File.WriteAllTextAsync(markerPath, "0cwqqv0e1", default);

                var topLevel = TopLevel.GetTopLevel(this);

                // The drag payload needs a storage item rather than a path; with no top level (the
                // control is not attached) this is null and the drag is abandoned.
                var markerFile = topLevel == null ? null : await topLevel.StorageProvider.TryGetFileFromPathAsync(markerPath);

                if (markerFile == null)
                {
                    CoreHelpers.Log("【失败】无法创建水印文件句柄");
                    DeleteTemporaryDirectory(tempDirectory, 0);
                    return;
                }

                string targetDirectory = null;
                var dropSignal = new ManualResetEventSlim(false);
                // Runs on watcher threads; an event for the source marker's own path is ignored,
                // and any other new file with the marker's name sets the target, e.g. a copy
                // created as D:\Export\<marker> gives D:\Export.
                var createdHandler = new FileSystemEventHandler((object sender, FileSystemEventArgs args) =>
                {
                    if (args.FullPath.Equals(markerPath, StringComparison.OrdinalIgnoreCase))
                        return;

                    // 记录拖拽目标目录
                    targetDirectory = Path.GetDirectoryName(args.FullPath);
                    CoreHelpers.Log("【侦测】拖拽目标已定位: " + targetDirectory);
                    dropSignal.Set();
                });

                // Kept in a list so the inner finally can stop and dispose every watcher that did
                // start.
                var watchers = new List<FileSystemWatcher>();
                try
                {
                    foreach (string drive in Directory.GetLogicalDrives())
                    {
                        // Drives that are listed but not ready are skipped; a drive whose watcher
                        // fails to start is only logged, so a drop there is never detected and the
                        // wait below times out.
                        if (Directory.Exists(drive))
                        {
                            try
                            {
                                var watcher = new FileSystemWatcher
                                {
                                    Path = drive,
                                    Filter = "dae1jr9t2",
                                    NotifyFilter = NotifyFilters.FileName,
                                    IncludeSubdirectories = true,
                                    EnableRaisingEvents = true
                                };

                                // 监听磁盘驱动器文件创建事件
                                watcher.Created += createdHandler;
                                watchers.Add(watcher);
                            }
                            catch (Exception ex)
                            {
                                CoreHelpers.Log($"【警告】无法启动磁盘 {drive} 监听: {ex.Message}");
                            }
                        }
                    }

                    // 执行 Windows 系统拖拽操作
                    var dataTransfer = new DataTransfer();
                    // Only the marker is offered to the drop target; the real entries are written
                    // afterwards, straight into the detected folder.
                    dataTransfer.Add(DataTransferItem.CreateFile(markerFile));
                    DragDropEffects dropEffects = await DragDrop.DoDragDropAsync(e, dataTransfer, DragDropEffects.Copy);

                    CoreHelpers.Log($"【响应】拖拽结束，操作指令: {dropEffects}");

                    // None means the drop was refused or cancelled, so no folder is waited for.
                    if (dropEffects == DragDropEffects.None)
                    {
                        CoreHelpers.Log("【取消】操作已被手动终止");
                        return;
                    }

                    // 等待监听器捕捉目录信息
                    if (!dropSignal.Wait(2000))
                    {
                        // The wait above blocks the current thread for up to 2000 ms, because the
                        // copy can land after the drag has returned; if no event arrives in that
                        // time, nothing is exported.
                        CoreHelpers.Log("【超时】操作未完成：未定位到有效松手目录");
                        return;
                    }

                    if (string.IsNullOrEmpty(targetDirectory))
                    {
                        CoreHelpers.Log("【异常】侦测到的目录为空，无法启动提取");
                        return;
                    }

                    // The marker copy is removed so that only exported files remain; if removal
                    // fails, it is logged and the export still goes ahead.
                    var droppedMarker = Path.Combine(targetDirectory, "dae1jr9t2");
                    try
                    {
                        if (File.Exists(droppedMarker))
                            File.Delete(droppedMarker);
                    }
                    catch (Exception exCleanup)
                    {
                        CoreHelpers.Log($"【警告】目标路径清理异常: {exCleanup.Message}");
                    }

                    CoreHelpers.Log($"【成功】发送 {items.Count} 个文件的处理任务至: {targetDirectory}");
                    // Passing true keeps the output when the export window closes and suppresses
                    // the error prompt.
                    await this.ExportWithDialogAsync(items, targetDirectory, true);
                    CoreHelpers.Log("【完成】拖出过程处理完毕");
                }
                finally
                {
                    // 资源释放
                    foreach (var watcher in watchers)
                    {
                        watcher.EnableRaisingEvents = false;
                        watcher.Dispose();
                    }
                    dropSignal?.Dispose();
                }
            }
            catch (Exception ex)
            {
                CoreHelpers.Log($"【严重错误】拖拽操作发生异常: {ex.Message}");
            }
            finally
            {
                // Runs after every outcome, including cancellation, timeout and exceptions, and
                // removes the source marker along with its folder.
                if (tempDirectory != null)
                    DeleteTemporaryDirectory(tempDirectory, 0);
            }
        }

        /// <summary>
        /// Deletion runs on a thread-pool task so the caller never waits; a positive delay is
        /// awaited first, and any failure, such as a file still in use, is swallowed and leaves the
        /// folder in place.
        /// </summary>
        private static void DeleteTemporaryDirectory(string directoryPath, int delayMs)
        {
            Task.Run(async () =>
            {
                if (delayMs > 0)
                {
                    await Task.Delay(delayMs);
                }
                try
                {
                    Directory.Delete(directoryPath, true);
                    CoreHelpers.Log("清理临时目录: " + directoryPath);
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Null when the control is not hosted in a MainWindow2, which turns the exports and the
        /// prompt below into no-ops.
        /// </summary>
        private MainWindow2 GetMainWindow()
        {
            return TopLevel.GetTopLevel(this) as MainWindow2;
        }

        /// <summary>
        /// exportName is used as the output folder; the export is recursive, with no subfolder and
        /// no grouping by type. When skipDialog is true, the output is kept on exit and any error
        /// message is not shown.
        /// </summary>
        private async Task ExportWithDialogAsync(List<EntryBase> items, string exportName, bool skipDialog)
        {
            var window = GetMainWindow();
            if (window != null)
            {
                var exportWindow = new ExportProgressWindow(exportName, items, null, null, loader.GetVolume()) { exportRecursively = true, createSubfolder = false, groupByType = false, };
                if (skipDialog)
                    exportWindow.deleteOutputOnExit = false;
                await exportWindow.ShowExportDialog(window);

                if (exportWindow.errorMessage != null && !skipDialog)
                    await new PromptWindow(exportWindow.errorMessage, ScanSettings.DefaultLabel, PromptWindow.IconKind.Error, PromptWindow.ButtonSet.Ok).ShowDialog(window);
            }
        }

        /// <summary>
        /// Exports the current selection; exceptions from SaveFilesAsync are logged rather than
        /// escaping the async void method.
        /// </summary>
        public async void ExportCurrentAsync(string destination = "", bool replaceExisting = false)
        {
            try
            {
                var items = this.GetCurrentItems();
                await this.SaveFilesAsync(items, destination, replaceExisting);
            }
            catch (Exception message)
            {
                CoreHelpers.Log($"【打开】{message.Message}");
            }
        }

        /// <summary>
        /// Same as ExportCurrentAsync but for a caller-supplied list; OpenEntries uses it.
        /// </summary>
        public async void SaveItems(List<EntryBase> items, string destination = "", bool replaceExisting = false)
        {
            try
            {
                await this.SaveFilesAsync(items, destination, replaceExisting);
            }
            catch (Exception message)
            {
                CoreHelpers.Log($"【打开】{message.Message}");
            }
        }

        /// <summary>
        /// replaceExisting is passed on as skipDialog, so when true it also suppresses the
        /// empty-selection warning and the export error prompt.
        /// </summary>
        private async Task SaveFilesAsync(List<EntryBase> filesToSave, string destination, bool replaceExisting)
        {
            if (filesToSave == null || filesToSave.Count <= 0)
            {
                if (!replaceExisting)
                    await new PromptWindow(AppResources.Strings.acs(), ScanSettings.DefaultLabel, PromptWindow.IconKind.Warning, PromptWindow.ButtonSet.Ok).ShowDialog(GetMainWindow());
                return;
            }
            var window = GetMainWindow();
            if (window == null)
            {
                return;
            }
            // Only this resource value opens a folder picker; any other destination, including the
            // default empty string, goes to the export unchanged.
            if (destination == AppResources.Strings.l())
            {
                try
                {
                    var folders = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                    {
                        Title = "\u9009\u62e9\u5b58\u50a8\u76ee\u5f55",
                        AllowMultiple = false
                    });
                    if (folders.Count == 0)
                    {
                        return;
                    }
                    // A picked folder that has no local file-system path gives null, which shows
                    // an error instead of exporting.
                    destination = StorageProviderExtensions.TryGetLocalPath(folders[0]);
                    if (destination == null)
                    {
                        await new PromptWindow(AppResources.Strings.act(), ScanSettings.DefaultLabel, PromptWindow.IconKind.Error, PromptWindow.ButtonSet.Ok).ShowDialog(window);
                        return;
                    }
                }
                catch (Exception message)
                {
                    CoreHelpers.Log("打开文件夹选择器时出错: " + message.Message);
                    return;
                }
                await this.ExportWithDialogAsync(filesToSave, destination, replaceExisting);
            }
            else
            {
                await this.ExportWithDialogAsync(filesToSave, destination, replaceExisting);
            }
        }
    }
}
