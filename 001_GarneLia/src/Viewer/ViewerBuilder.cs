/*
 * Builds viewer.html by loading an HTML template embedded in the assembly, checking that it
 * contains the placeholder, and swapping that placeholder for one JSON object. The object holds
 * the manifest plus the ui, api, assets and frames JSONL files, each turned into an array. The
 * result is written as UTF-8 without a byte order mark.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace GarneLia.Viewer;

/// <summary>
/// Produces the self-contained viewer.html: the embedded template with the
/// manifest and all track JSONL content inlined as JSON. No external
/// JavaScript libraries, nothing is fetched from the network.
/// </summary>
public static class ViewerBuilder
{
    private const string Placeholder = "__RECORDING_DATA__";
    private const string TemplateResource = "GarneLia.Viewer.viewer.template.html";

    /// <summary>Writes the self-contained viewer for a finished recording.</summary>
    public static void Write(string recordingDirectory, RecordingManifest manifest, string outputPath)
    {
        var template = LoadTemplate();
        // A template without the placeholder throws rather than producing a viewer with no data;
        // SessionRecorder.Stop catches and logs this.
        if (!template.Contains(Placeholder, StringComparison.Ordinal))
            throw new InvalidOperationException("Die Betrachter-Vorlage enthält den Platzhalter __RECORDING_DATA__ nicht.");

        var payload = BuildPayload(recordingDirectory, manifest);
        // Every occurrence of the placeholder receives the same payload.
        var html = template.Replace(Placeholder, payload, StringComparison.Ordinal);
        File.WriteAllText(outputPath, html, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    private static string BuildPayload(string directory, RecordingManifest manifest)
    {
        var builder = new StringBuilder();
        // Keys come out in the order manifest, ui, api, assets, frames; file names are taken from
        // the manifest track entries.
        builder.Append("{\"manifest\":");
        builder.Append(JsonSerializer.Serialize(manifest));
        builder.Append(",\"ui\":");
        AppendJsonlAsArray(builder, Path.Combine(directory, manifest.Tracks.Ui.File));
        builder.Append(",\"api\":");
        AppendJsonlAsArray(builder, Path.Combine(directory, manifest.Tracks.Api.File));
        builder.Append(",\"assets\":");
        AppendJsonlAsArray(builder, Path.Combine(directory, manifest.Tracks.Assets.File));
        builder.Append(",\"frames\":");
        AppendJsonlAsArray(builder, Path.Combine(directory, manifest.Tracks.Frames.File));
        builder.Append('}');
        // Guard against a literal "</script>" inside any inlined JSON string.
        return builder.Replace("<", "\\u003c").ToString();
    }

    /// <summary>
    /// Lines are copied verbatim, so each non-blank line must already be a JSON value; lines
    /// {"a":1}, blank, {"b":2} give [{"a":1},{"b":2}].
    /// </summary>
    private static void AppendJsonlAsArray(StringBuilder builder, string path)
    {
        builder.Append('[');
        // A missing file, such as frames.jsonl when frame capture is off, yields [].
        if (File.Exists(path))
        {
            var first = true;
            foreach (var line in File.ReadLines(path))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                if (!first) builder.Append(',');
                builder.Append(line);
                first = false;
            }
        }
        builder.Append(']');
    }

    private static string LoadTemplate()
    {
        // A missing resource throws; the stream and the reader are disposed when the method
        // returns.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(TemplateResource)
            ?? throw new InvalidOperationException(
                $"Die eingebettete Betrachter-Vorlage '{TemplateResource}' wurde nicht gefunden.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
