using System;
using System.Collections.Generic;
using System.IO;

namespace OBLELIX.Models;

/// <summary>
/// One entry of the recent project list shown in the backstage.
/// </summary>
public sealed class RecentProjectItem
{
    public RecentProjectItem(string filePath)
    {
        FilePath = filePath ?? "";
    }

    public string FilePath { get; }
    public string DisplayText => System.IO.Path.GetFileName(FilePath);
    public string Path => FilePath;
}

/// <summary>
/// One record of the backup index (index.json in the backup folder).
/// </summary>
public sealed class BackupIndexItem
{
    public string BackupFileName { get; set; } = "";
    public string OriginalFilePath { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public long FileSize { get; set; }
}

/// <summary>
/// A backup as listed in the backstage. The project name is the original file name, or the base
/// name before the first "__" of the backup file name when the original path is unknown.
/// </summary>
public sealed class BackupProjectItem
{
    public BackupProjectItem(BackupIndexItem backup)
    {
        BackupFileName = backup.BackupFileName ?? "";
        OriginalFilePath = backup.OriginalFilePath ?? "";
        CreatedUtc = backup.CreatedUtc;
        FileSize = backup.FileSize;
    }

    public string BackupFileName { get; }
    public string OriginalFilePath { get; }
    public DateTime CreatedUtc { get; }
    public long FileSize { get; }

    public string BackupFilePath => System.IO.Path.Combine(AppSettings.Paths.BackupDirectory, BackupFileName);
    public string ProjectName => !string.IsNullOrWhiteSpace(OriginalFilePath)
        ? System.IO.Path.GetFileNameWithoutExtension(OriginalFilePath)
        : System.IO.Path.GetFileNameWithoutExtension(BackupFileName).Split("__", StringSplitOptions.None)[0];
    public string BackupTime => CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");

    public string DisplayText => ProjectName;
    public string SnapshotPath => BackupFilePath;
    public string CreatedText => BackupTime;
}

/// <summary>
/// What LoadFromPath reads from a .pes file before it is applied to the window.
/// </summary>
public sealed class PesLoadResult
{
    public List<DrawingItem> Items { get; set; } = new();
    public List<ProjectUserShape> UserShapes { get; set; } = new();
    public FlowSheetProjectData FlowSheets { get; set; } = new();
    public string PipeJson { get; set; }
    public AppSettings.HmbFile Hmb { get; set; }
    public Dictionary<string, byte[]> EmbeddedImages { get; set; } = new();
}

/// <summary>
/// One row of usershapes/index.json: everything of a project user symbol except its XAML and
/// design, which are stored as separate entries.
/// </summary>
public sealed class ProjectUserShapeIndexItem
{
    public string SymbolId { get; set; } = "";
    public string BaseType { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public double Width { get; set; }
    public double Height { get; set; }
    public List<ProjectUserShapeConnector> Connectors { get; set; } = new();
}
