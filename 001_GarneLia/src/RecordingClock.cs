using System;
using System.Diagnostics;

namespace GarneLia;

/// <summary>
/// Steady, monotonic timeline per recording: elapsed milliseconds, never
/// wall-clock jumps. Every track entry references this timeline.
/// </summary>
public sealed class RecordingClock
{
    /// <summary>
    /// A Stopwatch is monotonic, so ElapsedMs never jumps when the system clock is changed. Wall
    /// time is taken only once, in StartedAtUtc.
    /// </summary>
    private readonly Stopwatch _stopwatch = new Stopwatch();

    /// <summary>UTC anchor of the recording timeline.</summary>
    public DateTimeOffset StartedAtUtc { get; private set; }

    /// <summary>Whether the clock is currently running.</summary>
    public bool IsRunning => _stopwatch.IsRunning;

    /// <summary>Starts the recording timeline.</summary>
    public void Start()
    {
        StartedAtUtc = DateTimeOffset.UtcNow;
        // Restart rather than Start, so a reused clock begins again at zero instead of adding to
        // the previous run.
        _stopwatch.Restart();
    }

    /// <summary>Stops the recording timeline; <see cref="ElapsedMs"/> stays readable.</summary>
    public void Stop() => _stopwatch.Stop();

    /// <summary>Milliseconds since <see cref="Start"/>.</summary>
    public long ElapsedMs => _stopwatch.ElapsedMilliseconds;
}
