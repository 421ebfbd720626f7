/*
 * Tests the recording pipeline against a fresh temporary root per test. One test runs an
 * end-to-end session through RecordingHub with a manual voice source and stub HTTP handlers, then
 * checks the manifest, files and viewer. Other tests exercise the UI, frame and WAV tracks
 * directly, HTTP body capture and failure recording, and voice placement. The last test covers the
 * hub's start and stop rules. Tests that use the hub clean up in Dispose by stopping any running
 * recording.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using GarneLia.Audio;
using GarneLia.Net;
using GarneLia.Tracks;
using Xunit;

namespace GarneLia.Tests;

/// <summary>RecordingHub is process-wide, so every test that uses it runs in this one collection.</summary>
[Collection("RecordingHub")]
public sealed class RecordingTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder as the recording root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("garnelia-").FullName;

    public void Dispose()
    {
        // Stops a recording a failed test may have left running, so the next test in the
        // collection can start one, then removes every file written.
        RecordingHub.Instance.Stop();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// The default inline limit is 262144 bytes (256 KiB); the HTTP test lowers it to 8 to force
    /// assets.
    /// </summary>
    private RecordingOptions Options(int maxInline = 262144) => new()
    {
        RootDirectory = _root, ClientVersion = "1.0", WindowWidth = 800, WindowHeight = 600, MaxInlineBodyBytes = maxInline,
    };

    /// <summary>A voice source that delivers buffers only when the test says so.</summary>
    private sealed class ManualVoice : IVoiceCaptureSource
    {
        public int SampleRate => 8000;
        public int Channels => 1;
        public bool Disposed { get; private set; }
        public event EventHandler<VoiceBuffer>? BufferCaptured;
        public event EventHandler<string>? Failed { add { } remove { } }
        /// <summary>
        /// The array is four bytes longer and the block starts at offset 2, so the recorder has to
        /// honour Offset and Count rather than write the whole array.
        /// </summary>
        public void Deliver(int bytes) => BufferCaptured?.Invoke(this, new VoiceBuffer(new byte[bytes + 4], 2, bytes));
        public void Start() { }
        public void Stop() { }
        public void Dispose() => Disposed = true;
    }

    /// <summary>
    /// Returns a fixed answer without any network, so the recording handler can be tested offline.
    /// </summary>
    private sealed class AnswerHandler(HttpStatusCode status, byte[] body, string contentType) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var content = new ByteArrayContent(body);
            content.Headers.ContentType = new(contentType);
            return Task.FromResult(new HttpResponseMessage(status) { Content = content });
        }
    }

    /// <summary>
    /// Blank lines are dropped so only JSON lines are counted.
    /// </summary>
    private static string[] Lines(string path) => File.ReadAllLines(path).Where(l => l.Length > 0).ToArray();

    [Fact]
    public async Task RecordsASessionEndToEnd()
    {
        var pdf = Path.Combine(_root, "befund.pdf");
        File.WriteAllBytes(pdf, Encoding.ASCII.GetBytes("%PDF-1.4 test"));
        var voice = new ManualVoice();
        var recorder = RecordingHub.Instance.Start(Options(), voice);

        recorder.RecordUi("mouse-down", "MainWindow/Analyze", "Button", "Analysieren", 10, 20, "left");
        recorder.RecordMouseMove(1, 2);
        recorder.RecordPdf(pdf);
        recorder.RecordFrame("MainWindow", "Titel", new byte[] { 1, 2, 3 }, "h1", 4, 3, 1);
        voice.Deliver(1600);
        using (var http = new HttpClient(new RecordingHttpHandler { InnerHandler = new AnswerHandler(HttpStatusCode.OK, "{}"u8.ToArray(), "application/json") }))
            await http.GetAsync("http://localhost/api/x");

        var result = RecordingHub.Instance.Stop()!;

        var manifest = JsonSerializer.Deserialize<RecordingManifest>(File.ReadAllText(result.ManifestPath))!;
        Assert.Equal(3, manifest.Tracks.Ui.EntryCount); // window-bounds, mouse-down, mouse-move
        Assert.Equal(1, manifest.Tracks.Api.EntryCount);
        Assert.Equal(1, manifest.Tracks.Assets.EntryCount);
        Assert.Equal(1, manifest.Tracks.Frames.EntryCount);
        Assert.Equal(1, manifest.Privacy.MaskedImageRegions);
        Assert.Equal("voice.wav", manifest.Tracks.Voice.File);
        // 1600 bytes at 8000 Hz mono 16 bit is 16000 bytes per second, giving 1600 × 1000 / 16000
        // = 100 ms.
        Assert.Equal(100, manifest.Tracks.Voice.DurationMs);
        Assert.True(voice.Disposed);
        Assert.Equal(3, Lines(Path.Combine(result.Directory, "ui.jsonl")).Length);
        // AssetStore numbers stored assets from 1 with four digits before the file name.
        Assert.True(File.Exists(Path.Combine(result.Directory, "assets", "0001-befund.pdf")));
        // Frames are named after the window with a five-digit running number and the track's
        // extension.
        Assert.True(File.Exists(Path.Combine(result.Directory, "frames", "MainWindow-00001.jpg")));

        var viewer = File.ReadAllText(result.ViewerPath);
        // The data placeholder in the viewer template has been replaced by the recording's JSON.
        Assert.DoesNotContain("__RECORDING_DATA__", viewer);
        Assert.Contains("\"recordingId\":\"" + manifest.RecordingId + "\"", viewer);
        Assert.Contains("MainWindow/Analyze", viewer);
        Assert.Contains("http://localhost/api/x", viewer);
    }

    [Fact]
    public void UiTrack_LimitsMouseMovesAndMasks()
    {
        var path = Path.Combine(_root, "ui.jsonl");
        using (var track = new UiEventTrack(path, mouseMoveHz: 10))
        {
            // At 10 Hz the interval is 100 ms: at t = 99, (99 − 0) × 10 = 990 < 1000 is dropped;
            // at t = 100, 1000 is kept, because the dropped sample did not move the last kept
            // time.
            Assert.True(track.WriteMouseMove(0, 1, 1, null, null));
            Assert.False(track.WriteMouseMove(99, 2, 2, null, null));
            Assert.True(track.WriteMouseMove(100, 3, 3, null, null));
            // forceMask is true, so "M", "Meier" and "Name" must not reach the file.
            track.Write(120, "key-down", "Search", "TextBox", "Name", null, null, null, "M", "Meier", true, null, null);
            Assert.Equal(3, track.EntryCount);
            Assert.Equal(1, track.MaskedCount);
        }
        // Index 2 is the key event, after the two kept mouse moves.
        var masked = JsonDocument.Parse(Lines(path)[2]).RootElement;
        Assert.True(masked.GetProperty("masked").GetBoolean());
        // Masked fields are null, and JsonlWriter omits null properties, so the keys are absent
        // rather than empty.
        Assert.False(masked.TryGetProperty("key", out _));
        Assert.False(masked.TryGetProperty("value", out _));
        Assert.False(masked.TryGetProperty("targetText", out _));

        using var off = new UiEventTrack(Path.Combine(_root, "off.jsonl"), mouseMoveHz: 0);
        Assert.False(off.WriteMouseMove(0, 1, 1, null, null));
    }

    [Fact]
    public void FrameTrack_SkipsUnchangedFramesPerWindow()
    {
        using var track = new FrameTrack(_root, Path.Combine(_root, "frames.jsonl"), "jpg");
        Assert.True(track.ShouldStore("A", "h1", 0));
        track.Write(0, "A", null, new byte[10], "h1", 1, 1, 0, null);
        // ShouldStore only compares; Write is what records the last hash, so only this call counts
        // as skipped.
        Assert.False(track.ShouldStore("A", "h1", 500));
        // The hash is tracked per window, so B with the same hash is still stored.
        Assert.True(track.ShouldStore("B", "h1", 500));
        Assert.True(track.ShouldStore("A", "h2", 1000));
        Assert.Equal(1, track.SkippedUnchanged);
        Assert.Equal(10, track.BytesTotal);
        // Equal bytes hash equally, and the order of the bytes changes the hash.
        Assert.Equal(FrameTrack.HashPixels(new byte[] { 1, 2 }), FrameTrack.HashPixels(new byte[] { 1, 2 }));
        Assert.NotEqual(FrameTrack.HashPixels(new byte[] { 1, 2 }), FrameTrack.HashPixels(new byte[] { 2, 1 }));
    }

    [Fact]
    public async Task Voice_IsPlacedAtTheEndOfTheRecording()
    {
        var voice = new ManualVoice();
        RecordingHub.Instance.Start(Options(), voice);
        // The delay makes the first buffer arrive well after the start, so its time can be checked
        // against the timeline.
        await Task.Delay(300);
        // 800 bytes at 16000 bytes per second gives 800 × 1000 / 16000 = 50 ms.
        voice.Deliver(800); // 50 ms at 8 kHz mono 16 bit
        var manifest = RecordingHub.Instance.Stop()!.Manifest;

        var track = manifest.Tracks.Voice;
        Assert.Equal(50, track.DurationMs);
        // The voice is aligned so that it ends with the recording, starting 50 ms before the
        // manifest's duration.
        Assert.Equal(manifest.DurationMs - 50, track.StartOffsetMs);
        // The lower bound of 250 leaves slack under the 300 ms delay for timer jitter.
        Assert.InRange(track.FirstBufferAtMs, 250, manifest.DurationMs);

        // A source that never delivered gives no voice file.
        RecordingHub.Instance.Start(Options(), new ManualVoice());
        Assert.Null(RecordingHub.Instance.Stop()!.Manifest.Tracks.Voice.File);
    }

    [Fact]
    public void WaveTrack_WritesFinalSizes()
    {
        var path = Path.Combine(_root, "v.wav");
        // Byte rate is 16000 × 2 × 16 / 8 = 64000, and block align is 4.
        var track = new WaveVoiceTrack(path, 16000, 2, 16);
        track.Write(new byte[1000], 0, 640);
        track.Dispose();

        var bytes = File.ReadAllBytes(path);
        // 44 header bytes plus the 640 data bytes; the other 360 bytes of the array are not
        // written.
        Assert.Equal(44 + 640, bytes.Length);
        Assert.Equal("RIFF", Encoding.ASCII.GetString(bytes, 0, 4));
        // The RIFF size counts everything after its own field: 44 − 8 + 640.
        Assert.Equal(36 + 640, BitConverter.ToInt32(bytes, 4));
        Assert.Equal(64000, BitConverter.ToInt32(bytes, 28)); // byte rate
        // The data chunk size sits at offset 40, after the "data" id at 36.
        Assert.Equal(640, BitConverter.ToInt32(bytes, 40));
        // 640 × 1000 / 64000 = 10 ms.
        Assert.Equal(10, track.DurationMs);
    }

    [Fact]
    public async Task HttpHandler_KeepsSmallBodiesInlineAndLargeOnesAsAssets()
    {
        // With a limit of 8, the 5-byte "small" request stays inline as text, while the 20-byte
        // PDF response goes to an asset.
        var recorder = RecordingHub.Instance.Start(Options(maxInline: 8));
        var big = new byte[20];
        using (var http = new HttpClient(new RecordingHttpHandler { InnerHandler = new AnswerHandler(HttpStatusCode.OK, big, "application/pdf") }))
        {
            var response = await http.PostAsync("http://localhost/a", new StringContent("small", Encoding.UTF8, "text/plain"));
            // The handler buffered the response, so the caller still reads all 20 bytes.
            Assert.Equal(20, (await response.Content.ReadAsByteArrayAsync()).Length);
        }
        using (var failing = new HttpClient(new RecordingHttpHandler { InnerHandler = new ThrowingHandler() }))
            await Assert.ThrowsAsync<HttpRequestException>(() => failing.GetAsync("http://localhost/b"));
        var directory = RecordingHub.Instance.Stop()!.Directory;

        var lines = Lines(Path.Combine(directory, "api.jsonl")).Select(l => JsonDocument.Parse(l).RootElement).ToArray();
        Assert.Equal("small", lines[0].GetProperty("requestBody").GetString());
        // An asset-backed body leaves ResponseBody null, and null properties are not written.
        Assert.False(lines[0].TryGetProperty("responseBody", out _));
        var asset = lines[0].GetProperty("responseBodyAsset").GetString()!;
        Assert.Equal(20, new FileInfo(Path.Combine(directory, asset)).Length);
        // The error holds the exception type name followed by its message.
        Assert.Contains("nicht erreichbar", lines[1].GetProperty("error").GetString());
        // No answer arrived, so status stays null and is left out of the line.
        Assert.False(lines[1].TryGetProperty("status", out _));
    }

    private sealed class ThrowingHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            throw new HttpRequestException("nicht erreichbar");
    }

    [Fact]
    public void Hub_RefusesASecondStartAndStopsTwiceQuietly()
    {
        var recorder = RecordingHub.Instance.Start(Options());
        // Only one recording may run at a time, so a second start while the first runs throws.
        Assert.Throws<InvalidOperationException>(() => RecordingHub.Instance.Start(Options()));

        var first = recorder.Stop();
        var again = recorder.Stop();
        // A second Stop returns the same result instead of finishing the recording again.
        Assert.Equal(first.Manifest.RecordingId, again.Manifest.RecordingId);
        Assert.Equal(first.Manifest.DurationMs, again.Manifest.DurationMs);
        Assert.False(recorder.IsRecording);
        // A stopped recorder ignores further events without throwing.
        recorder.RecordUi("ignored");

        // A stopped recorder left in the slot does not block a new start.
        RecordingHub.Instance.Start(Options());
        Assert.NotNull(RecordingHub.Instance.Stop());
        // With no running recording, the hub's Stop returns null.
        Assert.Null(RecordingHub.Instance.Stop());
    }
}
