/*
 * Keeps report settings in string slots of the shared list
 * AppSettings.GlobalProjectData.UserSetItem.Data and exposes them to the window's bindings through
 * ReportSetViewModel. Two option groups are stored as JSON in slots 1203 and 1204, a list of saved
 * camera views is read as JSON from slot 256, and many one-character 'T'/'F' flags sit in their
 * own slots. The window's constructor sets a fresh view model as DataContext. The view model loads
 * both option objects in its field initializers, then its constructor fills R3DViewOptions from
 * the Report3DView names plus the saved camera views and clears a saved view name that no longer
 * exists. Every setter writes straight back to the shared slots, so the code has no separate save
 * step.
 */
using OBLELIX.Models;
using static OBLELIX.Win3DRender;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Collections.ObjectModel;


namespace OBLELIX
{
    public partial class reportsetWindow : Window
    {
        /// <summary>
        /// Slot in the shared Data list that holds the saved camera views as a JSON array. This
        /// file only reads it, and LoadSavedCameraViews checks Count before indexing it.
        /// </summary>
        private const int SavedCameraViewsDataIndex = 256;
        /// <summary>
        /// Marks R3DView values that name a saved camera view rather than a Report3DView member,
        /// since both kinds share one string property. Every check against it is ordinal, so
        /// "saved::Roof" does not count as a saved-view key.
        /// </summary>
        private const string SavedCameraViewKeyPrefix = "Saved::";

        /// <summary>
        /// Builds the key from the trimmed name, so " Roof " gives "Saved::Roof". A null name gives
        /// the bare prefix "Saved::", because string concatenation treats null as empty.
        /// </summary>
        private static string MakeSavedCameraViewKey(string name)
            => SavedCameraViewKeyPrefix + name?.Trim();

        /// <summary>
        /// Does the reverse of MakeSavedCameraViewKey: "Saved:: Roof " gives true and "Roof".
        /// "Saved::" alone, "Saved::   ", a key without the exact-case prefix, or a Report3DView
        /// name such as "Top" all give false.
        /// </summary>
        private static bool TryGetSavedCameraViewNameFromKey(string key, out string name)
        {
            // Set before any return, so the out value is "" on every false path.
            name = "";

            if (string.IsNullOrWhiteSpace(key))
                return false;

            if (!key.StartsWith(SavedCameraViewKeyPrefix, StringComparison.Ordinal))
                return false;

            // Trims what follows the prefix, so a key built from an untrimmed name still matches
            // the trimmed names used elsewhere.
            name = key.Substring(SavedCameraViewKeyPrefix.Length).Trim();
            return !string.IsNullOrWhiteSpace(name);
        }

        /// <summary>
        /// Returns the saved camera views with blank names dropped and names made unique without
        /// regard to case. Every path that cannot read the slot returns an empty list rather than
        /// null. The stored text is never changed here.
        /// </summary>
        public static List<SavedCameraView> LoadSavedCameraViews()
        {
            // A Count of 256 holds indices 0 to 255, so slot 256 does not exist yet and the result
            // is empty without indexing.
            if (AppSettings.GlobalProjectData.UserSetItem.Data.Count <= SavedCameraViewsDataIndex)
                return new List<SavedCameraView>();

            // A null slot reads as "", and surrounding whitespace is trimmed before the checks
            // below.
            string raw = AppSettings.GlobalProjectData.UserSetItem.Data[SavedCameraViewsDataIndex]?.Trim() ?? "";
            // The literal "<empty>" in any letter case is treated the same as a blank slot.
            if (string.IsNullOrWhiteSpace(raw) || string.Equals(raw, "<empty>", StringComparison.OrdinalIgnoreCase))
                return new List<SavedCameraView>();

            try
            {
                // Uses the serializer's default options, not ReportJsonOptions. For the JSON
                // literal null, Deserialize returns null, and the ?? below turns that into an
                // empty list.
                var list = JsonSerializer.Deserialize<List<SavedCameraView>>(raw);
                // Null entries and blank names are dropped. Grouping on the trimmed name without
                // regard to case keeps the first of each group in stored order. For example, names
                // "Roof", "roof " and "Side" give "Roof" and "Side". The kept entry's Name is not
                // trimmed itself.
                return list?
                    .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Name))
                    .GroupBy(x => x.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                    .Select(x => x.First())
                    .ToList()
                    ?? new List<SavedCameraView>();
            }
            catch (JsonException)
            {
                // Only JsonException is caught here, so text that is not valid JSON, or not an
                // array of the expected shape, gives an empty list.
                return new List<SavedCameraView>();
            }
        }

        /// <summary>
        /// Reads the flow sheet options from slot 1203 and returns a usable object on every path. A
        /// blank slot, unreadable JSON or a JSON null gives the defaults, and those defaults are
        /// also written back. Reading can therefore change the store.
        /// </summary>
        public static FlowSheetReportOptions LoadFlowSheetOptions()
        {
            // A null slot counts as blank.
            string raw = AppSettings.GlobalProjectData.UserSetItem.Data[1203] ?? "";
            if (string.IsNullOrWhiteSpace(raw))
            {
                // Writing the defaults at once means the next read finds JSON and returns the same
                // values.
                var defaults = CreateDefaultFlowSheetOptions();
                SaveFlowSheetOptions(defaults);
                return defaults;
            }

            try
            {
                // ReportJsonOptions reads enum names such as "A3". A property missing from the
                // JSON keeps the value from the class initializer, so {"Print":false} gives A4,
                // Landscape and annotations on, with printing off.
                var deserialized = JsonSerializer.Deserialize<FlowSheetReportOptions>(raw, ReportJsonOptions);
                // The stored text "null" deserializes to null without an exception, so it falls
                // through to the fallback below.
                if (deserialized != null)
                    return deserialized;
            }
            catch (JsonException)
            {
            }

            // Reached after a JsonException or a null result, for example an unknown enum name or
            // a broken brace. The stored text is replaced by the defaults.
            var fallback = CreateDefaultFlowSheetOptions();
            SaveFlowSheetOptions(fallback);
            return fallback;
        }

        /// <summary>
        /// Replaces slot 1203 with the whole object as JSON. Enums are written as names, so the
        /// defaults are stored as
        /// {"Print":true,"PaperSize":"A4","Orientation":"Landscape","IncludeAnnotations":true}.
        /// </summary>
        public static void SaveFlowSheetOptions(FlowSheetReportOptions options)
        {
            AppSettings.GlobalProjectData.UserSetItem.Data[1203] =
                JsonSerializer.Serialize(options, ReportJsonOptions);
        }

