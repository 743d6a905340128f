/*
 * Hosts itself as the content of a popup colour picker with three rows of swatches: a fixed theme
 * palette, eight standard colours read from the project's UserSetItem.Data, and up to eight recent
 * colours also kept in that list. Show records the caller's callbacks and current colour, rebuilds
 * the settings-driven rows, marks the matching swatches and opens the popup under a target
 * element. A swatch click, the no-colour button or the advanced dialog closes the popup before
 * calling back. Picks from theme, recent or advanced swatches are written to the recent slots,
 * most recent first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using OBLELIX.Models;

namespace OBLELIX.Controls
{
    public partial class PhaserColorPicker : UserControl
    {
        /// <summary>
        /// Created once in the constructor with this control as its Child, so every Show reuses the
        /// same popup and only moves its PlacementTarget.
        /// </summary>
        private readonly Popup _popup;
        /// <summary>
        /// Callbacks from the latest Show call; each click handler copies the one it needs into a
        /// local, closes the popup and only then invokes it.
        /// </summary>
        private Action<Color>? _colorSelected;
        private Action? _noColorSelected;
        private Action? _recentColorsChanged;
        /// <summary>
        /// Colour that gets the check mark; Show sets it from the caller, and picks overwrite it.
        /// </summary>
        private Color _currentColor = Colors.Black;

        private static readonly string[] ThemeColorHexes =
        {
            "#FFF2F2F2","#FFDCEAF7","#FFD9EEF9","#FFD9F0EE","#FFE2F0D9",
            "#FFFFF2CC","#FFFCE4D6","#FFE4DFEC",
            "#FFBFBFBF","#FF9DC3E6","#FF9DD9F3","#FF93D5CF","#FFA9D18E",
            "#FFFFD966","#FFF4B183","#FFC6B4D9",
            "#FF595959","#FF4472C4","#FF3B9BE5","#FF2F8F83","#FF70AD47",
            "#FFFFC000","#FFED7D31","#FF8064A2",
            "#FF262626","#FF2F5597","#FF2D75B3","#FF1F6D64","#FF548235",
            "#FFBF9000","#FFC65911","#FF5F497A"
        };

        public PhaserColorPicker()
        {
            InitializeComponent();

            // StaysOpen = false lets a click outside the popup dismiss it without calling any
            // callback.
            _popup = new Popup
            {
                Child = this,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                PopupAnimation = PopupAnimation.Fade,
                VerticalOffset = 2
            };

            // Theme swatches are built only here because their colours never change; the standard
            // and recent rows are rebuilt on every Show.
            BuildFixedPalettes();
        }

        public bool IsOpen => _popup.IsOpen;

        public void Show(
            UIElement placementTarget,
            Color currentColor,
            Action<Color> colorSelected,
            bool allowNoColor = false,
            string noColorText = "No Color",
            Action? noColorSelected = null,
            Action? recentColorsChanged = null)
        {
            // Without a target or a selection callback the picker does nothing and stays closed.
            if (placementTarget == null || colorSelected == null)
            {
                return;
            }

            // Closing first means a second Show while open just retargets the popup with fresh
            // callbacks.
            Close();

            _currentColor = currentColor;
            _colorSelected = colorSelected;
            _noColorSelected = noColorSelected;
            _recentColorsChanged = recentColorsChanged;

            NoColorButton.Visibility = allowNoColor ? Visibility.Visible : Visibility.Collapsed;
            NoColorTextBlock.Text = string.IsNullOrWhiteSpace(noColorText) ? "No Color" : noColorText;

            // Standard and recent colours come from project settings that may have changed since
            // the last opening, so both rows are rebuilt before the check marks are applied.
            RebuildStandardColors();
            RebuildRecentColors();
            RefreshSelectedColorVisuals();

            _popup.PlacementTarget = placementTarget;
            _popup.IsOpen = true;
        }

        public void Close()
        {
            _popup.IsOpen = false;
        }

        private void BuildFixedPalettes()
        {
            ThemeColorsPanel.Children.Clear();

            foreach (var colorHex in ThemeColorHexes)
            {
                ThemeColorsPanel.Children.Add(CreateColorButton(ParseColor(colorHex), storeInRecent: true));
            }

            RebuildStandardColors();
        }

        private void RebuildStandardColors()
        {
            StandardColorsPanel.Children.Clear();

            foreach (var color in GetStandardColors())
            {
                StandardColorsPanel.Children.Add(CreateColorButton(color, storeInRecent: false));
            }
        }

        private void RebuildRecentColors()
        {
            RecentColorsPanel.Children.Clear();

            foreach (var color in GetRecentColors())
            {
                RecentColorsPanel.Children.Add(CreateColorButton(color, storeInRecent: true));
            }
        }

        /// <summary>
        /// The flag picks the click handler: standard swatches only report the colour, while all
        /// other swatches also record it as recent.
        /// </summary>
        private Button CreateColorButton(Color color, bool storeInRecent)
        {
            var button = new Button
            {
                Style = (Style)FindResource("ColorSwatchButtonStyle"),
                Background = new SolidColorBrush(color),
                Tag = color,
                ToolTip = ToRgbHex(color)
            };

            if (storeInRecent)
            {
                button.Click += ColorButton_Click;
            }
            else
            {
                button.Click += StandardColorButton_Click;
            }
            return button;
        }

        private void StandardColorButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: Color color })
            {
                _currentColor = color;

                var callback = _colorSelected;
                Close();
                callback?.Invoke(color);
            }
        }

        private static List<Color> GetStandardColors()
        {
            var list = new List<Color>();
            var userSet = AppSettings.GlobalProjectData.UserSetItem;
            for (int i = 0; i < 8; i++)
            {
                // Reads settings slots 0xB5 to 0xBC; a missing, short or unparsable slot is
                // replaced by the default standard colour at the same position, so the list always
                // has eight entries.
                var index = 0xB5 + i;
                if (userSet?.Data != null && index < userSet.Data.Count &&
                    TryParseColor(userSet.Data[index], out var color))
                {
                    list.Add(color);
                }
                else
                {
                    list.Add(ParseColor(AppSettings.DefaultStandardColorHexes[i]));
                }
            }
            return list;
        }

        private void ColorButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: Color color })
            {
                return;
            }

            _currentColor = color;
            StoreRecentColor(color);
            _recentColorsChanged?.Invoke();

            var callback = _colorSelected;
            Close();
            callback?.Invoke(color);
        }

        private void NoColorButton_Click(object sender, RoutedEventArgs e)
        {
            var callback = _noColorSelected;
            Close();
            callback?.Invoke();
        }

        private void MoreColorsButton_Click(object sender, RoutedEventArgs e)
        {
            // Target, callback and colour are copied before Close, so the dialog starts from the
            // colour checked in the popup and can still be owned by the target's window.
            var target = _popup.PlacementTarget;
            var callback = _colorSelected;
            var current = _currentColor;
            Close();

            var dialog = new PhaserAdvancedColorDialog(current);
            var owner = target != null ? Window.GetWindow(target) : Window.GetWindow(this);
            if (owner != null && !ReferenceEquals(owner, dialog))
            {
                dialog.Owner = owner;
            }

            // Any result other than true, such as a cancelled dialog, ends here without storing a
            // colour or calling back.
            if (Helpers.WinHelper.ShowDialogWithShake(dialog) != true)
            {
                return;
            }

            var color = dialog.SelectedColor;
            _currentColor = color;
            StoreRecentColor(color);
            _recentColorsChanged?.Invoke();
            callback?.Invoke(color);
        }

        private void RefreshSelectedColorVisuals()
        {
            // Border brushes come from application resources, so a missing key throws here.
            var normalBorder = (Brush)Application.Current.FindResource("ColorSwatchNormalBorderBrush");
            var selectedBorder = (Brush)Application.Current.FindResource("ColorSwatchSelectedBorderBrush");

            foreach (var button in EnumerateColorButtons())
            {
                if (button.Tag is not Color color)
                {
                    continue;
                }

                // Matching ignores alpha, so a colour present in several rows gets a check mark in
                // each of them.
                var selected = SameRgb(color, _currentColor);
                button.Content = selected ? "✓" : null;
                button.FontWeight = selected ? FontWeights.Bold : FontWeights.Normal;
                // The foreground is set on every swatch so the check mark stays readable on both
                // dark and light fills.
                button.Foreground = new SolidColorBrush(GetContrastColor(color));
                button.BorderBrush = selected ? selectedBorder : normalBorder;
                button.BorderThickness = selected ? new Thickness(2) : new Thickness(1);
            }
        }

        private IEnumerable<Button> EnumerateColorButtons()
        {
            return ThemeColorsPanel.Children.OfType<Button>()
                .Concat(StandardColorsPanel.Children.OfType<Button>())
                .Concat(RecentColorsPanel.Children.OfType<Button>());
        }

        /// <summary>
        /// Reads slots 0xBD to 0xC4 in order, stops at the first index past the end of the list,
        /// and drops blank, unparsable and RGB-duplicate entries.
        /// </summary>
        private static List<Color> GetRecentColors()
        {
            var list = new List<Color>();
            var userSet = AppSettings.GlobalProjectData.UserSetItem;
            if (userSet?.Data != null)
            {
                for (int i = 0; i < 8; i++)
                {
                    var index = 0xBD + i;
                    if (index >= userSet.Data.Count)
                    {
                        break;
                    }
                    if (TryParseColor(userSet.Data[index], out var color) &&
                        !list.Any(existing => SameRgb(existing, color)))
                    {
                        list.Add(color);
                    }
                }
            }

            // Pads with default recent colours not already shown until there are eight; an already
            // full list skips this loop.
            foreach (var hex in AppSettings.DefaultRecentColorHexes)
            {
                if (list.Count >= 8)
                {
                    break;
                }
                var color = ParseColor(hex);
                if (!list.Any(existing => SameRgb(existing, color)))
                {
                    list.Add(color);
                }
            }

            return list;
        }

        /// <summary>
        /// Moves the picked colour to the front of the eight recent slots and pushes the older
        /// entries back; for example stored [A, B, C] with B picked becomes [B, A, C] and is then
        /// padded with defaults.
        /// </summary>
        private static void StoreRecentColor(Color color)
        {
            var userSet = AppSettings.GlobalProjectData.UserSetItem;
            if (userSet?.Data == null)
            {
                return;
            }

            // Ensure list is large enough
            while (userSet.Data.Count <= 0xC4)
            {
                // Pads with empty strings up to index 0xC4, the last recent slot, so the writes
                // below stay in range.
                userSet.Data.Add("");
            }

            // Alpha is dropped so every stored colour is opaque and duplicates are found by RGB
            // alone.
            color = Color.FromRgb(color.R, color.G, color.B);
            // A colour matching one of the standard swatches is not recorded, since it is already
            // visible in that row.
            if (GetStandardColors().Any(standard => SameRgb(standard, color)))
            {
                return;
            }

            var colors = new List<Color> { color };
            for (int i = 0; i < 8; i++)
            {
                var index = 0xBD + i;
                if (!TryParseColor(userSet.Data[index], out var existing))
                {
                    continue;
                }

                existing = Color.FromRgb(existing.R, existing.G, existing.B);
                if (!colors.Any(x => SameRgb(x, existing)))
                {
                    colors.Add(existing);
                }
                if (colors.Count >= 8)
                {
                    break;
                }
            }

            foreach (var hex in AppSettings.DefaultRecentColorHexes)
            {
                if (colors.Count >= 8)
                {
                    break;
                }
                var fallback = ParseColor(hex);
                if (!colors.Any(x => SameRgb(x, fallback)))
                {
                    colors.Add(fallback);
                }
            }

            for (int i = 0; i < 8; i++)
            {
                // Color.ToString writes "#AARRGGBB", which TryParseColor reads back; unused slots
                // are cleared to empty strings.
                userSet.Data[0xBD + i] = i < colors.Count ? colors[i].ToString() : "";
            }
        }

        private static bool TryParseColor(string? raw, out Color color)
        {
            color = Colors.Transparent;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            try
            {
                // ColorConverter accepts hex strings and named colours and throws on anything
                // else, which the empty catch turns into false.
                if (ColorConverter.ConvertFromString(raw) is Color parsed)
                {
                    color = parsed;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Unlike TryParseColor this throws on bad input, so it is used only for the built-in
        /// palettes and default hex lists.
        /// </summary>
        private static Color ParseColor(string hex)
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }

        private static bool SameRgb(Color a, Color b)
        {
            return a.R == b.R && a.G == b.G && a.B == b.B;
        }

        private static string ToRgbHex(Color color)
        {
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        private static Color GetContrastColor(Color background)
        {
            // Weighted brightness from 0 to 255: pure red gives 0.299 × 255 ≈ 76, below 145, so
            // the text is white; yellow gives about 226, so it is black.
            var luma = (0.299 * background.R) + (0.587 * background.G) + (0.114 * background.B);
            return luma < 145 ? Colors.White : Colors.Black;
        }
    }
}
