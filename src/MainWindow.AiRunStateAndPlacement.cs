using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using OBLELIX.Models;

namespace OBLELIX
{
    /// <summary>
    /// Main-window members that the AI assistant, the MCP controller and the desktop bridge call:
    /// run and connection state, the saved AI durations, and shape placement for the AI.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>0 means no task time limit.</summary>
        private static readonly int[] AiTaskMinuteChoices = { 0, 30, 60, 120 };
        private static readonly int[] AiDesktopMinuteChoices = { 1, 2, 5, 10, 30 };

        private int _aiRunDepth;
        private bool _aiModeBeforeRun;

        /// <summary>
        /// The AI tool paths run only while _isAiMode is set. An agent run or MCP tool call sets it
        /// for its duration; when the outermost one ends, the value from before it comes back.
        /// </summary>
        internal void SetAiRunState(bool active)
        {
            if (active)
            {
                if (_aiRunDepth++ == 0) _aiModeBeforeRun = _isAiMode;
                _isAiMode = true;
            }
            else if (_aiRunDepth > 0 && --_aiRunDepth == 0) _isAiMode = _aiModeBeforeRun;
        }

        internal int GetAiTaskDurationMinutes() => ReadAiMinutes("task-minutes.txt", AiTaskMinuteChoices, 60);
        internal void SaveAiTaskDurationMinutes(int minutes) => WriteAiMinutes("task-minutes.txt", AiTaskMinuteChoices, minutes);
        internal int GetAiDesktopControlMinutes() => ReadAiMinutes("desktop-minutes.txt", AiDesktopMinuteChoices, 5);
        internal void SaveAiDesktopControlMinutes(int minutes) => WriteAiMinutes("desktop-minutes.txt", AiDesktopMinuteChoices, minutes);

        /// <summary>A missing file gives the default; an unreadable or unlisted value throws.</summary>
        private static int ReadAiMinutes(string file, int[] choices, int fallback)
        {
            var path = Path.Combine(AppSettings.Paths.AiConnectionDirectory, file);
            if (!File.Exists(path)) return fallback;
            int minutes = int.Parse(File.ReadAllText(path).Trim(), System.Globalization.CultureInfo.InvariantCulture);
            return choices.Contains(minutes) ? minutes : throw new InvalidDataException("Unsupported AI duration: " + minutes);
        }

