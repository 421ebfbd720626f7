using System;

namespace GarneLia;

/// <summary>Configuration of one recording.</summary>
public sealed class RecordingOptions
{
    /// <summary>
    /// Root directory under which the recording folder is created;
    /// defaults to <see cref="SessionRecorder.DefaultRootDirectory"/>.
    /// </summary>
    public string? RootDirectory { get; set; }

    /// <summary>RENNOTIX version string for the manifest client block.</summary>
    public string ClientVersion { get; set; } = string.Empty;

    /// <summary>User name; defaults to Environment.UserName.</summary>
    public string? UserName { get; set; }

    /// <summary>Machine name; defaults to Environment.MachineName.</summary>
    public string? MachineName { get; set; }

    /// <summary>Window width recorded in the manifest client block.</summary>
    public double WindowWidth { get; set; }

    /// <summary>Window height recorded in the manifest client block.</summary>
    public double WindowHeight { get; set; }

    /// <summary>Maximum mouse-move samples per second; 0 disables mouse tracking.</summary>
    public int MouseMoveHz { get; set; } = 30;

    /// <summary>Audio sample rate.</summary>
    public int AudioSampleRate { get; set; } = 16000;

    /// <summary>Audio channel count (1 = mono).</summary>
    public int AudioChannels { get; set; } = 1;

    /// <summary>Whether referenced PDFs are copied into assets/.</summary>
    public bool CopyAssetContents { get; set; } = true;

    /// <summary>Bodies up to this many bytes are stored inline; larger ones as assets.</summary>
    public int MaxInlineBodyBytes { get; set; } = 262144;

    /// <summary>Whether the sampled screenshot track is recorded.</summary>
    public bool CaptureFrames { get; set; } = true;

    /// <summary>Screenshot samples per second (default 2).</summary>
    public double FrameFps { get; set; } = 2.0;

    /// <summary>JPEG quality 1..100 for stored frames (default 85).</summary>
    public int FrameJpegQuality { get; set; } = 85;

    /// <summary>Optional diagnostics sink (file, not console); recording never throws.</summary>
    public Action<string>? Log { get; set; }
}
