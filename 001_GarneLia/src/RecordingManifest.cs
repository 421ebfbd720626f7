using System.Text.Json.Serialization;

namespace GarneLia;

/// <summary>
/// Root document of a recording (manifest.json). Serialised with camelCase
/// names; readers must ignore unknown members so the format can grow later.
/// </summary>
public sealed class RecordingManifest
{
    /// <summary>Format version, currently 1.</summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = 1;

    /// <summary>Recording directory name, e.g. rec-20260714-101500-a1b2.</summary>
    [JsonPropertyName("recordingId")]
    public string RecordingId { get; set; } = string.Empty;

    /// <summary>UTC start, ISO-8601/round-trip.</summary>
    [JsonPropertyName("startedAtUtc")]
    public string StartedAtUtc { get; set; } = string.Empty;

    /// <summary>UTC stop, ISO-8601/round-trip.</summary>
    [JsonPropertyName("stoppedAtUtc")]
    public string StoppedAtUtc { get; set; } = string.Empty;

    /// <summary>Total duration in milliseconds.</summary>
    [JsonPropertyName("durationMs")]
    public long DurationMs { get; set; }

    /// <summary>Client build information.</summary>
    [JsonPropertyName("client")]
    public ClientInfo Client { get; set; } = new ClientInfo();

    /// <summary>Recorded user and machine.</summary>
    [JsonPropertyName("user")]
    public UserInfo User { get; set; } = new UserInfo();

    /// <summary>Track manifest.</summary>
    [JsonPropertyName("tracks")]
    public TrackSet Tracks { get; set; } = new TrackSet();

    /// <summary>Privacy statement for the reader.</summary>
    [JsonPropertyName("privacy")]
    public PrivacyInfo Privacy { get; set; } = new PrivacyInfo();
}

/// <summary>Client build information.</summary>
public sealed class ClientInfo
{
    /// <summary>Defaults to "RENNOTIX".</summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "RENNOTIX";

    /// <summary>Assembly version string.</summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    /// <summary>Operating system of the recording machine.</summary>
    [JsonPropertyName("os")]
    public string Os { get; set; } = string.Empty;

    /// <summary>Window width of the main window at recording time.</summary>
    [JsonPropertyName("windowWidth")]
    public double WindowWidth { get; set; }

    /// <summary>Window height of the main window at recording time.</summary>
    [JsonPropertyName("windowHeight")]
    public double WindowHeight { get; set; }
}

/// <summary>Recorded user and machine.</summary>
public sealed class UserInfo
{
    /// <summary>Windows user name.</summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>Machine name.</summary>
    [JsonPropertyName("machine")]
    public string Machine { get; set; } = string.Empty;
}

/// <summary>File locations of all tracks inside the recording directory.</summary>
public sealed class TrackSet
{
    /// <summary>UI event track.</summary>
    [JsonPropertyName("ui")]
    public JsonlTrack Ui { get; set; } = new JsonlTrack { File = "ui.jsonl" };

    /// <summary>API call track.</summary>
    [JsonPropertyName("api")]
    public JsonlTrack Api { get; set; } = new JsonlTrack { File = "api.jsonl" };

    /// <summary>Asset index track.</summary>
    [JsonPropertyName("assets")]
    public JsonlTrack Assets { get; set; } = new JsonlTrack { File = "assets.jsonl" };

    /// <summary>Voice track description.</summary>
    [JsonPropertyName("voice")]
    public VoiceTrack Voice { get; set; } = new VoiceTrack();

    /// <summary>Frame (screenshot) track description.</summary>
    [JsonPropertyName("frames")]
    public FrameTrackInfo Frames { get; set; } = new FrameTrackInfo();
}

/// <summary>Sampled screenshot track description.</summary>
public sealed class FrameTrackInfo
{
    /// <summary>JSONL index file name.</summary>
    [JsonPropertyName("file")]
    public string File { get; set; } = "frames.jsonl";

