/*
 * Reply records pairing a JSON result with image, stop and click values, or metadata with a screen
 * frame.
 */
using OBLELIX;
using System.Security.Cryptography;
using System.Text.Json;

namespace OBLELIX;

internal sealed record PesPipeToolReply(JsonElement Result, bool NeedsImage, bool StopRun, int SentClicks = 0);
internal sealed record PesMcpVisualReply(object Metadata, PesDesktopBridge.ScreenFrame Frame);
