using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Web.WebView2.Core;
using StrahlenklinikClient.Models;
using StrahlenklinikClient.Services;
using StrahlenklinikClient.Services.Recording;
using StrahlenklinikClient.ViewModels;

namespace StrahlenklinikClient;

public partial class MainWindow : Window, ITestHookHost
{
    private static readonly JsonSerializerOptions ScriptSerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private const string PdfJsViewerHost = "viewer.pdfjs.example";
    private const string PdfJsViewerUri = "https://viewer.pdfjs.example/viewer.html";
    private const int ScriptChunkThreshold = 400000;
    private const int ScriptChunkChars = 200000;

    private readonly MainViewModel _viewModel;
    private bool _viewerReady;
    private string? _pendingPdfBase64;
    /// <summary>
    /// Only Pace fields pass this colour; mask fields and diagnoses navigate with a null colour.
    /// </summary>
    private const string PaceHighlightColor = "#1F9E7A";
    private ResultsViewModel? _subscribedResults;
    private DockyWindow? _dockyWindow;
    private readonly UiInteractionCapture _interactionCapture = new UiInteractionCapture(null);

    public SessionRecordingService Recording { get; }

    public MainWindow(MainViewModel viewModel, AppConfig appConfig)
    {
        // InitializeComponent must run first: the named elements and the XAML Title used below
        // exist only afterwards.
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;

        // Dedicated HttpClient instance with a longer timeout than the shared API singleton (large
        // ZIP of screenshots + logs + attachments can take awhile on a slow office network).
        var recordingHttpClient = new HttpClient
        {
            BaseAddress = appConfig.BaseUri,
            Timeout = TimeSpan.FromMinutes(15)
        };
        var recordingUploader = new RecordingUploader(
            recordingHttpClient,
            msg => DiagnosticLog.Warn(msg));
        var bundleBuilder = new DebugBundleBuilder(
            ResolveFullInformationalVersion(),
            "staging");
        Recording = new SessionRecordingService(
            this,
            new MessageService(),
            screenshotFramePump: null,
            uploader: recordingUploader,
            bundleBuilder: bundleBuilder,
            getDebugContext: BuildDebugContext);
        _interactionCapture.Install(this);
        // Every captured user action requests a recording frame immediately.
        _interactionCapture.OnUserAction = () => Recording.CaptureFrameNow();
        SizeChanged += (_, args) => _interactionCapture.RecordWindowBounds(args.NewSize.Width, args.NewSize.Height);
        Title = $"{Title}  ·  v{ResolveInformationalVersion()}";
        Loaded += MainWindow_OnLoaded;
        _viewModel.AnalysisCompleted += ViewModel_OnAnalysisCompleted;
        _viewModel.PropertyChanged += ViewModel_OnPropertyChanged;
        // Results may already be set when the window is built, so the initial subscription is made
        // here.
        SyncPaceFieldSubscriptions();
    }

