/*
 * View models for a palette tree: each PaletteItem wraps a DrawingItem and derives a one-character
 * status from a field of its Data list, picking the field by the record type in Data[0], then maps
 * that letter to a packed icon URI. CategoryVM groups items and shows the most severe letter held
 * by its children. Call each item's RefreshStatusIcon before the category's
 * RefreshStatusIconFromChildren, because the category reads each child's current StatusLetter.
 * Both types raise change notifications for the icon and its HasStatusIcon flag together.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using OBLELIX.Models;

namespace OBLELIX.ViewModels
{
  public sealed class CategoryVM : INotifyPropertyChanged
  {
    public string Key { get; set; } = "";
    public string Display { get; set; } = "";
    public ObservableCollection<PaletteItem> Items { get; } = new();
    public bool IsExpanded { get; set; }
    private Uri _statusIconUri;
    public Uri StatusIconUri
    {
      get => _statusIconUri;
      set
      {
        if (_statusIconUri == value) return;
        _statusIconUri = value;
        OnPropertyChanged(nameof(StatusIconUri));
        // HasStatusIcon is computed from StatusIconUri, so it is notified here too; without this,
        // bindings on it would keep an old value.
        OnPropertyChanged(nameof(HasStatusIcon));
      }
    }
    public bool HasStatusIcon => StatusIconUri != null;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// An empty Items collection, or children with no recognised letter, gives '\0' and therefore a
    /// null icon.
    /// </summary>
    public void RefreshStatusIconFromChildren()
    {
      var status = GetWorstStatusFromChildren();
      StatusIconUri = PaletteItem.GetStatusIconUriFromLetter(status);
    }

    /// <summary>
    /// Returns the first letter in the order below that any child holds. For example, children with
    /// W and R yield W. Each check scans Items again.
    /// </summary>
    private char GetWorstStatusFromChildren()
    {
      // Priority: S > N > X > E > W > R > C
      if (Items.Any(x => x.StatusLetter == 'S')) return 'S';
      if (Items.Any(x => x.StatusLetter == 'N')) return 'N';
      if (Items.Any(x => x.StatusLetter == 'X')) return 'X';
      if (Items.Any(x => x.StatusLetter == 'E')) return 'E';
      if (Items.Any(x => x.StatusLetter == 'W')) return 'W';
      if (Items.Any(x => x.StatusLetter == 'R')) return 'R';
      if (Items.Any(x => x.StatusLetter == 'C')) return 'C';
      return '\0';
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
  }

  public sealed class PaletteItem : INotifyPropertyChanged
  {
    private string _displayName = "";
    public string DisplayName
    {
      get => _displayName;
      set { if (_displayName == value) return; _displayName = value; OnPropertyChanged(nameof(DisplayName)); }
    }

    private char _statusLetter;
    public char StatusLetter
    {
      get => _statusLetter;
      // Only RefreshStatusIcon changes this value.
      private set
      {
        if (_statusLetter == value) return;
        _statusLetter = value;
        OnPropertyChanged(nameof(StatusLetter));
      }
    }

    public DrawingItem ItemRef { get; set; } = null!;
    private Uri _statusIconUri;
    public Uri StatusIconUri
    {
      get => _statusIconUri;
      set
      {
        if (_statusIconUri == value) return;
        _statusIconUri = value;
        OnPropertyChanged(nameof(StatusIconUri));
        OnPropertyChanged(nameof(HasStatusIcon));
      }
    }
    public bool HasStatusIcon => StatusIconUri != null;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The two indexes give the Data position of the status code: the first for CON records, the
    /// second for SHP and 3DA records.
    /// </summary>
    public void RefreshStatusIcon(int conStatusIndex, int shpStatusIndex)
    {
      StatusLetter = GetStatusLetter(ItemRef, conStatusIndex, shpStatusIndex);
      StatusIconUri = GetStatusIconUriFromLetter(StatusLetter);
    }

    private static char GetStatusLetter(DrawingItem item, int conStatusIndex, int shpStatusIndex)
    {
      // A null item, null Data or empty Data means no status.
      if (item?.Data == null || item.Data.Count == 0) return '\0';

      string statusCode = "";
      if (item.Data[0]?.StartsWith("CON", StringComparison.OrdinalIgnoreCase) == true)
      {
        // An index past the end gives an empty code, which the other overload turns into '\0'.
        statusCode = item.Data.Count > conStatusIndex ? item.Data[conStatusIndex] : "";
      }
      else if (item.Data[0]?.StartsWith("SHP", StringComparison.OrdinalIgnoreCase) == true ||
               item.Data[0]?.StartsWith("3DA", StringComparison.OrdinalIgnoreCase) == true)
      {
        statusCode = item.Data.Count > shpStatusIndex ? item.Data[shpStatusIndex] : "";
      }
      else
      {
        // Records of any other type carry no status.
        return '\0';
      }

      return GetStatusLetter(item, statusCode);
    }

    // Status letter -> icon   (or null if no icon)
    public static Uri? GetStatusIconUriFromLetter(char status)
    {
      // Any other letter, including '\0', maps to an empty name and so to no icon. N, S and X
      // share the error icon.
      var file = status switch
      {
        'E' => "imcomplete.svg",
        'N' => "error.svg",
        'S' => "error.svg",
        'R' => "ready.svg",
        'W' => "warning.svg",
        'X' => "error.svg",
        'C' => "complete.svg",
        _ => ""   // empty => no icon
      };

      if (string.IsNullOrWhiteSpace(file))
        return null;

      // Builds a pack URI to a resource in the named assembly's Icon folder.
      var uriString =
          "pack://application:,,,/PHASER ES;component/Icon/" + file;

      return new Uri(uriString, UriKind.Absolute);
    }

    private static char GetStatusLetter(DrawingItem item, string code)
    {
      // The literal "<empty>" counts as no code. Because whitespace-only input is rejected before
      // the trim, the code is non-empty after trimming.
      if (string.IsNullOrWhiteSpace(code) || code == "<empty>") return '\0';

      code = code.Trim();
      // The prefix is the first four characters of Data[1], or empty when Data[1] is shorter or
      // missing. For example, with Data[1] "ABCD-1", the code "abcdr7" gives 'R', while "W12"
      // gives 'W'.
      var catPrefix = item.Data.Count > 1 && item.Data[1]?.Length >= 4
                     ? item.Data[1].Substring(0, 4) : "";

      // Code starts with the 4-char category prefix -> return the char after it
      if (catPrefix.Length == 4 && code.Length > 4 && code.StartsWith(catPrefix, StringComparison.OrdinalIgnoreCase))
        return char.ToUpperInvariant(code[4]);

      // Otherwise return the first char
      return char.ToUpperInvariant(code[0]);
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
      => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
  }
}
