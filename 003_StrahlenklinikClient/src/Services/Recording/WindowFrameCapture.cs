using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GarneLia;
using GarneLia.Tracks;
using Microsoft.Web.WebView2.Wpf;

namespace StrahlenklinikClient.Services.Recording;

/// <summary>
/// Nimmt alle Programmfenster als Videorahmen auf. Je Zyklus wird für jedes sichtbare
/// Fenster eine Bitmap gerastert; unveränderte Fassungen werden anhand ihres Hashs verworfen.
/// <see cref="SensitiveRegions"/> liefert geschützte Felder, die noch vor dem Kodieren
/// geschwärzt werden, sowie den Bereich einer WebView2-Steuerung, deren Inhalt separat
/// aufgenommen und eingeblendet wird.
/// </summary>
public sealed class WindowFrameCapture : IDisposable
{
    private readonly RecordingHub _hub;
    private readonly DispatcherTimer _timer;
    private readonly Action<string>? _log;
    private bool _capturing;
    private bool _disposed;

    /// <summary>
    /// Rohpixelpuffer je Fenster für den Bildhash, damit kein neuer Puffer je Zyklus
    /// alloziert wird.
    /// </summary>
    private readonly Dictionary<string, byte[]> _pixelBuffers = new(StringComparer.Ordinal);

    /// <summary>
    /// Aufnahmen von Dokumentvorschauen: Chromium kann nicht direkt in eine WPF-Zeichenfläche
    /// gerastert werden, der Bereich wäre sonst leer. Der Cache holt
    /// WebView2-Bilder höchstens einmal je Sekunde.
    /// </summary>
    private readonly Dictionary<WebView2, WebViewPreviewCache> _webViewCaches = new();
    private DateTime _lastForcedUtc = DateTime.MinValue;

    public WindowFrameCapture(RecordingHub? hub = null, Action<string>? log = null)
    {
        _hub = hub ?? RecordingHub.Instance;
        _log = log;
        // Background priority lets ticks run only after pending input and rendering work.
        _timer = new DispatcherTimer(DispatcherPriority.Background);
        _timer.Tick += (_, _) => CaptureAll();
    }

    public int FramesStored { get; private set; }

