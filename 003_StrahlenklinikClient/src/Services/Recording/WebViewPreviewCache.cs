using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace StrahlenklinikClient.Services.Recording;

/// <summary>
/// Reicht das WebView2-Inhaltsbild in eine WPF-Bildaufnahme weiter. Eine gewöhnliche
/// Zeichenfläche kann den Inhalt einer WebView2-Steuerung nicht darstellen – der Bereich bliebe
/// im Film einfach leer, obwohl in der Live-App ein PDF zu sehen ist.
///
/// <see cref="CoreWebView2.CapturePreviewAsync"/> liefert das Bild als PNG. Neue Aufnahmen
/// werden höchstens einmal je Sekunde angestoßen.
/// </summary>
public sealed class WebViewPreviewCache : IDisposable
{
    /// <summary>Mindestabstand zwischen zwei Aufnahmeversuchen.</summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMilliseconds(1000);

    private readonly WebView2 _webView;
    private readonly Action<string>? _log;
    private readonly SemaphoreSlim _captureGate = new(1, 1);
    private BitmapSource? _latest;
    private DateTime _latestAtUtc = DateTime.MinValue;
    private DateTime _lastAttemptUtc = DateTime.MinValue;
    private bool _disposed;

    public WebViewPreviewCache(WebView2 webView, Action<string>? log = null)
    {
        _webView = webView ?? throw new ArgumentNullException(nameof(webView));
        _log = log;
    }

    /// <summary>Grund des letzten fehlgeschlagenen Versuchs; <c>null</c> nach einer gelungenen Aufnahme.</summary>
    public string? LastFailure { get; private set; }

    /// <summary>Letztes Inhaltsbild; <c>null</c>, solange noch nichts gerendert wurde.</summary>
    public BitmapSource? Latest => _latest;

    /// <summary>Aktualisiert das Bild, wenn seit dem letzten Versuch genug Zeit vergangen ist. Der
    /// Aufruf wartet nicht am Gate, sonst stauen sich die Rahmen hinter einem
    /// langsamen Chromium.</summary>
    public void RefreshIfDue()
    {
        if (_disposed) return;
        // The interval runs from the last attempt, not the last success, so failed attempts are
        // also spaced one second apart.
        if (DateTime.UtcNow - _lastAttemptUtc < RefreshInterval) return;
        _lastAttemptUtc = DateTime.UtcNow;
        // Fire and forget: CaptureAsync catches its own exceptions, so nothing escapes into the
        // unobserved task.
        _ = CaptureAsync();
    }

    private async Task CaptureAsync()
    {
        // WaitAsync(0) never waits. If a capture is still running, this attempt is skipped.
        // ConfigureAwait(true) keeps the continuations on the UI thread, which the WebView2 and
        // WPF objects require.
        if (!await _captureGate.WaitAsync(0).ConfigureAwait(true)) return;
        try
        {
            var core = _webView.CoreWebView2;
            // Early failures leave the previous image in _latest, so an older frame keeps being
            // shown.
            if (core == null) { LastFailure = "WebView2 noch nicht initialisiert"; return; }
            if (_webView.ActualWidth <= 0 || _webView.ActualHeight <= 0)
            {
                LastFailure = "WebView2 nicht sichtbar";
                return;
            }
            using var stream = new MemoryStream();
            await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream)
                .ConfigureAwait(true);
            // The stream must be rewound; after capture it sits at the end and the decoder would
            // find no data.
            stream.Position = 0;
            // OnLoad decodes the whole stream now, so the frame does not depend on the stream
            // after the using block disposes it.
            var decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0) { LastFailure = "WebView2 lieferte kein Bild"; return; }
            var frame = decoder.Frames[0];
            // A frozen frame is immutable and can be drawn by later capture passes without
            // copying.
            frame.Freeze();
            _latest = frame;
            _latestAtUtc = DateTime.UtcNow;
            LastFailure = null;
        }
        catch (Exception ex)
        {
            LastFailure = "WebView2-Aufnahme fehlgeschlagen: " + ex.Message;
            _log?.Invoke($"Aufnahme: {LastFailure}");
        }
        finally
        {
            // After Dispose the gate is gone, and there is nothing left to release.
            if (!_disposed) _captureGate.Release();
        }
    }

    /// <summary>Alter des letzten erfolgreichen Bildes.</summary>
    public TimeSpan Age => _latestAtUtc == DateTime.MinValue ? TimeSpan.MaxValue : DateTime.UtcNow - _latestAtUtc;

    public void Dispose()
    {
        _disposed = true;
        _captureGate.Dispose();
    }
}
