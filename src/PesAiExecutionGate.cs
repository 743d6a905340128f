/*
 * Serializes AI control of PES across processes by opening a lock file in the runtime directory
 * with no sharing. A second caller gets a clear error until the first disposes the returned
 * handle.
 */
using OBLELIX.Models;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;

namespace OBLELIX;

internal static class PesAiExecutionGate
{
    internal static IDisposable Acquire()
    {
        var directory = AppSettings.Paths.RuntimeDirectory;
        Directory.CreateDirectory(directory);
        try
        {
            return new FileStream(Path.Combine(directory, "ai-control.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException exception)
        {
            throw new InvalidOperationException("Another API task or MCP connection is using PES. Stop that task or connection first.", exception);
        }
    }
}