    public void Start(double fps)
    {
        if (_disposed) return;
        // Examples: 10 fps gives 100 ms; 30 fps would give 33 ms and is raised to the 50 ms floor;
        // 0 or negative fps becomes 0.1, giving 10 s.
        _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(50.0, 1000.0 / Math.Max(0.1, fps)));
        _timer.Start();
    }

    public void Stop() => _timer.Stop();

    /// <summary>Sofortige Aufnahme außerhalb des Takts, höchstens alle 200 ms.</summary>
    public void CaptureNow()
    {
        // Forced captures within 200 ms of the previous one are dropped, not queued.
        if (DateTime.UtcNow - _lastForcedUtc < TimeSpan.FromMilliseconds(200)) return;
        _lastForcedUtc = DateTime.UtcNow;
        CaptureAll();
    }

    private void CaptureAll()
    {
        var session = _hub.Current;
        // _capturing prevents a second pass from starting while one is running, whether from the
        // timer or CaptureNow.
        if (session == null || !session.IsRecording || !session.CapturesFrames || _capturing) return;
        _capturing = true;
        try
        {
            foreach (var window in EnumerateCapturableWindows())
            {
                try { CaptureWindow(session, window); }
                catch (Exception ex)
                {
                    // Ein Fehler an einem Fenster darf die übrigen Rahmen nicht blockieren.
                    _log?.Invoke($"Aufnahme: Bild für '{window.GetType().Name}' fehlgeschlagen: {ex.Message}");
                }
            }
        }
        finally
        {
            _capturing = false;
        }
    }

    private static IEnumerable<Window> EnumerateCapturableWindows()
    {
        var app = Application.Current;
        if (app == null) yield break;
        foreach (Window window in app.Windows)
        {
            if (!window.IsLoaded || !window.IsVisible) continue;
            if (window.ActualWidth <= 0 || window.ActualHeight <= 0) continue;
            if (window.WindowState == WindowState.Minimized) continue;
            yield return window;
        }
    }

    private void CaptureWindow(SessionRecorder session, Window window)
    {
        // The window's type name is the frame id, so two open windows of the same class share one
        // id and pixel buffer. The WebView cache belongs to the WebView2 control itself.
        var id = window.GetType().Name;
        var scale = DpiScaleOf(window);
        // Example: an 800×600 window at scale 1.5 gives a 1200×900 pixel frame.
        var pixelWidth = (int)Math.Round(window.ActualWidth * scale);
        var pixelHeight = (int)Math.Round(window.ActualHeight * scale);
        if (pixelWidth <= 0 || pixelHeight <= 0) return;

        var regions = SensitiveRegions.Find(window);
        var webView = SensitiveRegions.FindWebView(window);

        string? webViewNote = null;
        BitmapSource? webViewContent = null;
        if (webView.HasValue)
        {
            var cache = WebViewCacheFor(webView.Value.Element);
            cache?.RefreshIfDue();
            webViewContent = cache?.Latest;
            if (webViewContent == null)
            {
                webViewNote = cache?.LastFailure ?? "WebView2-Bereich (Dokumentvorschau) nicht im Bild";
            }
        }

        var visual = RenderComposite(window, scale, pixelWidth, pixelHeight, regions, webView, webViewContent);

        // Pbgra32: vier Byte je Pixel.
        var stride = pixelWidth * 4;
        var size = stride * pixelHeight;
        // The buffer only grows. A smaller frame reuses the larger buffer, which is why the hash
        // below is limited to size.
        if (!_pixelBuffers.TryGetValue(id, out var pixels) || pixels.Length < size)
        {
            pixels = new byte[size];
            _pixelBuffers[id] = pixels;
        }
        // Int32Rect.Empty copies the whole bitmap.
        visual.CopyPixels(Int32Rect.Empty, pixels, stride, 0);

        // Der Hash deckt nur das aktuelle Bild ab. Bytes eines größeren Puffers aus früheren
        // Zyklen wären sonst fälschlich Bestandteil des Vergleichs.
        var hash = FrameTrack.HashPixels(new ReadOnlySpan<byte>(pixels, 0, size));

        // Die JPEG-Kodierung ist der teuerste Schritt – sie entfällt, wenn der Rahmen
        // verworfen wird. Der Hash braucht nur die rohen Pixel.
        if (!session.ShouldStoreFrame(id, hash)) return;

        var jpeg = EncodeJpeg(visual, session.FrameJpegQuality);
        // Only the number of masked regions is stored, not their positions.
        session.RecordFrame(id, window.Title, jpeg, hash, pixelWidth, pixelHeight, regions.Count, webViewNote);
        FramesStored++;
    }

    /// <summary>
    /// Zeichnet das Fenster, legt das WebView2-Inhaltsbild über seinen Bereich und
    /// deckt geschützte Felder schwarz ab.
    /// </summary>
    private static RenderTargetBitmap RenderComposite(
        Window window, double scale, int pixelWidth, int pixelHeight,
        List<Rect> regions, (FrameworkElement Element, Rect Rect)? webView, BitmapSource? webContent)
    {
        // Rendering at 96 × scale DPI maps the window's device-independent size onto the full
        // pixel size.
        var dpi = 96.0 * scale;
        var rendered = new RenderTargetBitmap(pixelWidth, pixelHeight, dpi, dpi, PixelFormats.Pbgra32);
        rendered.Render(window);
        // Nothing to overlay or mask, so the first render is returned directly.
        if (regions.Count == 0 && webContent == null)
        {
            rendered.Freeze();
            return rendered;
        }
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // Drawing uses the window's device-independent units, so region and WebView rectangles
            // must be in that space too.
            var area = new Rect(0, 0, window.ActualWidth, window.ActualHeight);
            context.DrawImage(rendered, area);
            // WebView2-Inhalt über den gemeldeten Bereich der Steuerung legen.
            if (webContent != null && webView != null)
            {
                // The preview is drawn before the black boxes, so protected regions over the
                // document are masked as well.
                context.DrawImage(webContent, webView.Value.Rect);
            }
            // Deckend schwarz – ein durchscheinendes Rechteck würde den Inhalt geschützter
            // Felder weiterhin preisgeben.
            foreach (var region in regions)
            {
                context.DrawRectangle(Brushes.Black, null, region);
            }
        }
        var masked = new RenderTargetBitmap(pixelWidth, pixelHeight, dpi, dpi, PixelFormats.Pbgra32);
        masked.Render(visual);
        masked.Freeze();
        return masked;
    }

    private static byte[] EncodeJpeg(BitmapSource bitmap, int quality)
    {
        // Quality is clamped to 1–100, so out-of-range settings still encode.
        var encoder = new JpegBitmapEncoder { QualityLevel = Math.Clamp(quality, 1, 100) };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Skalierung des Fensters gegenüber 96 DPI. Bei 150 % enthält das gerenderte Bild 1,5-fache
    /// Pixel.
    /// </summary>
    private static double DpiScaleOf(Window window)
    {
        try
        {
            var source = PresentationSource.FromVisual(window);
            // Only the horizontal factor M11 is read, and vertical scaling is assumed to match. A
            // missing source or target falls back to 1.0.
            var compositionScale = source?.CompositionTarget?.TransformToDevice.M11;
            var scale = compositionScale.GetValueOrDefault(1.0);
            return scale <= 0 ? 1.0 : scale;
        }
        catch (Exception)
        {
            return 1.0;
        }
    }

    /// <summary>Erzeugt den Cache je WebView2-Steuerung einmal.</summary>
    private WebViewPreviewCache? WebViewCacheFor(FrameworkElement element)
    {
        // Elements other than WebView2 get no cache, so the frame note falls back to the default
        // text.
        if (element is not WebView2 webView) return null;
        if (!_webViewCaches.TryGetValue(webView, out var cache))
        {
            // Caches of controls whose window has been closed are released first.
            foreach (var closed in _webViewCaches.Keys.Where(view => !view.IsLoaded).ToList())
            {
                _webViewCaches[closed].Dispose();
                _webViewCaches.Remove(closed);
            }
            cache = new WebViewPreviewCache(webView, _log);
            _webViewCaches[webView] = cache;
        }
        return cache;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        // Caches are disposed before the maps are cleared.
        foreach (var cache in _webViewCaches.Values) cache.Dispose();
        _webViewCaches.Clear();
        _pixelBuffers.Clear();
    }
}
