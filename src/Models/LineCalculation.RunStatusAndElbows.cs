/*
 * Tracks which drawing items are connected, computes a modeled elbow value for connectors, and
 * summarises item status codes into a run report that drives the main window's Run button. Items
 * keep their values in positional string lists. Connectivity is traced through tags: shapes carry
 * a tag at index 2, and pipe connectors name their start and end tags at 381 and 382. Elbow data
 * flows from index 317 through parsing, an angle-table interpolation and an r/D blend into index
 * 364. The status report reads index 1091 for shapes and 212 for pipes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.Json.Nodes;
using System.Text.Json;
using OBLELIX.Utils;
using OBLELIX.Helpers;

namespace OBLELIX.Models
{
    internal partial class LineCalculation
    {
        private static readonly List<DrawingItem> s_empty = new();

        /// <summary>
        /// Enables the Run button and colours it light green only when the report's can_run is
        /// true; otherwise it disables the button and greys it. Definitions are skipped because
        /// only the flag is needed. Nothing happens when the main window is not a MainWindow or has
        /// no RunButton.
        /// </summary>
        public static void UpdateRunButtonEnabledStatus(List<DrawingItem> allItems) {
            bool canRun = GetRunStatusReport(allItems, includeDefinitions: false).can_run;
            MainWindow? mainWin = Application.Current.MainWindow as MainWindow;
            if (mainWin != null && mainWin.RunButton != null) { 
                mainWin.RunButton.IsEnabled = canRun;
                mainWin.RunButton.Background = new SolidColorBrush(canRun ? Colors.LightGreen : Colors.LightGray);
            }
        }

        /// <summary>
        /// Asks the main window to refresh its pressure data grids for the given items. On the
        /// dispatcher thread the call runs at once. From any other thread it is queued at
        /// Background priority, and this method returns before the refresh runs, with the same list
        /// instance captured for that later call.
        /// </summary>
        private static void RefreshPressureLabelsForItems(List<DrawingItem> items) {
            if (items == null) return;

            MainWindow? mainWin = Application.Current?.MainWindow as MainWindow;
            if (mainWin == null) return;

            if (Application.Current!.Dispatcher.CheckAccess()) {
                mainWin.RefreshPressureDataGridsForItems(items);
                return;
            }

            Application.Current.Dispatcher.BeginInvoke(
                new Action(() => mainWin.RefreshPressureDataGridsForItems(items)),
                DispatcherPriority.Background);
        }

        /// <summary>
        /// Returns the shapes and pipes reachable from the clicked item by a breadth-first walk
        /// over tags. A shape seeds the walk with its tag, and a pipe connector with its valid
        /// start and end tags; any other item is returned alone. Each dequeued tag adds every shape
        /// carrying it and every pipe touching it, and each such pipe enqueues its other endpoint.
        /// Example: shape A tagged T1, pipe P from T1 to T2, and shape B tagged T2 give A, P, B.
        /// Null inputs yield an empty list.
        /// </summary>
        public static System.Collections.Generic.List<DrawingItem> CollectAffectedItems(System.Collections.Generic.List<DrawingItem> allItems, DrawingItem currentItem) {
            if (allItems is null || currentItem is null)
                return new System.Collections.Generic.List<DrawingItem>();

            // Indexes shapes by their tag at Data[2]; several shapes may share one tag, so each
            // key holds a list and all of them are added when that tag is reached.
            var shapesByTag = allItems
                .Where(x =>
                    x.Data.Count > 3 &&
                    x.Data[0].StartsWith("SHP", StringComparison.Ordinal) &&
                    !string.IsNullOrWhiteSpace(x.Data[2]))
                .GroupBy(x => x.Data[2])
                .ToDictionary(
                    g => g.Key,
                    g => g.ToList());

            // Only connectors of the prli or prnn kinds with more than 395 values count as pipes,
            // which guarantees that indexes 381 and 382 exist below.
            var pipes = allItems
                .Where(x =>
                    x.Data.Count > 395 &&
                    x.Data[0].StartsWith("CON", StringComparison.Ordinal) &&
                    (x.Data[1].StartsWith("prli", StringComparison.Ordinal) ||
                     x.Data[1].StartsWith("prnn", StringComparison.Ordinal)))
                .ToList();

            // Endpoint -> zu diesem Endpoint gehörende Pipes
            var pipesByEndpoint =
                new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DrawingItem>>(
                    StringComparer.Ordinal);

            // A pipe whose start and end tags are equal is listed twice under that tag; the
            // addedPipes set later keeps it from appearing twice in the result.
            foreach (var pipe in pipes)
            {
                string startTag = pipe.Data[381];
                string endTag = pipe.Data[382];

                if (IsValidEndpointTag(startTag))
                {
                    if (!pipesByEndpoint.TryGetValue(startTag, out var list))
                        pipesByEndpoint[startTag] = list = [];

                    list.Add(pipe);
                }

                if (IsValidEndpointTag(endTag))
                {
                    if (!pipesByEndpoint.TryGetValue(endTag, out var list))
                        pipesByEndpoint[endTag] = list = [];

                    list.Add(pipe);
                }
            }

            var seedTags = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

            // The seed tags are read with ElementAtOrDefault, so a short data list gives a null
            // tag that IsValidEndpointTag rejects rather than an index exception.
            if (currentItem.Data[0].StartsWith("SHP", StringComparison.Ordinal))
            {
                string tag = currentItem.Data.ElementAtOrDefault(2);
                if (!string.IsNullOrWhiteSpace(tag))
                    seedTags.Add(tag);
            }
            else if (currentItem.Data[0].StartsWith("CON", StringComparison.Ordinal) &&
                     (currentItem.Data[1].StartsWith("prli", StringComparison.Ordinal) ||
                      currentItem.Data[1].StartsWith("prnn", StringComparison.Ordinal)))
            {
                string startTag = currentItem.Data.ElementAtOrDefault(381);
                string endTag = currentItem.Data.ElementAtOrDefault(382);

                if (IsValidEndpointTag(startTag))
                    seedTags.Add(startTag);

                if (IsValidEndpointTag(endTag))
                    seedTags.Add(endTag);
            }
            else
            {
                return new System.Collections.Generic.List<DrawingItem> { currentItem };
            }

            // visitedTags stops a tag from being expanded twice, which ends the walk on cyclic
            // networks. addedShapes and addedPipes deduplicate result entries by their Data[0]
            // value rather than by reference.
            var visitedTags = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

            var addedShapes = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            var addedPipes = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

            var result = new System.Collections.Generic.List<DrawingItem>();
            var queue = new Queue<string>();

            foreach (var tag in seedTags)
                queue.Enqueue(tag);

            while (queue.Count > 0)
            {
                string tag = queue.Dequeue();

                // HashSet.Add returns false for a tag already expanded, so a tag queued by several
                // pipes is processed only once.
                if (!visitedTags.Add(tag))
                    continue;

                // Shape mit diesem Tag
                if (shapesByTag.TryGetValue(tag, out var shapes))
                {
                    foreach (var shape in shapes)
                    {
                        if (addedShapes.Add(shape.Data[0]))
                            result.Add(shape);
                    }
                }

                // Alle Pipes, die diesen Tag als Start oder Ende haben
                if (pipesByEndpoint.TryGetValue(tag, out var connectedPipes))
                {
                    foreach (var pipe in connectedPipes)
                    {
                        if (addedPipes.Add(pipe.Data[0]))
                            result.Add(pipe);

                        // Von der Pipe aus wieder die beiden anderen Endpoints sammeln
                        string pipeStartTag = pipe.Data.ElementAtOrDefault(381);
                        string pipeEndTag = pipe.Data.ElementAtOrDefault(382);

                        // The endpoint equal to the current tag, compared ignoring case, is not
                        // requeued. Blank tags, "<empty>" and tags starting with ANC are never
                        // followed, so the walk stops at them.
                        if (IsValidEndpointTag(pipeStartTag) && !string.Equals(pipeStartTag, tag, StringComparison.OrdinalIgnoreCase))
                            queue.Enqueue(pipeStartTag);

                        if (IsValidEndpointTag(pipeEndTag) && !string.Equals(pipeEndTag, tag, StringComparison.OrdinalIgnoreCase))
                            queue.Enqueue(pipeEndTag);
                    }
                }
            }

            // Sicherheitsnetz: das ursprünglich angeklickte Item trotzdem behalten
            if (!result.Any(x => ReferenceEquals(x, currentItem) || x.Data[0] == currentItem.Data[0]))
                result.Add(currentItem);

            return result;
        }

        /// <summary>
        /// Pads Data with empty strings until index is a valid position, so a later Data[index]
        /// assignment cannot fail; a null item or list is ignored.
        /// </summary>
        private static void EnsureDataCount(DrawingItem item, int index) {
            if (item?.Data == null) return;
            while (item.Data.Count <= index) {
                item.Data.Add("");
            }
        }

        /// <summary>
        /// Writes the summed modeled elbow value for a connector into Data[364]. The field is
        /// cleared first, so non-positive values at 219, 220 or 221 leave it empty, and no bends
        /// leave "0". Otherwise each bend adds lDelta / inner diameter + lPlusLDelta * (1 + 1 /
        /// nominal size). The total is multiplied by the nominal size converted from inches to
        /// metres and divided by the value at 221.
        /// </summary>
        private static void UpdateModeledElbowEquivalentLength364(DrawingItem connectorItem) {
            if (connectorItem?.Data == null) return;

            EnsureDataCount(connectorItem, 364);
            connectorItem.Data[364] = "";

            if (connectorItem.Data.Count <= 317) return;
            double innerDiameterIn = CalculationHelper.ToDouble(connectorItem.Data[219]);
            double nominalSizeInches = CalculationHelper.ToDouble(connectorItem.Data[220]);

            double branchFlowArea = CalculationHelper.ToDouble(connectorItem.Data[221]);
            if (innerDiameterIn <= 0 || nominalSizeInches <= 0 || branchFlowArea <= 0) return;

            List<ModeledElbow317CalcEntry> entries = ReadModeledElbow317CalcEntries(connectorItem);

            if (entries.Count == 0) {
                // Kein modellierter Bogen -> Feld gleich null
                connectorItem.Data[364] = "0";
                return;
            }

            // Example: one 90° bend with r/D 1.5 gives lDelta 800 and lPlusLDelta 0.20. With inner
            // diameter 2 and nominal size 2, that bend adds 800/2 + 0.20 * 1.5 = 400.3.
            double loverDtotal = 0;
            foreach (ModeledElbow317CalcEntry? entry in entries) {
                (double lDelta, double lPlusLDelta) = GetModeledElbow2KFlangedWelded(entry.Angle, entry.RD);

                double loverDbelow = lDelta / innerDiameterIn + lPlusLDelta * (1 + (1 / nominalSizeInches));

                loverDtotal += loverDbelow;
            }

            // Dividing by 12 gives feet and multiplying by 0.3048 gives metres, so a nominal size
            // of 2 becomes 0.0508.
            double diameter = nominalSizeInches / 12 * 0.3048;
            double modeledElbow = (loverDtotal * diameter) / branchFlowArea;
            // G17 with the invariant culture writes a round-trippable value with a dot decimal
            // separator, whatever the user's locale.
            connectorItem.Data[364] = modeledElbow.ToString("G17", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses the bend list stored as JSON text in Data[317]. Blank, "&lt;empty&gt;" and "[]"
        /// mean no bends, and a root that is not an array yields none. Bare numbers are read as
        /// angles with r/D 1.5. Objects need an angle property and fall back to r/D 1.5 when rD is
        /// missing or not positive. Angles are clamped to 0–180, and those at or below 0.001 are
        /// dropped.
        /// </summary>
        private static List<ModeledElbow317CalcEntry> ReadModeledElbow317CalcEntries(DrawingItem connectorItem) {
            List<ModeledElbow317CalcEntry> result = new List<ModeledElbow317CalcEntry>();

            if (connectorItem?.Data == null || connectorItem.Data.Count <= 317) return result;

            string raw = connectorItem.Data[317];
            if (string.IsNullOrWhiteSpace(raw) || raw.Equals("<empty>", StringComparison.OrdinalIgnoreCase) || raw.Trim() == "[]") {
                return result;
            }

            // Any exception while parsing or reading, such as invalid JSON, discards even the
            // entries already collected and returns an empty list.
            try {
                using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(raw);
                System.Text.Json.JsonElement root = doc.RootElement;

                if (root.ValueKind != System.Text.Json.JsonValueKind.Array) return result;

                foreach (System.Text.Json.JsonElement item in root.EnumerateArray()) {
                    // Altes Format abwärtskompatibel: [90, 120]
                    if (item.ValueKind == System.Text.Json.JsonValueKind.Number) {
                        double oldAngle = item.GetDouble();
                        // Zero and negative angles are discarded before clamping, so only positive
                        // values reach the 180 cap.
                        if (oldAngle > 0.001) {
                            result.Add(new ModeledElbow317CalcEntry {
                                Angle = Math.Clamp(oldAngle, 0, 180),
                                RD = 1.5
                            });
                        }

                        continue;
                    }

                    // Neues Format: [{ "angle": 90, "rD": 1.5 }, ...]
                    if (item.ValueKind == System.Text.Json.JsonValueKind.Object) {
                        bool hasAngle = TryGetJsonDouble317ForCalc(item, out double angle, "angle", "Angle");
                        bool hasRD = TryGetJsonDouble317ForCalc(item, out double rD, "rD", "RD", "RadiusOverDiameter", "radiusOverDiameter");

                        // An object without a readable angle is skipped, as are array elements
                        // that are neither numbers nor objects.
                        if (!hasAngle) continue;

                        if (!hasRD || rD <= 0) rD = 1.5;
                        angle = Math.Clamp(angle, 0, 180);

                        if (angle <= 0.001) continue;

                        result.Add(new ModeledElbow317CalcEntry {
                            Angle = angle,
                            RD = rD
                        });
                    }
                }
            } catch {
                // Falls Austauschformat noch nicht JSON ist: kein modellierter Bogen.
                return new List<ModeledElbow317CalcEntry>();
            }

            return result;
        }

        /// <summary>
        /// Finds the first property, in document order, whose name matches any of names ignoring
        /// case, and reads it either as a number or as an invariant-culture numeric string. A
        /// matching property of another kind is passed over and the search continues. With no
        /// usable match the result is false and value is 0.
        /// </summary>
        private static bool TryGetJsonDouble317ForCalc(System.Text.Json.JsonElement obj, out double value, params string[] names) {
            value = 0;
            if (obj.ValueKind != System.Text.Json.JsonValueKind.Object) return false;

            foreach (System.Text.Json.JsonProperty prop in obj.EnumerateObject()) {
                if (!names.Any(name => string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))) continue;

                if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.Number) {
                    return prop.Value.TryGetDouble(out value);
                }

                if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.String) {
                    return double.TryParse(prop.Value.GetString() ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out value);
                }
            }

            return false;
        }

        /// <summary>
        /// Blends the r/D 1.0 and r/D 1.5 tables linearly. r/D is clamped to 1.0–1.5 and t = (r/D −
        /// 1.0) / 0.5, so r/D 1.25 gives t 0.5, the midpoint of both results. Values above 1.5,
        /// such as 3, use the 1.5 table alone.
        /// </summary>
        private static (double lDelta, double lPlusLDelta) GetModeledElbow2KFlangedWelded(double angleDeg, double radiusOverDiameter) {
            angleDeg = Math.Clamp(angleDeg, 0, 180);
            double rD = Math.Clamp(radiusOverDiameter, 1.0, 1.5);

            (double lDeltaRd1, double lPlusLDeltaRd1) = GetElbow2KByAngleFlangedWelded(angleDeg, 1.0);
            (double lDeltaRd15, double lPlusLDeltaRd15) = GetElbow2KByAngleFlangedWelded(angleDeg, 1.5);

            double t = (rD - 1.0) / 0.5;

            return (
                Lerp(lDeltaRd1, lDeltaRd15, t),
                Lerp(lPlusLDeltaRd1, lPlusLDeltaRd15, t)
            );
        }

        /// <summary>
        /// Interpolates lDelta and lPlusLDelta piecewise-linearly over three angle ranges: 0–45°,
        /// 45–90° and 90–180°. lDelta runs through 0, 500, 800 and 1000 at 0°, 45°, 90° and 180°
        /// for any rD. lPlusLDelta uses the r/D 1.0 values only when rD equals 1.0 within 1e-9.
        /// Example for r/D 1.5 at 60°: t = 15/45 = 1/3, so lDelta = 600 and lPlusLDelta ≈ 0.1667.
        /// </summary>
        private static (double lDelta, double lPlusLDelta) GetElbow2KByAngleFlangedWelded(double angleDeg, double rD) {
            // Standardwerte
            double lPlusLDeltaAt90 = 0.15;
            double lPlusLDeltaAt135 = 0.20;
            double lPlusLDeltaAt180 = 0.30;

            // Werte nur für r/D = 1.0
            if (Math.Abs(rD - 1.0) < 0.000000001) {
                lPlusLDeltaAt90 = 0.25;
                lPlusLDeltaAt135 = 0.25;
                lPlusLDeltaAt180 = 0.35;
            }

            // 0° - 45°
            if (angleDeg <= 45) {
                double t = angleDeg / 45.0;

                return (
                    Lerp(0, 500, t),
                    Lerp(0, lPlusLDeltaAt90, t)
                );
            }

            // 45° - 90°
            if (angleDeg <= 90) {
                double t = (angleDeg - 45.0) / 45.0;

                return (
                    Lerp(500, 800, t),
                    Lerp(lPlusLDeltaAt90, lPlusLDeltaAt135, t)
                );
            }

            // 90° - 180°
            double t2 = (angleDeg - 90.0) / 90.0;
            return (
                Lerp(800, 1000, t2),
                Lerp(lPlusLDeltaAt135, lPlusLDeltaAt180, t2)
            );
        }

        /// <summary>
        /// t is not clamped, so values outside 0–1 extrapolate beyond a and b.
        /// </summary>
        private static double Lerp(double a, double b, double t) {
            return a + (b - a) * t;
        }

        /// <summary>
        /// Multiplies the x, y and z members of the object stored under pointKey by factor; a
        /// missing or non-object point is left alone.
        /// </summary>
        private static void ScalePointCoordinates(string pointKey, JsonObject root, double factor) {
            if (root[pointKey] is not JsonObject point) return;

            ScalePointCoordinate("x", point, factor);
            ScalePointCoordinate("y", point, factor);
            ScalePointCoordinate("z", point, factor);
        }

        /// <summary>
        /// Parses the coordinate's text with the invariant culture first, then the current culture,
        /// and replaces it with the scaled number. Missing or unparsable coordinates are kept
        /// unchanged. Example: 2.5 with factor 1000 becomes 2500.
        /// </summary>
        private static void ScalePointCoordinate(string coordinateKey, JsonObject point, double factor) {
            JsonNode? coordinateNode = point[coordinateKey];
            if (coordinateNode is null) return;

            string raw = coordinateNode.ToString();
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                && !double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out value)) {
                return;
            }

            point[coordinateKey] = value * factor;
        }

        /// <summary>
        /// Performs the same x, y and z scaling as ScalePointCoordinates, skipping a missing or
        /// non-object point.
        /// </summary>
        private static void ScaleJsonPoint(string pointKey, JsonObject root, double factor) {
            if (root[pointKey] is not JsonObject point) return;

            ScaleJsonCoordinate("x", point, factor);
            ScaleJsonCoordinate("y", point, factor);
            ScaleJsonCoordinate("z", point, factor);
        }

        /// <summary>
        /// Uses the same parsing order as ScalePointCoordinate, invariant culture then current
        /// culture, and leaves unparsable values unchanged.
        /// </summary>
        private static void ScaleJsonCoordinate(string coordinateKey, JsonObject point, double factor) {
            JsonNode? coordinateNode = point[coordinateKey];
            if (coordinateNode is null) return;

            string raw = coordinateNode.ToString();
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                && !double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out value)) {
                return;
            }

            point[coordinateKey] = value * factor;
        }

        /// <summary>
        /// Rejects a tag that is null, blank, the "&lt;empty&gt;" marker, or starts with ANC in any
        /// case. Such tags are neither indexed nor followed when collecting connected items.
        /// </summary>
        internal static bool IsValidEndpointTag(string value) {
            return !string.IsNullOrWhiteSpace(value)
                && !string.Equals(value, "<empty>", StringComparison.OrdinalIgnoreCase)
                && !value.StartsWith("ANC", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Holds one parsed bend: Angle in degrees, above 0.001 and at most 180, and RD, a positive
        /// radius-over-diameter ratio that defaults to 1.5.
        /// </summary>
        private sealed class ModeledElbow317CalcEntry {
            public double Angle { get; set; }

            public double RD { get; set; }
        }

        /// <summary>
        /// Holds one item's row in the run report. blocks_run and ready_to_run can be true only
        /// when evaluated_for_run is true, and codes is filled only when definitions are requested.
        /// </summary>
        internal sealed class RunStatusEntry {
            public string item_id { get; set; } = "";
            public string sheet_id { get; set; } = "";
            public string tag { get; set; } = "";
            public string kind { get; set; } = "";
            public string category { get; set; } = "";
            public string raw_status { get; set; } = "";
            public bool evaluated_for_run { get; set; }
            public bool blocks_run { get; set; }
            public bool ready_to_run { get; set; }

            public List<RunStatusCode> codes { get; set; } = new();
        }

        internal sealed class RunStatusCode {
            public string code { get; set; } = "";
            public bool definition_found { get; set; }
            public string message { get; set; } = "";
            public string state { get; set; } = "";
        }

        /// <summary>
        /// Holds the snapshot returned by GetRunStatusReport. status, scope and message are fixed
        /// texts, and captured_at_utc is taken when the object is created. The flags and counts are
        /// filled from items at the end of that method.
        /// </summary>
        internal sealed class RunStatusReport {
            public string status => "run_status";
            public string scope => "all_items";
            public DateTime captured_at_utc { get; set; } = DateTime.UtcNow;
            public string message => "Stored status snapshot; no calculation or error refresh was executed. Run eligibility preserves the existing full-string comparison and blank/short-status exclusion. Messages come from the currently loaded AppSettings.ErrorMessages. Missing definitions are not guessed. No Ready items does not by itself prove convergence. Query workbook/connection state for detailed inputs.";
            public bool can_run { get; set; }
            public bool shapes_ready { get; set; }
            public bool pipes_ready { get; set; }
            public bool has_ready_items { get; set; }
            public int blocking_count { get; set; }
            public int ignored_status_count { get; set; }
            public string reason { get; set; } = "";

            public List<RunStatusEntry> items { get; set; } = new();
        }

        /// <summary>
        /// Compares the whole status string exactly. Shapes accept R101, C101, W101, W102 and X101,
        /// while pipes accept R101, C101, X101 and X102. So W101 blocks a pipe and X102 blocks a
        /// shape.
        /// </summary>
        private static bool AllowsRunStatus(string status, bool pipe) {
            bool shapeReady = status == "R101" || status == "C101" || status == "W101" || status == "W102" || status == "X101";
            bool pipeReady = status == "R101" || status == "C101" || status == "X101" || status == "X102";
            return pipe ? pipeReady : shapeReady;
        }

        /// <summary>
        /// Builds the run report for shapes (Data[0] starting with SHP) and physical pipes, leaving
        /// out all other items. The status field is Data[1091] for shapes and Data[212] for pipes.
        /// Only values of five or more characters are evaluated, using everything from the fifth
        /// character on. A run needs no blocking shape, no blocking pipe, and at least one item
        /// whose remainder is exactly R101.
        /// </summary>
        internal static RunStatusReport GetRunStatusReport(List<DrawingItem> allItems, bool includeDefinitions = true) {
            RunStatusReport report = new RunStatusReport();

            foreach (DrawingItem item in allItems) {
                bool shape = (item.Data.ElementAtOrDefault(0) ?? "").StartsWith("SHP");
                bool pipe = OffPageConnectionCore.IsPhysicalPipe(item);
                if (!shape && !pipe) continue;

                string raw = item.Data.ElementAtOrDefault(shape ? 1091 : 212) ?? "";
                // Example: an eight-character raw value is judged on its last four characters. A
                // blank or four-character value is counted in ignored_status_count and neither
                // blocks nor readies the run.
                bool evaluated = !string.IsNullOrWhiteSpace(raw) && raw.Length >= 5;
                string status = evaluated ? raw.Substring(4) : "";
                RunStatusEntry entry = new RunStatusEntry {
                    item_id = item.Id,
                    sheet_id = item.SheetId,
                    tag = item.Data.ElementAtOrDefault(2) ?? "",
                    kind = item.Data.ElementAtOrDefault(1) ?? "",
                    category = shape ? "shape" : "pipe",
                    raw_status = raw,
                    evaluated_for_run = evaluated,
                    blocks_run = evaluated && !AllowsRunStatus(status, !shape),
                    ready_to_run = evaluated && status == "R101"
                };

                if (includeDefinitions) {
                    // Codes are split from the whole raw field by commas, not from the remainder
                    // used for the run decision. A found definition with five or more
                    // comma-separated parts gives all but its last four parts, rejoined, as the
                    // message and its last part as the state. A shorter definition is used whole
                    // as the message, with an empty state. Example: "Text, a, b, c, S" gives
                    // message "Text" and state "S".
                    foreach (string code in raw.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0)) {
                        bool found = AppSettings.ErrorMessages.TryGetValue(code, out string? value);
                        string[] parts = (value ?? "").Split(',');
                        entry.codes.Add(new RunStatusCode {
                            code = code,
                            definition_found = found,
                            message = !found ? "Error definition not found." : parts.Length >= 5 ? string.Join(",", parts.Take(parts.Length - 4)).Trim() : value!,
                            state = found && parts.Length >= 5 ? parts[parts.Length - 1].Trim() : ""
                        });
                    }
                }

                report.items.Add(entry);
            }

            report.shapes_ready = !report.items.Any(x => x.category == "shape" && x.blocks_run);
            report.pipes_ready = !report.items.Any(x => x.category == "pipe" && x.blocks_run);
            report.has_ready_items = report.items.Any(x => x.ready_to_run);
            report.can_run = report.shapes_ready && report.pipes_ready && report.has_ready_items;
            report.blocking_count = report.items.Count(x => x.blocks_run);
            report.ignored_status_count = report.items.Count(x => !x.evaluated_for_run);
            // Blocking items take precedence in reason; otherwise it reports ready or
            // no_ready_items, matching can_run's other two conditions.
            report.reason = report.blocking_count > 0 ? "blocked_by_item_status" : report.has_ready_items ? "ready" : "no_ready_items";
            return report;
        }
    }
}
