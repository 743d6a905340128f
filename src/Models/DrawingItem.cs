/*
 * Models a flowsheet element as a flat list of string slots, and supplies the code that creates,
 * tags and renames those elements. CreateNew and CreateNew3D fill a fresh 5000-slot list with
 * defaults for each shape type, some copied from the project's user-settings item. Both finish by
 * calling AssignTag, which picks an unused name using prefixes stored as JSON in that same
 * settings item. The typed properties are views over fixed slots through GetDataValue and
 * SetDataValue, so System.Text.Json writes only Id and Data. NameUpdateShape and
 * NameUpdateConnector write the new name into Data[2], rewrite references held by other items in
 * the shared list, and refresh open windows and views. A static table maps three-letter
 * orientation codes through rotations and flips.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OBLELIX.Helpers;
using Xceed.Wpf.AvalonDock;

namespace OBLELIX.Models
{
    /// <summary>
    /// All per-element state lives in Data. The factories mirror Id into Data[0], and the name used
    /// by tags, renames and window titles sits in Data[2]. Items in the shared list are found by
    /// scanning that slot with FirstOrDefault, so if two items shared a name, lookups would return
    /// whichever comes first.
    /// </summary>
    public class DrawingItem
    {
        /// <summary>
        /// Slot numbers inside Data for the off-page-connector name fields. Saved items keep their
        /// values at these positions, so renumbering one makes the matching property read a
        /// different slot of items already stored. CreateNew's opcc block writes through the
        /// properties, so it follows any renumbering.
        /// </summary>
        public const int OPC_TO_SHEET_NAME_DATA_INDEX = 12;
        public const int OPC_FROM_SHEET_NAME_DATA_INDEX = 13;
        public const int OPC_CONNECTED_SHEET_NAME_DATA_INDEX = 14;
        public const int OPC_TO_ITEM_NAME_DATA_INDEX = 17;
        public const int OPC_FROM_ITEM_NAME_DATA_INDEX = 18;
        public const int OPC_CONNECTED_ITEM_NAME_DATA_INDEX = 19;
        /// <summary>
        /// Slot numbers for the sheet and pairing fields, placed in a block above the slots the
        /// factories seed. SHEET_ID_DATA_INDEX and OPC_PAIR_ID_DATA_INDEX are also used in
        /// CreateNew3D's wayp and rack blocks to index the user-settings item. Renumbering them
        /// therefore also changes which settings slots those blocks read, currently 451 and 452.
        /// </summary>
        public const int SHEET_ID_DATA_INDEX = 451;
        public const int OPC_PAIR_ID_DATA_INDEX = 452;
        public const int CONNECTED_OPC_ID_DATA_INDEX = 453;
        public const int MASTER_CONNECTOR_ID_DATA_INDEX = 454;
        public const int PSED_CONNECTOR_ID_DATA_INDEX = 455;
        public const int CONTINUATION_SIDE_DATA_INDEX = 456;
        public const int OPC_ROLE_DATA_INDEX = 457;
        public const int OPC_TO_SHEET_ID_DATA_INDEX = 458;
        public const int OPC_FROM_SHEET_ID_DATA_INDEX = 459;

        /// <summary>
        /// Reads one slot without throwing: a null list, an index at or past Count, or a null entry
        /// all give "". Factory-built lists start full of nulls. A list restored from JSON has
        /// whatever length was saved, so for example a 300-entry list read at 451 returns ""
        /// instead of failing.
        /// </summary>
        private string GetDataValue(int index)
        {
            if (Data == null || Data.Count <= index)
            {
                return "";
            }

            return Data[index] ?? "";
        }

        /// <summary>
        /// Writes one slot. It first creates the list if it is null, then grows it until index
        /// exists. A null value is stored as "", so a getter called right after a setter never sees
        /// null.
        /// </summary>
        private void SetDataValue(int index, string value)
        {
            if (Data == null)
            {
                Data = new List<string>();
            }

            // Pads with empty strings rather than nulls, so only the target slot gains a real
            // value. Example: with Count 10, setting index 451 appends 442 entries, leaving Count
            // at 452 with Data[451] as the last slot.
            while (Data.Count <= index)
            {
                Data.Add("");
            }

            Data[index] = value ?? "";
        }

        /// <summary>
        /// [JsonIgnore] on each typed view stops the value from being written twice. It is already
        /// inside Data, which is serialized, and after loading the getter reads it back from the
        /// restored list.
        /// </summary>
        [JsonIgnore]
        public string SheetId
        {
            get { return GetDataValue(SHEET_ID_DATA_INDEX); }
            set { SetDataValue(SHEET_ID_DATA_INDEX, value); }
        }

        [JsonIgnore]
        public string OpcPairId
        {
            get { return GetDataValue(OPC_PAIR_ID_DATA_INDEX); }
            set { SetDataValue(OPC_PAIR_ID_DATA_INDEX, value); }
        }

        [JsonIgnore]
        public string ConnectedOpcId
        {
            get { return GetDataValue(CONNECTED_OPC_ID_DATA_INDEX); }
            set { SetDataValue(CONNECTED_OPC_ID_DATA_INDEX, value); }
        }

        [JsonIgnore]
        public string MasterConnectorId
        {
            get { return GetDataValue(MASTER_CONNECTOR_ID_DATA_INDEX); }
            set { SetDataValue(MASTER_CONNECTOR_ID_DATA_INDEX, value); }
        }

        [JsonIgnore]
        public string PsedConnectorId
        {
            get { return GetDataValue(PSED_CONNECTOR_ID_DATA_INDEX); }
            set { SetDataValue(PSED_CONNECTOR_ID_DATA_INDEX, value); }
        }

        [JsonIgnore]
        public string ContinuationSide
        {
            get { return GetDataValue(CONTINUATION_SIDE_DATA_INDEX); }
            set { SetDataValue(CONTINUATION_SIDE_DATA_INDEX, value); }
        }

        /// <summary>
        /// GetWindowTitle reads this role, showing "Unassigned" when it is blank or whitespace.
        /// CreateNew starts it as "" for new opcc items, unlike the name fields below, which start
        /// with the "&lt;empty&gt;" marker.
        /// </summary>
        [JsonIgnore]
        public string OpcRole
        {
            get { return GetDataValue(OPC_ROLE_DATA_INDEX); }
            set { SetDataValue(OPC_ROLE_DATA_INDEX, value); }
        }

        /// <summary>
        /// CreateNew seeds this field and the five other name fields with "&lt;empty&gt;", but the
        /// two sheet-id fields with "". Code that tests an off-page connector for a missing value
        /// must accept both forms.
        /// </summary>
        [JsonIgnore]
        public string OpcToSheetName
        {
            get { return GetDataValue(OPC_TO_SHEET_NAME_DATA_INDEX); }
            set { SetDataValue(OPC_TO_SHEET_NAME_DATA_INDEX, value); }
        }

        [JsonIgnore]
        public string OpcFromSheetName
        {
            get { return GetDataValue(OPC_FROM_SHEET_NAME_DATA_INDEX); }
            set { SetDataValue(OPC_FROM_SHEET_NAME_DATA_INDEX, value); }
        }

        [JsonIgnore]
        public string OpcConnectedSheetName
        {
            get { return GetDataValue(OPC_CONNECTED_SHEET_NAME_DATA_INDEX); }
            set { SetDataValue(OPC_CONNECTED_SHEET_NAME_DATA_INDEX, value); }
        }

        [JsonIgnore]
        public string OpcToItemName
        {
            get { return GetDataValue(OPC_TO_ITEM_NAME_DATA_INDEX); }
            set { SetDataValue(OPC_TO_ITEM_NAME_DATA_INDEX, value); }
        }

        [JsonIgnore]
        public string OpcFromItemName
        {
            get { return GetDataValue(OPC_FROM_ITEM_NAME_DATA_INDEX); }
            set { SetDataValue(OPC_FROM_ITEM_NAME_DATA_INDEX, value); }
        }

        [JsonIgnore]
        public string OpcConnectedItemName
        {
            get { return GetDataValue(OPC_CONNECTED_ITEM_NAME_DATA_INDEX); }
            set { SetDataValue(OPC_CONNECTED_ITEM_NAME_DATA_INDEX, value); }
        }

        [JsonIgnore]
        public string OpcToSheetId
        {
            get { return GetDataValue(OPC_TO_SHEET_ID_DATA_INDEX); }
            set { SetDataValue(OPC_TO_SHEET_ID_DATA_INDEX, value); }
        }

        [JsonIgnore]
        public string OpcFromSheetId
        {
            get { return GetDataValue(OPC_FROM_SHEET_ID_DATA_INDEX); }
            set { SetDataValue(OPC_FROM_SHEET_ID_DATA_INDEX, value); }
        }

        /// <summary>
        /// Defaults to "" so that an item built with the parameterless constructor never has a null
        /// Id. The factories replace it with a prefixed GUID fragment and copy it into Data[0].
        /// </summary>
        public string Id { get; set; } = "";

        /// <summary>
        /// Starts with 5000 null entries, so the factories can assign fixed slots by index without
        /// growing the list. Direct reads such as Data[1] can therefore return null, which is why
        /// AssignTag and GetWindowTitle add ?? "". When System.Text.Json restores an item, by
        /// default this list is replaced by the one from the file.
        /// </summary>
        public List<string> Data { get; set; } = new List<string>(new string[5000]);

        /// <summary>
        /// The fixed catalogue of taggable shape families. Key is matched against the start of a
        /// shape type, DefaultPrefix is the fallback tag prefix, and list order is the order
        /// SerializeTagPrefixes writes. Some families share a default prefix: vdru and hdru both
        /// use D-, and chek, stra and redu all use SP-. AssignTag checks names across all items, so
        /// families sharing a prefix share one number sequence. Example: with a vertical drum D-100
        /// present, a new horizontal drum becomes D-101.
        /// </summary>
        public static IReadOnlyList<TagPrefixDefinition> TagPrefixDefinitions { get; } = new List<TagPrefixDefinition>
        {
            new TagPrefixDefinition("batl", "Battery Limit", "BL-"),
            new TagPrefixDefinition("opcc", "Off-Page Connector", "OPC-"),
            new TagPrefixDefinition("pump", "Pump", "P-"),
            new TagPrefixDefinition("bran", "Branch", "M-"),
            new TagPrefixDefinition("vdru", "Vertical Drum", "D-"),
            new TagPrefixDefinition("hdru", "Horizontal Drum", "D-"),
            new TagPrefixDefinition("colu", "Column", "C-"),
            new TagPrefixDefinition("comp", "Compressor", "K-"),
            new TagPrefixDefinition("hets", "Heater", "H-"),
            new TagPrefixDefinition("hexr", "Heat Exchanger", "H-"),
            new TagPrefixDefinition("tank", "Tank", "T-"),
            new TagPrefixDefinition("cvlv", "Control Valve", "CV-"),
            new TagPrefixDefinition("mvlv", "Manual Valve", "MV-"),
            new TagPrefixDefinition("flow", "Flowmeter", "FI-"),
            new TagPrefixDefinition("chek", "Check Valve", "SP-"),
            new TagPrefixDefinition("stra", "Strainer", "SP-"),
            new TagPrefixDefinition("redu", "Reducer", "SP-"),
            new TagPrefixDefinition("pits", "Pit (3D)", "PIT-"),
            new TagPrefixDefinition("floo", "Floor (3D)", "FL-"),
            new TagPrefixDefinition("wayp", "Waypoint (3D)", "WP-")
        };

        /// <summary>
        /// Case-insensitive lookup from key to definition, used by LoadTagPrefixes so that a saved
        /// key such as "PUMP" still matches. Static initializers run in textual order, so this must
        /// stay below TagPrefixDefinitions. Placed above it, the source would still be null and
        /// type initialization would throw. ToDictionary also throws if two definitions share a
        /// key.
        /// </summary>
        private static readonly Dictionary<string, TagPrefixDefinition> TagPrefixDefinitionMap = TagPrefixDefinitions
            .ToDictionary(x => x.Key, x => x, System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Produces the canonical form used both for checking and for storing prefixes. Null
        /// becomes "", surrounding whitespace is removed, and letters are uppercased with invariant
        /// rules, so " sp- " becomes "SP-". Inner spaces are kept, so "P 1" stays "P 1" and later
        /// fails validation.
        /// </summary>
        public static string NormalizeTagPrefix(string prefix)
        {
            return (prefix ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Normalizes first, so callers may pass raw user text. A prefix passes when it has 1 to 10
        /// characters, each a letter, digit, underscore or hyphen. "CV-" and "PUMP_2" pass, while
        /// "", "P 1" and the 11-character "ABCDEFGHIJK" fail. char.IsLetterOrDigit also accepts
        /// non-Latin letters.
        /// </summary>
        public static bool IsValidTagPrefix(string prefix)
        {
            string normalized = NormalizeTagPrefix(prefix);
            return normalized.Length >= 1
                && normalized.Length <= 10
                && normalized.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-');
        }

        /// <summary>
        /// Builds the effective prefix for each shape key. Every definition starts at its
        /// DefaultPrefix, and each valid saved value then overrides it. The returned dictionary
        /// ignores case and holds exactly one entry per definition whatever the JSON contains, so
        /// callers can index it with any catalogue key.
        /// </summary>
        public static Dictionary<string, string> LoadTagPrefixes(string json)
        {
            Dictionary<string, string> values = TagPrefixDefinitions
                .ToDictionary(x => x.Key, x => x.DefaultPrefix, System.StringComparer.OrdinalIgnoreCase);

            // A missing or blank settings slot means nothing has been customised, so the defaults
            // are returned without parsing.
            if (string.IsNullOrWhiteSpace(json))
            {
                return values;
            }

            // Any parse failure is swallowed by the empty catch, for example malformed JSON or a
            // value that is a number instead of a string. Deserialize throws before the loop
            // starts, so the caller then gets the untouched defaults rather than a partial result.
            try
            {
                Dictionary<string, string> savedValues = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json);

                // The literal JSON null deserializes to a null dictionary, which is treated the
                // same as an empty setting.
                if (savedValues == null)
                {
                    return values;
                }

                foreach (var pair in savedValues)
                {
                    // Keys that match no definition, compared case-insensitively, are skipped.
                    // Unknown or stale entries in the saved JSON therefore cannot add shape
                    // families.
                    if (!TagPrefixDefinitionMap.TryGetValue(pair.Key, out TagPrefixDefinition def))
                    {
                        continue;
                    }

                    // Invalid values are dropped one at a time, leaving that key at its default.
                    // Example: {"PUMP":" pp- ","xyz":"Q-","tank":"T 1"} gives pump "PP-", ignores
                    // xyz and keeps tank at "T-". The value is stored under def.Key, so the
                    // catalogue's lowercase key is kept even when the file used another case.
                    string prefix = NormalizeTagPrefix(pair.Value);

                    if (IsValidTagPrefix(prefix))
                    {
                        values[def.Key] = prefix;
                    }
                }
            }
            catch
            {
            }

            return values;
        }

        /// <summary>
        /// Produces the JSON that LoadTagPrefixes reads back: one entry per definition in catalogue
        /// order, each normalized. Missing or invalid input is replaced by that definition's
        /// DefaultPrefix. Keys in values that match no definition are dropped, so the output never
        /// grows beyond the catalogue. Example: {"pump":"pp"} gives "PP" for pump and the defaults
        /// for every other key.
        /// </summary>
        public static string SerializeTagPrefixes(IReadOnlyDictionary<string, string> values)
        {
            Dictionary<string, string> normalized = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

            foreach (TagPrefixDefinition def in TagPrefixDefinitions)
            {
                // The lookup uses the comparer of the dictionary passed in. A case-sensitive
                // dictionary holding only "PUMP" misses "pump", so pump falls back to its default.
                string prefix = values.TryGetValue(def.Key, out string rawPrefix)
                    ? NormalizeTagPrefix(rawPrefix)
                    : def.DefaultPrefix;

                // Checked after normalization, so blank, overlong or badly formed input is stored
                // as the default. Every DefaultPrefix in the catalogue passes this check.
                if (!IsValidTagPrefix(prefix))
                {
                    prefix = def.DefaultPrefix;
                }

                normalized[def.Key] = prefix;
            }

            return System.Text.Json.JsonSerializer.Serialize(normalized);
        }

        /// <summary>
        /// Resolves the tag prefix for one shape type from the settings JSON. A null, empty or
        /// whitespace type, or one whose start matches no definition key, yields "X". Otherwise it
        /// returns the configured prefix or the definition's default. Example: "pump01" with no
        /// saved JSON gives "P-". "rack01" and "tlor01", which CreateNew3D builds but the catalogue
        /// lacks, give "X", so their tags run X100, X101 and so on.
        /// </summary>
        public static string GetTagPrefix(string shapeType, string json)
        {
            if (string.IsNullOrWhiteSpace(shapeType))
            {
                return "X";
            }

            // Matching is by prefix and ignores case. Every key is four characters long and
            // distinct, so at most one definition can match and list order cannot change the
            // result.
            TagPrefixDefinition def = TagPrefixDefinitions
                .FirstOrDefault(x => shapeType.StartsWith(x.Key, System.StringComparison.OrdinalIgnoreCase));

            if (def == null)
            {
                return "X";
            }

            // The JSON goes through LoadTagPrefixes, which applies the same normalization and
            // validation as saving. A hand-edited settings slot therefore cannot supply an invalid
            // prefix here.
            Dictionary<string, string> prefixes = LoadTagPrefixes(json);

            if (prefixes.TryGetValue(def.Key, out string prefix)
                && IsValidTagPrefix(prefix))
            {
                return prefix;
            }

            return def.DefaultPrefix;
        }

        /// <summary>
        /// Runtime-only references to WPF elements. Both are excluded from JSON, so they are null
        /// on a newly created or freshly loaded item until other code assigns them.
        /// </summary>
        [JsonIgnore]
        public FrameworkElement StartConnector { get; set; }

        [JsonIgnore]
        public FrameworkElement EndConnector { get; set; }

        /// <summary>
        /// The pipe line, flow arrow and end marks last drawn for a connector on the flowsheet.
        /// </summary>
        [JsonIgnore]
        public System.Windows.Shapes.Shape UiPath { get; set; }

        /// <summary>
        /// Like UiPath, this and the two marks below are not serialized. They hold shapes only
        /// while the app runs and are null after loading.
        /// </summary>
        [JsonIgnore]
        public System.Windows.Shapes.Shape UiArrowPath { get; set; }

        [JsonIgnore]
        public System.Windows.Shapes.Shape UiStartMark { get; set; }

        [JsonIgnore]
        public System.Windows.Shapes.Shape UiEndMark { get; set; }

        /// <summary>
        /// Immutable description of one shape family. Key is compared against the start of a shape
        /// type, DisplayName holds readable text, and DefaultPrefix is used whenever no valid
        /// custom prefix is saved.
        /// </summary>
        public sealed class TagPrefixDefinition
        {
            public string Key { get; }
            public string DisplayName { get; }
            public string DefaultPrefix { get; }

            public TagPrefixDefinition(string key, string displayName, string defaultPrefix)
            {
                Key = key;
                DisplayName = displayName;
                DefaultPrefix = defaultPrefix;
            }
        }

        /// <summary>
        /// The operations StateTransitionTable maps from one orientation code to the next.
        /// </summary>
        public enum ActionType { RotateR90, RotateL90, FlipX, FlipY }

        /// <summary>
        /// Orientation codes have three letters: H or V, then R or L, then T or B; CreateNew writes
        /// "HRT" into slot 106. In every state FlipX swaps only the second letter, FlipY only the
        /// third, and both rotations swap H and V. RotateL90 undoes RotateR90. Four right turns
        /// return to the start along two cycles: HRT, VRB, HLB, VLT and HRB, VLB, HLT, VRT.
        /// Example: HRT then RotateR90 gives VRB, and FlipX then gives VLB.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<ActionType, string>> StateTransitionTable =
            new Dictionary<string, Dictionary<ActionType, string>>
            {
                // Formats: [X][Y] -> R90, L90, FlipX, FlipY

                // H Left-Right [X][Y] -> [0][0]
                ["HRT"] = new Dictionary<ActionType, string> {
                    { ActionType.FlipX,     "HLT" },
                    { ActionType.FlipY,     "HRB" },
                    { ActionType.RotateR90, "VRB" },
                    { ActionType.RotateL90, "VLT" } },

                // H Left-Right [X][Y] -> [0][1]
                ["HRB"] = new Dictionary<ActionType, string> {
                    { ActionType.FlipX,     "HLB" },
                    { ActionType.FlipY,     "HRT" },
                    { ActionType.RotateR90, "VLB" },
                    { ActionType.RotateL90, "VRT" } },
                
                // H Left-Right [X][Y] -> [1][0]
                ["HLT"] = new Dictionary<ActionType, string> {
                    { ActionType.FlipX,     "HRT" },
                    { ActionType.FlipY,     "HLB" },
                    { ActionType.RotateR90, "VRT" },
                    { ActionType.RotateL90, "VLB" } },

                // H Left-Right [X][Y] -> [1][1]
                ["HLB"] = new Dictionary<ActionType, string> {
                    { ActionType.FlipX,     "HRB" },
                    { ActionType.FlipY,     "HLT" },
                    { ActionType.RotateR90, "VLT" },
                    { ActionType.RotateL90, "VRB" } },


                // V Left-Right [X][Y] -> [0][0]
                ["VRT"] = new Dictionary<ActionType, string> {
                    { ActionType.FlipX,     "VLT" },
                    { ActionType.FlipY,     "VRB" },
                    { ActionType.RotateR90, "HRB" },
                    { ActionType.RotateL90, "HLT" } },

                // V Left-Right [X][Y] -> [0][1]
                ["VRB"] = new Dictionary<ActionType, string> {
                    { ActionType.FlipX,     "VLB" },
                    { ActionType.FlipY,     "VRT" },
                    { ActionType.RotateR90, "HLB" },
                    { ActionType.RotateL90, "HRT" } },

                // V Left-Right [X][Y] -> [1][0]
                ["VLT"] = new Dictionary<ActionType, string> {
                    { ActionType.FlipX,     "VRT" },
                    { ActionType.FlipY,     "VLB" },
                    { ActionType.RotateR90, "HRT" },
                    { ActionType.RotateL90, "HLB" } },

                // V Left-Right [X][Y] -> [1][1]
                ["VLB"] = new Dictionary<ActionType, string> {
                    { ActionType.FlipX,     "VRB" },
                    { ActionType.FlipY,     "VLT" },
                    { ActionType.RotateR90, "HLT" },
                    { ActionType.RotateL90, "HRB" } }
            };

        /// <summary>
        /// Builds a new item placed at position. It sets common slots, then one block of defaults
        /// chosen by how shapeType starts, then connector positions from shapeDef, and finally a
        /// unique tag through AssignTag. Type matching is case-sensitive except for opcc, and a
        /// type that matches no block keeps only the common slots. shapeType, shapeDef and the
        /// project's UserSetItem are dereferenced and must be non-null. allItems is only read, and
        /// the new item is not added to it here.
        /// </summary>
        public static DrawingItem CreateNew(string shapeType, ShapeDefinition shapeDef, Point position, List<DrawingItem> allItems)
        {
            // The Id is "SHP_" followed by the first 8 characters of a new GUID's default string,
            // which are lowercase hex digits, for example "SHP_3f2a9c1e".
            var item = new DrawingItem
            {
                Id = "SHP_" + System.Guid.NewGuid().ToString().Substring(0, 8),
                Data = new List<string>(new string[5000])
            };

            // State
            item.Data[0] = item.Id;
            // Slot 1 holds the shape type, which AssignTag, GetWindowTitle and the rename code
            // test by prefix. Slot 2 starts as "" and AssignTag fills it at the end.
            item.Data[1] = shapeType;
            item.Data[2] = "";
            // Position and size text uses the invariant culture and two decimals. A point at
            // (120.5, 80) becomes "120.50,80.00", with the same comma separator and "." decimal
            // point on every machine locale. Slots 101 and 111 receive the same text at creation.
            item.Data[101] = System.FormattableString.Invariant($"{position.X:F2},{position.Y:F2}");
            item.Data[102] = "0";
            item.Data[105] = System.FormattableString.Invariant($"{shapeDef.Width:F2},{shapeDef.Height:F2}");
            item.Data[106] = "HRT";
            item.Data[111] = System.FormattableString.Invariant($"{position.X:F2},{position.Y:F2}");
            item.Data[114] = System.FormattableString.Invariant($"{0:F2},{0:F2}");
            item.Data[115] = System.FormattableString.Invariant($"{shapeDef.Width:F2},{shapeDef.Height:F2}");
            // Copies user-settings slot 207 as it stands at creation time. Later changes to that
            // setting do not reach existing items through this line.
            item.Data[121] = AppSettings.GlobalProjectData.UserSetItem.Data[207];
            // Colours are ARGB strings in WPF's #AARRGGBB form. The opcc block later replaces slot
            // 440 with its own colour.
            item.Data[122] = "#FF808080";
            item.Data[440] = "#FF808080";
            item.Data[123] = "50";
            // The literal "<empty>" is this code's placeholder for an unset text field.
            // NameUpdateShape and NameUpdateConnector reject it as a name, just like a blank one.
            item.Data[201] = "<empty>";
            item.Data[202] = "<empty>";
            item.Data[203] = "<empty>";

            // Each type block runs on a fresh list, so its ??= assignments always take the
            // computed value. Slots 409 and 410 become "show" when the matching user setting is
            // blank or equals "visible" in any case, and "hide" otherwise. Slot 419 defaults the
            // other way: it becomes "hide" when its setting is blank or "invisible", and "show"
            // otherwise. Battery limits read settings 213, 432 and 733.
            if (shapeType.StartsWith("batl"))
            {
                // The whole ?: expression is the right operand of ??=, because assignment binds
                // more loosely than the conditional operator. The || only forms the condition.
                item.Data[409] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[213]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[213], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[410] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[432]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[432], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[419] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[733]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[733], "invisible", System.StringComparison.OrdinalIgnoreCase) ? "hide" :"show";
                item.Data[438] = "false";
                item.Data[993] = "Normal";
                item.Data[995] = "Horizontal";
                item.Data[996] = "<empty>";
                item.Data[997] = "<empty>";
                item.Data[998] = "<empty>";
                item.Data[999] = "<empty>";
                item.Data[1000] = "<empty>";
                item.Data[1001] = "<empty>";
                // Each type block stores in slot 1091 a string that begins with its own type key,
                // for example "batlE100" here and "opccN101" for off-page connectors.
                item.Data[1091] = "batlE100";
                item.Data[1095] = "<empty>";
                item.Data[1096] = "<empty>";
                item.Data[1097] = "<empty>";
                item.Data[1098] = "<empty>";
                item.Data[1099] = "<empty>";
                // batl, bran, redu and the vessel blocks (vdru, colu, hdru, tank) start slot 1100
                // as "PRESSDROP_ENTERED". All other blocks in CreateNew start it as "<empty>".
                item.Data[1100] = "PRESSDROP_ENTERED";
                item.Data[1101] = "<empty>";
                item.Data[1102] = "<empty>";
                item.Data[1103] = "0";
                item.Data[1104] = "<empty>";
                item.Data[1105] = "<empty>";
                item.Data[1106] = "<empty>";
                item.Data[1997] = "<empty>";
                item.Data[1998] = "<empty>";
                item.Data[1999] = "<empty>";
                item.Data[2000] = "<empty>";
                item.Data[2001] = "<empty>";
                item.Data[2101] = "<empty>";
                item.Data[2102] = "<empty>";
                item.Data[2103] = "<empty>";
                item.Data[2104] = "<empty>";
                item.Data[2105] = "<empty>";
                item.Data[2106] = "<empty>";
            }

            // Branches read settings 215, 434 and 763. The loops fill twenty-slot runs: 843–862
            // and 883–902 with "<empty>", 903–922 with "90", and 943–962 with "Left", "Right",
            // then "Middle" for the remaining eighteen. The runs from 1843 upward repeat this
            // pattern a thousand slots higher, with "Bottom" and "Top" in place of "Left" and
            // "Right" and no counterpart of the "90" run.
            if (shapeType.StartsWith("bran"))
            {
                item.Data[409] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[215]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[215], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[410] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[434]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[434], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[419] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[763]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[763], "invisible", System.StringComparison.OrdinalIgnoreCase) ? "hide" :"show";
                item.Data[438] = "false";
                for (int i = 843; i <= 862; i++) item.Data[i] = "<empty>";
                // Loop bounds are inclusive, so 903 to 922 covers twenty slots, the same width as
                // the other runs in this block.
                for (int i = 903; i <= 922; i++) item.Data[i] = "90";
                for (int i = 883; i <= 902; i++) item.Data[i] = "<empty>";
                item.Data[943] = "Left";
                item.Data[944] = "Right";
                for (int i = 945; i <= 962; i++) item.Data[i] = "Middle";
                for (int i = 1013; i <= 1032; i++) item.Data[i] = "<empty>";
                item.Data[995] = "Horizontal";
                item.Data[996] = "<empty>";
                item.Data[997] = "<empty>";
                item.Data[998] = "<empty>";
                item.Data[999] = "<empty>";
                item.Data[1000] = "<empty>";
                item.Data[1001] = "<empty>";
                item.Data[1091] = "branE100";
                item.Data[1095] = "<empty>";
                item.Data[1096] = "<empty>";
                item.Data[1097] = "<empty>";
                item.Data[1098] = "<empty>";
                item.Data[1099] = "<empty>";
                item.Data[1100] = "PRESSDROP_ENTERED";
                item.Data[1101] = "<empty>";
                item.Data[1102] = "<empty>";
                item.Data[1103] = "0";
                item.Data[1104] = "<empty>";
                item.Data[1105] = "<empty>";
                item.Data[1106] = "<empty>";
                for (int i = 1843; i <= 1862; i++) item.Data[i] = "<empty>";
                for (int i = 1883; i <= 1902; i++) item.Data[i] = "<empty>";
                item.Data[1943] = "Bottom";
                item.Data[1944] = "Top";
                for (int i = 1945; i <= 1962; i++) item.Data[i] = "Middle";
                for (int i = 2013; i <= 2032; i++) item.Data[i] = "<empty>";
                item.Data[2101] = "<empty>";
                item.Data[2102] = "<empty>";
                item.Data[2103] = "0";
                item.Data[2104] = "<empty>";
                item.Data[2105] = "<empty>";
                item.Data[2106] = "<empty>";
            }

            // Reducers read settings 228, 447 and 958. Slot 991 is set only for types beginning
            // with redu01 ("Concentric") or redu02 ("Eccentric"). Any other reducer type leaves it
            // null.
            if (shapeType.StartsWith("redu"))
            {
                item.Data[409] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[228]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[228], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[410] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[447]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[447], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[419] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[958]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[958], "invisible", System.StringComparison.OrdinalIgnoreCase) ? "hide" :"show";
                item.Data[438] = "false";
                if (shapeType.StartsWith("redu01")) item.Data[991] = "Concentric";
                if (shapeType.StartsWith("redu02")) item.Data[991] = "Eccentric";
                item.Data[993] = "Normal";
                item.Data[994] = "<empty>";
                item.Data[995] = "Horizontal";
                item.Data[996] = "<empty>";
                item.Data[997] = "<empty>";
                item.Data[998] = "<empty>";
                item.Data[999] = "<empty>";
                item.Data[1000] = "<empty>";
                item.Data[1001] = "<empty>";
                item.Data[1091] = "reduE100";
                item.Data[1095] = "<empty>";
                item.Data[1096] = "<empty>";
                item.Data[1097] = "<empty>";
                item.Data[1098] = "<empty>";
                item.Data[1099] = "<empty>";
                item.Data[1100] = "PRESSDROP_ENTERED";
                item.Data[1101] = "<empty>";
                item.Data[1102] = "<empty>";
                item.Data[1103] = "0";
                item.Data[1104] = "<empty>";
                item.Data[1105] = "<empty>";
                item.Data[1106] = "<empty>";
                
                
                item.Data[2101] = "<empty>";
                item.Data[2102] = "<empty>";
                item.Data[2103] = "0";
                item.Data[2104] = "<empty>";
                item.Data[2105] = "<empty>";
                item.Data[2106] = "<empty>";
            }

            // Flowmeters read settings 224, 443 and 898. They also seed slot 1107, slot 1109 as
            // "false", and slots 1114 and 1115. The strainer and check-valve blocks seed those
            // slots with the same values.
            if (shapeType.StartsWith("flow"))
            {
                item.Data[409] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[224]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[224], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[410] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[443]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[443], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[419] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[898]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[898], "invisible", System.StringComparison.OrdinalIgnoreCase) ? "hide" :"show";
                item.Data[438] = "false";
                item.Data[991] = "<empty>";
                item.Data[993] = "Normal";
                item.Data[994] = "<empty>";
                item.Data[995] = "Horizontal";
                item.Data[996] = "<empty>";
                item.Data[997] = "<empty>";
                item.Data[998] = "<empty>";
                item.Data[999] = "<empty>";
                item.Data[1000] = "<empty>";
                item.Data[1001] = "<empty>";
                item.Data[1091] = "flowE100";
                item.Data[1095] = "<empty>";
                item.Data[1096] = "<empty>";
                item.Data[1097] = "<empty>";
                item.Data[1098] = "<empty>";
                item.Data[1099] = "<empty>";
                item.Data[1100] = "<empty>";
                item.Data[1101] = "<empty>";
                item.Data[1102] = "<empty>";
                item.Data[1103] = "<empty>";
                item.Data[1104] = "<empty>";
                item.Data[1105] = "<empty>";
                item.Data[1106] = "<empty>";
                item.Data[1107] = "<empty>";
                item.Data[1109] = "false";
                item.Data[1114] = "<empty>";
                item.Data[1115] = "<empty>";

                item.Data[1997] = "<empty>";
                item.Data[1998] = "<empty>";
                item.Data[1999] = "<empty>";
                item.Data[2000] = "<empty>";
                item.Data[2001] = "<empty>";
                item.Data[2101] = "<empty>";
                item.Data[2102] = "<empty>";
                item.Data[2103] = "<empty>";
                item.Data[2104] = "<empty>";
                item.Data[2105] = "<empty>";
                item.Data[2106] = "<empty>";
            }

            // Strainers read settings 227, 446 and 943. As with reducers, slot 991 is set only for
            // the 01 and 02 variants ("Y-Strainer" and "Basket") and stays null for any other
            // strainer type.
            if (shapeType.StartsWith("stra"))
            {
                item.Data[409] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[227]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[227], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[410] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[446]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[446], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[419] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[943]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[943], "invisible", System.StringComparison.OrdinalIgnoreCase) ? "hide" :"show";
                item.Data[438] = "false";
                if (shapeType.StartsWith("stra01")) item.Data[991] = "Y-Strainer";
                if (shapeType.StartsWith("stra02")) item.Data[991] = "Basket";
                item.Data[993] = "Normal";
                item.Data[994] = "<empty>";
                item.Data[995] = "Horizontal";
                item.Data[996] = "<empty>";
                item.Data[997] = "<empty>";
                item.Data[998] = "<empty>";
                item.Data[999] = "<empty>";
                item.Data[1000] = "<empty>";
                item.Data[1001] = "<empty>";
                item.Data[1091] = "straE100";
                item.Data[1095] = "<empty>";
                item.Data[1096] = "<empty>";
                item.Data[1097] = "<empty>";
                item.Data[1098] = "<empty>";
                item.Data[1099] = "<empty>";
                item.Data[1100] = "<empty>";
                item.Data[1101] = "<empty>";
                item.Data[1102] = "<empty>";
                item.Data[1103] = "<empty>";
                item.Data[1104] = "<empty>";
                item.Data[1105] = "<empty>";
                item.Data[1106] = "<empty>";
                item.Data[1107] = "<empty>";
                item.Data[1109] = "false";
                item.Data[1114] = "<empty>";
                item.Data[1115] = "<empty>";

                item.Data[1997] = "<empty>";
                item.Data[1998] = "<empty>";
                item.Data[1999] = "<empty>";
                item.Data[2000] = "<empty>";
                item.Data[2001] = "<empty>";
                item.Data[2101] = "<empty>";
                item.Data[2102] = "<empty>";
                item.Data[2103] = "<empty>";
                item.Data[2104] = "<empty>";
                item.Data[2105] = "<empty>";
                item.Data[2106] = "<empty>";
            }

            // Check valves read settings 226, 445 and 928. Apart from the type code in slot 1091
            // and slot 991, which this block leaves null, they get the same defaults as
            // flowmeters.
            if (shapeType.StartsWith("chek"))
            {
                item.Data[409] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[226]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[226], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[410] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[445]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[445], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[419] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[928]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[928], "invisible", System.StringComparison.OrdinalIgnoreCase) ? "hide" :"show";
                item.Data[438] = "false";
                item.Data[993] = "Normal";
                item.Data[994] = "<empty>";
                item.Data[995] = "Horizontal";
                item.Data[996] = "<empty>";
                item.Data[997] = "<empty>";
                item.Data[998] = "<empty>";
                item.Data[999] = "<empty>";
                item.Data[1000] = "<empty>";
                item.Data[1001] = "<empty>";
                item.Data[1091] = "chekE100";
                item.Data[1095] = "<empty>";
                item.Data[1096] = "<empty>";
                item.Data[1097] = "<empty>";
                item.Data[1098] = "<empty>";
                item.Data[1099] = "<empty>";
                item.Data[1100] = "<empty>";
                item.Data[1101] = "<empty>";
                item.Data[1102] = "<empty>";
                item.Data[1103] = "<empty>";
                item.Data[1104] = "<empty>";
                item.Data[1105] = "<empty>";
                item.Data[1106] = "<empty>";
                item.Data[1107] = "<empty>";
                item.Data[1109] = "false";
                item.Data[1114] = "<empty>";
                item.Data[1115] = "<empty>";

                item.Data[1997] = "<empty>";
                item.Data[1998] = "<empty>";
                item.Data[1999] = "<empty>";
                item.Data[2000] = "<empty>";
                item.Data[2001] = "<empty>";
                item.Data[2101] = "<empty>";
                item.Data[2102] = "<empty>";
                item.Data[2103] = "<empty>";
                item.Data[2104] = "<empty>";
                item.Data[2105] = "<empty>";
                item.Data[2106] = "<empty>";
            }

            // Heaters read settings 220, 439 and 838. Slots 943–962 start as "Front" rather than
            // the "Middle" used by branches and vessels, and nothing is written from 1943 upward.
            // The 1843, 1883 and 1923 runs mirror the 843, 883 and 923 runs a thousand slots
            // higher.
            if (shapeType.StartsWith("hets"))
            {
                item.Data[409] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[220]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[220], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[410] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[439]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[439], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[419] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[838]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[838], "invisible", System.StringComparison.OrdinalIgnoreCase) ? "hide" :"show";
                item.Data[438] = "false";
                for (int i = 843; i <= 862; i++) item.Data[i] = "<empty>";
                for (int i = 883; i <= 902; i++) item.Data[i] = "<empty>";
                for (int i = 923; i <= 942; i++) item.Data[i] = "<empty>";
                for (int i = 943; i <= 962; i++) item.Data[i] = "Front";
                for (int i = 1013; i <= 1032; i++) item.Data[i] = "<empty>";
                item.Data[981] = "<empty>";
                item.Data[982] = "<empty>";
                item.Data[983] = "<empty>";
                item.Data[991] = "<empty>";
                item.Data[995] = "Horizontal";
                item.Data[996] = "<empty>";
                item.Data[997] = "<empty>";
                item.Data[998] = "<empty>";
                item.Data[1001] = "<empty>";
                item.Data[1091] = "hetsE100";
                item.Data[1095] = "<empty>";
                item.Data[1096] = "<empty>";
                item.Data[1097] = "<empty>";
                item.Data[1098] = "<empty>";
                item.Data[1099] = "<empty>";
                item.Data[1100] = "<empty>";
                item.Data[1101] = "<empty>";
                item.Data[1102] = "<empty>";
                item.Data[1103] = "<empty>";
                item.Data[1104] = "<empty>";
                item.Data[1105] = "<empty>";
                item.Data[1106] = "<empty>";
                item.Data[1107] = "<empty>";
                item.Data[1109] = "false";
                item.Data[1114] = "<empty>";
                item.Data[1115] = "<empty>";

                for (int i = 1843; i <= 1862; i++) item.Data[i] = "<empty>";
                for (int i = 1883; i <= 1902; i++) item.Data[i] = "<empty>";
                for (int i = 1923; i <= 1942; i++) item.Data[i] = "<empty>";
                for (int i = 2013; i <= 2032; i++) item.Data[i] = "<empty>";
                item.Data[1981] = "<empty>";
                item.Data[1982] = "<empty>";
                item.Data[1983] = "<empty>";
                item.Data[1997] = "<empty>";
                item.Data[1998] = "<empty>";
                item.Data[2001] = "<empty>";
                item.Data[2101] = "<empty>";
                item.Data[2102] = "<empty>";
                item.Data[2103] = "<empty>";
                item.Data[2104] = "<empty>";
                item.Data[2105] = "<empty>";
                item.Data[2106] = "<empty>";
            }

            // Pumps read settings 214, 433 and 748. Besides the "<empty>" defaults, slots 1001 and
            // 1114–1122 start as "-", slot 1124 as "75", and slots 1240 to 1245 alternate "0" and
            // "100". Slots 1210–1239 form a thirty-slot run.
            if (shapeType.StartsWith("pump"))
            {
                item.Data[409] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[214]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[214], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[410] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[433]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[433], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[419] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[748]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[748], "invisible", System.StringComparison.OrdinalIgnoreCase) ? "hide" :"show";
                item.Data[438] = "false";
                for (int i = 843; i <= 862; i++) item.Data[i] = "<empty>";
                item.Data[991] = "<empty>";
                item.Data[992] = "<empty>";
                item.Data[996] = "<empty>";
                item.Data[997] = "<empty>";
                item.Data[998] = "<empty>";
                item.Data[999] = "<empty>";
                item.Data[1000] = "<empty>";
                item.Data[1001] = "-";
                item.Data[1091] = "pumpE100";
                item.Data[1095] = "<empty>";
                item.Data[1096] = "<empty>";
                item.Data[1097] = "<empty>";
                item.Data[1098] = "<empty>";
                item.Data[1099] = "<empty>";
                item.Data[1100] = "<empty>";
                item.Data[1101] = "<empty>";
                item.Data[1102] = "<empty>";
                item.Data[1103] = "<empty>";
                item.Data[1104] = "<empty>";
                item.Data[1105] = "<empty>";
                item.Data[1106] = "<empty>";
                item.Data[1107] = "<empty>";
                item.Data[1108] = "<empty>";
                item.Data[1109] = "<empty>";
                item.Data[1110] = "<empty>";
                item.Data[1111] = "<empty>";
                item.Data[1112] = "<empty>";
                item.Data[1113] = "<empty>";
                item.Data[1114] = "-";
                item.Data[1115] = "-";
                item.Data[1116] = "-";
                item.Data[1117] = "-";
                item.Data[1118] = "-";
                item.Data[1119] = "-";
                item.Data[1120] = "-";
                item.Data[1121] = "-";
                item.Data[1122] = "-";
                item.Data[1123] = "<empty>";
                item.Data[1124] = "75";
                item.Data[1125] = "-";
                item.Data[1126] = "<empty>";
                for (int i = 1210; i <= 1239; i++) item.Data[i] = "<empty>";
                item.Data[1240] = "0";
                item.Data[1241] = "100";
                item.Data[1242] = "0";
                item.Data[1243] = "100";
                item.Data[1244] = "0";
                item.Data[1245] = "100";
                for (int i = 1843; i <= 1862; i++) item.Data[i] = "<empty>";
                item.Data[1997] = "<empty>";
                item.Data[1998] = "<empty>";
                item.Data[1999] = "<empty>";
                item.Data[2000] = "<empty>";
                item.Data[2001] = "<empty>";
                item.Data[2101] = "<empty>";
                item.Data[2102] = "<empty>";
                item.Data[2103] = "<empty>";
                item.Data[2104] = "<empty>";
                item.Data[2105] = "<empty>";
                item.Data[2106] = "<empty>";
            }

            // Compressors read settings 219, 438 and 823. They share the pump block's "75" in slot
            // 1124, its alternating "0" and "100" in 1240–1245, and its thirty-slot run at
            // 1210–1239. Their "-" defaults start at 1120 instead of 1114, and they seed the same
            // "Front" run at 943–962 as heaters.
            if (shapeType.StartsWith("comp"))
            {
                item.Data[409] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[219]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[219], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[410] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[438]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[438], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[419] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[823]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[823], "invisible", System.StringComparison.OrdinalIgnoreCase) ? "hide" :"show";
                item.Data[438] = "false";
                for (int i = 843; i <= 862; i++) item.Data[i] = "<empty>";
                for (int i = 883; i <= 902; i++) item.Data[i] = "<empty>";
                for (int i = 923; i <= 942; i++) item.Data[i] = "<empty>";
                for (int i = 943; i <= 962; i++) item.Data[i] = "Front";
                for (int i = 1013; i <= 1032; i++) item.Data[i] = "<empty>";
                item.Data[981] = "<empty>";
                item.Data[982] = "<empty>";
                item.Data[983] = "<empty>";
                item.Data[996] = "<empty>";
                item.Data[997] = "<empty>";
                item.Data[998] = "<empty>";
                item.Data[1001] = "<empty>";
                item.Data[1091] = "compE100";
                item.Data[1095] = "<empty>";
                item.Data[1096] = "<empty>";
                item.Data[1097] = "<empty>";
                item.Data[1098] = "<empty>";
                item.Data[1099] = "<empty>";
                item.Data[1100] = "<empty>";
                item.Data[1101] = "<empty>";
                item.Data[1102] = "<empty>";
                item.Data[1103] = "<empty>";
                item.Data[1104] = "<empty>";
                item.Data[1105] = "<empty>";
                item.Data[1106] = "<empty>";
                item.Data[1107] = "<empty>";
                item.Data[1108] = "<empty>";
                item.Data[1109] = "<empty>";
                item.Data[1110] = "<empty>";
                item.Data[1111] = "<empty>";
                item.Data[1112] = "<empty>";
                item.Data[1113] = "<empty>";
                item.Data[1120] = "-";
                item.Data[1121] = "-";
                item.Data[1122] = "-";
                item.Data[1123] = "<empty>";
                item.Data[1124] = "75";
                item.Data[1125] = "-";
                item.Data[1126] = "<empty>";
                item.Data[1127] = "<empty>";
                item.Data[1128] = "<empty>";
                for (int i = 1210; i <= 1239; i++) item.Data[i] = "<empty>";
                item.Data[1240] = "0";
                item.Data[1241] = "100";
                item.Data[1242] = "0";
                item.Data[1243] = "100";
                item.Data[1244] = "0";
                item.Data[1245] = "100";
                for (int i = 1843; i <= 1862; i++) item.Data[i] = "<empty>";
                for (int i = 1883; i <= 1902; i++) item.Data[i] = "<empty>";
                for (int i = 1923; i <= 1942; i++) item.Data[i] = "<empty>";
                for (int i = 2013; i <= 2032; i++) item.Data[i] = "<empty>";
                item.Data[1981] = "<empty>";
                item.Data[1982] = "<empty>";
                item.Data[1983] = "<empty>";
                item.Data[1997] = "<empty>";
                item.Data[1998] = "<empty>";
                item.Data[2001] = "<empty>";
                item.Data[2101] = "<empty>";
                item.Data[2102] = "<empty>";
                item.Data[2103] = "<empty>";
                item.Data[2104] = "<empty>";
                item.Data[2105] = "<empty>";
                item.Data[2106] = "<empty>";
            }

            // Vertical drums read settings 216, 435 and 778. Slot 994 starts as "Top Ellip Bottom
            // Ellip", slots 1033–1052 as "N" and slot 1109 as "-". The column block below matches
            // this one except for its settings slots and the type code in slot 1091.
            if (shapeType.StartsWith("vdru"))
            {
                item.Data[409] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[216]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[216], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[410] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[435]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[435], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[419] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[778]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[778], "invisible", System.StringComparison.OrdinalIgnoreCase) ? "hide" :"show";
                item.Data[438] = "false";
                for (int i = 823; i <= 842; i++) item.Data[i] = "<empty>";
                for (int i = 843; i <= 862; i++) item.Data[i] = "<empty>";
                for (int i = 903; i <= 922; i++) item.Data[i] = "<empty>";
                item.Data[994] = "Top Ellip Bottom Ellip";
                item.Data[996] = "<empty>";
                item.Data[997] = "<empty>";
                item.Data[998] = "<empty>";
                item.Data[999] = "<empty>";
                item.Data[1000] = "<empty>";
                item.Data[1001] = "<empty>";
                for (int i = 1003; i <= 1011; i++) item.Data[i] = "<empty>";
                for (int i = 1013; i <= 1032; i++) item.Data[i] = "<empty>";
                for (int i = 1033; i <= 1052; i++) item.Data[i] = "N";
                item.Data[1091] = "vdruE100";
                item.Data[1097] = "<empty>";
                item.Data[1098] = "<empty>";
                item.Data[1099] = "<empty>";
                item.Data[1100] = "PRESSDROP_ENTERED";
                item.Data[1101] = "<empty>";
                item.Data[1102] = "<empty>";
                item.Data[1107] = "<empty>";
                item.Data[1108] = "<empty>";
                item.Data[1109] = "-";
                for (int i = 1113; i <= 1132; i++) item.Data[i] = "<empty>";
                for (int i = 1823; i <= 1842; i++) item.Data[i] = "<empty>";
                for (int i = 1843; i <= 1862; i++) item.Data[i] = "<empty>";
                for (int i = 1943; i <= 1962; i++) item.Data[i] = "Middle";
                item.Data[1997] = "<empty>";
                item.Data[1998] = "<empty>";
                item.Data[1999] = "<empty>";
                item.Data[2000] = "<empty>";
                item.Data[2001] = "<empty>";
                for (int i = 2003; i <= 2011; i++) item.Data[i] = "<empty>";
                for (int i = 2013; i <= 2032; i++) item.Data[i] = "<empty>";
                item.Data[2108] = "<empty>";
                for (int i = 2113; i <= 2132; i++) item.Data[i] = "<empty>";
            }

            // Columns read settings 218, 437 and 808. Every other slot gets the same value as in
            // the vertical-drum block.
            if (shapeType.StartsWith("colu"))
            {
                item.Data[409] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[218]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[218], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[410] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[437]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[437], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[419] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[808]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[808], "invisible", System.StringComparison.OrdinalIgnoreCase) ? "hide" :"show";
                item.Data[438] = "false";
                for (int i = 823; i <= 842; i++) item.Data[i] = "<empty>";
                for (int i = 843; i <= 862; i++) item.Data[i] = "<empty>";
                for (int i = 903; i <= 922; i++) item.Data[i] = "<empty>";
                item.Data[994] = "Top Ellip Bottom Ellip";
                item.Data[996] = "<empty>";
                item.Data[997] = "<empty>";
                item.Data[998] = "<empty>";
                item.Data[999] = "<empty>";
                item.Data[1000] = "<empty>";
                item.Data[1001] = "<empty>";
                for (int i = 1003; i <= 1011; i++) item.Data[i] = "<empty>";
                for (int i = 1013; i <= 1032; i++) item.Data[i] = "<empty>";
                for (int i = 1033; i <= 1052; i++) item.Data[i] = "N";
                item.Data[1091] = "coluE100";
                item.Data[1097] = "<empty>";
                item.Data[1098] = "<empty>";
                item.Data[1099] = "<empty>";
                item.Data[1100] = "PRESSDROP_ENTERED";
                item.Data[1101] = "<empty>";
                item.Data[1102] = "<empty>";
                item.Data[1107] = "<empty>";
                item.Data[1108] = "<empty>";
                item.Data[1109] = "-";
                for (int i = 1113; i <= 1132; i++) item.Data[i] = "<empty>";
                for (int i = 1823; i <= 1842; i++) item.Data[i] = "<empty>";
                for (int i = 1843; i <= 1862; i++) item.Data[i] = "<empty>";
                for (int i = 1943; i <= 1962; i++) item.Data[i] = "Middle";
                item.Data[1997] = "<empty>";
                item.Data[1998] = "<empty>";
                item.Data[1999] = "<empty>";
                item.Data[2000] = "<empty>";
                item.Data[2001] = "<empty>";
                for (int i = 2003; i <= 2011; i++) item.Data[i] = "<empty>";
                for (int i = 2013; i <= 2032; i++) item.Data[i] = "<empty>";
                item.Data[2108] = "<empty>";
                for (int i = 2113; i <= 2132; i++) item.Data[i] = "<empty>";
            }

            // Horizontal drums read settings 217, 436 and 793. They take the 883 and 923 runs and
            // the "Front" run at 943–962, instead of the 823 and 903 runs of vertical drums.
            // Otherwise they keep the vessel defaults, such as "N" at 1033–1052, and leave slot
            // 994 unset.
            if (shapeType.StartsWith("hdru"))
            {
                item.Data[409] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[217]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[217], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[410] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[436]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[436], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[419] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[793]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[793], "invisible", System.StringComparison.OrdinalIgnoreCase) ? "hide" :"show";
                item.Data[438] = "false";
                for (int i = 843; i <= 862; i++) item.Data[i] = "<empty>";
                for (int i = 883; i <= 902; i++) item.Data[i] = "<empty>";
                for (int i = 923; i <= 942; i++) item.Data[i] = "<empty>";
                for (int i = 943; i <= 962; i++) item.Data[i] = "Front";
                item.Data[996] = "<empty>";
                item.Data[997] = "<empty>";
                item.Data[998] = "<empty>";
                item.Data[999] = "<empty>";
                item.Data[1000] = "<empty>";
                item.Data[1001] = "<empty>";
                for (int i = 1003; i <= 1011; i++) item.Data[i] = "<empty>";
                for (int i = 1013; i <= 1032; i++) item.Data[i] = "<empty>";
                for (int i = 1033; i <= 1052; i++) item.Data[i] = "N";
                item.Data[1091] = "hdruE100";
                item.Data[1097] = "<empty>";
                item.Data[1098] = "<empty>";
                item.Data[1099] = "<empty>";
                item.Data[1100] = "PRESSDROP_ENTERED";
                item.Data[1101] = "<empty>";
                item.Data[1102] = "<empty>";
                item.Data[1107] = "<empty>";
                item.Data[1108] = "<empty>";
                item.Data[1109] = "-";
                for (int i = 1113; i <= 1132; i++) item.Data[i] = "<empty>";
                for (int i = 1843; i <= 1862; i++) item.Data[i] = "<empty>";
                for (int i = 1883; i <= 1902; i++) item.Data[i] = "<empty>";
                for (int i = 1923; i <= 1942; i++) item.Data[i] = "<empty>";
                item.Data[1997] = "<empty>";
                item.Data[1998] = "<empty>";
                item.Data[1999] = "<empty>";
                item.Data[2000] = "<empty>";
                item.Data[2001] = "<empty>";
                for (int i = 2003; i <= 2011; i++) item.Data[i] = "<empty>";
                for (int i = 2013; i <= 2032; i++) item.Data[i] = "<empty>";
                item.Data[2108] = "<empty>";
                for (int i = 2113; i <= 2132; i++) item.Data[i] = "<empty>";
            }

            // Heat exchangers read settings 221, 440 and 853. Their runs are four slots wide
            // instead of twenty, for example 823–826, 863–866 with "Bottom" and 883–886 with
            // "Left". Slot 994 starts as "Shell and Tube". A second group at 1191–1215 mirrors
            // 1091–1115 a hundred slots higher, with "hexrE100" and "False" (capital F) in
            // matching places. The 2201–2215 slots do the same for 2101–2115.
            if (shapeType.StartsWith("hexr"))
            {
                item.Data[409] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[221]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[221], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[410] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[440]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[440], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[419] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[853]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[853], "invisible", System.StringComparison.OrdinalIgnoreCase) ? "hide" :"show";
                item.Data[438] = "false";
                item.Data[122] = "#FF808080";
                for (int i = 823; i <= 826; i++) item.Data[i] = "<empty>";
                for (int i = 843; i <= 846; i++) item.Data[i] = "<empty>";
                for (int i = 863; i <= 866; i++) item.Data[i] = "Bottom";
                for (int i = 873; i <= 876; i++) item.Data[i] = "<empty>";
                for (int i = 883; i <= 886; i++) item.Data[i] = "Left";
                for (int i = 893; i <= 896; i++) item.Data[i] = "<empty>";
                for (int i = 903; i <= 906; i++) item.Data[i] = "<empty>";
                for (int i = 923; i <= 926; i++) item.Data[i] = "<empty>";
                for (int i = 933; i <= 936; i++) item.Data[i] = "<empty>";
                for (int i = 943; i <= 946; i++) item.Data[i] = "Front";
                for (int i = 1943; i <= 1946; i++) item.Data[i] = "Middle";
                for (int i = 953; i <= 956; i++) item.Data[i] = "<empty>";
                item.Data[971] = "<empty>";
                item.Data[972] = "<empty>";
                item.Data[981] = "<empty>";
                item.Data[982] = "<empty>";
                item.Data[983] = "<empty>";
                item.Data[991] = "<empty>";
                item.Data[992] = "<empty>";
                item.Data[993] = "<empty>";
                item.Data[994] = "Shell and Tube";
                item.Data[995] = "Horizontal";
                item.Data[996] = "<empty>";
                item.Data[997] = "<empty>";
                item.Data[998] = "<empty>";
                item.Data[999] = "<empty>";
                item.Data[1000] = "<empty>";
                item.Data[1001] = "<empty>";
                for (int i = 1013; i <= 1016; i++) item.Data[i] = "<empty>";
                for (int i = 1023; i <= 1026; i++) item.Data[i] = "<empty>";
                for (int i = 1053; i <= 1056; i++) item.Data[i] = "<empty>";
                item.Data[1091] = "hexrE100";
                item.Data[1095] = "<empty>";
                item.Data[1096] = "<empty>";
                item.Data[1097] = "<empty>";
                item.Data[1098] = "<empty>";
                item.Data[1099] = "<empty>";
                item.Data[1100] = "<empty>";
                item.Data[1101] = "<empty>";
                item.Data[1102] = "<empty>";
                item.Data[1103] = "<empty>";
                item.Data[1104] = "<empty>";
                item.Data[1105] = "<empty>";
                item.Data[1106] = "<empty>";
                item.Data[1107] = "<empty>";
                item.Data[1109] = "False";
                item.Data[1114] = "<empty>";
                item.Data[1115] = "<empty>";

                item.Data[1191] = "hexrE100";
                item.Data[1195] = "<empty>";
                item.Data[1196] = "<empty>";
                item.Data[1197] = "<empty>";
                item.Data[1198] = "<empty>";
                item.Data[1199] = "<empty>";
                item.Data[1200] = "<empty>";
                item.Data[1201] = "<empty>";
                item.Data[1202] = "<empty>";
                item.Data[1203] = "<empty>";
                item.Data[1204] = "<empty>";
                item.Data[1205] = "<empty>";
                item.Data[1206] = "<empty>";
                item.Data[1207] = "<empty>";
                item.Data[1209] = "False";
                item.Data[1214] = "<empty>";
                item.Data[1215] = "<empty>";

                for (int i = 1823; i <= 1826; i++) item.Data[i] = "<empty>";
                for (int i = 1843; i <= 1846; i++) item.Data[i] = "<empty>";
                for (int i = 1873; i <= 1876; i++) item.Data[i] = "<empty>";
                for (int i = 1893; i <= 1896; i++) item.Data[i] = "<empty>";
                for (int i = 1923; i <= 1926; i++) item.Data[i] = "<empty>";
                for (int i = 1933; i <= 1936; i++) item.Data[i] = "<empty>";
                for (int i = 1953; i <= 1956; i++) item.Data[i] = "<empty>";
                item.Data[1971] = "<empty>";
                item.Data[1972] = "<empty>";
                item.Data[1981] = "<empty>";
                item.Data[1982] = "<empty>";
                item.Data[1983] = "<empty>";
                item.Data[1991] = "<empty>";
                item.Data[1992] = "<empty>";
                item.Data[1993] = "<empty>";
                item.Data[1994] = "<empty>";
                item.Data[1997] = "<empty>";
                item.Data[1998] = "<empty>";
                item.Data[1999] = "<empty>";
                item.Data[2000] = "<empty>";
                item.Data[2001] = "<empty>";
                for (int i = 2013; i <= 2016; i++) item.Data[i] = "<empty>";
                for (int i = 2023; i <= 2026; i++) item.Data[i] = "<empty>";
                for (int i = 2053; i <= 2056; i++) item.Data[i] = "<empty>";
                item.Data[2013] = "<empty>";
                item.Data[2014] = "<empty>";
                item.Data[2015] = "<empty>";
                item.Data[2016] = "<empty>";
                item.Data[2101] = "<empty>";
                item.Data[2102] = "<empty>";
                item.Data[2103] = "<empty>";
                item.Data[2104] = "<empty>";
                item.Data[2105] = "<empty>";
                item.Data[2106] = "<empty>";

                item.Data[2214] = "<empty>";
                item.Data[2215] = "<empty>";
                item.Data[2201] = "<empty>";
                item.Data[2202] = "<empty>";
                item.Data[2203] = "<empty>";
                item.Data[2204] = "<empty>";
                item.Data[2205] = "<empty>";
                item.Data[2206] = "<empty>";
                item.Data[2214] = "<empty>";
                item.Data[2215] = "<empty>";
            }

            // Tanks read settings 222, 441 and 868. Slot 994 depends on the variant: tank01 gives
            // "Cone Roof", tank02 "Dome Roof", tank03 "Floating Roof", tank04 "Rectangular", and
            // any other tank type leaves it null. This block fills the widest set of twenty-slot
            // runs, including both the "Front" run at 943–962 and the "Middle" run at 1943–1962.
            if (shapeType.StartsWith("tank"))
            {
                item.Data[409] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[222]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[222], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[410] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[441]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[441], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[419] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[868]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[868], "invisible", System.StringComparison.OrdinalIgnoreCase) ? "hide" :"show";
                item.Data[438] = "false";
                for (int i = 823; i <= 842; i++) item.Data[i] = "<empty>";
                for (int i = 843; i <= 862; i++) item.Data[i] = "<empty>";
                for (int i = 883; i <= 902; i++) item.Data[i] = "<empty>";
                for (int i = 903; i <= 922; i++) item.Data[i] = "<empty>";
                for (int i = 923; i <= 942; i++) item.Data[i] = "<empty>";
                for (int i = 943; i <= 962; i++) item.Data[i] = "Front";
                item.Data[981] = "<empty>";
                item.Data[982] = "<empty>";
                item.Data[983] = "<empty>";
                if (shapeType.StartsWith("tank01")) item.Data[994] = "Cone Roof";
                if (shapeType.StartsWith("tank02")) item.Data[994] = "Dome Roof";
                if (shapeType.StartsWith("tank03")) item.Data[994] = "Floating Roof";
                if (shapeType.StartsWith("tank04")) item.Data[994] = "Rectangular";
                item.Data[996] = "<empty>";
                item.Data[997] = "<empty>";
                item.Data[998] = "<empty>";
                item.Data[999] = "<empty>";
                item.Data[1000] = "<empty>";
                item.Data[1001] = "<empty>";
                for (int i = 1003; i <= 1011; i++) item.Data[i] = "<empty>";
                for (int i = 1013; i <= 1032; i++) item.Data[i] = "<empty>";
                for (int i = 1033; i <= 1052; i++) item.Data[i] = "N";
                for (int i = 1053; i <= 1072; i++) item.Data[i] = "<empty>";
                item.Data[1091] = "tankE100";
                item.Data[1097] = "<empty>";
                item.Data[1098] = "<empty>";
                item.Data[1099] = "<empty>";
                item.Data[1100] = "PRESSDROP_ENTERED";
                item.Data[1101] = "<empty>";
                item.Data[1102] = "<empty>";
                item.Data[1107] = "<empty>";
                item.Data[1108] = "<empty>";
                item.Data[1109] = "-";
                for (int i = 1113; i <= 1132; i++) item.Data[i] = "<empty>";
                for (int i = 1823; i <= 1842; i++) item.Data[i] = "<empty>";
                for (int i = 1843; i <= 1862; i++) item.Data[i] = "<empty>";
                for (int i = 1883; i <= 1902; i++) item.Data[i] = "<empty>";
                for (int i = 1923; i <= 1942; i++) item.Data[i] = "<empty>";
                for (int i = 1943; i <= 1962; i++) item.Data[i] = "Middle";
                item.Data[1981] = "<empty>";
                item.Data[1982] = "<empty>";
                item.Data[1983] = "<empty>";
                item.Data[1997] = "<empty>";
                item.Data[1998] = "<empty>";
                item.Data[1999] = "<empty>";
                item.Data[2000] = "<empty>";
                item.Data[2001] = "<empty>";
                for (int i = 2003; i <= 2011; i++) item.Data[i] = "<empty>";
                for (int i = 2013; i <= 2032; i++) item.Data[i] = "<empty>";
                for (int i = 2053; i <= 2072; i++) item.Data[i] = "<empty>";
                item.Data[2108] = "<empty>";
                for (int i = 2113; i <= 2132; i++) item.Data[i] = "<empty>";
            }

            // Control valves read settings 223, 442 and 883. Slots 1109 to 1114 start with fixed
            // values: "1", "0.7", "1.4", "Equal", "Universal Gas" and "28.8". Slots 1121–1125
            // start as "-".
            if (shapeType.StartsWith("cvlv"))
            {
                item.Data[409] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[223]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[223], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[410] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[442]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[442], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[419] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[883]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[883], "invisible", System.StringComparison.OrdinalIgnoreCase) ? "hide" :"show";
                item.Data[438] = "false";
                item.Data[991] = "<empty>";
                item.Data[993] = "Normal";
                item.Data[994] = "<empty>";
                item.Data[995] = "Horizontal";
                item.Data[996] = "<empty>";
                item.Data[997] = "<empty>";
                item.Data[998] = "<empty>";
                item.Data[999] = "<empty>";
                item.Data[1000] = "<empty>";
                item.Data[1001] = "<empty>";
                item.Data[1091] = "cvlvE100";
                item.Data[1096] = "<empty>";
                item.Data[1096] = "<empty>";
                item.Data[1097] = "<empty>";
                item.Data[1098] = "<empty>";
                item.Data[1099] = "<empty>";
                item.Data[1100] = "<empty>";
                item.Data[1101] = "<empty>";
                item.Data[1102] = "<empty>";
                item.Data[1103] = "<empty>";
                item.Data[1104] = "<empty>";
                item.Data[1105] = "<empty>";
                item.Data[1106] = "<empty>";
                item.Data[1107] = "<empty>";
                item.Data[1108] = "<empty>";
                item.Data[1109] = "1";
                item.Data[1110] = "0.7";
                item.Data[1111] = "1.4";
                item.Data[1112] = "Equal";
                item.Data[1113] = "Universal Gas";
                item.Data[1114] = "28.8";
                item.Data[1121] = "-";
                item.Data[1122] = "-";
                item.Data[1123] = "-";
                item.Data[1124] = "-";
                item.Data[1125] = "-";
                item.Data[1997] = "<empty>";
                item.Data[1998] = "<empty>";
                item.Data[1999] = "<empty>";
                item.Data[2000] = "<empty>";
                item.Data[2001] = "<empty>";
                item.Data[2101] = "<empty>";
                item.Data[2102] = "<empty>";
                item.Data[2103] = "<empty>";
                item.Data[2104] = "<empty>";
                item.Data[2105] = "<empty>";
                item.Data[2106] = "<empty>";
            }

            // Manual valves read settings 225, 444 and 913. They get the same values as control
            // valves, except that slot 991 is left null.
            if (shapeType.StartsWith("mvlv"))
            {
                item.Data[409] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[225]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[225], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[410] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[444]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[444], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[419] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[913]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[913], "invisible", System.StringComparison.OrdinalIgnoreCase) ? "hide" :"show";
                item.Data[438] = "false";
                item.Data[993] = "Normal";
                item.Data[994] = "<empty>";
                item.Data[995] = "Horizontal";
                item.Data[996] = "<empty>";
                item.Data[997] = "<empty>";
                item.Data[998] = "<empty>";
                item.Data[999] = "<empty>";
                item.Data[1000] = "<empty>";
                item.Data[1001] = "<empty>";
                item.Data[1091] = "mvlvE100";
                item.Data[1096] = "<empty>";
                item.Data[1096] = "<empty>";
                item.Data[1097] = "<empty>";
                item.Data[1098] = "<empty>";
                item.Data[1099] = "<empty>";
                item.Data[1100] = "<empty>";
                item.Data[1101] = "<empty>";
                item.Data[1102] = "<empty>";
                item.Data[1103] = "<empty>";
                item.Data[1104] = "<empty>";
                item.Data[1105] = "<empty>";
                item.Data[1106] = "<empty>";
                item.Data[1107] = "<empty>";
                item.Data[1108] = "<empty>";
                item.Data[1109] = "1";
                item.Data[1110] = "0.7";
                item.Data[1111] = "1.4";
                item.Data[1112] = "Equal";
                item.Data[1113] = "Universal Gas";
                item.Data[1114] = "28.8";
                item.Data[1121] = "-";
                item.Data[1122] = "-";
                item.Data[1123] = "-";
                item.Data[1124] = "-";
                item.Data[1125] = "-";
                item.Data[1997] = "<empty>";
                item.Data[1998] = "<empty>";
                item.Data[1999] = "<empty>";
                item.Data[2000] = "<empty>";
                item.Data[2001] = "<empty>";
                item.Data[2101] = "<empty>";
                item.Data[2102] = "<empty>";
                item.Data[2103] = "<empty>";
                item.Data[2104] = "<empty>";
                item.Data[2105] = "<empty>";
                item.Data[2106] = "<empty>";
            }

            // Off-page connectors are the only type matched here without regard to case. The role
            // starts as "", the six name fields as "<empty>" and the two sheet-id fields as "",
            // all set through the typed properties. Only slots 409 and 419 get visibility values,
            // from settings 229 and 973, and slot 440 gets its own colour in place of the grey set
            // earlier.
            if (shapeType.StartsWith("opcc", System.StringComparison.OrdinalIgnoreCase))
            {
                item.OpcRole = "";
                item.Data[3] = "<empty>";
                item.Data[4] = "<empty>";
                item.Data[11] = "<empty>";
                item.OpcToSheetName = "<empty>";
                item.OpcFromSheetName = "<empty>";
                item.OpcConnectedSheetName = "<empty>";
                item.OpcToItemName = "<empty>";
                item.OpcFromItemName = "<empty>";
                item.OpcConnectedItemName = "<empty>";
                item.OpcToSheetId = "";
                item.OpcFromSheetId = "";
                item.Data[409] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[229]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[229], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[419] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[973]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[973], "invisible", System.StringComparison.OrdinalIgnoreCase) ? "hide" :"show";
                item.Data[440] = "#FF204C8C";
                item.Data[1091] = "opccN101";
            }

            // Connector positions go into runs of twenty starting at slot 23. Slot 23+k gets
            // connector k's sheet position, which is the item position plus the connector's
            // offset, and slot 43+k keeps the raw offset. Example: an item at (100, 50) with a
            // first connector at (10, 0) stores "110.00,50.00" in slot 23 and "10.00,0.00" in slot
            // 43.
            double connX = position.X;
            double connY = position.Y;
            int actualCol = 23;
            int currentRowIndex = 0;

            // A null Connectors list is treated as empty, so the item simply gets no connector
            // slots.
            foreach (var cDef in shapeDef.Connectors ?? Enumerable.Empty<ConnectorDefinition>())
            {
                // At most twenty connectors are stored, because the offsets begin at slot 43 and a
                // twenty-first position would overwrite the first offset. Further connectors in
                // the definition are left out without notice.
                if (currentRowIndex >= 20) break;
                
                double worldX = connX + cDef.X;
                double worldY = connY + cDef.Y;
                item.Data[actualCol + currentRowIndex] = System.FormattableString.Invariant($"{worldX:F2},{worldY:F2}");
                item.Data[actualCol + 20 + currentRowIndex] = System.FormattableString.Invariant($"{cDef.X:F2},{cDef.Y:F2}");
                currentRowIndex++;
            }

            // Tagging comes last, because AssignTag reads the shape type already set in Data[1] to
            // choose the prefix, then writes the chosen name into Data[2].
            item.AssignTag(allItems);

            return item;
        }

        /// <summary>
        /// Builds a 3D-only object the same way as CreateNew, but with a "3DA_" id, no position,
        /// size or connector slots, and slot 123 set to "0" instead of "50". There are blocks for
        /// pits, floo, tlor, wayp and rack; only tlor is matched without regard to case. Each block
        /// reads a single setting into slot 410, giving "show" when it is blank or "visible". The
        /// item is tagged by AssignTag before it is returned.
        /// </summary>
        public static DrawingItem CreateNew3D(string shapeType, ShapeDefinition shapeDef, Point position, List<DrawingItem> allItems)
        {
            var item = new DrawingItem
            {
                Id = "3DA_" + System.Guid.NewGuid().ToString().Substring(0, 8),
                Data = new List<string>(new string[5000])
            };

            // State
            item.Data[0] = item.Id;
            item.Data[1] = shapeType;
            item.Data[2] = "";
            item.Data[121] = AppSettings.GlobalProjectData.UserSetItem.Data[207];
            item.Data[440] = "#FF808080";
            item.Data[123] = "0";
            item.Data[201] = "<empty>";
            item.Data[202] = "<empty>";
            item.Data[203] = "<empty>";

            // Pits and floors get identical defaults except for the settings slot they read: 448
            // here and 449 for floo.
            if (shapeType.StartsWith("pits"))
            {
                item.Data[410] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[448]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[448], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[438] = "false";
                item.Data[805] = "<empty>";
                item.Data[981] = "<empty>";
                item.Data[982] = "<empty>";
                item.Data[983] = "<empty>";
                item.Data[996] = "<empty>";
                item.Data[997] = "<empty>";
                item.Data[998] = "<empty>";
                item.Data[1001] = "<empty>";
                item.Data[1805] = "<empty>";
                item.Data[1981] = "<empty>";
                item.Data[1982] = "<empty>";
                item.Data[1983] = "<empty>";
                item.Data[1997] = "<empty>";
                item.Data[1998] = "<empty>";
                item.Data[2001] = "<empty>";
            }

            if (shapeType.StartsWith("floo"))
            {
                item.Data[410] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[449]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[449], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[438] = "false";
                item.Data[805] = "<empty>";
                item.Data[981] = "<empty>";
                item.Data[982] = "<empty>";
                item.Data[983] = "<empty>";
                item.Data[996] = "<empty>";
                item.Data[997] = "<empty>";
                item.Data[998] = "<empty>";
                item.Data[1001] = "<empty>";
                item.Data[1805] = "<empty>";
                item.Data[1981] = "<empty>";
                item.Data[1982] = "<empty>";
                item.Data[1983] = "<empty>";
                item.Data[1997] = "<empty>";
                item.Data[1998] = "<empty>";
                item.Data[2001] = "<empty>";
            }

            // tlor has no entry in TagPrefixDefinitions, so GetTagPrefix returns "X" and its tags
            // run X100, X101 and so on. Unlike pits, floors and racks, this block does not set
            // slot 438.
            if (shapeType.StartsWith("tlor", System.StringComparison.OrdinalIgnoreCase))
            {
                item.Data[410] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[450]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[450], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[981] = "<empty>";
                item.Data[982] = "<empty>";
                item.Data[983] = "<empty>";
                item.Data[996] = "<empty>";
                item.Data[997] = "<empty>";
                item.Data[998] = "<empty>";
                item.Data[1001] = "<empty>";
                item.Data[1981] = "<empty>";
                item.Data[1982] = "<empty>";
                item.Data[1983] = "<empty>";
                item.Data[1997] = "<empty>";
                item.Data[1998] = "<empty>";
                item.Data[2001] = "<empty>";
            }

            // Waypoints read settings slot 451 through SHEET_ID_DATA_INDEX. AssignTag gives them
            // random hex digits instead of a sequence number.
            if (shapeType.StartsWith("wayp"))
            {
                item.Data[410] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[SHEET_ID_DATA_INDEX]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[SHEET_ID_DATA_INDEX], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[993] = "Normal";
                item.Data[995] = "Horizontal";
                item.Data[996] = "<empty>";
                item.Data[997] = "<empty>";
                item.Data[998] = "<empty>";
                item.Data[1001] = "<empty>";
                item.Data[1997] = "<empty>";
                item.Data[1998] = "<empty>";
                item.Data[2001] = "<empty>";
            }

            // Racks read settings slot 452 through OPC_PAIR_ID_DATA_INDEX. They also seed slots
            // 984, 986 and 987 and the ten-slot runs at 1013–1022 and 2013–2022. Like tlor, they
            // fall back to the "X" prefix.
            if (shapeType.StartsWith("rack"))
            {
                item.Data[410] ??= string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[OPC_PAIR_ID_DATA_INDEX]) || string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[OPC_PAIR_ID_DATA_INDEX], "visible", System.StringComparison.OrdinalIgnoreCase) ? "show" : "hide";
                item.Data[438] = "false";
                item.Data[981] = "<empty>";
                item.Data[982] = "<empty>";
                item.Data[983] = "<empty>";
                item.Data[984] = "<empty>";
                item.Data[986] = "<empty>";
                item.Data[987] = "<empty>";
                item.Data[996] = "<empty>";
                item.Data[997] = "<empty>";
                item.Data[998] = "<empty>";
                item.Data[1001] = "<empty>";
                for (int i = 1013; i <= 1022; i++) item.Data[i] = "<empty>";
                item.Data[1981] = "<empty>";
                item.Data[1982] = "<empty>";
                item.Data[1983] = "<empty>";
                item.Data[1984] = "<empty>";
                item.Data[1986] = "<empty>";
                item.Data[1987] = "<empty>";
                item.Data[1997] = "<empty>";
                item.Data[1998] = "<empty>";
                item.Data[2001] = "<empty>";
                for (int i = 2013; i <= 2022; i++) item.Data[i] = "<empty>";
            }

            item.AssignTag(allItems);

            return item;
        }

        /// <summary>
        /// Picks a name that no item in allItems already uses, comparing Data[2] without regard to
        /// case. It stores the name in Data[2] and registers it with the saved 3D filter presets.
        /// The prefix comes from GetTagPrefix using the JSON in user-settings slot 300. Items with
        /// fewer than three slots are skipped by the uniqueness check rather than causing an
        /// exception.
        /// </summary>
        private void AssignTag(List<DrawingItem> allItems)
        {
            string shapeType = Data[1] ?? "";
            string prefix = GetTagPrefix(shapeType, AppSettings.GlobalProjectData.UserSetItem.Data[300]);
            // Waypoints get the prefix plus eight uppercase hex digits taken from a fresh GUID in
            // "N" form, for example "WP-" followed by "9F1C04AB". The loop repeats only if that
            // name collides with an existing one.
            if (shapeType.StartsWith("wayp", System.StringComparison.OrdinalIgnoreCase))
            {
                string newTag;
                do
                {
                    newTag = prefix +
                        System.Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
                }
                while (allItems.Any(i =>
                    i.Data.Count > 2 &&
                    string.Equals(i.Data[2], newTag, System.StringComparison.OrdinalIgnoreCase)));

                Data[2] = newTag;
                Win3DFilter.AddTagToSavedFilterPresets(newTag);
                return;
            }

            // Other types take the lowest free number from 100 upward. Example: with P-100 and
            // P-102 present, P-100 is taken, so the loop moves on to P-101, which is free and is
            // assigned. A name that differs only in case, such as "p-101", also counts as taken.
            int seq = 100;

            string newTag2;
            do
            {
                newTag2 = $"{prefix}{seq}";
                seq++;
            }
            while (allItems.Any(i =>
                i.Data.Count > 2 &&
                string.Equals(i.Data[2], newTag2, System.StringComparison.OrdinalIgnoreCase)));

            Data[2] = newTag2;
            Win3DFilter.AddTagToSavedFilterPresets(newTag2);
        }

        /// <summary>
        /// True when some item other than the one being renamed already has newName, ignoring case.
        /// Items named oldName, also ignoring case, are excluded, so changing only the case of a
        /// name, such as P-100 to p-100, is not a duplicate. Items with fewer than three slots are
        /// ignored.
        /// </summary>
        public static bool IsNameDuplicate(List<DrawingItem> allItems, string newName, string oldName)
        {
            return allItems.Any(i =>
                i.Data.Count > 2 &&
                !string.Equals(i.Data[2], oldName, System.StringComparison.OrdinalIgnoreCase) &&
                string.Equals(i.Data[2], newName, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Renames an item and carries the change to everything that refers to it. It returns false
        /// in three cases: the name is blank or "&lt;empty&gt;" (with a warning), no item's Data[2]
        /// exactly matches oldName (silently), or IsNameDuplicate reports a clash (with a warning).
        /// Otherwise it calls RemoveSigleShape3D(oldName) on open item windows and writes Data[2].
        /// It then updates the filter presets, the paired off-page connector, connector slots and
        /// the flowsheet label, refreshes views and marks the project as changed.
        /// </summary>
        public static bool NameUpdateShape(List<DrawingItem> allItems, string oldName, string newName)
        {
            if (string.IsNullOrWhiteSpace(newName) || newName == "<empty>")
            {
                MessageBox.Show("Name cannot be empty.", "Invalid Name", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // The target is found with an exact, case-sensitive comparison, while the duplicate
            // check below ignores case. A call with oldName "p-100" therefore returns false when
            // the item is named "P-100".
            var target = allItems.FirstOrDefault(x => string.Equals(x.Data[2], oldName, System.StringComparison.Ordinal));

            if (target == null)
            {
                return false;
            }

            if (IsNameDuplicate(allItems, newName, oldName))
            {
                MessageBox.Show("The name \"" + newName + "\" is already in use.", "Duplicate Name", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // The paired connector is looked up while the target still carries oldName, before
            // Data[2] is overwritten below.
            bool isOpc = OffPageConnectionCore.IsOpc(target);
            DrawingItem oldPairOpc = isOpc ? OffPageConnectionCore.GetPairedOpc(allItems, target) : null;

            // Each open window of the sixteen listed types gets RemoveSigleShape3D(oldName), and
            // this runs before Data[2] changes. Windows of any other type are left alone.
            foreach (Window w in Application.Current.Windows)
            {
                if (w is batlWindow batlWin) batlWin.RemoveSigleShape3D(oldName);
                if (w is chekWindow chekWin) chekWin.RemoveSigleShape3D(oldName);
                if (w is reduWindow reduWin) reduWin.RemoveSigleShape3D(oldName);
                if (w is mvlvWindow mvlvWin) mvlvWin.RemoveSigleShape3D(oldName);
                if (w is branWindow branWin) branWin.RemoveSigleShape3D(oldName);
                if (w is flowWindow flowWin) flowWin.RemoveSigleShape3D(oldName);
                if (w is straWindow straWin) straWin.RemoveSigleShape3D(oldName);
                if (w is hetsWindow hetsWin) hetsWin.RemoveSigleShape3D(oldName);
                if (w is cvlvWindow cvlvWin) cvlvWin.RemoveSigleShape3D(oldName);
                if (w is hexrWindow hexrWin) hexrWin.RemoveSigleShape3D(oldName);
                if (w is pumpWindow pumpWin) pumpWin.RemoveSigleShape3D(oldName);
                if (w is compWindow compWin) compWin.RemoveSigleShape3D(oldName);
                if (w is vdruWindow vdruWin) vdruWin.RemoveSigleShape3D(oldName);
                if (w is tankWindow tankWin) tankWin.RemoveSigleShape3D(oldName);
                if (w is coluWindow coluWin) coluWin.RemoveSigleShape3D(oldName);
                if (w is hdruWindow hdruWin) hdruWin.RemoveSigleShape3D(oldName);
            }

            // Cast with "as", so a main window of another type gives null and every mw?. call
            // below is skipped.
            MainWindow mw = Application.Current.MainWindow as MainWindow;

            target.Data[2] = newName;
            Win3DFilter.RenameTagInSavedFilterPresets(oldName, newName);
            // Slot 11 of the paired connector takes the new name. The write is skipped when the
            // pair has 11 or fewer slots, so a short restored list does not throw.
            if (isOpc && oldPairOpc != null && oldPairOpc.Data.Count > 11)
            {
                oldPairOpc.Data[11] = newName;
            }

            // Connector items are recognised by an id in Data[0] that starts with "CON" in any
            // case. They need more than 392 slots, so that indexes 381 to 392 are in range.
            var allConnTargets = allItems
                .Where(x => x.Data.Count > 392 && x.Data[0].StartsWith("CON", System.StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var ct in allConnTargets)
            {
                // For prli and prnn items slots 381, 382, 391 and 392 are checked; for psed items
                // only 391 and 392. Each slot is replaced only when it equals oldName, ignoring
                // case. Example: renaming P-100 to P-200 turns a slot holding "p-100" into
                // "P-200", but leaves "P-1000" alone.
                bool isPrli = ct.Data[1].StartsWith("prli", System.StringComparison.OrdinalIgnoreCase) || ct.Data[1].StartsWith("prnn", System.StringComparison.OrdinalIgnoreCase);
                bool isPsed = ct.Data[1].StartsWith("psed", System.StringComparison.OrdinalIgnoreCase);

                if (isPrli || isPsed)
                {
                    if (isPrli)
                    {
                        if (string.Equals(ct.Data[381], oldName, System.StringComparison.OrdinalIgnoreCase))
                        {
                            ct.Data[381] = newName;
                        }

                        if (string.Equals(ct.Data[382], oldName, System.StringComparison.OrdinalIgnoreCase))
                        {
                            ct.Data[382] = newName;
                        }
                    }

                    if (string.Equals(ct.Data[391], oldName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        ct.Data[391] = newName;
                    }

                    if (string.Equals(ct.Data[392], oldName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        ct.Data[392] = newName;
                    }
                }
            }

            // Only the first TextBox on the flowsheet whose Tag text equals oldName exactly is
            // updated, both its Tag and its displayed text.
            var labelTb = mw?.FlowSheet.Children.OfType<TextBox>()
                .FirstOrDefault(tb => tb.Tag?.ToString() == oldName);
            if (labelTb != null)
            {
                labelTb.Tag = newName;
                labelTb.Text = newName;
            }
            mw?.RefreshPressureDataGridAfterRename(oldName, newName);

            mw?.RefreshDataGridAfterRename(oldName, newName);
            // The sheet link info is resynced on every rename. Only after that, and only for
            // off-page connectors, are the opcc errors refreshed across allItems.
            mw?.SyncOpcSheetLinkInfo(true);
            if (isOpc)
            {
                opccWindow.RefreshAllOpccErrors(allItems);
            }
            // The workbook and 3D refreshes are given the item's id from Data[0], which the rename
            // leaves unchanged.
            LineCalculation.RefreshAllOpenItemWindows(null);
            PipeWorkbookView.Active?.PipeworkRefreshByItem(target.Data[0]);
            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(target.Data[0]);
            InstrumentWorkbookView.Active?.InstrumentworkRefreshByItem(target.Data[0]);
            Win3DRender.Active?.RefreshSelectedGridByItem(target.Data[0]);
            Win3DRender.Active?.RenameShapeLabelOnly(oldName, newName);

            // Any window whose Tag is this exact item instance gets its title rebuilt through
            // GetWindowTitle, so the title shows the new name.
            foreach (Window w in Application.Current.Windows)
            {
                if (w.Tag is DrawingItem win && win == target)
                    w.Title = GetWindowTitle(target);
            }
            // The project is flagged as changed, with the new name in the message, and the left
            // palette is refreshed last.
            WinHelper.MarkDirty("Name Changed (" + newName + ")");
            mw?.RefreshLeftPalette();

            return true;
        }

        /// <summary>
        /// Renames a connector. Validation and the duplicate check come first; then the target is
        /// found by matching Data[2] without regard to case. Unlike NameUpdateShape, references are
        /// rewritten by scanning every slot of every item for the exact strings "i"+oldName and
        /// "o"+oldName. The connector is unmarked as an obstacle under its old name before the
        /// change and marked again afterwards. Returns false for a blank, "&lt;empty&gt;" or
        /// duplicate name (with a warning) or when no item matches oldName.
        /// </summary>
        public static bool NameUpdateConnector(List<DrawingItem> allItems, string oldName, string newName)
        {
            if (string.IsNullOrWhiteSpace(newName) || newName == "<empty>")
            {
                MessageBox.Show("Name cannot be empty.", "Invalid Name", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (IsNameDuplicate(allItems, newName, oldName))
            {
                MessageBox.Show("The name \"" + newName + "\" is already in use.", "Duplicate Name", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            var target = allItems.FirstOrDefault(x => string.Equals(x.Data[2], oldName, System.StringComparison.OrdinalIgnoreCase));

            if (target == null)
            {
                return false;
            }

            var mw = Application.Current.MainWindow as MainWindow;
            mw?.UnmarkConnectorAsObstacle(oldName);

            // The rename and the reference rewrite happen only when some item's Data[2] equals
            // oldName exactly, including case. The refresh steps after this block run either way.
            var oldConn = allItems.FirstOrDefault(i => i.Data.Count > 2 && i.Data[2] == oldName);

            if (oldConn != null)
            {
                target.Data[2] = newName;
                Win3DFilter.RenameTagInSavedFilterPresets(oldName, newName);

                // References are rewritten only when that item's id starts with "CON", compared
                // with case. A null id counts as not matching; any other id shows a message box
                // with its value, after Data[2] has already changed.
                if (oldConn.Data[0]?.StartsWith("CON") ?? false)
                {
                    // Matches cover the whole slot, so only the exact "i"+name and "o"+name
                    // strings change. Example: renaming L-1 to L-2 turns "iL-1" into "iL-2" and
                    // "oL-1" into "oL-2", but leaves "iL-10" untouched. The scan covers every slot
                    // of every item, the target included.
                    string oldIn = $"i{oldName}", oldOut = $"o{oldName}";
                    string newIn = $"i{newName}", newOut = $"o{newName}";

                    foreach (var item in allItems)
                    {
                        for (int i = 0; i < item.Data.Count; i++)
                        {
                            if (item.Data[i] == oldIn) item.Data[i] = newIn;
                            else if (item.Data[i] == oldOut) item.Data[i] = newOut;
                        }
                    }
                }
                else
                {
                    MessageBox.Show("Unexpected Data[0] value: " + oldConn.Data[0]);
                }
            }

            mw?.RefreshConnectorNameLabelsAfterRename(target, oldName);
            mw?.RefreshDataGridAfterRename(oldName, newName);
            LineCalculation.RefreshAllOpenItemWindows(null);
            PipeWorkbookView.Active?.PipeworkRefreshByItem(target.Data[0]);
            Win3DRender.Active?.RefreshSelectedGridByItem(target.Data[0]);
            Win3DRender.Active?.RenameShapeLabelOnly(oldName, newName);

            foreach (Window w in Application.Current.Windows)
            {
                if (w.Tag is DrawingItem win && win == target)
                    w.Title = GetWindowTitle(target);
            }
            mw.RefreshLeftPalette();
            // The target is marked as an obstacle again only here, after the rename, which pairs
            // with the unmark under oldName at the start.
            mw?.MarkConnectorAsObstacle(target);

            return true;
        }

        /// <summary>
        /// Turns the shape type in Data[1] into a readable label by matching its start without
        /// regard to case, then appends the name from Data[2]. A null item gives "", and a type
        /// with no label, such as a 3D tlor or rack item, gives just the name. Example: type
        /// "pump01" named "P-100" gives "Pump: P-100". The item needs at least three slots.
        /// </summary>
        public static string GetWindowTitle(DrawingItem item)
        {
            if (item == null) return "";

            string type = item.Data[1] ?? "";
            string name = item.Data[2] ?? "";

            if (type.StartsWith("batl", System.StringComparison.OrdinalIgnoreCase)) return $"Battery Limit: {name}";
            if (type.StartsWith("bran", System.StringComparison.OrdinalIgnoreCase)) return $"Branch: {name}";
            if (type.StartsWith("chek", System.StringComparison.OrdinalIgnoreCase)) return $"Check Valve: {name}";
            if (type.StartsWith("colu", System.StringComparison.OrdinalIgnoreCase)) return $"Column: {name}";
            if (type.StartsWith("comp", System.StringComparison.OrdinalIgnoreCase)) return $"Compressor: {name}";
            if (type.StartsWith("cvlv", System.StringComparison.OrdinalIgnoreCase)) return $"Control Valve: {name}";
            if (type.StartsWith("flow", System.StringComparison.OrdinalIgnoreCase)) return $"Flowmeter: {name}";
            if (type.StartsWith("hdru", System.StringComparison.OrdinalIgnoreCase)) return $"Horizontal Drum: {name}";
            if (type.StartsWith("hets", System.StringComparison.OrdinalIgnoreCase)) return $"Heater: {name}";
            if (type.StartsWith("hexr", System.StringComparison.OrdinalIgnoreCase)) return $"Heat Exchanger: {name}";
            if (type.StartsWith("mvlv", System.StringComparison.OrdinalIgnoreCase)) return $"Manual Valve: {name}";
            if (type.StartsWith("prli", System.StringComparison.OrdinalIgnoreCase)) return $"Pipe (Newtonian): {name}";
            if (type.StartsWith("prnn", System.StringComparison.OrdinalIgnoreCase)) return $"Pipe (Non-newtonian): {name}";
            if (type.StartsWith("pump", System.StringComparison.OrdinalIgnoreCase)) return $"Pump: {name}";
            if (type.StartsWith("redu", System.StringComparison.OrdinalIgnoreCase)) return $"Reducer: {name}";
            if (type.StartsWith("stra", System.StringComparison.OrdinalIgnoreCase)) return $"Strainer: {name}";
            if (type.StartsWith("tank", System.StringComparison.OrdinalIgnoreCase)) return $"Tank: {name}";
            if (type.StartsWith("vdru", System.StringComparison.OrdinalIgnoreCase)) return $"Vertical Drum: {name}";
            // Off-page connectors also show their role, or "Unassigned" when OpcRole is blank, as
            // in "Off-Page Connector (Unassigned): OPC-100".
            if (type.StartsWith("opcc", System.StringComparison.OrdinalIgnoreCase))
            {
                string role = string.IsNullOrWhiteSpace(item.OpcRole) ? "Unassigned" : item.OpcRole;
                return $"Off-Page Connector ({role}): {name}";
            }

            return name;
        }
    }
}