    /// <summary>Frames subdirectory, relative to the recording directory.</summary>
    [JsonPropertyName("dir")]
    public string Dir { get; set; } = "frames";

    /// <summary>Picture format; JPEG (quality from options).</summary>
    [JsonPropertyName("format")]
    public string Format { get; set; } = "jpeg";

    /// <summary>Target sample rate in frames per second.</summary>
    [JsonPropertyName("targetFps")]
    public double TargetFps { get; set; }

    /// <summary>Number of captured frames.</summary>
    [JsonPropertyName("entryCount")]
    public int EntryCount { get; set; }

    /// <summary>Samples skipped because the pixels were unchanged.</summary>
    [JsonPropertyName("skippedUnchanged")]
    public int SkippedUnchanged { get; set; }

    /// <summary>Total bytes of all stored pictures.</summary>
    [JsonPropertyName("bytesTotal")]
    public long BytesTotal { get; set; }

    /// <summary>Image regions blacked out because of PII.</summary>
    [JsonPropertyName("maskedRegionsTotal")]
    public int MaskedRegionsTotal { get; set; }
}

/// <summary>JSONL track description.</summary>
public sealed class JsonlTrack
{
    /// <summary>File name relative to the recording directory.</summary>
    [JsonPropertyName("file")]
    public string File { get; set; } = string.Empty;

    /// <summary>Always "jsonl".</summary>
    [JsonPropertyName("format")]
    public string Format { get; set; } = "jsonl";

    /// <summary>Number of entries in the file.</summary>
    [JsonPropertyName("entryCount")]
    public int EntryCount { get; set; }
}

/// <summary>Voice track description (empty when no audio was captured).</summary>
public sealed class VoiceTrack
{
    /// <summary>WAV file name, or null when no audio was captured.</summary>
    [JsonPropertyName("file")]
    public string? File { get; set; }

    /// <summary>Always "wav-pcm16" for a v1 recording.</summary>
    [JsonPropertyName("format")]
    public string Format { get; set; } = "wav-pcm16";

    /// <summary>Voice sample rate in Hz.</summary>
    [JsonPropertyName("sampleRate")]
    public int SampleRate { get; set; }

    /// <summary>Voice channel count.</summary>
    [JsonPropertyName("channels")]
    public int Channels { get; set; }

    /// <summary>Length of the captured voice in milliseconds.</summary>
    [JsonPropertyName("durationMs")]
    public long DurationMs { get; set; }

    /// <summary>
    /// Offset where the voice slice starts within the recording timeline,
    /// aligned so the audio ends together with the recording.
    /// </summary>
    [JsonPropertyName("startOffsetMs")]
    public long StartOffsetMs { get; set; }

    /// <summary>
    /// Timeline position (ms since recording start) of the first captured
    /// audio buffer — i.e. when the microphone actually started delivering.
    /// Optional for readers: zero or unknown => treat as 0 (start of WAV).
    /// </summary>
    [JsonPropertyName("firstBufferAtMs")]
    public long FirstBufferAtMs { get; set; }
}

/// <summary>Privacy statement for readers of a v1 recording.</summary>
public sealed class PrivacyInfo
{
    /// <summary>Always true in v1; nothing leaves the machine.</summary>
    [JsonPropertyName("localOnly")]
    public bool LocalOnly { get; set; } = true;

    /// <summary>Free-text legal note.</summary>
    [JsonPropertyName("note")]
    public string Note { get; set; } =
        "Enthält Gesundheitsdaten (DSGVO Art. 9). Verbleibt lokal. Siehe RECORDING-PRIVACY.md.";

    /// <summary>Number of log/payload/asset entries with masked PII.</summary>
    [JsonPropertyName("maskedEntries")]
    public int MaskedEntries { get; set; }

    /// <summary>Number of blacked-out image regions across all frames.</summary>
    [JsonPropertyName("maskedImageRegions")]
    public int MaskedImageRegions { get; set; }
}
