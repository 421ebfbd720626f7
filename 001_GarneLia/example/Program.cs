/*
 * Drives one whole recording from the command line. It checks the input paths, starts a loopback
 * HTTP server with a fixed JSON answer, and starts a recording through RecordingHub, optionally
 * with a WAV file played in as voice. It then feeds the recorder an app action, the PDF, mouse
 * moves, button and key events, one screenshot frame and one HTTP call through
 * RecordingHttpHandler. Finally it waits for the voice to end, stops the hub and prints the
 * manifest's counts. The server must be listening before the call, and the voice must finish
 * before Stop so the whole file is recorded.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using GarneLia;
using GarneLia.Audio;
using GarneLia.Net;
using GarneLia.Tracks;

// Usage: dotnet run --project 001_GarneLia/example -- OUTDIR some.pdf some.jpg [voice.wav]
if (args.Length < 3)
{
    Console.Error.WriteLine("Aufruf: OUTDIR some.pdf some.jpg [voice.wav]");
    // Exit code 2 marks wrong usage, while 1 marks a missing input file.
    return 2;
}
// The fourth argument is optional, so wavPath stays null without it, and the existence check below
// skips that null.
var (outDir, pdfPath, jpgPath, wavPath) = (args[0], args[1], args[2], args.Length > 3 ? args[3] : null);
foreach (var input in new[] { pdfPath, jpgPath, wavPath })
{
    if (input != null && !File.Exists(input))
    {
        Console.Error.WriteLine($"Datei nicht gefunden: {input}");
        return 1;
    }
}

// A loopback server that answers every request with a small JSON document.
var port = FreePort();
using var listener = new HttpListener();
// Binds to the port just probed by FreePort, which must still be free at this point.
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
// Fire-and-forget request loop that gives every request the same body, whatever its method or
// path, so the POST to /api/medical/analyze below gets a 200 with this JSON.
_ = Task.Run(async () =>
{
    while (listener.IsListening)
    {
        var context = await listener.GetContextAsync();
        var answer = Encoding.UTF8.GetBytes("{\"status\":\"ok\",\"diagnoses\":[\"C61\"]}");
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(answer);
        context.Response.Close();
    }
});

// Without a WAV path, null is passed to Start as the voice source.
var voice = wavPath != null ? new WavFileVoiceSource(wavPath) : null;
var recorder = RecordingHub.Instance.Start(new RecordingOptions
{
    RootDirectory = outDir,
    ClientVersion = "example",
    WindowWidth = 1280,
    WindowHeight = 800,
    Log = Console.Error.WriteLine,
}, voice);

recorder.RecordAppAction("pdf-selected", Path.GetFileName(pdfPath));
recorder.RecordPdf(pdfPath);
// Five moves 50 ms apart; the UI track drops a move that comes sooner after the last kept one than
// its mouse-move interval allows, so fewer than five may be stored.
for (var i = 0; i < 5; i++)
{
    recorder.RecordMouseMove(100 + i * 40, 200 + i * 10, "MainWindow/DropZone", "Border");
    await Task.Delay(50);
}
recorder.RecordUi("mouse-down", "MainWindow/AnalyzeButton", "Button", "Analysieren", 300, 250, "left");
recorder.RecordUi("mouse-up", "MainWindow/AnalyzeButton", "Button", "Analysieren", 300, 250, "left");
// forceMask asks for the key to be withheld from the UI entry and the entry to be marked masked.
recorder.RecordUi("key-down", "MainWindow/PatientSearchBox", "TextBox", key: "M", forceMask: true);

var image = File.ReadAllBytes(jpgPath);
var (width, height) = JpegSize(image);
// The hash is taken over the encoded JPEG bytes, so the same file always gives the same hash.
var hash = FrameTrack.HashPixels(image);
// The frame is skipped when this window's last stored frame has the same hash.
if (recorder.ShouldStoreFrame("MainWindow", hash))
    recorder.RecordFrame("MainWindow", "Beispiel", image, hash, width, height, maskedRegions: 0);

// The recording is running, so the handler records this call; the inner HttpClientHandler does the
// actual send.
using (var http = new HttpClient(new RecordingHttpHandler { InnerHandler = new HttpClientHandler() }))
{
    var response = await http.PostAsync($"http://127.0.0.1:{port}/api/medical/analyze",
        new StringContent("{\"patient\":\"Beispiel\"}", Encoding.UTF8, "application/json"));
    Console.WriteLine($"API-Aufruf: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
}

// Start replaced Finished with the playback task, so this blocks until every buffer has been
// delivered or the source was stopped.
voice?.Finished.Wait();
// The hub's Stop returns null only when no recording is running; one was started above, hence the
// null-forgiving operator.
var result = RecordingHub.Instance.Stop()!;
listener.Stop();

var tracks = result.Manifest.Tracks;
Console.WriteLine($"Aufnahme: {result.Directory}");
Console.WriteLine($"Betrachter: {result.ViewerPath}");
Console.WriteLine($"UI: {tracks.Ui.EntryCount}, API: {tracks.Api.EntryCount}, Dateien: {tracks.Assets.EntryCount}, " +
    $"Bilder: {tracks.Frames.EntryCount}, Sprache: {(tracks.Voice.File == null ? "keine" : tracks.Voice.DurationMs + " ms")}, " +
    $"maskiert: {result.Manifest.Privacy.MaskedEntries}");
return 0;

static int FreePort()
{
    // Port 0 lets the OS pick a free loopback port; the probe is stopped again so HttpListener can
    // bind that number.
    var probe = new TcpListener(IPAddress.Loopback, 0);
    probe.Start();
    var port = ((IPEndPoint)probe.LocalEndpoint).Port;
    probe.Stop();
    return port;
}

// Width and height from the JPEG's start-of-frame marker.
static (int Width, int Height) JpegSize(byte[] jpeg)
{
    // Starts after the two-byte start-of-image marker; i + 9 < length keeps every read, up to
    // jpeg[i + 8], inside the array.
    for (var i = 2; i + 9 < jpeg.Length;)
    {
        // Bytes that are not 0xFF are stepped over one at a time until the next marker.
        if (jpeg[i] != 0xFF) { i++; continue; }
        var marker = jpeg[i + 1];
        // The big-endian segment length counts its own two bytes but not the marker, so the next
        // marker lies at i + 2 + length.
        var length = (jpeg[i + 2] << 8) | jpeg[i + 3];
        // C0 to CF are the start-of-frame markers except C4, C8 and CC; in a frame header height
        // sits at i + 5..6 and width at i + 7..8, after the length and precision bytes.
        if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
            return ((jpeg[i + 7] << 8) | jpeg[i + 8], (jpeg[i + 5] << 8) | jpeg[i + 6]);
        i += 2 + length;
    }
    // (0, 0) when no start-of-frame marker is found before the end.
    return (0, 0);
}

/// <summary>
/// Plays a PCM16 WAV file into the recording at its own pace, in 100 ms buffers, as a microphone
/// would deliver it.
/// </summary>
sealed class WavFileVoiceSource : IVoiceCaptureSource
{
    private readonly byte[]? _data;
    private CancellationTokenSource? _stop;

    public WavFileVoiceSource(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // Walk the RIFF chunks for "fmt " and "data".
        for (var i = 12; i + 8 <= bytes.Length;)
        {
            // Chunks start at 12, past the RIFF id, the RIFF size and the WAVE form type; each has
            // a four-character id and a little-endian size.
            var id = Encoding.ASCII.GetString(bytes, i, 4);
            var size = BitConverter.ToInt32(bytes, i + 4);
            if (id == "fmt ")
            {
                // The fmt body begins at i + 8, with channels at i + 10, sample rate at i + 12 and
                // bits per sample at i + 22.
                Channels = BitConverter.ToInt16(bytes, i + 10);
                SampleRate = BitConverter.ToInt32(bytes, i + 12);
                if (BitConverter.ToInt16(bytes, i + 22) != 16) throw new InvalidDataException("Nur PCM16-WAV wird unterstützt.");
            }
            else if (id == "data")
            {
                // The size is clamped to the bytes actually present, so a truncated data chunk
                // still loads.
                _data = bytes.AsSpan(i + 8, Math.Min(size, bytes.Length - i - 8)).ToArray();
            }
            // Chunks with an odd size are followed by one pad byte.
            i += 8 + size + (size & 1);
        }
        if (_data == null) throw new InvalidDataException("WAV-Datei ohne Daten.");
    }

    public int SampleRate { get; }
    public int Channels { get; }
    public Task Finished { get; private set; } = Task.CompletedTask;
    public event EventHandler<VoiceBuffer>? BufferCaptured;
    public event EventHandler<string>? Failed { add { } remove { } }

    public void Start()
    {
        _stop = new CancellationTokenSource();
        var token = _stop.Token;
        // Bytes per 100 ms of 16-bit audio; for example, 16000 Hz mono gives 16000 × 1 × 2 / 10 =
        // 3200.
        var chunk = SampleRate * Channels * 2 / 10;
        Finished = Task.Run(async () =>
        {
            var data = _data!;
            // The last buffer may be shorter, and Stop takes effect between buffers.
            for (var offset = 0; offset < data.Length && !token.IsCancellationRequested; offset += chunk)
            {
                BufferCaptured?.Invoke(this, new VoiceBuffer(data, offset, Math.Min(chunk, data.Length - offset)));
                await Task.Delay(100);
            }
        });
    }

    public void Stop() => _stop?.Cancel();

    public void Dispose() => _stop?.Dispose();
}
