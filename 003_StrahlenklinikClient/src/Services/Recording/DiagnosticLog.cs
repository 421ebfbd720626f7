/*
 * Keeps the most recent diagnostic lines in memory for the debug bundle, each stamped with UTC
 * time and a level. One lock guards both the queue and the last error, so calls from any thread
 * are serialized.
 */
using System.Text;

namespace StrahlenklinikClient.Services.Recording;

/// <summary>
/// Kleiner Ringspeicher fuer Diagnose-Text; das Debug-Paket legt ihn als eigene Log-Datei ab.
/// </summary>
public static class DiagnosticLog
{
    /// <summary>
    /// At most 500 lines are kept, and adding the 501st drops the oldest.
    /// </summary>
    private const int Capacity = 500;

    private static readonly object Gate = new();
    private static readonly Queue<string> Entries = new();
    private static string? _lastError;

    public static void Info(string message) => Add("INFO", message);
    public static void Warn(string message) => Add("WARN", message);
    public static void Error(string message, Exception? ex = null)
    {
        var detail = ex is null ? message : $"{message}: {ex.GetType().Name}: {ex.Message}";
        // Kept apart from the queue so the message can still be read through LastError after its
        // line has been evicted.
        lock (Gate) _lastError = detail;
        Add("ERROR", detail);
    }

    /// <summary>Das letzte Fehlerereignis, auch nach Verdraengung aus dem Puffer.</summary>
    public static string? LastError { get { lock (Gate) return _lastError; } }

    public static string Flush()
    {
        lock (Gate)
        {
            // Copies the lines under the lock and leaves the queue unchanged.
            var sb = new StringBuilder(Entries.Count * 64);
            foreach (var line in Entries) sb.AppendLine(line);
            return sb.ToString();
        }
    }

    private static void Add(string level, string message)
    {
        var line = $"{DateTime.UtcNow:O} [{level}] {message}";
        lock (Gate)
        {
            Entries.Enqueue(line);
            while (Entries.Count > Capacity) Entries.Dequeue();
        }
    }
}