    /// <summary>
    /// Reads the assembly's InformationalVersion without its "+commit" suffix, or falls back
    /// to the assembly Version. Surfaced in the window title so support tickets can identify the
    /// exact version a user runs without hunting through About dialogs.
    /// </summary>
    private static string ResolveInformationalVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var info = assembly
            .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .OfType<AssemblyInformationalVersionAttribute>()
            .FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(info?.InformationalVersion))
        {
            // Source-Revision-Id emits "1.2.0+abcdef0"; we only show the version half in the title.
            var plus = info.InformationalVersion.IndexOf('+');
            return plus >= 0 ? info.InformationalVersion[..plus] : info.InformationalVersion;
        }
        // With neither attribute nor assembly version available, the title shows the literal
        // "unbekannt".
        return assembly.GetName().Version?.ToString() ?? "unbekannt";
    }

    /// <summary>
    /// Unlike the title version, this keeps the "+" suffix, so the debug bundle records the full
    /// informational version.
    /// </summary>
    private static string ResolveFullInformationalVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var info = assembly
            .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .OfType<AssemblyInformationalVersionAttribute>()
            .FirstOrDefault();
        return !string.IsNullOrWhiteSpace(info?.InformationalVersion)
            ? info.InformationalVersion
            : assembly.GetName().Version?.ToString() ?? "unbekannt";
    }

    /// <summary>
    /// Snapshot of the current UI state for the debug bundle: the loaded PDF path + the structured
    /// field values the doctor saw, captured synchronously when the bundle is built.
    /// </summary>
    private DebugContext? BuildDebugContext()
    {
        try
        {
            var pdfPath = _viewModel.SelectedPdfPath;
            string? paceJson = null;
            var results = _viewModel.Results;
            // Pace field JSON is produced only when there are pace fields; otherwise it stays
            // null.
            if (results is { PaceFields.Count: > 0 })
            {
                paceJson = JsonSerializer.Serialize(
                    results.PaceFields.Select(f => new
                    {
                        f.Key,
                        f.Section,
                        f.Label,
                        f.Value,
                        f.Checked
                    }),
                    new JsonSerializerOptions { WriteIndented = true });
            }
            return new DebugContext(AnalyzedPdfPath: pdfPath, PaceFieldsJson: paceJson, FhirJson: null, GeneratedWordPath: null);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warn($"BuildDebugContext failed: {ex.Message}");
            // A failure yields a null context instead of an exception to the caller.
            return null;
        }
    }

    /// <summary>Ensures the main window is on screen, opens the dock window,
    /// initializes the PDF viewer and starts the background update check.
    /// </summary>
    private async void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        DockyWindowPlacement.EnsureOnScreen(this);

        // Create the secondary results window.
        _dockyWindow = new DockyWindow(this, _viewModel);
        _dockyWindow.Show();

        await InitializeWebViewAsync();
        // The update check is discarded rather than awaited, so loading does not wait for it. It
        // starts only after the WebView initialization attempt.
        _ = CheckForUpdatesOnLaunchAsync();
    }

    /// <summary>
    /// A single static client is used for update checks, and its 15 s timeout bounds how long a
    /// check can run.
    /// </summary>
    private static readonly HttpClient UpdateHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

    // Fire-and-forget: a failed check is silent.
    private async Task CheckForUpdatesOnLaunchAsync()
    {
        try
        {
            var channel = UserSettings.UpdateChannel;
            var result = await UpdateService.CheckAsync(channel, UpdateHttp);
            if (result.Status == UpdateStatus.UpdateAvailable)
            {
                _viewModel.NotifyUpdateAvailable(result.LatestVersion, channel.ToString());
            }
        }
        catch
        {
            // Network/parse failure on launch — stay silent.
        }
    }

    /// <summary>
    /// Initializes WebView2 with a virtual-host mapping for the bundled
    /// pdf.js viewer (Assets/pdfjs/…) and restricts the native context menu
    /// to copy-only actions so doctors can no longer print/save PDFs through
    /// the viewer and Edge-style controls are not accessible.
    /// </summary>
    private async Task InitializeWebViewAsync()
    {
        try
        {
            await PdfWebView.EnsureCoreWebView2Async();
            // The default menu stays enabled so that the pruned menu, with only the copy entry,
            // can still appear. Restricting it happens in PdfWebView_OnContextMenuRequested.
            PdfWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            PdfWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            PdfWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            PdfWebView.CoreWebView2.ContextMenuRequested += PdfWebView_OnContextMenuRequested;
            // Both handlers are attached before Source is set below, so the first
            // NavigationCompleted cannot be missed.
            PdfWebView.NavigationCompleted += PdfWebView_OnNavigationCompleted;

            var pdfJsRoot = Path.Combine(AppContext.BaseDirectory, "Assets", "pdfjs");
            // This serves the files under Assets/pdfjs from the virtual https host, so the viewer
            // can be loaded through PdfJsViewerUri.
            PdfWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                PdfJsViewerHost,
                pdfJsRoot,
                CoreWebView2HostResourceAccessKind.Allow);

            PdfWebView.Source = new Uri(PdfJsViewerUri);
        }
        catch (Exception ex)
        {
            _viewModel.ReportViewerInitializationFailure(ex);
        }
    }

    private void ShowPdfSource() => PdfWebView.Visibility = Visibility.Visible;

    private void OpenSettings_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new SettingsWindow { Owner = this };
        // LicenseSaved refreshes while the dialog is still open. The refresh after ShowDialog also
        // covers closing without saving.
        dialog.LicenseSaved += (_, _) => _viewModel.RefreshLicense();
        dialog.ShowDialog();
        _viewModel.RefreshLicense();
        _viewModel.RefreshTabVisibility();
    }

    private void RecordSession_OnClick(object sender, RoutedEventArgs e)
    {
        Recording.Toggle();
        // The switch shows whether a recording runs, also after a failed start.
        if (sender is ToggleButton toggle)
        {
            toggle.IsChecked = GarneLia.RecordingHub.Instance.IsRecording;
        }
    }

    private async void SaveEditedDocx_OnClick(object sender, RoutedEventArgs e)
    {
        // Nothing to export while every Pace value is empty; warn instead.
        try
        {
            if (!_viewModel.HasUsablePaceValues)
            {
                _viewModel.ShowEmptyPaceWarning();
                return;
            }

            // Export runs only when at least one Pace value is usable.
            await _viewModel.SaveEditedWordDocxAsync(null);
        }
        catch (Exception ex)
        {
            _viewModel.ReportViewerInitializationFailure(ex);
        }
    }

    /// <summary>
    /// Called after WebView2 finished a navigation. On the initial bootstrap
    /// this marks the viewer as ready and pushes any pending PDF. On any
    /// failure (404, host-unreachable, blocked scheme, …) we surface the
    /// status code instead of leaving the user staring at a silent blank.
    /// </summary>
    private async void PdfWebView_OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            // Do not mark the viewer ready or call loadPdfBase64 — that would run
            // against an error page and surface pdf.js's generic blue shell.
            _viewModel.ReportViewerInitializationFailure(
                new InvalidOperationException($"PDF-Vorschau konnte nicht geladen werden ({e.WebErrorStatus})."));
            return;
        }
        // The viewer is marked ready only after a successful navigation, so PDF pushes never run
        // against an error page.
        _viewerReady = true;
        await LoadPendingPdfAsync();
    }

    /// <summary>
    /// Strips the native WebView2 context menu down to "copy". Read
    /// access is allowed, persistence on disk is intentionally not.
    /// </summary>
    private static void PdfWebView_OnContextMenuRequested(object? sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        var items = e.MenuItems;
        // The loop iterates backwards so that RemoveAt does not shift items that have not been
        // visited yet.
        for (var i = items.Count - 1; i >= 0; i--)
        {
            var item = items[i];
            // WebView2 stable menu item names; "view-source" and "inspect"
            // expose developer tooling and must never be offered to doctors.
            if (!string.Equals(item.Name, "copy", StringComparison.OrdinalIgnoreCase))
            {
                items.RemoveAt(i);
            }
        }
        // If nothing remains, the native menu stays hidden entirely rather
        // than rendering an empty frame.
        if (items.Count == 0)
        {
            // Marking the event handled stops the native menu from being shown at all.
            e.Handled = true;
        }
    }

    /// <summary>
    /// After a successful analysis we (a) cache the base64 PDF for the viewer,
    /// (b) record the interaction, and (c) push the PDF to the viewer if it's ready.
    /// </summary>
    private async void ViewModel_OnAnalysisCompleted(object? sender, StructuredResult result)
    {
        // The PDF is cached before the readiness check. If the viewer is not ready yet, the
        // navigation handler pushes it later.
        _pendingPdfBase64 = result.SearchablePdfBase64;
        // Results may have been replaced by the analysis, so the field subscriptions are moved to
        // the new instance.
        SyncPaceFieldSubscriptions();
        RaiseInteraction("analyze", ("path", _viewModel.SelectedPdfPath));
        await LoadPendingPdfAsync();
    }

    private void ViewModel_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (string.Equals(e.PropertyName, nameof(MainViewModel.Results), StringComparison.Ordinal))
        {
            SyncPaceFieldSubscriptions();
            return;
        }
        if (string.Equals(e.PropertyName, nameof(MainViewModel.SelectedPdfPath), StringComparison.Ordinal))
        {
            var path = _viewModel.SelectedPdfPath;
            if (!string.IsNullOrWhiteSpace(path))
            {
                RaiseInteraction("pdf-selected", ("name", Path.GetFileName(path)), ("path", path));
            }
        }
    }

    /// <summary>
    /// Diff-subscribes to every PaceField's PropertyChanged so edits to the
    /// fields reach the recording catalog.
    /// </summary>
    private void SyncPaceFieldSubscriptions()
    {
        // Subscriptions follow the Results instance, not its contents. Calling this again for the
        // same instance is a no-op, so handlers are never attached twice.
        if (ReferenceEquals(_subscribedResults, _viewModel.Results))
        {
            return;
        }
        if (_subscribedResults is not null)
        {
            foreach (var field in _subscribedResults.PaceFields)
            {
                // Handlers on the replaced fields are detached so that edits to stale fields no
                // longer raise interactions.
                field.PropertyChanged -= PaceField_OnPropertyChanged;
            }
        }
        _subscribedResults = _viewModel.Results;
        if (_subscribedResults is null)
        {
            return;
        }
        foreach (var field in _subscribedResults.PaceFields)
        {
            field.PropertyChanged += PaceField_OnPropertyChanged;
        }
    }

    /// <summary>Capture-only: record value/checkbox edits by field key so the
    /// catalog records what the doctor actually saw.</summary>
    private void PaceField_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Fields without a key are never recorded.
        if (sender is not PaceField field || string.IsNullOrWhiteSpace(field.Key))
        {
            return;
        }
        if (string.Equals(e.PropertyName, nameof(PaceField.Value), StringComparison.Ordinal))
        {
            // A null value is recorded as an empty string.
            RaiseInteraction("field-set", ("key", field.Key), ("value", field.Value ?? string.Empty));
        }
        else if (string.Equals(e.PropertyName, nameof(PaceField.Checked), StringComparison.Ordinal))
        {
            RaiseInteraction("checkbox", ("key", field.Key), ("checked", field.Checked));
        }
    }

    /// <summary>
    /// Pushes the cached base64 PDF into the viewer once it's ready. Large
    /// payloads are uploaded in chunks via the repo's custom pdf.js hooks so
    /// WebView2 does not truncate huge injected strings — truncation was the
    /// root cause of the generic blue viewer skeleton.
    /// </summary>
    private async Task LoadPendingPdfAsync()
    {
        // This runs from both NavigationCompleted and AnalysisCompleted, so whichever fires second
        // does the push. The cached base64 is kept after loading, so a later successful navigation
        // pushes the same PDF again.
        if (!_viewerReady || string.IsNullOrWhiteSpace(_pendingPdfBase64) || PdfWebView.CoreWebView2 is null)
        {
            return;
        }

        // Read once: a later analysis may replace the cached string while the chunks are still
        // being sent.
        var pdfBase64 = _pendingPdfBase64;
        try
        {
            // Payloads up to 400,000 characters go to the viewer in one script call; anything
            // longer is sent in 200,000-character pieces. For example, 450,000 characters are sent
            // as 200,000 + 200,000 + 50,000, and 400,001 characters as 200,000 + 200,000 + 1.
            if (pdfBase64.Length <= ScriptChunkThreshold)
            {
                await PdfWebView.ExecuteScriptAsync(
                    $"(async () => {{ await window.loadPdfBase64({JsonSerializer.Serialize(pdfBase64, ScriptSerializerOptions)}); return true; }})()");
            }
            else
            {
                // The order is fixed: begin, then every append in ascending offset, then finish.
                // Each call is awaited so the chunks reach the page in sequence; reordering or
                // skipping a call would hand pdf.js a corrupted base64 string.
                await PdfWebView.ExecuteScriptAsync("window.beginPdfBase64Transfer();");
                for (var offset = 0; offset < pdfBase64.Length; offset += ScriptChunkChars)
                {
                    // A newer document has replaced this one; its own call sends it from the start.
                    if (!ReferenceEquals(pdfBase64, _pendingPdfBase64)) return;
                    // The last chunk is shorter, so Math.Min keeps Substring within the string's
                    // bounds.
                    var len = Math.Min(ScriptChunkChars, pdfBase64.Length - offset);
                    var chunk = pdfBase64.Substring(offset, len);
                    await PdfWebView.ExecuteScriptAsync(
                        $"window.appendPdfBase64Chunk({JsonSerializer.Serialize(chunk, ScriptSerializerOptions)});");
                }

                await PdfWebView.ExecuteScriptAsync("(async () => { await window.finishPdfBase64Transfer(); return true; })()");
            }

            // Once the new document is loaded, the viewer jumps to the currently selected
            // diagnosis, if there is one.
            await NavigateToDiagnosisAsync(_viewModel.Results?.SelectedDiagnosis);
        }
        catch (Exception ex)
        {
            // The JS hook is missing or PDF.js threw – leave a clear notice instead of an empty box.
            _viewModel.ReportViewerInitializationFailure(ex);
        }
    }

    private void DropZone_OnPreviewDragOver(object sender, DragEventArgs e)
    {
        if (TryGetPdfPaths(e.Data, out _))
        {
            e.Effects = DragDropEffects.Copy;
            _viewModel.IsDragOver = true;
        }
        else
        {
            e.Effects = DragDropEffects.None;
            _viewModel.IsDragOver = false;
        }

        // Handling the event keeps child controls from overriding the chosen drop effect.
        e.Handled = true;
    }

    private void DropZone_OnPreviewDragLeave(object sender, DragEventArgs e)
    {
        _viewModel.IsDragOver = false;
    }

    private void DropZone_OnDrop(object sender, DragEventArgs e)
    {
        // The drag highlight is cleared first, whatever the outcome of the drop.
        _viewModel.IsDragOver = false;

        if (!TryGetPdfPaths(e.Data, out var paths) || paths.Count == 0)
        {
            return;
        }

        if (paths.Count == 1)
        {
            _viewModel.SetSelectedPdf(paths[0]);
            return;
        }

        try
        {
            // Two or more PDFs are merged into a uniquely named temp file. The "N" format gives 32
            // hex digits without hyphens. The merged file then becomes the selected PDF.
            var merged = Path.Combine(Path.GetTempPath(), $"RABEA-merged-{Guid.NewGuid():N}.pdf");
            ZenriDor.PdfMergeService.Merge(paths, merged);
            _viewModel.SetSelectedPdf(merged);
        }
        catch (Exception ex)
        {
            _viewModel.ReportPdfMergeFailure(ex);
        }
    }

    // ------- Field rating -------
    // Thumbs-up/down on a mask field rates the extraction (good/bad/unrated).
    // Toggles: clicking the already-selected state clears it.

    private void RateFieldGood_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: MaskField field })
        {
            // Clicking the rating that is already set clears it to "" (unrated); otherwise the
            // clicked rating replaces the current one.
            field.Rating = field.IsGood ? "" : "good";
        }
    }

    private void RateFieldBad_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: MaskField field })
        {
            field.Rating = field.IsBad ? "" : "bad";
        }
    }

    // ------- Clipboard actions (Mask + Pace cards) -------
    // Clipboard helpers on each card, bound via XAML so the doctor can copy
    // any single field directly without going through the viewer.

    private void CopyField_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: MaskField field } && !string.IsNullOrWhiteSpace(field.Value))
        {
            TrySetClipboard(field.Value.Trim());
        }
    }

    private void CopyAllMask_OnClick(object sender, RoutedEventArgs e)
    {
        var results = _viewModel.Results;
        if (results is null) return;
        var sb = new StringBuilder();
        foreach (var f in results.MaskFields)
        {
            if (string.IsNullOrWhiteSpace(f.Value))
            {
                continue;
            }
            // Fields with empty or whitespace values are left out. If none remain, the clipboard
            // is not touched.
            sb.Append(f.Label).Append(": ").AppendLine(f.Value.Trim());
        }
        if (sb.Length > 0)
        {
            TrySetClipboard(sb.ToString());
        }
    }

    private void CopyAllPace_OnClick(object sender, RoutedEventArgs e)
    {
        var results = _viewModel.Results;
        if (results is null) return;
        var sb = new StringBuilder();
        string? currentSection = null;
        foreach (var f in results.PaceFields)
        {
            // A header is written whenever a field's section differs from the previous field's
            // section. Sections A, A, B give two headers, while A, B, A gives three. The output
            // starts with a blank line. A null section on the first field produces no header,
            // because currentSection starts as null.
            if (f.Section != currentSection)
            {
                currentSection = f.Section;
                sb.AppendLine();
                sb.AppendLine($"== {currentSection} ==");
            }
            if (f.IsCheckbox)
            {
                // Only Checked == true counts as ticked; any other value prints "[ ]".
                sb.Append(f.Checked == true ? "[x] " : "[ ] ").AppendLine(f.Label);
                continue;
            }
            if (f.HasValue)
            {
                sb.Append(f.Label).Append(": ").AppendLine(f.Value.Trim());
            }
        }
        if (sb.Length > 0)
        {
            TrySetClipboard(sb.ToString());
        }
    }

    // Clipboard failures are intentionally swallowed — another process or a
    // non-interactive session may hold the global clipboard lock, and a crash
    // here would bring the whole window down for a transient COM error.
    private static void TrySetClipboard(string text)
    {
        try { Clipboard.SetText(text); } catch { /* best-effort */ }
    }

    // ------- Multi-PDF drop handling -------
    // Keeps only existing files with a .pdf extension.
    // Returns true if at least one PDF survived the filter.
    private static bool TryGetPdfPaths(IDataObject dataObject, out IReadOnlyList<string> pdfPaths)
    {
        pdfPaths = Array.Empty<string>();
        if (!dataObject.GetDataPresent(DataFormats.FileDrop))
        {
            return false;
        }

        if (dataObject.GetData(DataFormats.FileDrop) is not string[] rawPaths || rawPaths.Length == 0)
        {
            return false;
        }

        // Only non-blank, existing files with a .pdf extension (any case) are kept. Dropping
        // a.pdf, b.PDF and c.txt yields two paths, and c.txt is ignored silently.
        var validated = rawPaths
            .Where(path => !string.IsNullOrWhiteSpace(path)
                && File.Exists(path)
                && string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (validated.Count == 0)
        {
            return false;
        }

        pdfPaths = validated;
        return true;
    }

    // ------- Mask content (dynamic) -------

    private async void DiagnosesListView_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        await NavigateToDiagnosisAsync(DiagnosesListView.SelectedItem as AnchoredDiagnosis);
    }

    private async void MaskField_OnClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: MaskField field } && field.HasPage)
        {
            // Intentionally no explicit highlight colour for mask fields.
            await NavigateToPageBoxAsync(field.Page, field.Box);
        }
    }


    /// <summary>
    /// Asks the view model to download the server-rendered Pace sheet as a PDF.
    /// </summary>
    private async void DownloadPaceSheet_OnClick(object sender, RoutedEventArgs e)
    {
        await _viewModel.DownloadPaceSheetAsync();
    }

    /// <summary>
    /// Asks the view model to download the filled original Pace template as a PDF.
    /// </summary>
    private async void DownloadPaceTemplate_OnClick(object sender, RoutedEventArgs e)
    {
        await _viewModel.DownloadPaceTemplateSheetAsync();
    }

    /// <summary>
    /// Asks the view model to download the filled Pace template as a .docx.
    /// </summary>
    private async void DownloadPaceTemplateDocx_OnClick(object sender, RoutedEventArgs e)
    {
        await _viewModel.DownloadPaceTemplateDocxSheetAsync();
    }

    /// <summary>
    /// Opens the detail view for a similar patient.
    /// </summary>
    private void SimilarList_OnItemActivated(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListView list || list.SelectedItem is not SimilarPatient patient)
        {
            return;
        }

        var window = new SimilarDetailWindow(patient) { Owner = this };
        window.ShowDialog();
    }

    /// <summary>
    /// Navigates the viewer to the page and box of an anchored diagnosis, if any.
    /// </summary>
    private Task NavigateToDiagnosisAsync(AnchoredDiagnosis? diagnosis)
    {
        // A null diagnosis completes at once without touching the viewer.
        return diagnosis is null
            ? Task.CompletedTask
            : NavigateToPageBoxAsync(diagnosis.Page, diagnosis.Box);
    }

    private async Task NavigateToPageBoxAsync(int? page, BoundingBox? box, string? highlightColor = null)
    {
        // Page numbers start at 1. A null, zero or negative page, or a WebView that is not
        // initialized yet, means no navigation.
        if (!page.HasValue || page.Value <= 0 || PdfWebView.CoreWebView2 is null)
        {
            return;
        }

        // The viewer is made visible before the script runs, so the jump lands in a shown view.
        ShowPdfSource();

        try
        {
            // With the camelCase policy, the box properties match JavaScript naming. A missing box
            // or colour is passed as the literal null.
            var boxJson = box is null ? "null" : JsonSerializer.Serialize(box, ScriptSerializerOptions);
            var colorJson = highlightColor is null ? "null" : JsonSerializer.Serialize(highlightColor, ScriptSerializerOptions);
            await PdfWebView.CoreWebView2.ExecuteScriptAsync(
                $"(async () => {{ await window.gotoPageAndHighlight({page.Value}, {boxJson}, {colorJson}); return true; }})()");
        }
        catch (Exception ex)
        {
            _viewModel.ReportViewerInitializationFailure(ex);
        }
    }

    private async void PaceField_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: PaceField field } && field.HasPage)
        {
            await NavigateToPageBoxAsync(field.Page, field.Box, PaceHighlightColor);
        }
    }

    private async void PaceFieldRow_OnClick(object sender, MouseButtonEventArgs e)
    {
        // The PDF view is shown even when the clicked row carries no field or no page.
        ShowPdfSource();
        if (sender is not FrameworkElement { DataContext: PaceField field })
        {
            return;
        }

        // The field's own location is preferred; otherwise SingleSource is used.
        var source = field.HasPage
            ? new PaceFieldEntry { Page = field.Page, Box = field.Box }
            : field.SingleSource;
        if (source is { HasPage: true })
        {
            await NavigateToPageBoxAsync(source.Page, source.Box, PaceHighlightColor);
        }
    }

    private async void PaceEntry_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: PaceFieldEntry entry } && entry.HasPage)
        {
            await NavigateToPageBoxAsync(entry.Page, entry.Box, PaceHighlightColor);
        }
    }

    private async void PacePrimarySource_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: PaceField field }
            && field.PrimarySource is { HasPage: true } source)
        {
            await NavigateToPageBoxAsync(source.Page, source.Box, PaceHighlightColor);
        }
    }

    /// <summary>
    /// Opens a resizable dialog with a multi-line TextBox so the field's
    /// value can be read and edited in full.
    /// </summary>
    private void ExpandField_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: PaceField field })
        {
            return;
        }

        // Popup mode: a resizable window showing just the one field's value.
        var valueBox = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontSize = 13,
            Padding = new Thickness(8),
            VerticalContentAlignment = VerticalAlignment.Top
        };
        // Bound two-way so doctor edits flow back to the PaceField — the
        // main Docky's visible pace list reads the same field instance.
        valueBox.SetBinding(TextBox.TextProperty, new Binding(nameof(PaceField.Value))
        {
            Source = field,
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });

        var popup = new Window
        {
            Title = string.IsNullOrWhiteSpace(field.Label) ? "Feld bearbeiten" : field.Label,
            Owner = this,
            Width = 640,
            Height = 420,
            MinWidth = 320,
            MinHeight = 200,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.CanResizeWithGrip,
            Content = valueBox
        };
        popup.ShowDialog();
    }

    /// <summary>Drag the resize grip to change the height of the field's TextBox (minimum 26 px).</summary>
    private void FieldResizeGrip_OnDragDelta(object sender, DragDeltaEventArgs e)
    {
        if (sender is not FrameworkElement { Parent: Grid grid }) return;
        var box = grid.Children.OfType<TextBox>().FirstOrDefault();
        if (box is null) return;
        // Height is NaN while the box is auto-sized, so the current rendered height is the
        // starting point. For example, an ActualHeight of 40 and a drag of -20 gives 20, which is
        // clamped up to 26.
        var height = (double.IsNaN(box.Height) ? box.ActualHeight : box.Height) + e.VerticalChange;
        box.Height = height < 26 ? 26 : height;
    }

    /// <summary>
    /// Navigate the viewer to the source box of a PACE field by key.
    /// </summary>
    public async Task JumpToPaceFieldSourceAsync(string fieldKey)
    {
        // Keys are matched case-insensitively, and the first match wins.
        var field = _viewModel.Results?.PaceFields.FirstOrDefault(
            f => string.Equals(f.Key, fieldKey, StringComparison.OrdinalIgnoreCase));
        if (field is null)
        {
            return;
        }
        // The field's own page and box come first, otherwise its primary source.
        // PaceFieldRow_OnClick falls back to SingleSource instead.
        var source = field.HasPage
            ? new PaceFieldEntry { Page = field.Page, Box = field.Box }
            : field.PrimarySource;
        if (source is { HasPage: true })
        {
            await NavigateToPageBoxAsync(source.Page, source.Box, PaceHighlightColor);
        }
    }

    /// <summary>Opens guideline links in the default browser; WPF blocks
    /// Hyperlink navigation otherwise.</summary>
    private void GuidelineLink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Only absolute http or https links are handed to the shell. Any other link is swallowed.
        var uri = e.Uri is { IsAbsoluteUri: true } link
            && (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps)
            ? link.AbsoluteUri
            : null;
        if (!string.IsNullOrWhiteSpace(uri))
        {
            try
            {
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            }
            catch { }
        }
        // The event is always marked handled, so WPF never attempts its own navigation.
        e.Handled = true;
    }


    // ------- Test-hook host implementation -------
    //
    // Every method marshals to the UI thread because the caller may run on
    // a background thread but WPF view/viewmodel access is single-threaded.

    private Task<T> OnUiAsync<T>(Func<Task<T>> func)
    {
        // Dispatcher.InvokeAsync(func) returns an operation whose result is the inner Task. Unwrap
        // makes the returned task complete only when that inner async work finishes, not merely
        // when it starts.
        return Dispatcher.InvokeAsync(func).Task.Unwrap();
    }

    private Task OnUiAsync(Func<Task> func)
    {
        return Dispatcher.InvokeAsync(func).Task.Unwrap();
    }

    // Re-raise to the recording service. Payload keys are stable strings
    // (lower-case identifiers) so the .jsonl reads cleanly. A NO-OP when
    // nothing is recording (no subscribers).
    public event EventHandler<TestHookInteraction>? InteractionOccurred;

    private void RaiseInteraction(string type, params (string Key, object? Value)[] payload)
    {
        // The handler is copied to a local so that an unsubscribe between the null check and the
        // call cannot cause a null invocation.
        var handler = InteractionOccurred;
        if (handler is null)
        {
            return;
        }
        var dict = new Dictionary<string, object?>(payload.Length);
        foreach (var (key, value) in payload)
        {
            // If a key repeats in the payload, the later value wins.
            dict[key] = value;
        }
        handler(this, new TestHookInteraction(type, dict));
    }

    Task<TestHookState> ITestHookHost.GetStateAsync() => OnUiAsync(GatherTestHookStateAsync);

    Task ITestHookHost.OpenAsync(string pdfPath) => OnUiAsync(() =>
    {
        _viewModel.SetSelectedPdf(pdfPath);
        return Task.CompletedTask;
    });

    Task ITestHookHost.AnalyzeAsync() => OnUiAsync(async () =>
    {
        var path = _viewModel.SelectedPdfPath;
        if (!string.IsNullOrWhiteSpace(path))
        {
            await _viewModel.AnalyzeFileAsync(path);
        }
    });

    Task ITestHookHost.SetFieldAsync(string key, string value) => OnUiAsync(() =>
    {
        var field = _viewModel.Results?.FindPaceField(key);
        if (field is null)
        {
            return Task.CompletedTask;
        }
        // A null value is stored as an empty string.
        field.Value = value ?? string.Empty;
        return Task.CompletedTask;
    });

    Task ITestHookHost.SetCheckboxAsync(string key, bool isChecked) => OnUiAsync(() =>
    {
        var field = _viewModel.Results?.FindPaceField(key);
        // Unknown keys and non-checkbox fields are ignored.
        if (field is null || !field.IsCheckbox)
        {
            return Task.CompletedTask;
        }
        field.Checked = isChecked;
        return Task.CompletedTask;
    });

    Task ITestHookHost.SwitchTabAsync(string tab) => OnUiAsync(() =>
    {
        // Only the PDF view remains; every tab request shows it.
        ShowPdfSource();
        // The interaction always records "pdf", whatever tab was requested.
        RaiseInteraction("tab-switch", ("tab", "pdf"));
        return Task.CompletedTask;
    });

    Task ITestHookHost.DockyAsync(string action) => OnUiAsync(() =>
    {
        // Actions are case-insensitive, and unknown or null actions change nothing. The
        // interaction is still raised with the action as given.
        switch (action?.ToLowerInvariant())
        {
            case "close":
                _viewModel.IsDockyOpen = false;
                break;
            case "open":
                _viewModel.IsDockyOpen = true;
                break;
        }
        RaiseInteraction("docky", ("action", action ?? string.Empty));
        return Task.CompletedTask;
    });

    Task ITestHookHost.WaitForStableAsync(CancellationToken cancellationToken) => OnUiAsync(async () =>
    {
        // Returns once the main window is not in a busy / analyzing state for 300 ms,
        // or when cancellation is requested.
        DateTime? stableSince = null;
        // The window counts as stable only after 300 ms of continuous non-busy, non-analyzing
        // state, polled every 50 ms. Any busy sample resets the timer. Cancellation ends the wait
        // normally instead of throwing.
        while (!cancellationToken.IsCancellationRequested)
        {
            if (!_viewModel.IsBusy && !_viewModel.IsAnalyzing)
            {
                // ??= keeps the timestamp of the first idle sample in the current idle run.
                stableSince ??= DateTime.UtcNow;
                if ((DateTime.UtcNow - stableSince.Value).TotalMilliseconds >= 300)
                {
                    return;
                }
            }
            else
            {
                stableSince = null;
            }
            try
            {
                // Awaiting here yields the UI thread between polls, so the state being watched can
                // keep changing.
                await Task.Delay(50, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    });

    Task ITestHookHost.ResetAsync() => OnUiAsync(() =>
    {
        _viewModel.ClearResults();
        return Task.CompletedTask;
    });

    private Task<TestHookState> GatherTestHookStateAsync()
    {
        // Single-thread continuation context — safe to read view + viewmodel state
        // directly without further marshaling.
        var fields = (_viewModel.Results?.VisiblePaceFields ?? Array.Empty<PaceField>())
            .Select(f => new TestHookPaceField { Key = f.Key, Value = f.Value ?? string.Empty })
            .ToList();

        var state = new TestHookState
        {
            PaceFields = fields,
            WindowBounds = BoundsOf(this),
            DockyBounds = _dockyWindow is null ? null : BoundsOf(_dockyWindow),
            OnScreen = IsWindowOnScreen(this)
        };
        return Task.FromResult(state);
    }

    /// <summary>
    /// ActualWidth and ActualHeight are 0 before the first layout pass, so the declared size is
    /// used instead, and that may be NaN.
    /// </summary>
    private static TestHookBounds BoundsOf(Window window) => new()
    {
        X = window.Left,
        Y = window.Top,
        W = window.ActualWidth > 0 ? window.ActualWidth : window.Width,
        H = window.ActualHeight > 0 ? window.ActualHeight : window.Height
    };

    private static bool IsWindowOnScreen(Window window)
    {
        var width = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
        var height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
        // An unset position or size counts as off screen.
        if (double.IsNaN(window.Left) || double.IsNaN(window.Top) || double.IsNaN(width) || double.IsNaN(height))
        {
            return false;
        }
        var rect = new Rect(window.Left, window.Top, width, height);
        var virtualScreen = new Rect(
            SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth,
            SystemParameters.VirtualScreenHeight);
        // A window that overlaps the virtual screen only partly still counts as on screen.
        return rect.IntersectsWith(virtualScreen);
    }
}
