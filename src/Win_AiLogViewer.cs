using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OBLELIX.Models;

namespace OBLELIX;

/// <summary>
/// Developer viewer for the AI diagnostic logs (one JSON object per line, as written by the agent
/// and the MCP host). Lists the log files newest first and shows the selected file's events.
/// </summary>
internal sealed class Win_AiLogViewer : Window
{
    private static Win_AiLogViewer? _current;
    private readonly ListBox _files = new() { Width = 300 };
    private readonly TextBox _events = new()
    {
        IsReadOnly = true, FontFamily = new System.Windows.Media.FontFamily("Consolas"),
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };
    private readonly TextBlock _summary = new() { Margin = new Thickness(4) };

    private Win_AiLogViewer()
    {
        Title = "AI Log Viewer";
        Width = 1100; Height = 700;
        var root = new DockPanel();
        DockPanel.SetDock(_summary, Dock.Bottom);
        DockPanel.SetDock(_files, Dock.Left);
        root.Children.Add(_summary);
        root.Children.Add(_files);
        root.Children.Add(_events);
        Content = root;
        _files.SelectionChanged += (_, _) => ShowFile(_files.SelectedItem as string);
        AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler((_, e) => HandleShortcut(this, e)), true);
        Closed += (_, _) => _current = null;
        LoadFiles();
    }

    /// <summary>Opens the single viewer, or reloads and activates it when it is already open.</summary>
    internal static void ShowViewer(Window owner)
    {
        if (_current == null)
        {
            _current = new Win_AiLogViewer { Owner = owner };
            _current.Show();
        }
        else _current.LoadFiles();
        _current.Activate();
    }

    /// <summary>
    /// F10 without modifiers opens the viewer in developer mode, from any window that forwards
    /// its keys here. Repeats are swallowed.
    /// </summary>
    internal static void HandleShortcut(Window owner, KeyEventArgs e)
    {
        if (!(e.Key == Key.F10 || (e.Key == Key.System && e.SystemKey == Key.F10))) return;
        if (!AppSettings.DeveloperMode || Keyboard.Modifiers != ModifierKeys.None) return;
        e.Handled = true;
        if (e.IsRepeat) return;
        if (owner is Win_AiLogViewer viewer) viewer.LoadFiles();
        else ShowViewer(owner);
    }

    private void LoadFiles()
    {
        var directory = AppSettings.Paths.AiLogDirectory;
        _files.ItemsSource = Directory.Exists(directory)
            ? new DirectoryInfo(directory).GetFiles("*.jsonl").OrderByDescending(f => f.LastWriteTimeUtc).Select(f => f.FullName).ToArray()
            : Array.Empty<string>();
        if (_files.Items.Count > 0) _files.SelectedIndex = 0;
        else { _events.Text = ""; _summary.Text = "No AI logs in " + directory; }
    }

    /// <summary>
    /// Lines that are not JSON are shown as they are. The summary adds the estimated cost of every
    /// run_usage_summary event in the file.
    /// </summary>
    private void ShowFile(string? path)
    {
        if (path == null) return;
        var text = new StringBuilder();
        decimal cost = 0m;
        int events = 0;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            for (string? line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                if (line.Length == 0) continue;
                events++;
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    var root = doc.RootElement;
                    string Read(string name) => root.TryGetProperty(name, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.GetRawText()) : "";
                    text.Append(Read("Timestamp")).Append("  ").Append(Read("Kind")).Append("  ").AppendLine(Read("Description"));
                    if (root.TryGetProperty("Data", out var data) && data.ValueKind == JsonValueKind.Object)
                    {
                        text.Append("    ").AppendLine(data.GetRawText());
                        if (Read("Kind") == "run_usage_summary" && data.TryGetProperty("estimated_usd", out var usd))
                            cost += usd.TryDecimal();
                    }
                }
                catch (JsonException) { text.AppendLine(line); }
            }
        }
        catch (IOException ex) { text.AppendLine("Could not read the log: " + ex.Message); }
        _events.Text = text.ToString();
        _summary.Text = $"{Path.GetFileName(path)} · {events} events · estimated cost ${cost:0.0000}";
    }
}
