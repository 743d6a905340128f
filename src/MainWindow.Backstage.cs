/*
 * Implements the main window's backstage file commands: the recent-projects list, New, Open, Save,
 * Save As, report dialogs and an automatic backup store. Every successful save copies the saved
 * .pes file into a backup directory as a .peb file. Each read or write of that directory runs
 * under a named system mutex: it loads the JSON index, repairs it against the .peb files on disk,
 * trims it to the count and size limits and writes it back. The backup list shown in the UI is
 * rebuilt from that repaired index. Opening a backup passes its recorded original path to
 * OpenPesFromPath as a recovered project.
 */
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace OBLELIX
{
    public partial class MainWindow
    {
        /// <summary>
        /// Matches the path case-insensitively, so an entry is found whatever casing the Tag
        /// carries; only the first match is removed and settings are saved at once. Nothing happens
        /// when no entry matches.
        /// </summary>
        private void RemoveRecentProject(string filePath)
        {
            var existing = RecentProjects.FirstOrDefault(item =>
                string.Equals(item.FilePath, filePath, StringComparison.OrdinalIgnoreCase));

            if (existing == null)
                return;

            RecentProjects.Remove(existing);
            SyncRecentProjectsToSettings(saveImmediately: true);
        }


        /// <summary>
        /// Copies the current RecentProjects order into the settings object; with saveImmediately
        /// false only the in-memory settings change. Any exception from the store is swallowed, and
        /// the in-memory list stays updated.
        /// </summary>
        private void SyncRecentProjectsToSettings(bool saveImmediately)
        {
            _userSettings.RecentProjectPaths = RecentProjects
                .Select(item => item.FilePath)
                .ToList();
            if (!saveImmediately)
                return;
            try { UserSettingsStore.Save(_userSettings); } catch { }
        }
        /// <summary>
        /// Returns the absolute form of the trimmed path, e.g. a relative "a.pes" is rooted at the
        /// current directory; when GetFullPath throws, the trimmed input is returned as it is.
        /// </summary>
        private static string NormalizeRecentProjectPath(string filePath)
        {
            try { return Path.GetFullPath(filePath.Trim()); }
            catch { return filePath.Trim(); }
        }
        /// <summary>
        /// The path comes from the clicked element's Tag. A missing file offers removal from the
        /// list instead of opening, and opening only proceeds once ConfirmSaveIfDirty allows
        /// leaving the current document.
        /// </summary>
        private async void RecentProject_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement fe &&
                  fe.Tag is string filePath &&
                  !string.IsNullOrWhiteSpace(filePath)))
                return;

            if (!File.Exists(filePath))
            {
                var result = MessageBox.Show(
                    "The project file could not be found.\n\nIt may have been moved, renamed, or deleted.\n\nRemove it from the Recent Projects list?",
                    "Project Not Found",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    RemoveRecentProject(filePath);
                }

                return;
            }

            if (!ConfirmSaveIfDirty())
                return;

            // delayMs and estimatedDurationMs go to the progress tracker, which decides when its
            // busy popup appears while OpenPesFromPath runs.
            await AppProgressTracker.RunWithDelayedBusyPopupAsync(
                this,
                () => OpenPesFromPath(filePath),
                "Opening Project…",
                "Opening the PES file. It may take a few seconds for large projects.",
                delayMs: 2000,
                estimatedDurationMs: 60_000);
        }
        private void RemoveRecentProject_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe &&
                fe.Tag is string filePath &&
                !string.IsNullOrWhiteSpace(filePath))
            {
                RemoveRecentProject(filePath);
            }
            // Marking the routed event handled keeps parent elements from also handling the same
            // click.
            e.Handled = true;
        }
        #region Auto PES Backup

        /// <summary>
        /// Raises change notification only when the text differs under an ordinal compare, so
        /// setting the same summary again is silent.
        /// </summary>
        public string BackupSummary
        {
            get => _backupSummary;
            private set
            {
                if (string.Equals(_backupSummary, value, StringComparison.Ordinal))
                    return;

                _backupSummary = value;
                OnPropertyChanged(nameof(BackupSummary));
            }
        }
        /// <summary>
        /// Rebuilds the bound list from GetProjectBackups, which already takes the lock, repairs
        /// and trims, then recomputes the summary. Example: three backups of 204,800 bytes each
        /// total 614,400 bytes, shown as "3 backups · 600.0 KB used · Limits: …".
        /// </summary>
        private void LoadBackupProjects()
        {
            BackupProjects.Clear();
            foreach (var backup in GetProjectBackups())
            {
                BackupProjects.Add(new BackupProjectItem(backup));
            }

            var totalBytes = BackupProjects.Sum(item => item.FileSize);
            BackupSummary =
                $"{BackupProjects.Count:N0} backups · {FormatBackupTotalSize(totalBytes)} used · Limits: {MaxBackupCount:N0} files / 1 GB";
        }
        /// <summary>
        /// Reports failure through the return value and errorMessage instead of throwing; a missing
        /// source is turned into a FileNotFoundException so it lands in the same catch as other
        /// errors.
        /// </summary>
        private bool TryCreateProjectBackup(string sourcePesPath, out string errorMessage)
        {
            errorMessage = null;

            try
            {
                if (string.IsNullOrWhiteSpace(sourcePesPath) || !File.Exists(sourcePesPath))
                    throw new FileNotFoundException("The saved PES file could not be found.", sourcePesPath);

                // The directory has to exist before the locked work lists and writes files in it.
                Directory.CreateDirectory(BackupDirectory);

                // All index work happens under the cross-process mutex. If the lock is not taken
                // within five seconds or the action throws, didCreate is false and errorMessage
                // comes from ExecuteBackupLocked.
                var didCreate = ExecuteBackupLocked(() =>
                {
                    var backups = LoadAndRepairBackupIndex();
                    var createdUtc = DateTime.UtcNow;
                    var backupFileName = CreateUniqueBackupFileName(sourcePesPath, createdUtc);
                    var backupFilePath = Path.Combine(BackupDirectory, backupFileName);
                    // Copying to a .tmp name and then moving means a partly copied file never
                    // carries the .peb extension that LoadAndRepairBackupIndex scans for.
                    var tempPath = backupFilePath + ".tmp";

                    try
                    {
                        File.Copy(sourcePesPath, tempPath, overwrite: true);
                        // overwrite is false because the generated name should be new; if it
                        // already exists, Move throws and the whole backup fails.
                        File.Move(tempPath, backupFilePath, false);
                    }
                    finally
                    {
                        // After a successful move the temp file no longer exists, so this only
                        // removes leftovers of a failed copy or move.
                        TryDeleteBackupFile(tempPath);
                    }

                    var info = new FileInfo(backupFilePath);
                    backups.Add(new BackupIndexItem
                    {
                        BackupFileName = backupFileName,
                        OriginalFilePath = Path.GetFullPath(sourcePesPath),
                        CreatedUtc = createdUtc,
                        FileSize = info.Length
                    });

                    // Trimming runs before the index is saved and deletes the oldest files first;
                    // if the new backup alone is larger than the size limit, it is removed as
                    // well.
                    EnforceBackupLimits(backups);
                    SaveBackupIndex(backups);
                    return true;
                }, out errorMessage);

                // The visible list is refreshed after the mutex is released, and
                // LoadBackupProjects takes the lock again on its own.
                if (didCreate)
                    LoadBackupProjects();

                return didCreate;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Returns backups newest first, or an empty list when the lock cannot be taken or anything
        /// throws. Reading also repairs, trims and rewrites the index, so simply listing backups
        /// can delete old files. result is filled inside the closure and read only when the locked
        /// action returned true.
        /// </summary>
        private static IReadOnlyList<BackupIndexItem> GetProjectBackups()
        {
            try
            {
                Directory.CreateDirectory(BackupDirectory);

                IReadOnlyList<BackupIndexItem> result = Array.Empty<BackupIndexItem>();
                return ExecuteBackupLocked(() =>
                {
                    var backups = LoadAndRepairBackupIndex();
                    EnforceBackupLimits(backups);
                    SaveBackupIndex(backups);

                    result = backups
                        .OrderByDescending(item => item.CreatedUtc)
                        .ToList();

                    return true;
                }, out _)
                    ? result
                    : Array.Empty<BackupIndexItem>();
            }
            catch
            {
                return Array.Empty<BackupIndexItem>();
            }
        }
        /// <summary>
        /// Inside the lock the file is deleted first, then every index entry with the same file
        /// name (case-insensitive) is removed. Any exception becomes errorMessage through
        /// ExecuteBackupLocked. A null backup fails at once with its own message.
        /// </summary>
        private bool TryDeleteProjectBackup(BackupProjectItem backup, out string errorMessage)
        {
            errorMessage = null;
            if (backup == null)
            {
                errorMessage = "No backup was selected.";
                return false;
            }

            var didDelete = ExecuteBackupLocked(() =>
            {
                var backups = LoadAndRepairBackupIndex();
                var backupPath = Path.Combine(BackupDirectory, backup.BackupFileName);
                if (File.Exists(backupPath))
                    File.Delete(backupPath);

                backups.RemoveAll(item => string.Equals(
                    item.BackupFileName,
                    backup.BackupFileName,
                    StringComparison.OrdinalIgnoreCase));

                SaveBackupIndex(backups);
                return true;
            }, out errorMessage);

            if (didDelete)
                LoadBackupProjects();

            return didDelete;
        }
        /// <summary>
        /// The backup comes from the row's DataContext. When its file has vanished, the list is
        /// reloaded, and the repair step drops the entry because no file backs it.
        /// </summary>
        private async void BackupProject_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement fe && fe.DataContext is BackupProjectItem backup))
                return;

            if (!File.Exists(backup.BackupFilePath))
            {
                MessageBox.Show(
                    "The selected backup file could not be found.",
                    "Backup Not Found",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                LoadBackupProjects();
                return;
            }

            if (!ConfirmSaveIfDirty())
                return;

            // recoveredOriginalFilePath is the path recorded in the index; it is empty for backups
            // that were only found on disk.
            await AppProgressTracker.RunWithDelayedBusyPopupAsync(
                this,
                () => OpenPesFromPath(
                    backup.BackupFilePath,
                    openAsRecovered: true,
                    recoveredOriginalFilePath: backup.OriginalFilePath),
                "Opening Backup…",
                "Opening the backup as a recovered project. Save As will be required before saving.",
                delayMs: 2000,
                estimatedDurationMs: 60_000);
        }
        private void RemoveBackupProject_Click(object sender, RoutedEventArgs e)
        {
            // Handled is set before any early return, so parent handlers never see this click even
            // when the user cancels.
            e.Handled = true;
            if (!(sender is FrameworkElement fe && fe.DataContext is BackupProjectItem backup))
                return;

            if (MessageBox.Show(
                    "Delete this backup permanently?\n\n" +
                    backup.ProjectName + "\n" + backup.BackupTime,
                    "Delete Backup",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            if (!TryDeleteProjectBackup(backup, out var errorMessage))
            {
                MessageBox.Show(
                    "The backup could not be deleted.\n\n" + (errorMessage ?? "Unknown error."),
                    "Delete Backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        private void RefreshBackupProjects_Click(object sender, RoutedEventArgs e)
        {
            LoadBackupProjects();
        }
        /// <summary>
        /// Creates the folder first so there is always something to open; UseShellExecute hands the
        /// directory path to the shell instead of starting it as a program.
        /// </summary>
        private void OpenBackupFolder_Click(object sender, RoutedEventArgs e)
        {
            Directory.CreateDirectory(BackupDirectory);
            Process.Start(new ProcessStartInfo
            {
                FileName = BackupDirectory,
                UseShellExecute = true
            });
        }
        /// <summary>
        /// Runs action while holding a named system mutex, so separate app instances never edit the
        /// backup index at the same time. Returns false with a message on a five-second timeout or
        /// when action throws; otherwise it returns what action returns.
        /// </summary>
        private static bool ExecuteBackupLocked(Func<bool> action, out string errorMessage)
        {
            errorMessage = null;
            // Each call creates its own Mutex object on the same name; disposing it at the end
            // closes only this handle.
            using var mutex = new Mutex(false, BackupMutexName);
            var acquired = false;
            try
            {
                try
                {
                    acquired = mutex.WaitOne(TimeSpan.FromSeconds(5));
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex, whose previous owner ended without releasing it, is
                    // still granted to this thread, so it counts as acquired.
                    acquired = true;
                }

                if (!acquired)
                {
                    errorMessage = "The backup store is currently being used by another PHASER ES instance.";
                    return false;
                }

                return action();
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
            finally
            {
                // Release happens only when this thread owns the mutex, because ReleaseMutex on an
                // unowned mutex throws.
                if (acquired)
                    mutex.ReleaseMutex();
            }
        }
        /// <summary>
        /// Builds the index from the files actually present: each *.peb in the top folder appears
        /// exactly once, entries with no file are dropped, and files with no entry get a new one.
        /// </summary>
        private static List<BackupIndexItem> LoadAndRepairBackupIndex()
        {
            Directory.CreateDirectory(BackupDirectory);

            var backups = new List<BackupIndexItem>();
            if (File.Exists(BackupIndexPath))
            {
                try
                {
                    var json = File.ReadAllText(BackupIndexPath);
                    backups = JsonSerializer.Deserialize<List<BackupIndexItem>>(
                        json,
                        BackupJsonOptions) ?? new List<BackupIndexItem>();
                }
                catch
                {
                    // An unreadable index is renamed aside with ".broken_" and a local
                    // yyyyMMdd_HHmmss stamp, and the list restarts empty. The scan below then
                    // rebuilds entries from disk, but they lose their original paths.
                    var brokenPath = BackupIndexPath + ".broken_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    try { File.Move(BackupIndexPath, brokenPath, true); } catch { }
                    backups = new List<BackupIndexItem>();
                }
            }

            // Duplicate entries for the same file name collapse to the newest by CreatedUtc. Blank
            // names are skipped because they cannot match any file.
            var indexByFile = backups
                .Where(item => !string.IsNullOrWhiteSpace(item.BackupFileName))
                .GroupBy(item => item.BackupFileName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.OrderByDescending(item => item.CreatedUtc).First(),
                    StringComparer.OrdinalIgnoreCase);

            var repaired = new List<BackupIndexItem>();
            foreach (var backupPath in Directory.EnumerateFiles(
                         BackupDirectory, "*.peb", SearchOption.TopDirectoryOnly))
            {
                var info = new FileInfo(backupPath);
                if (indexByFile.TryGetValue(info.Name, out var indexed))
                {
                    // Size is always refreshed from disk; a missing creation time falls back to
                    // the file's last write time.
                    indexed.FileSize = info.Length;
                    if (indexed.CreatedUtc == default)
                        indexed.CreatedUtc = info.LastWriteTimeUtc;
                    repaired.Add(indexed);
                }
                else
                {
                    // A file with no entry gets an empty OriginalFilePath, so a recovered name is
                    // later taken from the backup file name instead.
                    repaired.Add(new BackupIndexItem
                    {
                        BackupFileName = info.Name,
                        OriginalFilePath = "",
                        CreatedUtc = info.LastWriteTimeUtc,
                        FileSize = info.Length
                    });
                }
            }

            return repaired;
        }
        /// <summary>
        /// Drops entries whose file is gone, sorts oldest first, then removes from the front until
        /// both the count and the total size are within limits. Example: with a count limit of 3
        /// and four entries, only the oldest entry is removed and its file deleted. A failed delete
        /// is ignored, so the file can stay while its entry leaves the index; the next repair adds
        /// it back without an original path.
        /// </summary>
        private static void EnforceBackupLimits(List<BackupIndexItem> backups)
        {
            backups.RemoveAll(item =>
                string.IsNullOrWhiteSpace(item.BackupFileName) ||
                !File.Exists(Path.Combine(BackupDirectory, item.BackupFileName)));

            backups.Sort((left, right) => left.CreatedUtc.CompareTo(right.CreatedUtc));

            var totalBytes = backups.Sum(item => item.FileSize);
            while (backups.Count > MaxBackupCount || totalBytes > MaxTotalBackupBytes)
            {
                var oldest = backups[0];
                backups.RemoveAt(0);
                totalBytes -= oldest.FileSize;

                TryDeleteBackupFile(Path.Combine(BackupDirectory, oldest.BackupFileName));
            }
        }
        /// <summary>
        /// Writes newest-first JSON as UTF-8 without a byte order mark to a temp file, then
        /// replaces the index with a move, so a reader never finds a half-written index.
        /// </summary>
        private static void SaveBackupIndex(List<BackupIndexItem> backups)
        {
            Directory.CreateDirectory(BackupDirectory);
            var tempPath = BackupIndexPath + ".tmp";
            var json = JsonSerializer.Serialize(
                backups.OrderByDescending(item => item.CreatedUtc).ToList(),
                BackupJsonOptions);

            File.WriteAllText(tempPath, json, new UTF8Encoding(false));
            File.Move(tempPath, BackupIndexPath, overwrite: true);
        }
        /// <summary>
        /// Produces "&lt;sanitized base&gt;__&lt;local yyyyMMdd_HHmmss_fff&gt;__&lt;8 hex
        /// chars&gt;.peb". The hash is taken over the upper-cased full path, so differently cased
        /// paths to one project share the tag, while same-named projects in different folders get
        /// different tags.
        /// </summary>
        private static string CreateUniqueBackupFileName(string sourcePesPath, DateTime createdUtc)
        {
            var baseName = SanitizeBackupFileName(Path.GetFileNameWithoutExtension(sourcePesPath));
            var normalizedSource = Path.GetFullPath(sourcePesPath).ToUpperInvariant();
            var pathHash = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(normalizedSource)))[..8];

            var timestamp = createdUtc.ToLocalTime().ToString("yyyyMMdd_HHmmss_fff");
            var fileName = $"{baseName}__{timestamp}__{pathHash}.peb";
            if (!File.Exists(Path.Combine(BackupDirectory, fileName)))
                return fileName;

            // On a name collision an 8-character fragment of a new GUID is appended before the
            // extension.
            var suffix = Guid.NewGuid().ToString("N")[..8];
            fileName = $"{baseName}__{timestamp}__{pathHash}_{suffix}.peb";
            return fileName;
        }
        /// <summary>
        /// Replaces each invalid file-name character with '_', trims, falls back to "Project" when
        /// nothing is left, and cuts the result to 80 characters. Example on Windows: "A:B "
        /// becomes "A_B".
        /// </summary>
        private static string SanitizeBackupFileName(string value)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            var safe = new string(value
                .Select(character => invalidChars.Contains(character) ? '_' : character)
                .ToArray());

            safe = safe.Trim();
            if (string.IsNullOrWhiteSpace(safe))
                safe = "Project";

            return safe.Length <= 80 ? safe : safe[..80];
        }
        /// <summary>
        /// Best effort: any IO or permission error is swallowed.
        /// </summary>
        private static void TryDeleteBackupFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Example: 1536 bytes gives "1.5 KB", and 500 bytes gives "500 B".
        /// </summary>
        private static string FormatBackupFileSize(long bytes)
        {
            if (bytes < 1024)
                return $"{bytes} B";

            if (bytes < 1024 * 1024)
                return $"{bytes / 1024d:0.0} KB";

            return $"{bytes / 1024d / 1024d:0.0} MB";
        }
        /// <summary>
        /// Below 1 MiB the size is always shown in KB, so 0 bytes shows "0.0 KB". Below the
        /// total-size limit it is shown in MB, and at or above it in GB with two decimals.
        /// </summary>
        private static string FormatBackupTotalSize(long bytes)
        {
            if (bytes < 1024L * 1024L)
                return $"{bytes / 1024d:0.0} KB";

            if (bytes < MaxTotalBackupBytes)
                return $"{bytes / 1024d / 1024d:0.0} MB";

            return $"{bytes / 1024d / 1024d / 1024d:0.00} GB";
        }
        #endregion
        /// <summary>
        /// When ConfirmSaveIfDirty does not allow leaving the document, the backstage closes and
        /// the current document stays. The document is marked clean only when NewCreated succeeded.
        /// </summary>
        private void New_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmSaveIfDirty())
            {
                CloseBackstageAndFocusFlowSheet();
                return;
            }

            if (NewCreated())
                WinHelper.MarkClean("New_Click File New Completed");
        }
        private async void Open_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmSaveIfDirty())
            {
                CloseBackstageAndFocusFlowSheet();
                return;
            }

            var open = new OpenFileDialog
            {
                Filter = "PHASER ES Project (*.pes)|*.pes|PHASER ES Backup (*.peb)|*.peb|PHASER ES Files (*.pes;*.peb)|*.pes;*.peb",
                FilterIndex = 1,
                Title = "PHASER ES Open",
                DefaultExt = "pes"
            };

            if (open.ShowDialog(this) != true)
                return;

            // A .peb chosen here opens as a recovered project, as from the backup list, but no
            // original path is passed.
            var isBackupRecovery = IsBackupFile(open.FileName);

            await AppProgressTracker.RunWithDelayedBusyPopupAsync(
                this,
                () => OpenPesFromPath(open.FileName, openAsRecovered: isBackupRecovery),
                isBackupRecovery ? "Opening Backup…" : "Opening Project…",
                isBackupRecovery
                    ? "Opening the backup as a recovered project. Save As will be required before saving."
                    : "Opening the PES file. It may take a few seconds for large projects.",
                delayMs: 2000,
                estimatedDurationMs: 60_000);
        }
        private static bool IsBackupFile(string filePath)
            => string.Equals(Path.GetExtension(filePath), ".peb", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// With no current path, as after New, Save prompts like Save As and proposes the recovered
        /// name when one exists. The file is written first, then added to recent projects and
        /// backed up; a backup failure only warns. If SaveToPath throws, the catch runs, so the
        /// document is not marked clean.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(_currentFilePath))
                {
                    var save = new SaveFileDialog
                    {
                        Filter = "PHASER ES File (*.pes)|*.pes",
                        DefaultExt = "pes",
                        Title = "PHASER ES Save",
                        FileName = _recoveredSuggestedFileName ?? "FlowSheet.pes",
                        AddExtension = true
                    };

                    if (save.ShowDialog(this) != true) return;

                    _currentFilePath = save.FileName;
                    Title = "PHASER Engineering Suite V2.1- " + Path.GetFileName(_currentFilePath);
                }

                SaveToPath(_currentFilePath);
                AddRecentProject(_currentFilePath);
                CreateBackupAfterSuccessfulSave(_currentFilePath);
                // Cleared so later saves no longer propose the recovered name.
                _recoveredSuggestedFileName = null;
                CloseBackstageAndFocusFlowSheet();
                MessageBox.Show("Save completed.", "Save", MessageBoxButton.OK, MessageBoxImage.Information);
                WinHelper.MarkClean("Save_Click");
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occurred while saving: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Always prompts. The dialog proposes the current file name, or the recovered or default
        /// name when no path is set, and the chosen path becomes the current one before writing.
        /// </summary>
        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var save = new SaveFileDialog
                {
                    Filter = "PHASER ES File (*.pes)|*.pes",
                    DefaultExt = "pes",
                    Title = "PHASER ES Save As",
                    FileName = string.IsNullOrEmpty(_currentFilePath) ? (_recoveredSuggestedFileName ?? "FlowSheet.pes") : System.IO.Path.GetFileName(_currentFilePath),
                    AddExtension = true
                };

                if (save.ShowDialog(this) != true) return;

                _currentFilePath = save.FileName;
                Title = "PHASER Engineering Suite V2.1- " + Path.GetFileName(_currentFilePath);

                SaveToPath(_currentFilePath);
                AddRecentProject(_currentFilePath);
                CreateBackupAfterSuccessfulSave(_currentFilePath);
                _recoveredSuggestedFileName = null;
                CloseBackstageAndFocusFlowSheet();
                MessageBox.Show("Save As completed.", "Save", MessageBoxButton.OK, MessageBoxImage.Information);
                WinHelper.MarkClean("SaveAs_Click");
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occurred during Save As: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void SetReport_Click(object sender, RoutedEventArgs e)
        {
            var setWindow = new reportsetWindow(AllItems) { Owner = this };
            WinHelper.ShowDialogWithShake(setWindow);
        }
        private void Print_Click(object sender, RoutedEventArgs e)
        {
            var reportWindow = new reportWindow(AllItems, GetReportFlowSheetSources()) { Owner = this };
            WinHelper.ShowDialogWithShake(reportWindow);

        }
        #region New File
        /// <summary>
        /// Releases the old project's references, clears items, images and user shapes, then puts
        /// the default settings items into AllItems before choosing the user settings item from
        /// them. Next it builds the default HMB file and flow sheets and refreshes the views. On an
        /// exception the error is shown and false is returned.
        /// </summary>
        private bool NewCreated()
        {
            try
            {
                PrepareForProjectSwitch();

                MainErrorWindowTextBox.Clear();

                AllItems.Clear();
                _embeddedAnnoImages.Clear();
                ClearProjectUserShapes();

                AppSettings.LoadPipeScheduleTableFromDefault();
                AppSettings.EnsureUserAppSettings(AllItems);
                AppSettings.EnsureUserPipeSettings(AllItems);
                AppSettings.EnsureUserAnnoSettings(AllItems);

                // The user settings item is the first item whose Data has a second entry equal to
                // "uass01"; it becomes null when none matches.
                AppSettings.GlobalProjectData.UserSetItem =
                    AllItems.FirstOrDefault(x => x != null &&
                                                 x.Data != null &&
                                                 x.Data.Count > 1 &&
                                                 x.Data[1] == "uass01");

                AppSettings.GlobalProjectData.CurrentHmbFile = AppSettings.CreateDefaultHmbFile();
                AppSettings.EnsureCurrentHmbFile();
                InitializeDefaultFlowSheets();
                RefreshFlowSheet(false);
                RestoreActiveFlowSheetViewState();
                RefreshLeftPalette();
                ApplyColorPalette();
                ApplyAnnoColorPalette();

                // ─── Reset file path so Ctrl+S / File>Save prompts a save dialog ───
                _currentFilePath = null;
                _recoveredSuggestedFileName = null;
                Title = "PHASER Engineering Suite V2.1- (New Document)";

                CloseBackstageAndFocusFlowSheet();
                // The deferred memory cleanup is scheduled only once the window is loaded.
                if (IsLoaded)
                    ScheduleProjectSwitchMemoryCleanup();

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occurred while creating a new document: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return false;
        }

        /// <summary>
        /// A backup failure only shows a warning, since the project file has already been written.
        /// </summary>
        private void CreateBackupAfterSuccessfulSave(string filePath)
        {
            if (TryCreateProjectBackup(filePath, out var backupMessage))
                return;

            MessageBox.Show(
                "The project was saved successfully, but its backup could not be created.\n\n" +
                (string.IsNullOrWhiteSpace(backupMessage) ? "Unknown backup error." : backupMessage),
                "Backup Warning",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Releases UI and helper references tied to the currently opened PES.
        /// Called before opening a new file or creating a new document.
        /// </summary>
        private void PrepareForProjectSwitch()
        {
            NotifyAiDocumentChanged();
            ResetFlowSheetInteractionState();

            // Activation handling stays suppressed while child windows close; the finally turns it
            // back on even if closing throws.
            _suppressFlowSheetActivation = true;
            try
            {
                CloseAllChildWindows();
            }
            finally
            {
                _suppressFlowSheetActivation = false;
            }

            // These static caches are cleared because they outlive the project that filled them.
            OBLELIX.Helpers.Shape3DRenderer.ObstacleManager.InvalidateAll();
            OBLELIX.Helpers.Shape3DRenderer.ShapeBoundsManager.InvalidateAll();
            OBLELIX.Utils.PipeCatalogHelper.PipeTotalDataEntries.Clear();
        }
        /// <summary>
        /// Waits until the dispatcher is idle, then another 1.5 seconds, then forces blocking,
        /// compacting full collections; the second one also compacts the large object heap once.
        /// Exceptions are swallowed because an async void method has no caller to observe them.
        /// </summary>
        private async void ScheduleProjectSwitchMemoryCleanup()
        {
            try
            {
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                await Task.Delay(1500);

                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
                GC.WaitForPendingFinalizers();
                System.Runtime.GCSettings.LargeObjectHeapCompactionMode =
                    System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);

                Process.GetCurrentProcess().Refresh();
                _ = GC.GetGCMemoryInfo();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Prefers the original project name. Otherwise it takes the part of the backup name before
        /// the first "__", which is the sanitized base that CreateUniqueBackupFileName put there.
        /// Example: "Plant__&lt;stamp&gt;__&lt;hash&gt;.peb" with no original path gives
        /// "Plant_Recovered_&lt;local yyyyMMdd_HHmmss&gt;.pes".
        /// </summary>
        private static string CreateRecoveredSuggestedFileName(string originalFilePath, string backupFilePath)
        {
            var source = !string.IsNullOrWhiteSpace(originalFilePath)
                ? Path.GetFileNameWithoutExtension(originalFilePath)
                : Path.GetFileNameWithoutExtension(backupFilePath).Split("__", StringSplitOptions.None)[0];

            if (string.IsNullOrWhiteSpace(source))
                source = "RecoveredProject";

            return $"{source}_Recovered_{DateTime.Now:yyyyMMdd_HHmmss}.pes";
        }
        #endregion
    }
}
