/*
 * Saves and opens project files: a fixed header (PES_MAGIC, a one-byte format version and an Int32
 * length) followed by a zip archive. The archive holds the drawing item list, the flowsheet data,
 * the user symbols, the pipe table, the HMB data and any embedded annotation images. SaveToPath
 * builds the whole archive in memory before it writes to disk. LoadFromPath only parses and
 * validates into a PesLoadResult, and OpenPesFromPath applies that result to the window and to
 * AppSettings. ConfirmSaveIfDirty, EnsureSaved and OnClosing connect saving to the dirty flag kept
 * by WinHelper, and RunBackstageAction defers Backstage commands and stops them from running twice
 * at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fluent;
using Microsoft.Win32;
using OBLELIX.Helpers;
using OBLELIX.Models;

namespace OBLELIX
{
    public partial class MainWindow
    {
        // ============================================================
        // [File] Save / Load Core Logic (.pes Compatible)
        // ============================================================
        private void SaveToPath(string path)
        {
            // Pushes the current view state, sheet link info and sheet order into the project data
            // first, so the GetFlowSheetProjectData call below serializes up-to-date values.
            AppSettings.EnsureCurrentHmbFile();
            SaveActiveFlowSheetViewState();
            SyncOpcSheetLinkInfo();
            UpdateFlowSheetOrderData(false);

            // A name such as "Plant" becomes "Plant.pes", while "Plant.PES" is kept as it is
            // because the check ignores case.
            if (!path.EndsWith(".pes", StringComparison.OrdinalIgnoreCase))
                path = path + ".pes";

            // LoadFromPath rejects any version byte other than 3, so this value and that check
            // have to change together.
            const byte PesFormatVersion = 3;
            byte[] zipBytes;

            // The archive is built fully in memory, so if a validation throws while packing, the
            // target file has not yet been opened or truncated.
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
                {
                    // Each item gets a new Data list, so rewriting image paths below changes only
                    // the saved copy and never the live items in AllItems.
                    var itemsForSave = AllItems
                        .Select(src => new DrawingItem
                        {
                            Id = src.Id,
                            Data = new List<string>(src.Data ?? new List<string>())
                        })
                        .ToList();

                    // Only items whose Data[1] is "imag01" carry an image, and its source path is
                    // held in Data[11].
                    foreach (DrawingItem src in itemsForSave.Where(i => string.Equals(i.Data.ElementAtOrDefault(1), "imag01", StringComparison.OrdinalIgnoreCase)))
                    {
                        string symbolPath = src.Data.ElementAtOrDefault(11) ?? "";
                        if (string.IsNullOrWhiteSpace(symbolPath))
                            continue;

                        byte[] imgBytes = null;

                        // The cached bytes come first, so an image loaded from an earlier .pes
                        // file can be saved again even though its "images/..." path is not a file
                        // on disk.
                        if (_embeddedAnnoImages.TryGetValue(symbolPath, out byte[] cached))
                            imgBytes = cached;
                        else if (File.Exists(symbolPath))
                            imgBytes = File.ReadAllBytes(symbolPath);

                        // A path with no cache entry and no file on disk is skipped and keeps its
                        // original text in the saved JSON.
                        if (imgBytes == null || imgBytes.Length == 0)
                            continue;

                        // The extension falls back to ".png" when the path has none.
                        string extension = Path.GetExtension(symbolPath);
                        if (string.IsNullOrWhiteSpace(extension))
                            extension = ".png";

                        // Example: with Data[0] "A7" and a source path ending in "logo.PNG", the
                        // entry is "images/A7.png", and that same string replaces Data[11] below.
                        string entryName = "images/" + src.Data[0] + extension.ToLowerInvariant();

                        using (var entryStream = zip.CreateEntry(entryName, CompressionLevel.Optimal).Open())
                        {
                            entryStream.Write(imgBytes, 0, imgBytes.Length);
                        }

                        // 그리고: 저장 JSON 안의 경로를 zip 내부 경로로 교체
                        src.Data[11] = entryName;
                    }

                    // The item list uses default serializer options here, and LoadFromPath reads
                    // it back with defaults as well.
                    using (var entryStream = zip.CreateEntry("project.json", CompressionLevel.Optimal).Open())
                    using (var writer = new StreamWriter(entryStream, new UTF8Encoding(false)))
                    {
                        var opt = new JsonSerializerOptions { WriteIndented = true };
                        string json = JsonSerializer.Serialize(itemsForSave, opt);
                        writer.Write(json);
                    }

                    // The flowsheet data and user symbols go through PesJsonOptions, which is the
                    // same option set their readers use.
                    WriteZipJsonEntry(zip, "data/flowsheets.json", GetFlowSheetProjectData());
                    WriteProjectUserShapesToZip(zip);

                    // Pipe 데이터도 저장
                    using (var entryStream = zip.CreateEntry("data/pipedata.json", CompressionLevel.Optimal).Open())
                    using (var writer = new StreamWriter(entryStream, new UTF8Encoding(false)))
                    {
                        var opt = new JsonSerializerOptions { WriteIndented = true };
                        // The pipe table is written as JSON, and LoadFromPath hands it back as raw
                        // text to AppSettings.LoadPipeScheduleTableFromPESfile.
                        string json = JsonSerializer.Serialize(AppSettings.PipeNPSList, opt);
                        writer.Write(json);
                    }

                    using (var entryStream = zip.CreateEntry("data/hmb01.json", CompressionLevel.Optimal).Open())
                    using (var writer = new StreamWriter(entryStream, new UTF8Encoding(false)))
                    {
                        var opt = new JsonSerializerOptions { WriteIndented = true };
                        // EnsureCurrentHmbFile was called at the start, so CurrentHmbFile is set
                        // before it is serialized here.
                        string json = JsonSerializer.Serialize(AppSettings.GlobalProjectData.CurrentHmbFile, opt);
                        writer.Write(json);
                    }
                }

                // ToArray runs after the ZipArchive has been disposed, because the archive writes
                // its central directory only on dispose; leaveOpen keeps the MemoryStream usable
                // here.
                zipBytes = ms.ToArray();
            }

            // FileMode.Create overwrites any existing file, and this is the first point in the
            // method that touches the target path.
            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            using var bw = new BinaryWriter(fs);

            // BinaryWriter writes the byte array, then the version byte, then the length as 4
            // little-endian bytes, then the zip, which matches what LoadFromPath reads.
            bw.Write(PES_MAGIC);
            bw.Write(PesFormatVersion);
            bw.Write(zipBytes.Length);
            bw.Write(zipBytes);
        }

        /// <summary>
        /// Writes the text as UTF-8 without a byte order mark, and a null text becomes an empty
        /// entry.
        /// </summary>
        private static void WriteZipTextEntry(ZipArchive zip, string entryPath, string text)
        {
            using var entryStream = zip.CreateEntry(entryPath, CompressionLevel.Optimal).Open();
            using var writer = new StreamWriter(entryStream, new UTF8Encoding(false));
            writer.Write(text ?? "");
        }

        /// <summary>
        /// Serializes with PesJsonOptions and stores the result as a UTF-8 text entry.
        /// </summary>
        private static void WriteZipJsonEntry<T>(ZipArchive zip, string entryPath, T value)
        {
            string json = JsonSerializer.Serialize(value, PesJsonOptions);
            WriteZipTextEntry(zip, entryPath, json);
        }

        /// <summary>
        /// The StreamReader detects and drops a byte order mark if one is present, so entries
        /// written with or without one both read back as plain text.
        /// </summary>
        private static string ReadZipTextEntry(ZipArchiveEntry entry)
        {
            using var entryStream = entry.Open();
            using var reader = new StreamReader(entryStream, Encoding.UTF8);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Writes "usershapes/index.json" with the metadata of every symbol, then one folder per
        /// symbol that holds symbol.xaml and design.json, all sorted by SymbolId ignoring case.
        /// </summary>
        private void WriteProjectUserShapesToZip(ZipArchive zip)
        {
            var index = _projectUserShapes.Values
                .OrderBy(shape => shape.SymbolId, StringComparer.OrdinalIgnoreCase)
                .Select(shape =>
                {
                    // Any symbol with a blank required field stops the save with
                    // InvalidDataException, because ReadProjectUserShapesFromZip would reject the
                    // same data on load.
                    if (string.IsNullOrWhiteSpace(shape.SymbolId))
                        throw new InvalidDataException("A project user symbol has an empty SymbolId.");

                    if (string.IsNullOrWhiteSpace(shape.BaseType))
                        throw new InvalidDataException("The BaseType of user symbol \"" + shape.SymbolId + "\" is empty.");

                    if (string.IsNullOrWhiteSpace(shape.DisplayName))
                        throw new InvalidDataException("The DisplayName of user symbol \"" + shape.SymbolId + "\" is empty.");

                    if (string.IsNullOrWhiteSpace(shape.XamlText))
                        throw new InvalidDataException("The XAML of user symbol \"" + shape.SymbolId + "\" is empty.");

                    return new ProjectUserShapeIndexItem
                    {
                        SymbolId = shape.SymbolId,
                        BaseType = shape.BaseType,
                        DisplayName = shape.DisplayName,
                        Width = shape.Width,
                        Height = shape.Height,
                        Connectors = shape.Connectors ?? new List<ProjectUserShapeConnector>()
                    };
                })
                .ToList();

            // The index is written even when there are no user symbols, because the reader treats
            // a missing index.json as a corrupt file.
            WriteZipJsonEntry(zip, "usershapes/index.json", index);

            // Example: the symbol "Valve2" produces "usershapes/Valve2/symbol.xaml" and
            // "usershapes/Valve2/design.json", and a null Design is written as a default
            // ProjectUserShapeDesign.
            foreach (var userShape in _projectUserShapes.Values
                         .OrderBy(shape => shape.SymbolId, StringComparer.OrdinalIgnoreCase))
            {
                string folderPath = "usershapes/" + userShape.SymbolId;

                WriteZipTextEntry(zip, folderPath + "/symbol.xaml", userShape.XamlText);

                WriteZipJsonEntry(
                    zip,
                    folderPath + "/design.json",
                    userShape.Design ?? new ProjectUserShapeDesign());
            }
        }

        /// <summary>
        /// Rebuilds the user symbols from the index and their per-symbol folders, and throws
        /// InvalidDataException on the first missing, blank or duplicate piece instead of skipping
        /// it.
        /// </summary>
        private static List<ProjectUserShape> ReadProjectUserShapesFromZip(ZipArchive zip)
        {
            var indexEntry = zip.GetEntry("usershapes/index.json")
                ?? throw new InvalidDataException("usershapes/index.json is missing.");

            string indexText = ReadZipTextEntry(indexEntry);

            var indexItems = JsonSerializer.Deserialize<List<ProjectUserShapeIndexItem>>(
                indexText,
                PesJsonOptions);

            // Deserialize returns null for the JSON literal null, and that case is treated as an
            // invalid index.
            if (indexItems == null)
                throw new InvalidDataException("usershapes/index.json is invalid.");

            var result = new List<ProjectUserShape>();
            var symbolIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var indexItem in indexItems)
            {
                // Values are trimmed before they are checked, so a SymbolId made only of spaces
                // counts as empty.
                string symbolId = indexItem.SymbolId?.Trim() ?? "";
                string baseType = indexItem.BaseType?.Trim() ?? "";
                string displayName = indexItem.DisplayName?.Trim() ?? "";

                if (string.IsNullOrWhiteSpace(symbolId))
                    throw new InvalidDataException("A user symbol has an empty SymbolId.");

                if (string.IsNullOrWhiteSpace(baseType))
                    throw new InvalidDataException("The BaseType is empty: " + symbolId);

                if (string.IsNullOrWhiteSpace(displayName))
                    throw new InvalidDataException("The DisplayName is empty: " + symbolId);

                // Duplicates are found ignoring case, so "Pump1" and "PUMP1" would both map to the
                // same zip folder and are rejected.
                if (!symbolIds.Add(symbolId))
                    throw new InvalidDataException("A duplicate user symbol ID was found: " + symbolId);

                string folderPath = "usershapes/" + symbolId;
                string xamlPath = folderPath + "/symbol.xaml";
                string designPath = folderPath + "/design.json";

                var xamlEntry = zip.GetEntry(xamlPath);
                if (xamlEntry == null)
                    throw new InvalidDataException("The user symbol XAML is missing: " + symbolId);

                var designEntry = zip.GetEntry(designPath)
                    ?? throw new InvalidDataException("The user symbol design is missing: " + symbolId);

                string xamlText = ReadZipTextEntry(xamlEntry);

                if (string.IsNullOrWhiteSpace(xamlText))
                    throw new InvalidDataException("The user symbol XAML is empty: " + symbolId);

                string designText = ReadZipTextEntry(designEntry);

                var design = JsonSerializer.Deserialize<ProjectUserShapeDesign>(
                    designText,
                    PesJsonOptions)
                    ?? throw new InvalidDataException("The user symbol design is invalid: " + symbolId);

                // ShapeType is BaseType with "99" appended, so "PMP" becomes "PMP99". ImagePath
                // and DesignPath point inside the archive and not to files on disk.
                var userShape = new ProjectUserShape
                {
                    SymbolId = symbolId,
                    BaseType = baseType,
                    ShapeType = baseType + "99",
                    DisplayName = displayName,
                    Width = indexItem.Width,
                    Height = indexItem.Height,
                    ImagePath = xamlPath,
                    DesignPath = designPath,
                    XamlText = xamlText,
                    Design = design,
                    Connectors = indexItem.Connectors ?? new List<ProjectUserShapeConnector>()
                };

                result.Add(userShape);
            }

            return result;
        }

        private static void ValidateUserShapeReferences(
            IEnumerable<DrawingItem> items,
            IEnumerable<ProjectUserShape> userShapes)
        {
            // Collects the defined symbol IDs, ignoring case, so they can be compared with the IDs
            // referenced by items.
            var availableIds = userShapes
                .Where(shape => !string.IsNullOrWhiteSpace(shape.SymbolId))
                .Select(shape => shape.SymbolId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Items whose Data[0] starts with "SHP" name a user symbol at
            // USER_SHAPE_ID_DATA_INDEX. A blank ID is ignored, and each missing ID is reported
            // once, sorted.
            var missingIds = items
                .Where(item =>
                    item?.Data != null &&
                    (item.Data.ElementAtOrDefault(0)?.StartsWith(
                        "SHP",
                        StringComparison.OrdinalIgnoreCase) ?? false))
                .Select(item =>
                    item.Data.ElementAtOrDefault(USER_SHAPE_ID_DATA_INDEX)?.Trim() ?? "")
                .Where(symbolId =>
                    !string.IsNullOrWhiteSpace(symbolId) &&
                    !availableIds.Contains(symbolId))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(symbolId => symbolId, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // When every referenced ID is defined, nothing is thrown. Example: if items reference
            // "A", "b" and "B" and only "A" is defined, the message lists "b" once.
            if (missingIds.Count == 0)
                return;

            throw new InvalidDataException(
                "The PES file references user symbols whose definitions are missing:\n\n" +
                string.Join("\n", missingIds));
        }

        /// <summary>
        /// Returns true once the project is fully applied. On any exception it shows the message
        /// and returns false. When openAsRecovered is set, the file is treated as a backup: no
        /// current path is kept and the document is marked dirty.
        /// </summary>
        private bool OpenPesFromPath(
            string filePath,
            bool showCompletedMessage = true,
            bool openAsRecovered = false,
            string recoveredOriginalFilePath = null)
        {
            try
            {
                // LoadFromPath changes no global state, so a corrupt file fails here before the
                // open project is touched.
                var loadResult = LoadFromPath(filePath);
                var items = loadResult.Items;

                if (items.Count == 0)
                    throw new Exception("The file content is empty.");

                // The item whose Data[1] is "uass01" holds the project settings, and its Data[2]
                // holds the saved version text.
                var userItem = items.FirstOrDefault(item =>
                    item.Data.Count > 1 &&
                    string.Equals(item.Data[1], "uass01", StringComparison.OrdinalIgnoreCase));

                string fileVersionText = userItem?.Data.ElementAtOrDefault(2);

                // The file is refused only when both version strings parse and the file's version
                // is greater; a missing or unparsable version passes.
                if (!string.IsNullOrWhiteSpace(fileVersionText) &&
                    Version.TryParse(fileVersionText, out var fileVersion) &&
                    Version.TryParse("2.1.0", out var currentVersion) &&
                    fileVersion > currentVersion)
                {
                    throw new Exception(
                        $"This file was saved with a newer version.\n\n" +
                        $"File version: {fileVersion}\n" +
                        $"Current app version: {currentVersion}\n\n" +
                        $"Please update to the latest version of PHASER Engineering Suite and try again.");
                }

                // A missing pipe entry is not fatal. The default table is loaded and the user is
                // warned.
                if (loadResult.PipeJson != null)
                {
                    AppSettings.LoadPipeScheduleTableFromPESfile(loadResult.PipeJson);
                }
                else
                {
                    // ✅ [안전 장치] UserPipeSize 데이터가 없을 경우 시스템 기본값 사용
                    AppSettings.LoadPipeScheduleTableFromDefault();

                    // ✅ [메시지 출력] 사용자에게 알림
                    MessageBox.Show(
                        "Unable to read pipe data from the PES file. Restored the system default pipedata.",
                        "Pipe Data Recovery",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                }

                // A null Hmb means the entry was absent or failed to parse, and in both cases a
                // default HMB file is created.
                if (loadResult.Hmb != null)
                {
                    AppSettings.GlobalProjectData.CurrentHmbFile = loadResult.Hmb;
                }
                else
                {
                    AppSettings.GlobalProjectData.CurrentHmbFile = AppSettings.CreateDefaultHmbFile();
                    AppSettings.EnsureCurrentHmbFile();
                }

                // The cache is replaced instead of merged, so images from the previous project are
                // not written into this one on the next save.
                _embeddedAnnoImages.Clear();
                foreach (var image in loadResult.EmbeddedImages)
                    _embeddedAnnoImages[image.Key] = image.Value;

                // The project switch preparation and the clearing of the error text run before
                // AllItems is replaced.
                PrepareForProjectSwitch();
                MainErrorWindowTextBox.Clear();

                AllItems.Clear();
                AllItems.AddRange(items);

                ReplaceProjectUserShapes(loadResult.UserShapes);
                ReplaceFlowSheetProjectData(loadResult.FlowSheets);

                AppSettings.EnsureUserAppSettings(AllItems);
                AppSettings.EnsureUserPipeSettings(AllItems);
                AppSettings.EnsureUserAnnoSettings(AllItems);
                AppSettings.EnsureCurrentHmbFile();
                // The settings item is looked up again after the Ensure calls, because those calls
                // receive AllItems and may add to it.
                AppSettings.GlobalProjectData.UserSetItem = AllItems.FirstOrDefault(item =>
                    item.Data.Count > 1 &&
                    string.Equals(item.Data[1], "uass01", StringComparison.OrdinalIgnoreCase));

                // Without the settings item, the stamp writes below to Data[31] through Data[35]
                // would have no target.
                if (AppSettings.GlobalProjectData.UserSetItem == null)
                    throw new Exception("The project settings could not be found.");

                RefreshAllFlowSheetDocuments(syncOpcWidths: true);
                RestoreActiveFlowSheetViewState();

                // Stamps the settings item with the open date, time, user name, machine name and
                // the first IPv4 address of this host, or "Unknown" if there is none.
                AppSettings.GlobalProjectData.UserSetItem.Data[31] = DateTime.Now.ToString("yyyy-MM-dd");
                AppSettings.GlobalProjectData.UserSetItem.Data[32] = DateTime.Now.ToString("HH:mm:ss");
                AppSettings.GlobalProjectData.UserSetItem.Data[33] = Environment.UserName;
                AppSettings.GlobalProjectData.UserSetItem.Data[34] = Environment.MachineName;
                AppSettings.GlobalProjectData.UserSetItem.Data[35] =
                    System.Net.Dns
                        .GetHostEntry(System.Net.Dns.GetHostName())
                        .AddressList
                        .FirstOrDefault(ip =>
                            ip.AddressFamily ==
                            System.Net.Sockets.AddressFamily.InterNetwork)?.ToString()
                    ?? "Unknown";

                // For a recovered open, the title uses the original file name when it is known,
                // and otherwise a name derived from the backup file name.
                if (openAsRecovered)
                {
                    string displayName;

                    if (!string.IsNullOrWhiteSpace(recoveredOriginalFilePath))
                    {
                        displayName = Path.GetFileName(recoveredOriginalFilePath);
                    }
                    else
                    {
                        // Example: a backup named "Plant__1200.pes" gives the base "Plant" and the
                        // title name "Plant.pes", and a base that is empty after the cut gives
                        // "Recovered Project".
                        string backupBaseName = Path.GetFileNameWithoutExtension(filePath);
                        int recoverySeparatorIndex = backupBaseName.IndexOf(
                            "__",
                            StringComparison.OrdinalIgnoreCase);

                        if (recoverySeparatorIndex >= 0)
                            backupBaseName = backupBaseName[..recoverySeparatorIndex];

                        displayName = string.IsNullOrWhiteSpace(backupBaseName)
                            ? "Recovered Project"
                            : backupBaseName + ".pes";
                    }

                    // Clearing the path makes the next EnsureSaved show the save dialog, with the
                    // suggested name taken from CreateRecoveredSuggestedFileName.
                    _currentFilePath = null;
                    _recoveredSuggestedFileName = CreateRecoveredSuggestedFileName(
                        recoveredOriginalFilePath,
                        filePath);

                    Title = $"PHASER Engineering Suite V2.1- Recovered - {displayName}";
                }
                else
                {
                    _currentFilePath = filePath;
                    _recoveredSuggestedFileName = null;

                    AddRecentProject(_currentFilePath);
                    Title = "PHASER Engineering Suite V2.1- " + Path.GetFileName(_currentFilePath);
                }

                RefreshLeftPalette();

                // Closes Backstage from OPEN and moves focus to the actual FlowSheet.
                // OPEN opens the project only. It does not force FIT WORK.
                CloseBackstageAndFocusFlowSheet();

                // The file is clean only after the full project and child document state are reloaded.
                if (openAsRecovered)
                {
                    WinHelper.MarkDirty("Backup opened as recovered document");
                }
                else
                {
                    WinHelper.MarkClean("OpenPesFromPath completed");
                }

                // Only a full pass reaches this line, and the caller uses the result to know
                // whether the project was switched.
                return true;
            }
            catch (Exception ex)
            {
                // Every failure, including the newer-version and missing-settings cases, is
                // reported to the user through this one dialog.
                MessageBox.Show(
                    "An error occurred while opening the file:\n\n" + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return false;
            }
        }

        /// <summary>
        /// Reads and checks the header, then reads each zip entry into a PesLoadResult. The
        /// flowsheets, user symbols and item list are required, while pipe data, HMB data and
        /// images are optional.
        /// </summary>
        private PesLoadResult LoadFromPath(string path)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The smallest possible header is 9 bytes (4 for the magic, 1 for the version, 4 for
            // the length), and any shorter file is rejected.
            if (fs.Length < 4 + 1 + 4)
                throw new Exception("The PES file is corrupted or not a valid format.");

            using var br = new BinaryReader(fs, Encoding.UTF8, leaveOpen: true);

            // ReadBytes can return fewer than 4 bytes at end of stream, so the length is checked
            // before the comparison with PES_MAGIC.
            byte[] magic = br.ReadBytes(4);
            if (magic.Length != 4 || !magic.SequenceEqual(PES_MAGIC))
                throw new Exception("This is not a valid PES file.");

            byte ver = br.ReadByte();
            if (ver != 3)
                throw new Exception("This PES file format is no longer supported.");

            // The declared zip length has to be positive and fit within the bytes that remain, so
            // a damaged length field cannot trigger a large read past the end of the file.
            int len = br.ReadInt32();
            long remainingBytes = fs.Length - fs.Position;
            if (len <= 0 || len > remainingBytes)
                throw new Exception("The PES file is corrupted or the format does not match.");

            byte[] zipBytes = br.ReadBytes(len);
            if (zipBytes.Length != len)
                throw new Exception("The PES file is corrupted or the format does not match.");

            // Header errors above keep their own messages, while any failure inside the archive is
            // wrapped by the catch below.
            try
            {
                using (var ms = new MemoryStream(zipBytes))
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Read, leaveOpen: false))
                {
                    // Pipe, HMB and image data are only read here. OpenPesFromPath applies them to
                    // global state once every check on the file has passed.
                    string pipeJson = null;
                    var pipeEntry = zip.GetEntry("data/pipedata.json");
                    if (pipeEntry != null)
                    {
                        using var entryStream = pipeEntry.Open();
                        using var reader = new StreamReader(entryStream, Encoding.UTF8);
                        pipeJson = reader.ReadToEnd();
                    }

                    var hmbEntry = zip.GetEntry("data/hmb01.json");
                    AppSettings.HmbFile loadedHmb = null;

                    // An HMB entry that cannot be parsed is set to null, and OpenPesFromPath
                    // replaces it with a default. A JSON null becomes a default file that is then
                    // normalized.
                    if (hmbEntry != null)
                    {
                        try
                        {
                            using var entryStream = hmbEntry.Open();
                            using var reader = new StreamReader(entryStream, Encoding.UTF8);
                            string hmbJson = reader.ReadToEnd();

                            loadedHmb = JsonSerializer.Deserialize<AppSettings.HmbFile>(hmbJson);

                            loadedHmb ??= AppSettings.CreateDefaultHmbFile();
                            AppSettings.NormalizeHmbFile(loadedHmb);
                        }
                        catch
                        {
                            loadedHmb = null;
                        }
                    }

                    // 이미지 로드
                    var loadedImages = new Dictionary<string, byte[]>();

                    // Entries with an empty Name are folder entries and are skipped.
                    foreach (var ent in zip.Entries.Where(e => e.FullName.StartsWith("images/", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(e.Name)))
                    {
                        using var s = ent.Open();
                        using var ms2 = new MemoryStream();
                        s.CopyTo(ms2);

                        // Images are keyed by their full entry name, such as "images/A7.png",
                        // which is the value SaveToPath wrote into Data[11]. The save cache lookup
                        // therefore finds them again.
                        loadedImages[ent.FullName] = ms2.ToArray();
                    }

                    var userShapes = ReadProjectUserShapesFromZip(zip);

                    var projectDataEntry = zip.GetEntry("data/flowsheets.json");
                    if (projectDataEntry == null)
                        throw new Exception("The PES file is corrupted or the format does not match. (data/flowsheets.json missing)");

                    string projectDataJson = ReadZipTextEntry(projectDataEntry);
                    FlowSheetProjectData projectData = JsonSerializer.Deserialize<FlowSheetProjectData>(projectDataJson, PesJsonOptions);

                    if (projectData == null)
                        throw new Exception("The flowsheet data is invalid.");

                    // project.json (item 리스트) 읽기
                    var projectEntry = zip.GetEntry("project.json");
                    if (projectEntry == null)
                        throw new Exception("The PES file is corrupted or the format does not match. (project.json missing)");

                    using var s2 = projectEntry.Open();
                    using var reader2 = new StreamReader(s2, Encoding.UTF8);
                    string json = reader2.ReadToEnd();

                    // The item list is read with default options, which matches how SaveToPath
                    // wrote it.
                    var loaded = JsonSerializer.Deserialize<List<DrawingItem>>(json);
                    if (loaded == null)
                        throw new Exception("The PES file content is empty.");

                    // Runs after both the items and the symbols are loaded, so any item that
                    // points to an undefined symbol stops the load.
                    ValidateUserShapeReferences(loaded, userShapes);

                    return new PesLoadResult
                    {
                        Items = loaded,
                        UserShapes = userShapes,
                        FlowSheets = projectData,
                        PipeJson = pipeJson,
                        Hmb = loadedHmb,
                        EmbeddedImages = loadedImages
                    };
                }
            }
            catch (Exception ex)
            {
                // Keeps the inner exception and appends its message, so the user sees which entry
                // failed.
                throw new Exception("The PES file is corrupted or the format does not match.\n\n" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns true when the caller may go ahead, either because nothing is dirty, the user
        /// chose No, or the save succeeded. It returns false on Cancel or on a failed or cancelled
        /// save.
        /// </summary>
        private bool ConfirmSaveIfDirty()
        {
            if (!WinHelper.IsDirty)
                return true;

            // Win32 MessageBox with default button = Yes (no keyboard hook needed)
            var result = System.Windows.MessageBox.Show(
                "Do you want to save your changes?",
                "PHASER Engineering Suite",
                System.Windows.MessageBoxButton.YesNoCancel,
                System.Windows.MessageBoxImage.Question);

            if (result == System.Windows.MessageBoxResult.Cancel)
                return false; // 취소

            if (result == System.Windows.MessageBoxResult.No)
                return true;

            // Yes → 저장 시도
            return EnsureSaved();
        }

        /// <summary>
        /// Saves to the current path, or asks for one first when there is none, and returns false
        /// if the user cancels the dialog or the save throws.
        /// </summary>
        private bool EnsureSaved()
        {
            try
            {
                // No path is set for a new document or for one opened as recovered, and the
                // recovered suggestion is used as the default name when present.
                if (string.IsNullOrEmpty(_currentFilePath))
                {
                    var sfd = new SaveFileDialog
                    {
                        Filter = "PHASER ES File (*.pes)|*.pes",
                        DefaultExt = "pes",
                        Title = "PHASER ES Save",
                        FileName = _recoveredSuggestedFileName ?? "FlowSheet.pes",
                        AddExtension = true
                    };

                    if (sfd.ShowDialog(this) != true)
                        return false;

                    // The path and the title are set before the save runs, so if SaveToPath throws
                    // afterwards, the chosen path stays set.
                    _currentFilePath = sfd.FileName;
                    Title = "PHASER Engineering Suite V2.1 - " + Path.GetFileName(_currentFilePath);
                }

                // The recent list, the backup, the suggested name reset and the clean mark follow
                // only after a successful write, so a failed save leaves the document dirty.
                SaveToPath(_currentFilePath);
                AddRecentProject(_currentFilePath);
                CreateBackupAfterSuccessfulSave(_currentFilePath);
                _recoveredSuggestedFileName = null;

                // ✅ V200_12: 실제 저장 완료 후 더티 해제
                WinHelper.MarkClean("EnsureSaved");

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error while saving: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// The base handler runs first so that other handlers can cancel, and the save prompt is
        /// shown only if the close is still going ahead.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);

            if (e.Cancel)
                return; // 이미 외부에서 취소됨

            // 더티가 아니면 그냥 닫기
            if (!ConfirmSaveIfDirty())
                e.Cancel = true;
        }

        // Backstage 버튼에서 호출할 공통 유틸
        private void RunBackstageAction(object sender, Action action)
        {
            // The flag stays set from the click until the deferred action has finished, so clicks
            // that arrive in between are ignored.
            if (_inBackstageAction)
                return;

            _inBackstageAction = true;

            if (sender is BackstageTabItem backstageTab)
            {
                BackstageTabs.SelectedItem = backstageTab;
                backstageTab.Focus();
                Keyboard.Focus(backstageTab);
            }

            // Running the action at Background priority lets the tab selection and focus change
            // take effect before the action starts, and the finally block clears the flag even if
            // the action throws.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    action();
                }
                finally
                {
                    _inBackstageAction = false;
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
    }

}