        /// <summary>
        /// Follows the same steps as LoadFlowSheetOptions, but for slot 1204 and the 3D report
        /// options. Blank, unreadable or null content is replaced by the defaults, which are
        /// returned and written back.
        /// </summary>
        public static Overall3DReportOptions LoadOverall3DReportOptions()
        {
            // A null slot counts as blank.
            string raw = AppSettings.GlobalProjectData.UserSetItem.Data[1204] ?? "";
            if (string.IsNullOrWhiteSpace(raw))
            {
                // Stored at once, so the store and the returned object agree from the first read.
                var defaults = CreateDefaultOverall3DReportOptions();
                SaveOverall3DReportOptions(defaults);
                return defaults;
            }

            try
            {
                // Missing properties keep their initializer values. For example, {"View":"Top"}
                // gives Top with SavedViewName "" and the other defaults.
                var deserialized = JsonSerializer.Deserialize<Overall3DReportOptions>(raw, ReportJsonOptions);
                // A JSON null result goes to the fallback below, the same as a parse failure.
                if (deserialized != null)
                    return deserialized;
            }
            catch (JsonException)
            {
            }

            // Replaces whatever unreadable text was in slot 1204 with the default options.
            var fallback = CreateDefaultOverall3DReportOptions();
            SaveOverall3DReportOptions(fallback);
            return fallback;
        }

        /// <summary>
        /// Writes the whole object, including SavedViewName, as JSON with enum names. A change to
        /// any one property rewrites all of slot 1204.
        /// </summary>
        public static void SaveOverall3DReportOptions(Overall3DReportOptions options)
        {
            AppSettings.GlobalProjectData.UserSetItem.Data[1204] =
                JsonSerializer.Serialize(options, ReportJsonOptions);
        }

        /// <summary>
        /// Gives the same values as the Overall3DReportOptions initializers. SavedViewName "" means
        /// the R3DView getter reports View, here Isometric.
        /// </summary>
        private static Overall3DReportOptions CreateDefaultOverall3DReportOptions()
        {
            return new Overall3DReportOptions
            {
                Print = true,
                PaperSize = ReportPaperSize.A4,
                Orientation = ReportPageOrientation.Landscape,
                View = Report3DView.Isometric,
                SavedViewName = "",
                IncludeLabels = true
            };
        }

        /// <summary>
        /// Gives the same values as the FlowSheetReportOptions initializers.
        /// </summary>
        private static FlowSheetReportOptions CreateDefaultFlowSheetOptions()
        {
            return new FlowSheetReportOptions
            {
                Print = true,
                PaperSize = ReportPaperSize.A4,
                Orientation = ReportPageOrientation.Landscape,
                IncludeAnnotations = true
            };
        }

        /// <summary>
        /// InitializeComponent runs first so the XAML elements exist before bindings meet the
        /// DataContext. Building the view model loads, and may write back, both option groups.
        /// </summary>
        public reportsetWindow(List<DrawingItem> AllItems)
        {
            InitializeComponent();
            // Each window gets its own view model. Its state lives in the shared Data slots, so
            // two windows see each other's changes only through those slots.
            DataContext = new ReportSetViewModel();
        }