        private static void WriteAiMinutes(string file, int[] choices, int minutes)
        {
            if (!choices.Contains(minutes)) throw new ArgumentOutOfRangeException(nameof(minutes));
            Directory.CreateDirectory(AppSettings.Paths.AiConnectionDirectory);
            File.WriteAllText(Path.Combine(AppSettings.Paths.AiConnectionDirectory, file),
                minutes.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        internal void SetMcpConnectionState(bool connected)
        {
            if (_isMcpConnected == connected) return;
            _isMcpConnected = connected;
            _isMcpPending = false;
            AppendAiActivity("Control", connected ? "ChatGPT connection is active." : "ChatGPT connection is off.");
        }

        internal void ShowMcpConnectionError(string message)
        {
            AppendAiActivity("Error", "ChatGPT connection failed: " + message);
            MessageBox.Show(this, message, "ChatGPT connection", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>Flashes the command lamp once for each request that reaches the MCP endpoint.</summary>
        internal void PulseMcpCommandReceived() =>
            AiCommandLamp?.BeginAnimation(OpacityProperty, new DoubleAnimation(0.2, 1.0, TimeSpan.FromMilliseconds(400)));

        /// <summary>Shows in the activity log that the AI holds PES input, with the cancel shortcut.</summary>
        internal void SetAiInputControlState(bool active)
        {
            if (_aiInputControlVisible == active) return;
            _aiInputControlVisible = active;
            AppendAiActivity("Control", active ? AiPesOnlyLabel + " · " + AiCancelHint : "PES input returned to the user.");
        }

        internal void SetAiDesktopControlState(bool active)
        {
            if (_aiDesktopControlActive == active) return;
            _aiDesktopControlActive = active;
            AppendAiActivity("Control", active ? AiDesktopLabel + " · " + AiCancelHint
                : _aiInputControlVisible ? AiPesOnlyLabel + " · " + AiCancelHint : "Mouse and keyboard returned to the user.");
        }

        /// <summary>The Flowsheet canvas that AI placements go to; a change ends the placement run.</summary>
        internal Canvas AiPlacementCanvas => FlowSheet;

        /// <summary>Starts the ordinary palette click placement for the AI's begin_shape action.</summary>
        internal void BeginAiShapeClickPlacement(string shapeType, string? symbolId)
        {
            if (!_isAiMode || !IsEnabled) throw new InvalidOperationException("No AI/PES operation is active.");
            BeginShapeClickPlacement(shapeType, symbolId);
        }

        /// <summary>
        /// Canvas size, visible placement area, workspace identity and the outer-grid bounds of every
        /// shape on the active sheet. Pipes are not listed as occupied.
        /// </summary>
        internal object GetAiPlacementState()
        {
            Dispatcher.VerifyAccess();
            FlowSheet.UpdateLayout();
            var workspace = JsonSerializer.SerializeToElement(GetAiWorkspaceInfo());
            return new
            {
                type = "placement_state",
                coordinate_space = "Flowsheet DIPs; x/y are the outer grid top-left (20 DIP margin around the symbol).",
                canvas = new { width = AiNumber(FlowSheet.Width), height = AiNumber(FlowSheet.Height) },
                visible = AiRectData(AiVisiblePlacementArea()),
                workspace = new
                {
                    state_id = workspace.GetProperty("stateId").GetString(),
                    sheet_id = _activeFlowSheetId,
                    zoom = AiNumber(currentZoom)
                },
                occupied = FlowSheet.Children.OfType<Grid>()
                    .Where(g => g.Tag is DrawingItem item && AllItems.Contains(item) && !IsAiPipeConnector(item))
                    .Select(g => (Grid: g, Item: (DrawingItem)g.Tag))
                    .Select(x => new { id = x.Item.Id, shape = PipeData(x.Item, 1), tag = PipeData(x.Item, 2), bounds = AiRectData(GetBounds(x.Grid)) })
                    .ToArray()
            };
        }

        /// <summary>
        /// One catalog entry. Width and height are the outer footprint, symbol plus the 20 DIP margin
        /// on each side, because placement coordinates address that outer grid. A bare category
        /// prefix is listed as an alias of the symbol it selects.
        /// </summary>
        internal object GetAiPlacementDefinition(string choice, string shapeType, string? symbolId)
        {
            if (!TryResolveShapeDefinition(shapeType, symbolId, out ShapeDefinition def, out _))
                throw new InvalidOperationException("Missing shape definition: " + choice);
            double width = def.Width + 40, height = def.Height + 40;
            if (symbolId == null && !string.Equals(choice, shapeType, StringComparison.Ordinal))
                return new { choice, alias_of = shapeType, width, height };
            return new
            {
                choice, width, height,
                display_name = def.DisplayName,
                appearance = def.Appearance,
                usage = def.Usage,
                connector_count = def.Connectors?.Count ?? 0
            };
        }

        /// <summary>
        /// Creates one shape through the palette creation path at the outer-grid top-left (x, y),
        /// verifies that exactly one new item with its grid exists, then applies the tag through
        /// the ordinary rename. A tag that cannot be applied leaves the created shape in place.
        /// </summary>
        internal object PlaceAiShapeDirect(string choice, string shapeType, string? symbolId, double x, double y, string? tag,
            CancellationToken token)
        {
            Dispatcher.VerifyAccess();
            token.ThrowIfCancellationRequested();
            object Rejected(string message) => new { status = "creation_rejected", choice, x, y, message };
            if (!_isAiMode || !IsEnabled) return Rejected("No AI/PES operation is active.");
            if (isPaletteClickMode || isConnecting || _isReconnecting || IsConnectorRouteEditMode())
                return Rejected("Finish the pending placement/connection/route edit first.");
            if (!TryResolveShapeDefinition(shapeType, symbolId, out ShapeDefinition def, out _))
                return Rejected("The shape definition could not be found.");
            var (topLeft, _, overlaps) = GeneratePreviewInfo(shapeType, new Point(x, y), userShapeId: symbolId);
            if (overlaps)
                return Rejected("The footprint overlaps an existing shape. Choose a free position from the occupied bounds.");
            var before = AllItems.ToHashSet();
            string failure = "";
            _aiPlacementTracking = true;
            try { CreatePaletteShapeCore(shapeType, symbolId, def, topLeft); }
            catch (Exception ex) { failure = ex.Message; }
            finally { _aiPlacementTracking = false; }
            var created = AllItems.Where(i => !before.Contains(i)).ToArray();
            if (failure.Length > 0)
                return new
                {
                    status = "creation_failed", choice, created_count = created.Length,
                    partial_changes_possible = created.Length > 0, message = failure
                };
            var grid = created.Length == 1
                ? FlowSheet.Children.OfType<Grid>().FirstOrDefault(g => ReferenceEquals(g.Tag, created[0])) : null;
            if (grid == null)
                return new
                {
                    status = "creation_not_verified", choice, created_count = created.Length,
                    partial_changes_possible = created.Length > 0,
                    message = "The creation could not be verified. Inspect the current state; do not place the shape again blindly."
                };
            var item = created[0];
            _aiPlacementCreatedId = item.Id;
            FlowSheet.UpdateLayout();
            string tagStatus = "not_requested", tagMessage = "";
            if (tag != null)
            {
                string current = PipeData(item, 2);
                if (string.Equals(current, tag, StringComparison.Ordinal)) tagStatus = "applied";
                else if (string.IsNullOrWhiteSpace(tag) || tag == "<empty>") { tagStatus = "rejected"; tagMessage = "Blank tags are not allowed."; }
                else if (DrawingItem.IsNameDuplicate(AllItems, tag, current)) { tagStatus = "rejected"; tagMessage = "The tag is already in use."; }
                else
                {
                    try { tagStatus = DrawingItem.NameUpdateShape(AllItems, current, tag) ? "applied" : "rejected"; }
                    catch (Exception ex) { tagStatus = "failed"; tagMessage = ex.Message; }
                }
            }
            return new
            {
                status = "created",
                choice,
                created_id = item.Id,
                created = new { id = item.Id, shape = PipeData(item, 1), tag = PipeData(item, 2), bounds = AiRectData(GetBounds(grid)) },
                requested = new { x, y },
                snapped = new { x = AiNumber(topLeft.X), y = AiNumber(topLeft.Y) },
                tag_status = tagStatus,
                tag_message = tagMessage
            };
        }
    }
}
