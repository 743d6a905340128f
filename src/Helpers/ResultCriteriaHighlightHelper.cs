/*
 * Decides whether a pipe result cell gets a warning or normal background by checking its value
 * against design criteria stored as JSON in the project's user settings item. Only listed type
 * prefix and data index pairs are considered. The item's style id selects the JSON entry by
 * LineType, and the entry's State decides which data index is the measured value and which the
 * limit. The value is then tested against that entry's minimum and maximum. A null result means no
 * highlight, and each failure path, including malformed JSON, returns null.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Windows.Media;
using OBLELIX.Models;

namespace OBLELIX.Helpers
{
    public static class ResultCriteriaHighlightHelper
    {
        /// <summary>
        /// Frozen once and shared by every highlighted cell.
        /// </summary>
        private static readonly Brush WarningBrush = CreateBrush("#FF6565");
        private static readonly Brush NormalBrush = CreateBrush("#00CC00");

        private const int PipeDesignStyleIdDataIndex = 216;
        private const int PipeDesignWorkingDataIndex = 3001;
        private const string EmptyValue = "<empty>";

        /// <summary>
        /// Lists the only prefix/index pairs that can be highlighted: six indexes for "prli", two
        /// for "prnn", none for other prefixes. GetBrush checks this first, so other cells skip the
        /// JSON parse.
        /// </summary>
        public static bool IsTargetRow(string typePrefix, int dataIndex)
        {
            if (string.Equals(typePrefix, "prli", StringComparison.OrdinalIgnoreCase))
            {
                return dataIndex == 27
                    || dataIndex == 33
                    || dataIndex == 48
                    || dataIndex == 53
                    || dataIndex == 69
                    || dataIndex == 325;
            }

            if (string.Equals(typePrefix, "prnn", StringComparison.OrdinalIgnoreCase))
            {
                return dataIndex == 27
                    || dataIndex == 33;
            }

            return false;
        }

        /// <summary>
        /// Each early guard returns null before any JSON is parsed: no data, a non-target cell, a
        /// blank or "&lt;empty&gt;" style id, cell text that is not a number, or blank or
        /// "&lt;empty&gt;" criteria JSON.
        /// </summary>
        public static Brush GetBrush(string typePrefix, DrawingItem item, int dataIndex, string currentText)
        {
            if (item?.Data == null)
                return null;

            typePrefix = typePrefix ?? "";
            if (!IsTargetRow(typePrefix, dataIndex))
                return null;

            string styleId = DataUtils.SafeGet(item, PipeDesignStyleIdDataIndex);
            if (string.IsNullOrWhiteSpace(styleId))
                return null;

            if (string.Equals(styleId.Trim(), EmptyValue, StringComparison.OrdinalIgnoreCase))
                return null;

            if (!TryParseNumber(currentText, out double currentValue))
                return null;

            string workingJson = GetPipeDesignWorkingJson();
            if (string.IsNullOrWhiteSpace(workingJson))
                return null;

            if (string.Equals(workingJson.Trim(), EmptyValue, StringComparison.OrdinalIgnoreCase))
                return null;

            try
            {
                using (JsonDocument document = JsonDocument.Parse(workingJson))
                {
                    // The criteria must be a JSON array of entries; any other root gives no
                    // highlight.
                    if (document.RootElement.ValueKind != JsonValueKind.Array)
                        return null;

                    string targetKey = NormalizeKey(styleId);

                    // Entries whose LineType differs from the style id are skipped. The first
                    // matching entry whose state gives this data index a role decides the result.
                    foreach (JsonElement e in document.RootElement.EnumerateArray())
                    {
                        string lineType = NormalizeKey(GetJsonString(e, "LineType"));
                        if (!string.Equals(lineType, targetKey, StringComparison.OrdinalIgnoreCase))
                            continue;

                        string state = NormalizeState(GetJsonString(e, "State"));

                        bool isValueRow = false;
                        bool isLimitRow = false;

                        // For "prli", state "liquid" pairs value index 33 with limit index 27,
                        // "vapor" pairs 53 with 48, and "twophase" pairs 325 with 69. "prnn" uses
                        // only the liquid pair. An entry whose state gives this index no role is
                        // skipped.
                        if (string.Equals(typePrefix, "prli", StringComparison.OrdinalIgnoreCase))
                        {
                            if (state == "liquid")
                            {
                                isValueRow = (dataIndex == 33);
                                isLimitRow = (dataIndex == 27);
                            }
                            else if (state == "vapor")
                            {
                                isValueRow = (dataIndex == 53);
                                isLimitRow = (dataIndex == 48);
                            }
                            else if (state == "twophase")
                            {
                                isValueRow = (dataIndex == 325);
                                isLimitRow = (dataIndex == 69);
                            }
                        }
                        else if (string.Equals(typePrefix, "prnn", StringComparison.OrdinalIgnoreCase))
                        {
                            if (state == "liquid")
                            {
                                isValueRow = (dataIndex == 33);
                                isLimitRow = (dataIndex == 27);
                            }
                        }

                        if (!isValueRow && !isLimitRow)
                            continue;

                        // Value cells are checked against MinPressureDrop and MaxPressureDrop.
                        // With bounds 1 and 4, a value of 5 or 0.5 gives the warning brush and 3
                        // gives the normal brush. A bound that is missing or not numeric is not
                        // checked, and if neither bound parses, the cell is not highlighted.
                        if (isValueRow)
                        {
                            bool hasMin = false;

                            string minText = GetJsonString(e, "MinPressureDrop");
                            if (TryParseNumber(minText, out double min))
                            {
                                hasMin = true;
                                if (currentValue < min)
                                    return WarningBrush;
                            }

                            string maxText = GetJsonString(e, "MaxPressureDrop");
                            if (TryParseNumber(maxText, out double max))
                            {
                                hasMin = true;
                                if (currentValue > max)
                                    return WarningBrush;
                            }

                            return hasMin ? NormalBrush : null;
                        }

                        // Limit cells follow the same rule using MinVelocityLimit and
                        // MaxVelocityLimit.
                        if (isLimitRow)
                        {
                            bool hasLimit = false;

                            string minText = GetJsonString(e, "MinVelocityLimit");
                            if (TryParseNumber(minText, out double min))
                            {
                                hasLimit = true;
                                if (currentValue < min)
                                    return WarningBrush;
                            }

                            string maxText = GetJsonString(e, "MaxVelocityLimit");
                            if (TryParseNumber(maxText, out double max))
                            {
                                hasLimit = true;
                                if (currentValue > max)
                                    return WarningBrush;
                            }

                            return hasLimit ? NormalBrush : null;
                        }
                    }
                }
            }
            catch
            {
                // Any failure while parsing or reading the JSON leaves the cell unhighlighted.
                return null;
            }

            return null;
        }

        /// <summary>
        /// Reads the criteria JSON from slot PipeDesignWorkingDataIndex of the global user settings
        /// item. With 3001 or fewer entries that slot does not exist, and the result is empty.
        /// </summary>
        private static string GetPipeDesignWorkingJson()
        {
            if (AppSettings.GlobalProjectData.UserSetItem?.Data == null)
                return "";

            if (AppSettings.GlobalProjectData.UserSetItem.Data.Count <= PipeDesignWorkingDataIndex)
                return "";

            return AppSettings.GlobalProjectData.UserSetItem.Data[PipeDesignWorkingDataIndex] ?? "";
        }

        /// <summary>
        /// Takes the first property whose name matches ignoring case. Numbers come back as their
        /// raw JSON text, booleans as "true" or "false", and null, arrays and objects as empty.
        /// </summary>
        private static string GetJsonString(JsonElement element, string propertyName)
        {
            if (element.ValueKind != JsonValueKind.Object)
                return "";

            foreach (JsonProperty p in element.EnumerateObject())
            {
                if (!string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    continue;

                switch (p.Value.ValueKind)
                {
                    case JsonValueKind.String:
                        return p.Value.GetString() ?? "";
                    case JsonValueKind.Number:
                        return p.Value.GetRawText();
                    case JsonValueKind.True:
                        return "true";
                    case JsonValueKind.False:
                        return "false";
                    default:
                        return "";
                }
            }

            return "";
        }

        /// <summary>
        /// Rejects blank, "&lt;empty&gt;" and "-" before parsing, then tries the invariant format
        /// and the current culture with group separators, in that order.
        /// </summary>
        private static bool TryParseNumber(string text, out double value)
        {
            value = 0;

            if (string.IsNullOrWhiteSpace(text))
                return false;

            text = text.Trim();

            if (string.Equals(text, EmptyValue, StringComparison.OrdinalIgnoreCase))
                return false;

            if (text == "-")
                return false;

            return double.TryParse(
                       text,
                       NumberStyles.Float,
                       CultureInfo.InvariantCulture,
                       out value)
                   || double.TryParse(
                       text,
                       NumberStyles.Float | NumberStyles.AllowThousands,
                       CultureInfo.CurrentCulture,
                       out value);
        }

        /// <summary>
        /// Only trims; GetBrush ignores case when it compares the result.
        /// </summary>
        private static string NormalizeKey(string value)
        {
            return (value ?? "").Trim();
        }

        /// <summary>
        /// Lowercases the text and strips spaces, hyphens and underscores, then maps short forms.
        /// "Two-Phase" and "2_ph" become "twophase", "LIQ" becomes "liquid", and "vap" becomes
        /// "vapor". Unknown states return the stripped text, which matches no branch in GetBrush.
        /// </summary>
        private static string NormalizeState(string value)
        {
            string s = (value ?? "").Trim().ToLowerInvariant();
            s = s.Replace(" ", "");
            s = s.Replace("-", "");
            s = s.Replace("_", "");

            if (s == "2ph" || s == "2phase" || s == "twophase")
                return "twophase";

            if (s == "liq" || s == "liquid")
                return "liquid";

            if (s == "vap" || s == "vapor")
                return "vapor";

            return s;
        }

        private static Brush CreateBrush(string colorText)
        {
            var brush = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(colorText));

            brush.Freeze();
            return brush;
        }
    }
}