        /// <summary>
        /// Moves keyboard focus to MainTabControl when this handler runs, which takes it away from
        /// whichever input held it.
        /// </summary>
        private void SettingWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Keyboard.Focus also returns the element that ends up focused, but that result is not
            // used.
            Keyboard.Focus(MainTabControl);
        }

        /// <summary>
        /// Shared by the loaders and savers of both option groups. JsonStringEnumConverter writes
        /// and reads enum members by name, so renaming a member of ReportPaperSize,
        /// ReportPageOrientation or Report3DView makes older stored JSON fail to parse, and the
        /// loaders then fall back to the defaults.
        /// </summary>
        private static readonly JsonSerializerOptions ReportJsonOptions = new()
        {
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// State behind the FLSH properties, kept as one object in slot 1203. The initializers
        /// supply the values for any property absent from the stored JSON.
        /// </summary>
        public sealed class FlowSheetReportOptions
        {
            public bool Print { get; set; } = true;
            public ReportPaperSize PaperSize { get; set; } = ReportPaperSize.A4;
            public ReportPageOrientation Orientation { get; set; } = ReportPageOrientation.Landscape;
            public bool IncludeAnnotations { get; set; } = true;
        }

        /// <summary>
        /// State behind the R3D properties, kept in slot 1204. When SavedViewName is not blank it
        /// takes precedence over View in the R3DView getter.
        /// </summary>
        public sealed class Overall3DReportOptions
        {
            public bool Print { get; set; } = true;
            public ReportPaperSize PaperSize { get; set; } = ReportPaperSize.A4;
            public ReportPageOrientation Orientation { get; set; } = ReportPageOrientation.Landscape;
            public Report3DView View { get; set; } = Report3DView.Isometric;
            /// <summary>
            /// Holds a saved camera view name without the "Saved::" prefix. The R3DView setter
            /// stores it trimmed, and "" means View is in effect.
            /// </summary>
            public string SavedViewName { get; set; } = "";
            public bool IncludeLabels { get; set; } = true;
        }

        /// <summary>
        /// One entry of R3DViewOptions. Key is the string that R3DView takes and returns, either a
        /// Report3DView name or a "Saved::" key, and DisplayName is the text shown to the user.
        /// </summary>
        public sealed class Report3DViewOption
        {
            public string Key { get; set; } = "";
            public string DisplayName { get; set; } = "";

            /// <summary>
            /// Controls that show items through ToString display "Top" or "[Saved] Roof" rather
            /// than the type name.
            /// </summary>
            public override string ToString() => DisplayName;
        }

        public partial class ReportSetViewModel : INotifyPropertyChanged
        {
            /// <summary>
            /// Raised only through Raise. No setter in this class raises it when its value did not
            /// change.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Get-only, so bindings always hold the same instance. It is filled by
            /// BuildR3DViewOptions, which clears it first.
            /// </summary>
            public ObservableCollection<Report3DViewOption> R3DViewOptions { get; } = new();

            /// <summary>
            /// Field initializers run before the constructor body, so both option objects are
            /// already loaded when BuildR3DViewOptions reads _overall3DOptions. Loading may write
            /// defaults back to the store.
            /// </summary>
            private readonly FlowSheetReportOptions _flowSheetOptions = LoadFlowSheetOptions();
            /// <summary>
            /// Changed in place by the R3D setters, and by BuildR3DViewOptions when the stored
            /// saved view is gone. It is then saved whole to slot 1204.
            /// </summary>
            private readonly Overall3DReportOptions _overall3DOptions = LoadOverall3DReportOptions();

            /// <summary>
            /// Builds the view list once. Saved views added to slot 256 later do not appear until a
            /// new view model is built.
            /// </summary>
            public ReportSetViewModel()
            {
                BuildR3DViewOptions();
            }
            /// <summary>
            /// CallerMemberName fills in the caller's name only when no argument is given. Every
            /// call in this class passes nameof explicitly, which also works from the helper
            /// setters.
            /// </summary>
            private void Raise([CallerMemberName] string name = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

            /// <summary>
            /// Treats a null slot as "", so the Normalize methods never see null from here.
            /// </summary>
            string GetStr(int index) => AppSettings.GlobalProjectData.UserSetItem.Data[index] ?? "";
            /// <summary>
            /// Writes without raising PropertyChanged, so the caller must raise.
            /// </summary>
            void SetStr(int index, string value) => AppSettings.GlobalProjectData.UserSetItem.Data[index] = value;

            // ---------------- COVR ----------------
            string NormalizeCovrCode(string v)
            {
                // 'F' is the result unless the first non-space character is T or F in any case. "
                // true" gives "T", "f" gives "F", "yes", "" and null give "F", and "TF" gives "T".
                // The result is always exactly one character.
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// The getter rewrites slot 1201 whenever the stored text is not already the normalized
            /// form. A stored "true" is written back as "T" on the first read, so reading this
            /// property can change the store.
            /// </summary>
            string CovrCode
            {
                get
                {
                    var raw = GetStr(1201);
                    var norm = NormalizeCovrCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(1201, norm);
                    return norm;
                }
                // Normalizes any input before storing it, so slot 1201 only ever receives "T" or
                // "F" from here.
                set
                {
                    var norm = NormalizeCovrCode(value);
                    SetStr(1201, norm);
                    Raise(nameof(COVR));
                }
            }

            /// <summary>
            /// Works on a copy of the normalized code and writes it back through CovrCode. The code
            /// is always one character, so only position 0 has an effect and any other pos returns
            /// without a write.
            /// </summary>
            void SetCovrChar(int pos, char c)
            {
                var a = CovrCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                CovrCode = new string(a);
            }

            /// <summary>
            /// True only when slot 1201 normalizes to 'T'. Set writes 'T' or 'F' to that slot.
            /// </summary>
            public bool COVR
            {
                get { return CovrCode[0] == 'T'; }
                set { SetCovrChar(0, value ? 'T' : 'F'); Raise(nameof(COVR)); }
            }

            /// <summary>
            /// Serializes the whole flow sheet object into slot 1203 after each change. Changes are
            /// not batched.
            /// </summary>
            private void SaveCurrentFlowSheetOptions()
            {
                reportsetWindow.SaveFlowSheetOptions(_flowSheetOptions);
            }

            /// <summary>
            /// Mirrors Print. The equality guard skips the save and the notification when a binding
            /// pushes back the value it already shows.
            /// </summary>
            public bool FLSH
            {
                get => _flowSheetOptions.Print;
                set
                {
                    if (_flowSheetOptions.Print == value) return;
                    _flowSheetOptions.Print = value;
                    SaveCurrentFlowSheetOptions();
                    Raise(nameof(FLSH));
                }
            }

            /// <summary>
            /// A4 and FLSHa3 work as a radio pair over one PaperSize field. Checking the A3 option
            /// runs FLSHa3's setter, which stores A3 and raises both names. The binding may then
            /// push false into FLSHa4, which is ignored.
            /// </summary>
            public bool FLSHa4
            {
                get => _flowSheetOptions.PaperSize == ReportPaperSize.A4;
                set
                {
                    // False is never acted on, so PaperSize changes only when a button is set to
                    // true, and repeated true values for the current size do nothing.
                    if (!value || FLSHa4) return;
                    _flowSheetOptions.PaperSize = ReportPaperSize.A4;
                    SaveCurrentFlowSheetOptions();
                    Raise(nameof(FLSHa4));
                    // Raising the partner name lets the other button's binding refresh to false.
                    Raise(nameof(FLSHa3));
                }
            }

            /// <summary>
            /// The mirror of FLSHa4, storing A3 and refreshing both paper-size names.
            /// </summary>
            public bool FLSHa3
            {
                get => _flowSheetOptions.PaperSize == ReportPaperSize.A3;
                set
                {
                    if (!value || FLSHa3) return;
                    _flowSheetOptions.PaperSize = ReportPaperSize.A3;
                    SaveCurrentFlowSheetOptions();
                    Raise(nameof(FLSHa3));
                    Raise(nameof(FLSHa4));
                }
            }

            /// <summary>
            /// Landscape and FLSHPort form a radio pair over Orientation and follow the same rule
            /// as the paper-size pair: only a true value that changes the orientation is stored.
            /// </summary>
            public bool FLSHLand
            {
                get => _flowSheetOptions.Orientation == ReportPageOrientation.Landscape;
                set
                {
                    if (!value || FLSHLand) return;
                    _flowSheetOptions.Orientation = ReportPageOrientation.Landscape;
                    SaveCurrentFlowSheetOptions();
                    Raise(nameof(FLSHLand));
                    Raise(nameof(FLSHPort));
                }
            }

            /// <summary>
            /// Sets Portrait only on a true value that differs from the current orientation, then
            /// refreshes both orientation names.
            /// </summary>
            public bool FLSHPort
            {
                get => _flowSheetOptions.Orientation == ReportPageOrientation.Portrait;
                set
                {
                    if (!value || FLSHPort) return;
                    _flowSheetOptions.Orientation = ReportPageOrientation.Portrait;
                    SaveCurrentFlowSheetOptions();
                    Raise(nameof(FLSHPort));
                    Raise(nameof(FLSHLand));
                }
            }

            /// <summary>
            /// Mirrors IncludeAnnotations with the same guard as FLSH, so an unchanged value causes
            /// no write to slot 1203.
            /// </summary>
            public bool FLSHAnno
            {
                get => _flowSheetOptions.IncludeAnnotations;
                set
                {
                    if (_flowSheetOptions.IncludeAnnotations == value) return;
                    _flowSheetOptions.IncludeAnnotations = value;
                    SaveCurrentFlowSheetOptions();
                    Raise(nameof(FLSHAnno));
                }
            }

            /// <summary>
            /// Serializes the whole 3D options object, including SavedViewName, into slot 1204.
            /// </summary>
            private void SaveCurrentOverall3DOptions()
            {
                reportsetWindow.SaveOverall3DReportOptions(_overall3DOptions);
            }

            /// <summary>
            /// Mirrors Print of the 3D options. An unchanged value skips the save and the
            /// notification.
            /// </summary>
            public bool R3D
            {
                get => _overall3DOptions.Print;
                set
                {
                    if (_overall3DOptions.Print == value) return;
                    _overall3DOptions.Print = value;
                    SaveCurrentOverall3DOptions();
                    Raise(nameof(R3D));
                }
            }

            /// <summary>
            /// Forms a radio pair with R3Da3 over the 3D PaperSize and ignores false, as FLSHa4
            /// does, so unchecking one option never clears the stored size.
            /// </summary>
            public bool R3Da4
            {
                get => _overall3DOptions.PaperSize == ReportPaperSize.A4;
                set
                {
                    if (!value || R3Da4) return;
                    _overall3DOptions.PaperSize = ReportPaperSize.A4;
                    SaveCurrentOverall3DOptions();
                    Raise(nameof(R3Da4));
                    Raise(nameof(R3Da3));
                }
            }

            /// <summary>
            /// Stores A3 only when asked for true while the size is A4, then raises both names so
            /// the pair's bindings agree.
            /// </summary>
            public bool R3Da3
            {
                get => _overall3DOptions.PaperSize == ReportPaperSize.A3;
                set
                {
                    if (!value || R3Da3) return;
                    _overall3DOptions.PaperSize = ReportPaperSize.A3;
                    SaveCurrentOverall3DOptions();
                    Raise(nameof(R3Da3));
                    Raise(nameof(R3Da4));
                }
            }

            /// <summary>
            /// Forms a radio pair with R3DPort over the 3D Orientation and changes it only on a
            /// true value that differs from the current one.
            /// </summary>
            public bool R3DLand
            {
                get => _overall3DOptions.Orientation == ReportPageOrientation.Landscape;
                set
                {
                    if (!value || R3DLand) return;
                    _overall3DOptions.Orientation = ReportPageOrientation.Landscape;
                    SaveCurrentOverall3DOptions();
                    Raise(nameof(R3DLand));
                    Raise(nameof(R3DPort));
                }
            }

            /// <summary>
            /// Sets Portrait for the 3D report and raises both orientation names.
            /// </summary>
            public bool R3DPort
            {
                get => _overall3DOptions.Orientation == ReportPageOrientation.Portrait;
                set
                {
                    if (!value || R3DPort) return;
                    _overall3DOptions.Orientation = ReportPageOrientation.Portrait;
                    SaveCurrentOverall3DOptions();
                    Raise(nameof(R3DPort));
                    Raise(nameof(R3DLand));
                }
            }

            /// <summary>
            /// One string carries two kinds of value, a Report3DView name or a "Saved::" key. It
            /// matches the Key of an entry in R3DViewOptions.
            /// </summary>
            public string R3DView
            {
                get
                {
                    // A non-blank SavedViewName wins. With SavedViewName "Roof" and View Top, the
                    // getter returns "Saved::Roof".
                    if (!string.IsNullOrWhiteSpace(_overall3DOptions.SavedViewName))
                        return MakeSavedCameraViewKey(_overall3DOptions.SavedViewName);
                    // With no saved view, this gives the enum name, such as "Isometric", which is
                    // also the Key built for that member.
                    return _overall3DOptions.View.ToString();
                }
                set
                {
                    // A blank value does nothing. The saved-view branch runs before the enum
                    // branch.
                    if (string.IsNullOrWhiteSpace(value)) return;

                    // Keys with the exact "Saved::" prefix and a non-blank name take this branch.
                    if (TryGetSavedCameraViewNameFromKey(value, out var savedViewName))
                    {
                        // The key must match, ordinally, one entry built by BuildR3DViewOptions. A
                        // saved view absent from slot 256 when the view model was built is
                        // refused.
                        if (!R3DViewOptions.Any(x => string.Equals(x.Key, value, StringComparison.Ordinal)))
                            return;

                        // Reselecting the current saved view, compared ordinally on the trimmed
                        // name, causes no write.
                        if (string.Equals(_overall3DOptions.SavedViewName, savedViewName, StringComparison.Ordinal))
                            return;

                        // View keeps its current value, so clearing the saved name later falls
                        // back to it.
                        _overall3DOptions.SavedViewName = savedViewName;
                        SaveCurrentOverall3DOptions();
                        Raise(nameof(R3DView));
                        return;
                    }

                    // Parsing ignores letter case, so "top" gives Top. A value that does not parse
                    // does nothing.
                    if (!Enum.TryParse<Report3DView>(value, true, out var parsed))
                        return;

                    // A no-op only when the view already matches and no saved view is in effect.
                    // With View Top and SavedViewName "Roof", setting "Top" still runs, to clear
                    // the saved name.
                    if (_overall3DOptions.View == parsed && string.IsNullOrWhiteSpace(_overall3DOptions.SavedViewName))
                        return;

                    _overall3DOptions.View = parsed;
                    // Choosing a built-in view always clears the saved view, so the getter returns
                    // the enum name afterwards.
                    _overall3DOptions.SavedViewName = "";
                    SaveCurrentOverall3DOptions();
                    Raise(nameof(R3DView));
                }
            }

            /// <summary>
            /// Mirrors IncludeLabels. An unchanged value causes no write to slot 1204.
            /// </summary>
            public bool R3DLabels
            {
                get => _overall3DOptions.IncludeLabels;
                set
                {
                    if (_overall3DOptions.IncludeLabels == value) return;
                    _overall3DOptions.IncludeLabels = value;
                    SaveCurrentOverall3DOptions();
                    Raise(nameof(R3DLabels));
                }
            }

            /// <summary>
            /// Rebuilds R3DViewOptions: all Report3DView members first, then one entry for each
            /// saved camera view. It then drops a stored saved view name that no loaded view
            /// matches, so R3DView does not point at a missing entry.
            /// </summary>
            private void BuildR3DViewOptions()
            {
                R3DViewOptions.Clear();

                // Members come in declaration order, Isometric, South, North, East, West and Top,
                // so reordering the enum reorders the list. Key and DisplayName are both the
                // member name.
                foreach (var value in Enum.GetValues<Report3DView>())
                {
                    R3DViewOptions.Add(new Report3DViewOption
                    {
                        Key = value.ToString(),
                        DisplayName = value.ToString()
                    });
                }

                // The list comes back already de-duplicated without regard to case and free of
                // blank names.
                var savedCameraViews = LoadSavedCameraViews();
                foreach (var view in savedCameraViews)
                {
                    // Trimmed here so the key matches what TryGetSavedCameraViewNameFromKey
                    // produces from it.
                    var viewName = view.Name?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(viewName))
                        continue;

                    // A view named "Roof" gets Key "Saved::Roof" and DisplayName "[Saved] Roof".
                    R3DViewOptions.Add(new Report3DViewOption
                    {
                        Key = MakeSavedCameraViewKey(viewName),
                        DisplayName = $"[Saved] {viewName}"
                    });
                }

                // No saved view is selected, so nothing needs checking.
                if (string.IsNullOrWhiteSpace(_overall3DOptions.SavedViewName))
                    return;

                // Matches trimmed names without regard to case. A stored "Roof" is kept when slot
                // 256 lists "roof ".
                var hasSavedView = savedCameraViews.Any(x =>
                    string.Equals(x.Name?.Trim(), _overall3DOptions.SavedViewName.Trim(), StringComparison.OrdinalIgnoreCase));

                if (hasSavedView)
                    return;

                // The stored name has no loaded view, so it is cleared and saved, and R3DView then
                // reports View.
                _overall3DOptions.SavedViewName = "";
                SaveCurrentOverall3DOptions();
            }

            // ---------------- PRLI ----------------
            string NormalizePrliCode(string v)
            {
                // Same rule as for COVR: only a leading T or F, in any case and after trimming,
                // survives, and anything else becomes "F".
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Reads and self-heals slot 1205. A stored "t" is rewritten as "T" on the first read.
            /// </summary>
            string PrliCode
            {
                get
                {
                    var raw = GetStr(1205);
                    var norm = NormalizePrliCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(1205, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizePrliCode(value);
                    SetStr(1205, norm);
                    Raise(nameof(PRLI));
                }
            }

            /// <summary>
            /// Only position 0 exists in the one-character code, so any other pos leaves slot 1205
            /// untouched.
            /// </summary>
            void SetPrliChar(int pos, char c)
            {
                var a = PrliCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                PrliCode = new string(a);
            }

            /// <summary>
            /// True only when slot 1205 normalizes to 'T'. A blank or unrelated value reads as
            /// false.
            /// </summary>
            public bool PRLI
            {
                get { return PrliCode[0] == 'T'; }
                set { SetPrliChar(0, value ? 'T' : 'F'); Raise(nameof(PRLI)); }
            }

            // ---------------- PRNN ----------------
            string NormalizePrnnCode(string v)
            {
                // " False" gives "F", "Y" gives "F", and "t1" gives "T".
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 1207. Reading rewrites a value that is not already normalized, such
            /// as "true" becoming "T".
            /// </summary>
            string PrnnCode
            {
                get
                {
                    var raw = GetStr(1207);
                    var norm = NormalizePrnnCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(1207, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizePrnnCode(value);
                    SetStr(1207, norm);
                    Raise(nameof(PRNN));
                }
            }

            void SetPrnnChar(int pos, char c)
            {
                var a = PrnnCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                PrnnCode = new string(a);
            }

            /// <summary>
            /// Setting true stores "T" in slot 1207 and raises PRNN.
            /// </summary>
            public bool PRNN
            {
                get { return PrnnCode[0] == 'T'; }
                set { SetPrnnChar(0, value ? 'T' : 'F'); Raise(nameof(PRNN)); }
            }

            // ---------------- BATL ----------------
            string NormalizeBatlCode(string v)
            {
                // The default is "F", so an empty slot reads as off.
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 1209, which this getter writes back on first read when it is not
            /// already "T" or "F".
            /// </summary>
            string BatlCode
            {
                get
                {
                    var raw = GetStr(1209);
                    var norm = NormalizeBatlCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(1209, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizeBatlCode(value);
                    SetStr(1209, norm);
                    Raise(nameof(BATL));
                }
            }

            void SetBatlChar(int pos, char c)
            {
                var a = BatlCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                BatlCode = new string(a);
            }

            /// <summary>
            /// True only when slot 1209 normalizes to 'T'.
            /// </summary>
            public bool BATL
            {
                get { return BatlCode[0] == 'T'; }
                set { SetBatlChar(0, value ? 'T' : 'F'); Raise(nameof(BATL)); }
            }

            // ---------------- PUMP ----------------
            string NormalizePumpCode(string v)
            {
                // Normalizes to a single "T" or "F". For example, "TRUE" gives "T".
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 1211. A stored "" normalizes to "F" and is written back as "F".
            /// </summary>
            string PumpCode
            {
                get
                {
                    var raw = GetStr(1211);
                    var norm = NormalizePumpCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(1211, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizePumpCode(value);
                    SetStr(1211, norm);
                    Raise(nameof(PUMP));
                }
            }

            void SetPumpChar(int pos, char c)
            {
                var a = PumpCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                PumpCode = new string(a);
            }

            /// <summary>
            /// Setting false stores "F" in slot 1211.
            /// </summary>
            public bool PUMP
            {
                get { return PumpCode[0] == 'T'; }
                set { SetPumpChar(0, value ? 'T' : 'F'); Raise(nameof(PUMP)); }
            }

            // ---------------- PUMPDETAIL ----------------
            string NormalizePumpdetailCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 1212, next to PUMP's slot 1211. The two flags are stored and read
            /// independently.
            /// </summary>
            string PumpdetailCode
            {
                get
                {
                    var raw = GetStr(1212);
                    var norm = NormalizePumpdetailCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(1212, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizePumpdetailCode(value);
                    SetStr(1212, norm);
                    Raise(nameof(PUMPDETAIL));
                }
            }

            void SetPumpdetailChar(int pos, char c)
            {
                var a = PumpdetailCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                PumpdetailCode = new string(a);
            }

            /// <summary>
            /// True only when slot 1212 normalizes to 'T'. Nothing here ties it to PUMP.
            /// </summary>
            public bool PUMPDETAIL
            {
                get { return PumpdetailCode[0] == 'T'; }
                set { SetPumpdetailChar(0, value ? 'T' : 'F'); Raise(nameof(PUMPDETAIL)); }
            }

            // ---------------- BRAN ----------------
            string NormalizeBranCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 1213 and normalized on every read, as the other flags are.
            /// </summary>
            string BranCode
            {
                get
                {
                    var raw = GetStr(1213);
                    var norm = NormalizeBranCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(1213, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizeBranCode(value);
                    SetStr(1213, norm);
                    Raise(nameof(BRAN));
                }
            }

            void SetBranChar(int pos, char c)
            {
                var a = BranCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                BranCode = new string(a);
            }

            /// <summary>
            /// Set writes 'T' or 'F' into slot 1213.
            /// </summary>
            public bool BRAN
            {
                get { return BranCode[0] == 'T'; }
                set { SetBranChar(0, value ? 'T' : 'F'); Raise(nameof(BRAN)); }
            }

            // ---------------- VDRU ----------------
            string NormalizeVdruCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 1215. A stored "false" becomes "F" on the first read.
            /// </summary>
            string VdruCode
            {
                get
                {
                    var raw = GetStr(1215);
                    var norm = NormalizeVdruCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(1215, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizeVdruCode(value);
                    SetStr(1215, norm);
                    Raise(nameof(VDRU));
                }
            }

            void SetVdruChar(int pos, char c)
            {
                var a = VdruCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                VdruCode = new string(a);
            }

            /// <summary>
            /// True only when slot 1215 normalizes to 'T'.
            /// </summary>
            public bool VDRU
            {
                get { return VdruCode[0] == 'T'; }
                set { SetVdruChar(0, value ? 'T' : 'F'); Raise(nameof(VDRU)); }
            }

            // ---------------- VDRUDETAIL ----------------
            string NormalizeVdrudetailCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 1216, independent of VDRU's slot 1215.
            /// </summary>
            string VdrudetailCode
            {
                get
                {
                    var raw = GetStr(1216);
                    var norm = NormalizeVdrudetailCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(1216, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizeVdrudetailCode(value);
                    SetStr(1216, norm);
                    Raise(nameof(VDRUDETAIL));
                }
            }

            void SetVdrudetailChar(int pos, char c)
            {
                var a = VdrudetailCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                VdrudetailCode = new string(a);
            }

            /// <summary>
            /// Set writes 'T' or 'F' to slot 1216.
            /// </summary>
            public bool VDRUDETAIL
            {
                get { return VdrudetailCode[0] == 'T'; }
                set { SetVdrudetailChar(0, value ? 'T' : 'F'); Raise(nameof(VDRUDETAIL)); }
            }

            // ---------------- HDRU ----------------
            string NormalizeHdruCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 1217.
            /// </summary>
            string HdruCode
            {
                get
                {
                    var raw = GetStr(1217);
                    var norm = NormalizeHdruCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(1217, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizeHdruCode(value);
                    SetStr(1217, norm);
                    Raise(nameof(HDRU));
                }
            }

            void SetHdruChar(int pos, char c)
            {
                var a = HdruCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                HdruCode = new string(a);
            }

            /// <summary>
            /// True only when slot 1217 normalizes to 'T'.
            /// </summary>
            public bool HDRU
            {
                get { return HdruCode[0] == 'T'; }
                set { SetHdruChar(0, value ? 'T' : 'F'); Raise(nameof(HDRU)); }
            }

            // ---------------- HDRUDETAIL ----------------
            string NormalizeHdrudetailCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 1218, independent of HDRU's slot 1217.
            /// </summary>
            string HdrudetailCode
            {
                get
                {
                    var raw = GetStr(1218);
                    var norm = NormalizeHdrudetailCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(1218, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizeHdrudetailCode(value);
                    SetStr(1218, norm);
                    Raise(nameof(HDRUDETAIL));
                }
            }

            void SetHdrudetailChar(int pos, char c)
            {
                var a = HdrudetailCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                HdrudetailCode = new string(a);
            }

            /// <summary>
            /// Set writes 'T' or 'F' to slot 1218.
            /// </summary>
            public bool HDRUDETAIL
            {
                get { return HdrudetailCode[0] == 'T'; }
                set { SetHdrudetailChar(0, value ? 'T' : 'F'); Raise(nameof(HDRUDETAIL)); }
            }

            // ---------------- COLU ----------------
            string NormalizeColuCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 1219.
            /// </summary>
            string ColuCode
            {
                get
                {
                    var raw = GetStr(1219);
                    var norm = NormalizeColuCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(1219, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizeColuCode(value);
                    SetStr(1219, norm);
                    Raise(nameof(COLU));
                }
            }

            void SetColuChar(int pos, char c)
            {
                var a = ColuCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                ColuCode = new string(a);
            }

            /// <summary>
            /// True only when slot 1219 normalizes to 'T'.
            /// </summary>
            public bool COLU
            {
                get { return ColuCode[0] == 'T'; }
                set { SetColuChar(0, value ? 'T' : 'F'); Raise(nameof(COLU)); }
            }

            // ---------------- COLUDETAIL ----------------
            string NormalizeColudetailCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 1220, independent of COLU's slot 1219.
            /// </summary>
            string ColudetailCode
            {
                get
                {
                    var raw = GetStr(1220);
                    var norm = NormalizeColudetailCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(1220, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizeColudetailCode(value);
                    SetStr(1220, norm);
                    Raise(nameof(COLUDETAIL));
                }
            }

            void SetColudetailChar(int pos, char c)
            {
                var a = ColudetailCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                ColudetailCode = new string(a);
            }

            /// <summary>
            /// Set writes 'T' or 'F' to slot 1220.
            /// </summary>
            public bool COLUDETAIL
            {
                get { return ColudetailCode[0] == 'T'; }
                set { SetColudetailChar(0, value ? 'T' : 'F'); Raise(nameof(COLUDETAIL)); }
            }

            // ---------------- COMP ----------------
            string NormalizeCompCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 1221.
            /// </summary>
            string CompCode
            {
                get
                {
                    var raw = GetStr(1221);
                    var norm = NormalizeCompCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(1221, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizeCompCode(value);
                    SetStr(1221, norm);
                    Raise(nameof(COMP));
                }
            }

            void SetCompChar(int pos, char c)
            {
                var a = CompCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                CompCode = new string(a);
            }

            /// <summary>
            /// True only when slot 1221 normalizes to 'T'.
            /// </summary>
            public bool COMP
            {
                get { return CompCode[0] == 'T'; }
                set { SetCompChar(0, value ? 'T' : 'F'); Raise(nameof(COMP)); }
            }

            // ---------------- HETS ----------------
            string NormalizeHetsCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 1223.
            /// </summary>
            string HetsCode
            {
                get
                {
                    var raw = GetStr(1223);
                    var norm = NormalizeHetsCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(1223, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizeHetsCode(value);
                    SetStr(1223, norm);
                    Raise(nameof(HETS));
                }
            }

            void SetHetsChar(int pos, char c)
            {
                var a = HetsCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                HetsCode = new string(a);
            }

            /// <summary>
            /// True only when slot 1223 normalizes to 'T'.
            /// </summary>
            public bool HETS
            {
                get { return HetsCode[0] == 'T'; }
                set { SetHetsChar(0, value ? 'T' : 'F'); Raise(nameof(HETS)); }
            }

            // ---------------- HEXR ----------------
            string NormalizeHexrCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 1225.
            /// </summary>
            string HexrCode
            {
                get
                {
                    var raw = GetStr(1225);
                    var norm = NormalizeHexrCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(1225, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizeHexrCode(value);
                    SetStr(1225, norm);
                    Raise(nameof(HEXR));
                }
            }

            void SetHexrChar(int pos, char c)
            {
                var a = HexrCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                HexrCode = new string(a);
            }

            /// <summary>
            /// True only when slot 1225 normalizes to 'T'.
            /// </summary>
            public bool HEXR
            {
                get { return HexrCode[0] == 'T'; }
                set { SetHexrChar(0, value ? 'T' : 'F'); Raise(nameof(HEXR)); }
            }

            // ---------------- TANK ----------------
            string NormalizeTankCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 1227.
            /// </summary>
            string TankCode
            {
                get
                {
                    var raw = GetStr(1227);
                    var norm = NormalizeTankCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(1227, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizeTankCode(value);
                    SetStr(1227, norm);
                    Raise(nameof(TANK));
                }
            }

            void SetTankChar(int pos, char c)
            {
                var a = TankCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                TankCode = new string(a);
            }

            /// <summary>
            /// True only when slot 1227 normalizes to 'T'.
            /// </summary>
            public bool TANK
            {
                get { return TankCode[0] == 'T'; }
                set { SetTankChar(0, value ? 'T' : 'F'); Raise(nameof(TANK)); }
            }

            // ---------------- TANKDETAIL ----------------
            string NormalizeTankdetailCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 1228, independent of TANK's slot 1227.
            /// </summary>
            string TankdetailCode
            {
                get
                {
                    var raw = GetStr(1228);
                    var norm = NormalizeTankdetailCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(1228, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizeTankdetailCode(value);
                    SetStr(1228, norm);
                    Raise(nameof(TANKDETAIL));
                }
            }

            void SetTankdetailChar(int pos, char c)
            {
                var a = TankdetailCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                TankdetailCode = new string(a);
            }

            /// <summary>
            /// Set writes 'T' or 'F' to slot 1228.
            /// </summary>
            public bool TANKDETAIL
            {
                get { return TankdetailCode[0] == 'T'; }
                set { SetTankdetailChar(0, value ? 'T' : 'F'); Raise(nameof(TANKDETAIL)); }
            }

            // ---------------- CVLV ----------------
            string NormalizeCvlvCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 1229.
            /// </summary>
            string CvlvCode
            {
                get
                {
                    var raw = GetStr(1229);
                    var norm = NormalizeCvlvCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(1229, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizeCvlvCode(value);
                    SetStr(1229, norm);
                    Raise(nameof(CVLV));
                }
            }

            void SetCvlvChar(int pos, char c)
            {
                var a = CvlvCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                CvlvCode = new string(a);
            }

            /// <summary>
            /// True only when slot 1229 normalizes to 'T'.
            /// </summary>
            public bool CVLV
            {
                get { return CvlvCode[0] == 'T'; }
                set { SetCvlvChar(0, value ? 'T' : 'F'); Raise(nameof(CVLV)); }
            }

            // ---------------- FLOW ----------------
            string NormalizeFlowCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 1231.
            /// </summary>
            string FlowCode
            {
                get
                {
                    var raw = GetStr(1231);
                    var norm = NormalizeFlowCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(1231, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizeFlowCode(value);
                    SetStr(1231, norm);
                    Raise(nameof(FLOW));
                }
            }

            void SetFlowChar(int pos, char c)
            {
                var a = FlowCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                FlowCode = new string(a);
            }

            /// <summary>
            /// True only when slot 1231 normalizes to 'T'.
            /// </summary>
            public bool FLOW
            {
                get { return FlowCode[0] == 'T'; }
                set { SetFlowChar(0, value ? 'T' : 'F'); Raise(nameof(FLOW)); }
            }

            // ---------------- MVLV ----------------
            string NormalizeMvlvCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 1233.
            /// </summary>
            string MvlvCode
            {
                get
                {
                    var raw = GetStr(1233);
                    var norm = NormalizeMvlvCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(1233, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizeMvlvCode(value);
                    SetStr(1233, norm);
                    Raise(nameof(MVLV));
                }
            }

            void SetMvlvChar(int pos, char c)
            {
                var a = MvlvCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                MvlvCode = new string(a);
            }

            /// <summary>
            /// True only when slot 1233 normalizes to 'T'.
            /// </summary>
            public bool MVLV
            {
                get { return MvlvCode[0] == 'T'; }
                set { SetMvlvChar(0, value ? 'T' : 'F'); Raise(nameof(MVLV)); }
            }

            // ---------------- CHEK ----------------
            string NormalizeChekCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 1235.
            /// </summary>
            string ChekCode
            {
                get
                {
                    var raw = GetStr(1235);
                    var norm = NormalizeChekCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(1235, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizeChekCode(value);
                    SetStr(1235, norm);
                    Raise(nameof(CHEK));
                }
            }

            void SetChekChar(int pos, char c)
            {
                var a = ChekCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                ChekCode = new string(a);
            }

            /// <summary>
            /// True only when slot 1235 normalizes to 'T'.
            /// </summary>
            public bool CHEK
            {
                get { return ChekCode[0] == 'T'; }
                set { SetChekChar(0, value ? 'T' : 'F'); Raise(nameof(CHEK)); }
            }

            // ---------------- STRA ----------------
            string NormalizeStraCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 1237.
            /// </summary>
            string StraCode
            {
                get
                {
                    var raw = GetStr(1237);
                    var norm = NormalizeStraCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(1237, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizeStraCode(value);
                    SetStr(1237, norm);
                    Raise(nameof(STRA));
                }
            }

            void SetStraChar(int pos, char c)
            {
                var a = StraCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                StraCode = new string(a);
            }

            /// <summary>
            /// True only when slot 1237 normalizes to 'T'.
            /// </summary>
            public bool STRA
            {
                get { return StraCode[0] == 'T'; }
                set { SetStraChar(0, value ? 'T' : 'F'); Raise(nameof(STRA)); }
            }

            // ---------------- REDU ----------------
            string NormalizeReduCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 1239. As with every flag here, a missing or unrelated value reads as
            /// "F" and is written back as "F".
            /// </summary>
            string ReduCode
            {
                get
                {
                    var raw = GetStr(1239);
                    var norm = NormalizeReduCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(1239, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizeReduCode(value);
                    SetStr(1239, norm);
                    Raise(nameof(REDU));
                }
            }

            void SetReduChar(int pos, char c)
            {
                var a = ReduCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                ReduCode = new string(a);
            }

            /// <summary>
            /// True only when slot 1239 normalizes to 'T'.
            /// </summary>
            public bool REDU
            {
                get { return ReduCode[0] == 'T'; }
                set { SetReduChar(0, value ? 'T' : 'F'); Raise(nameof(REDU)); }
            }
        }

        public partial class ReportSetViewModel
        {
            // ---------------- PRNA ----------------
            string NormalizePrnaCode(string v)
            {
                // This second part uses the same GetStr, SetStr and Raise as the first part, with
                // the same one-character 'T'/'F' rule.
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 372, in a lower range than the flags in the 1200s. A stored "true"
            /// there becomes "T" on the first read.
            /// </summary>
            string PrnaCode
            {
                get
                {
                    var raw = GetStr(372);
                    var norm = NormalizePrnaCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(372, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizePrnaCode(value);
                    SetStr(372, norm);
                    Raise(nameof(PRNA));
                }
            }

            void SetPrnaChar(int pos, char c)
            {
                var a = PrnaCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                PrnaCode = new string(a);
            }

            /// <summary>
            /// True only when slot 372 normalizes to 'T'.
            /// </summary>
            public bool PRNA
            {
                get { return PrnaCode[0] == 'T'; }
                set { SetPrnaChar(0, value ? 'T' : 'F'); Raise(nameof(PRNA)); }
            }

            // ---------------- PRNO ----------------
            string NormalizePrnoCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 373.
            /// </summary>
            string PrnoCode
            {
                get
                {
                    var raw = GetStr(373);
                    var norm = NormalizePrnoCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(373, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizePrnoCode(value);
                    SetStr(373, norm);
                    Raise(nameof(PRNO));
                }
            }

            void SetPrnoChar(int pos, char c)
            {
                var a = PrnoCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                PrnoCode = new string(a);
            }

            /// <summary>
            /// True only when slot 373 normalizes to 'T'.
            /// </summary>
            public bool PRNO
            {
                get { return PrnoCode[0] == 'T'; }
                set { SetPrnoChar(0, value ? 'T' : 'F'); Raise(nameof(PRNO)); }
            }

            // ---------------- DONO ----------------
            string NormalizeDonoCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 374.
            /// </summary>
            string DonoCode
            {
                get
                {
                    var raw = GetStr(374);
                    var norm = NormalizeDonoCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(374, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizeDonoCode(value);
                    SetStr(374, norm);
                    Raise(nameof(DONO));
                }
            }

            void SetDonoChar(int pos, char c)
            {
                var a = DonoCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                DonoCode = new string(a);
            }

            /// <summary>
            /// True only when slot 374 normalizes to 'T'.
            /// </summary>
            public bool DONO
            {
                get { return DonoCode[0] == 'T'; }
                set { SetDonoChar(0, value ? 'T' : 'F'); Raise(nameof(DONO)); }
            }

            // ---------------- RENO ----------------
            string NormalizeRenoCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 375.
            /// </summary>
            string RenoCode
            {
                get
                {
                    var raw = GetStr(375);
                    var norm = NormalizeRenoCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(375, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizeRenoCode(value);
                    SetStr(375, norm);
                    Raise(nameof(RENO));
                }
            }

            void SetRenoChar(int pos, char c)
            {
                var a = RenoCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                RenoCode = new string(a);
            }

            /// <summary>
            /// True only when slot 375 normalizes to 'T'.
            /// </summary>
            public bool RENO
            {
                get { return RenoCode[0] == 'T'; }
                set { SetRenoChar(0, value ? 'T' : 'F'); Raise(nameof(RENO)); }
            }

            // ---------------- DATE ----------------
            string NormalizeDateCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 376. It holds only a 'T'/'F' flag, whatever the property name
            /// suggests.
            /// </summary>
            string DateCode
            {
                get
                {
                    var raw = GetStr(376);
                    var norm = NormalizeDateCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(376, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizeDateCode(value);
                    SetStr(376, norm);
                    Raise(nameof(DATE));
                }
            }

            void SetDateChar(int pos, char c)
            {
                var a = DateCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                DateCode = new string(a);
            }

            /// <summary>
            /// True only when slot 376 normalizes to 'T'.
            /// </summary>
            public bool DATE
            {
                get { return DateCode[0] == 'T'; }
                set { SetDateChar(0, value ? 'T' : 'F'); Raise(nameof(DATE)); }
            }

            // ---------------- CMNA ----------------
            string NormalizeCmnaCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 381. Slots 377 to 380 are not touched in this file.
            /// </summary>
            string CmnaCode
            {
                get
                {
                    var raw = GetStr(381);
                    var norm = NormalizeCmnaCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(381, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizeCmnaCode(value);
                    SetStr(381, norm);
                    Raise(nameof(CMNA));
                }
            }

            void SetCmnaChar(int pos, char c)
            {
                var a = CmnaCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                CmnaCode = new string(a);
            }

            /// <summary>
            /// True only when slot 381 normalizes to 'T'.
            /// </summary>
            public bool CMNA
            {
                get { return CmnaCode[0] == 'T'; }
                set { SetCmnaChar(0, value ? 'T' : 'F'); Raise(nameof(CMNA)); }
            }

            // ---------------- CNNA ----------------
            string NormalizeCnnaCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 382.
            /// </summary>
            string CnnaCode
            {
                get
                {
                    var raw = GetStr(382);
                    var norm = NormalizeCnnaCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(382, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizeCnnaCode(value);
                    SetStr(382, norm);
                    Raise(nameof(CNNA));
                }
            }

            void SetCnnaChar(int pos, char c)
            {
                var a = CnnaCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                CnnaCode = new string(a);
            }

            /// <summary>
            /// True only when slot 382 normalizes to 'T'.
            /// </summary>
            public bool CNNA
            {
                get { return CnnaCode[0] == 'T'; }
                set { SetCnnaChar(0, value ? 'T' : 'F'); Raise(nameof(CNNA)); }
            }

            // ---------------- PANO ----------------
            string NormalizePanoCode(string v)
            {
                char c = 'F';
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var s = v.Trim().ToUpperInvariant();
                    if (s.Length > 0 && (s[0] == 'T' || s[0] == 'F')) c = s[0];
                }
                return new string(c, 1);
            }

            /// <summary>
            /// Backed by slot 383.
            /// </summary>
            string PanoCode
            {
                get
                {
                    var raw = GetStr(383);
                    var norm = NormalizePanoCode(raw);
                    if (!string.Equals(raw, norm, StringComparison.Ordinal))  SetStr(383, norm);
                    return norm;
                }
                set
                {
                    var norm = NormalizePanoCode(value);
                    SetStr(383, norm);
                    Raise(nameof(PANO));
                }
            }

            void SetPanoChar(int pos, char c)
            {
                var a = PanoCode.ToCharArray();
                if (pos < 0 || pos >= a.Length) return;
                a[pos] = c;
                PanoCode = new string(a);
            }

            /// <summary>
            /// True only when slot 383 normalizes to 'T'.
            /// </summary>
            public bool PANO
            {
                get { return PanoCode[0] == 'T'; }
                set { SetPanoChar(0, value ? 'T' : 'F'); Raise(nameof(PANO)); }
            }
        }

        /// <summary>
        /// Member names are stored in slot 1204 and used as R3DView keys and display text. Renaming
        /// a member breaks both the stored JSON and the matching keys, and the declaration order
        /// sets the list order.
        /// </summary>
        public enum Report3DView
        {
            Isometric,
            South,
            North,
            East,
            West,
            Top
        }

        /// <summary>
        /// Stored by name in both option groups. Each orientation radio property tests for one
        /// member.
        /// </summary>
        public enum ReportPageOrientation
        {
            Landscape,
            Portrait
        }

        /// <summary>
        /// Stored by name. The A4 and A3 radio properties each test for one member, so a third
        /// member would leave both buttons unchecked.
        /// </summary>
        public enum ReportPaperSize
        {
            A4,
            A3
        }

    }
}
