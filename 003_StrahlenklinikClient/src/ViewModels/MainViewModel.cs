/*
 * Drives the main window of a WPF client. A PDF is selected, sent to the server for structured
 * analysis, and the reply is wrapped in a ResultsViewModel; chat edits, PACE exports, feedback and
 * follow-up document appends then work on that result. Analysis and append run the same sequence:
 * set IsBusy, rotate status phases with a DispatcherTimer, call the server, replace Results, write
 * a summary to StatusText, raise AnalysisCompleted, then run an optional similar-case lookup whose
 * failures are ignored. The IsBusy, Results, SelectedPdfPath and ChatInput setters raise
 * CanExecuteChanged on the commands whose checks read them. Chat replies can change single PACE
 * fields; each change pushes the prior state onto an undo stack, which is cleared whenever Results
 * is replaced.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using StrahlenklinikClient.Models;
using StrahlenklinikClient.Services;
using StrahlenklinikClient.Services.Recording;
using GarneLia;

namespace StrahlenklinikClient.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    private readonly ApiClient _apiClient;
    private readonly IMessageService _messageService;
    private readonly IFileDialogService _fileDialogService;
    private readonly AppConfig _appConfig;
    /// <summary>
    /// Ticks every three seconds while an analysis or append runs. Each tick moves
    /// AnalysisStatusText on by one phase until the last phase is reached.
    /// </summary>
    private readonly DispatcherTimer _analysisStatusTimer;
    /// <summary>
    /// Source of the pending debounced patient search. It is cancelled and replaced on every
    /// search-text change, so only the newest query can fill the suggestions.
    /// </summary>
    private CancellationTokenSource? _patientSearchDebounceCts;
    /// <summary>
    /// True only while SelectedPatient writes its label into PatientSearchText. This keeps that
    /// programmatic change from clearing the selection or starting a search.
    /// </summary>
    private bool _suppressPatientSearch;
    private bool _isBusy;
    private bool _isAnalyzing;
    private bool _isPatientSuggestionsOpen;
    private bool _isDragOver;
    private bool _showIcdCodes;
    private bool _showMosaiqInput;
    private bool _showSimilarPatients;
    private int _analysisStatusPhaseIndex;
    /// <summary>
    /// Last path handed to AnalyzePdfAsync. Retry re-analyses this path even if a different file
    /// has been selected since.
    /// </summary>
    private string? _lastAnalysisPdfPath;
    private string _analysisStatusText = string.Empty;
    private string? _selectedPdfPath;
    private Patient? _selectedPatient;
    private ResultsViewModel? _results;
    private string _errorBanner = string.Empty;
    private bool _isErrorVisible;
    private string _patientSearchText = string.Empty;
    private string _statusText = "Bitte eine PDF-Datei auswählen oder in die Drop-Zone ziehen.";

    public MainViewModel(ApiClient apiClient, IMessageService messageService, IFileDialogService fileDialogService, AppConfig appConfig)
    {
        _apiClient = apiClient;
        _messageService = messageService;
        _fileDialogService = fileDialogService;
        _appConfig = appConfig;

        _analysisStatusTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        _analysisStatusTimer.Tick += AnalysisStatusTimer_OnTick;

        PatientSearchResults = new ObservableCollection<Patient>();
        ChatMessages = new ObservableCollection<ChatMessage>();
        BrowsePdfCommand = new RelayCommand(BrowsePdf);
        // Each CanExecute check reads view-model state, such as IsBusy, SelectedPdfPath, Results
        // or ChatInput. The setters of that state raise CanExecuteChanged so the bound buttons
        // refresh.
        AnalyzeCommand = new AsyncRelayCommand(AnalyzeAsync, CanAnalyze);
        AddDocumentCommand = new AsyncRelayCommand(AddDocumentAsync, CanAddDocument);
        RetryAnalysisCommand = new AsyncRelayCommand(RetryAnalysisAsync, CanRetryAnalysis);
        SubmitFeedbackCommand = new AsyncRelayCommand(SubmitFeedbackAsync, CanSubmitFeedback);
        SendChatCommand = new AsyncRelayCommand(SendChatAsync, CanSendChat);
        ToggleDockyCommand = new RelayCommand(() => IsDockyOpen = !IsDockyOpen);
        CloseDockyCommand = new RelayCommand(() => IsDockyOpen = false);
        // Undo is enabled only while the chat-edit stack has entries. Every push, pop and clear
        // raises CanExecuteChanged for this command.
        UndoChatEditCommand = new RelayCommand(UndoChatEdit, () => _chatEditUndo.Count > 0);

        // Every path through RefreshLicense ends in RefreshTabVisibility, so the tab flags are set
        // from user settings when the view model is built.
        RefreshLicense();
    }

    private bool _isDockyOpen;
    public bool IsDockyOpen
    {
        get => _isDockyOpen;
        set => SetProperty(ref _isDockyOpen, value);
    }
    public RelayCommand ToggleDockyCommand { get; }
    public RelayCommand CloseDockyCommand { get; }
    public RelayCommand UndoChatEditCommand { get; }
    /// <summary>
    /// Raised after a successful analysis or append, once Results holds the new result and before
    /// the similar-case lookup starts.
    /// </summary>
    public event EventHandler<StructuredResult>? AnalysisCompleted;
    public ObservableCollection<Patient> PatientSearchResults { get; }
    public ObservableCollection<ChatMessage> ChatMessages { get; }
    public AsyncRelayCommand SendChatCommand { get; }

    private string _chatInput = string.Empty;
    public string ChatInput
    {
        get => _chatInput;
        // Only an actual change re-evaluates the send command, because an empty or whitespace
        // input disables sending.
        set { if (SetProperty(ref _chatInput, value)) SendChatCommand.RaiseCanExecuteChanged(); }
    }

    private bool _isChatBusy;
    public bool IsChatBusy
    {
        get => _isChatBusy;
        private set { if (SetProperty(ref _isChatBusy, value)) SendChatCommand.RaiseCanExecuteChanged(); }
    }

    /// <summary>
    /// Sending needs an analysis result, because every request carries that result's document text
    /// and PACE fields.
    /// </summary>
    private bool CanSendChat() => !IsChatBusy && !string.IsNullOrWhiteSpace(ChatInput) && Results is not null;

    /// <summary>
    /// Chat-Aktion vom Server: neben dem Antworttext auch strukturierte Feld-Eingriffe (`set_field`).
    /// Anwendung geht bewusst direkt auf das Feld
    /// (<see cref="PaceField.ApplyDockyValue"/> bzw. <see cref="PaceField.ApplyDockyChecked"/>),
    /// NICHT über die Dialog-UI.
    /// </summary>
    private async Task SendChatAsync()
    {
        // The result is read once, so the reply's field lookups and changes use the same result
        // whose text and fields went out with the request.
        var results = Results;
        if (results is null || string.IsNullOrWhiteSpace(ChatInput))
        {
            return;
        }

        var userText = ChatInput.Trim();
        // The user's turn is added before the call, so the whole history including it is sent.
        // Clearing the input and setting busy disable the send command until the reply arrives.
        ChatMessages.Add(new ChatMessage { Role = "user", Content = userText });
        ChatInput = string.Empty;
        IsChatBusy = true;

        try
        {
            var reply = await _apiClient.ChatAsync(
                ChatMessages,
                results.Source.DocumentText,
                null,
                CancellationToken.None,
                results.PaceFields);

            DiagnosticLog.Info($"Docky-Chat: Antwort erhalten (action={reply.Action?.Type ?? "-"}, hits={reply.SearchHits?.Count ?? 0})");

            if (!string.IsNullOrWhiteSpace(reply.Reply))
            {
                ChatMessages.Add(new ChatMessage { Role = "assistant", Content = reply.Reply });
            }

            // At most five hits are listed, and each excerpt is cut to 200 characters. A hit of
            // kind "field" gets a jump key only when its Ref equals a PACE field key, ignoring
            // case; the key is stored in the field's own casing.
            if (reply.SearchHits is { Count: > 0 } hits)
            {
                ChatMessages.Add(new ChatMessage { Role = "assistant", Content = "Gefundene Stellen:" });
                foreach (var h in hits.Take(5))
                {
                    var jumpKey = h.Kind == "field"
                        ? results.PaceFields.FirstOrDefault(f => string.Equals(f.Key, h.Ref, StringComparison.OrdinalIgnoreCase))?.Key
                        : null;
                    ChatMessages.Add(new ChatMessage
                    {
                        Role = "assistant",
                        Content = "• " + Trim(h.Excerpt, 200),
                        SourceFieldKey = jumpKey,
                    });
                }
            }

            // insert_into_word hat Vorrang vor set_field.
            if (reply.InsertIntoWord is { Type: "insert_into_word" } insert)
            {
                ApplyChatInsertIntoWord(results, insert);
            }
            else if (reply.Action is { Type: "set_field" } action)
            {
                ApplyChatSetField(results, action);
            }
        }
        catch (Exception ex)
        {
            // Any failure, server or local, becomes an assistant message in the chat rather than a
            // dialog. The mapped connection text is preferred and the generic text is the
            // fallback.
            DiagnosticLog.Error("Docky-Chat fehlgeschlagen", ex);
            var mapped = ConnectionErrorMapper.MapToUserMessage(ex)
                         ?? "Docky ist derzeit nicht verfügbar. Bitte erneut versuchen.";
            ChatMessages.Add(new ChatMessage { Role = "assistant", Content = mapped });
        }
        finally
        {
            // Runs on success and failure alike, so sending is enabled again.
            IsChatBusy = false;
        }
    }

    /// <summary>
    /// A 250-character excerpt with max 200 becomes its first 200 characters plus an ellipsis, 201
    /// characters in all. A 200-character excerpt is returned unchanged.
    /// </summary>
    private static string Trim(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    /// <summary>
    /// An unset checkbox state (null) is shown as a dash, so the change message can show a
    /// transition such as "–" → "ja".
    /// </summary>
    private static string CheckboxText(bool? value) => value is true ? "ja" : value is false ? "nein" : "–";

    /// <summary>
    /// Rückgängig-Stack für vom Chat ausgeführte Feld-Änderungen.
    /// </summary>
    private readonly Stack<(PaceField field, string? value, bool? checkedValue, bool wasDockyEdited)> _chatEditUndo = new();

    /// <summary>
    /// Setzt ein einzelnes, konkret benanntes PACE-Feld direkt (<see cref="PaceField.ApplyDockyValue"/>/
    /// <see cref="PaceField.ApplyDockyChecked"/>). Kein Dialog/Bestätigen/Abbrechen.
    /// </summary>
    private void ApplyChatSetField(ResultsViewModel results, ChatAction action)
    {
        // Failed lookups return before anything is pushed onto the undo stack, so a missing field
        // leaves both the fields and the stack unchanged.
        var field = results.FindPaceField(action.FieldKey);
        if (field is null)
        {
            ChatMessages.Add(new ChatMessage { Role = "assistant", Content = $"Feld „{action.Label ?? action.FieldKey}“ nicht gefunden – keine Änderung vorgenommen." });
            return;
        }

        // A checkbox needs an explicit true or false from the server. A null value counts as
        // ambiguous, so nothing is changed or pushed.
        if (field.IsCheckbox && action.Checked is null)
        {
            ChatMessages.Add(new ChatMessage { Role = "assistant", Content = $"Feld „{field.Label}“ ist ein Kontrollkästchen – keine eindeutige Ja/Nein-Änderung erkannt." });
            return;
        }

        // The prior value, checked state and Docky-edited flag are pushed before the change is
        // applied, so UndoChatEdit can restore exactly this state.
        var (oldValue, oldChecked) = (field.Value, field.Checked);
        _chatEditUndo.Push((field, oldValue, oldChecked, field.IsDockyEdited));
        UndoChatEditCommand.RaiseCanExecuteChanged();

        if (field.IsCheckbox)
        {
            field.ApplyDockyChecked(action.Checked);
        }
        else
        {
            field.ApplyDockyValue(action.Value);
        }

        DiagnosticLog.Info($"Docky set_field angewandt: {field.Key}");
        // The new value is read back from the field after applying, so the message shows what the
        // field actually holds, not the raw server value.
        ChatMessages.Add(new ChatMessage
        {
            Role = "assistant",
            Content = field.IsCheckbox
                ? $"„{field.Label}“ geändert: „{CheckboxText(oldChecked)}“ → „{CheckboxText(field.Checked)}“. (Rückgängig über ↶.)"
                : $"„{field.Label}“ geändert: „{oldValue}“ → „{field.Value}“. (Rückgängig über ↶.)",
        });
    }

    /// <summary>
    /// Fügt vom Chat gelieferten, freien Text passend in die Wordvorlage ein (siehe
    /// <see cref="InsertIntoWordAction"/>). Das Feld wird über <see cref="PaceField.Key"/> gesucht,
    /// mit Fallback per Label. Inhalt kommt immer vom Server, nichts wird lokal erfunden.
    /// </summary>
    private void ApplyChatInsertIntoWord(ResultsViewModel results, InsertIntoWordAction insert)
    {
        // Matches on the key, ignoring case, when FieldKey is not blank, or on the label equal to
        // Section, ignoring case. FirstOrDefault keeps list order, so an earlier label match wins
        // over a later key match.
        var field = results.PaceFields.FirstOrDefault(f =>
            (!string.IsNullOrWhiteSpace(insert.FieldKey) && string.Equals(f.Key, insert.FieldKey, StringComparison.OrdinalIgnoreCase)) ||
            string.Equals(f.Label, insert.Section, StringComparison.OrdinalIgnoreCase));
        if (field is null)
        {
            ChatMessages.Add(new ChatMessage { Role = "assistant", Content = $"Abschnitt „{insert.Section}“ nicht gefunden – nichts in die Wordvorlage eingefügt." });
            return;
        }

        // Blank content is checked after the lookup, so a missing section is reported first, even
        // when the content is also empty.
        if (string.IsNullOrWhiteSpace(insert.Content))
        {
            ChatMessages.Add(new ChatMessage { Role = "assistant", Content = $"Kein belegter Inhalt für „{insert.Section}“ – nichts eingefügt." });
            return;
        }

        _chatEditUndo.Push((field, field.Value, field.Checked, field.IsDockyEdited));
        UndoChatEditCommand.RaiseCanExecuteChanged();
        field.ApplyDockyValue(insert.Content);

        ChatMessages.Add(new ChatMessage { Role = "assistant", Content = $"„{field.Label}“ in die Wordvorlage eingefügt. (Rückgängig über ↶.)" });
    }

    /// <summary>
    /// The newest entry is popped first, so repeated undos unwind in reverse order. For example, a
    /// field changed "x"→"y"→"z" by two chat edits goes back to "y" on the first undo and to "x" on
    /// the second.
    /// </summary>
    private void UndoChatEdit()
    {
        // Guards against a stale command invocation after the stack was emptied, for example by a
        // new result.
        if (_chatEditUndo.Count == 0)
        {
            return;
        }

        var (field, oldValue, oldChecked, wasDockyEdited) = _chatEditUndo.Pop();
        if (field.IsCheckbox)
        {
            field.Checked = oldChecked;
        }
        else
        {
            field.Value = oldValue;
        }
        // The Docky-edited flag is restored as it was before this edit, not simply cleared,
        // because an earlier chat edit may already have set it.
        field.IsDockyEdited = wasDockyEdited;
        UndoChatEditCommand.RaiseCanExecuteChanged();
        ChatMessages.Add(new ChatMessage { Role = "assistant", Content = $"Änderung an „{field.Label}“ rückgängig gemacht." });
    }

    public RelayCommand BrowsePdfCommand { get; }
    public AsyncRelayCommand AnalyzeCommand { get; }
    public AsyncRelayCommand AddDocumentCommand { get; }
    public AsyncRelayCommand RetryAnalysisCommand { get; }
    public AsyncRelayCommand SubmitFeedbackCommand { get; }

    /// <summary>
    /// A base address that ends in a slash is shown without the slash.
    /// </summary>
    public string CurrentBaseUrlDisplay => _appConfig.BaseUri.ToString().TrimEnd('/');

    /// <summary>
    /// Shared by analysis, append and feedback. The chat uses its own IsChatBusy, so chatting is
    /// not blocked by these operations.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                AnalyzeCommand.RaiseCanExecuteChanged();
                AddDocumentCommand.RaiseCanExecuteChanged();
                RetryAnalysisCommand.RaiseCanExecuteChanged();
                SubmitFeedbackCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsPatientSuggestionsOpen
    {
        get => _isPatientSuggestionsOpen;
        set => SetProperty(ref _isPatientSuggestionsOpen, value);
    }

    public bool IsDragOver
    {
        get => _isDragOver;
        set => SetProperty(ref _isDragOver, value);
    }

    public bool IsAnalyzing
    {
        get => _isAnalyzing;
        private set => SetProperty(ref _isAnalyzing, value);
    }

    public bool ShowIcdCodes
    {
        get => _showIcdCodes;
        private set => SetProperty(ref _showIcdCodes, value);
    }

    public bool ShowMosaiqInput
    {
        get => _showMosaiqInput;
        private set => SetProperty(ref _showMosaiqInput, value);
    }

    public bool ShowSimilarPatients
    {
        get => _showSimilarPatients;
        private set => SetProperty(ref _showSimilarPatients, value);
    }

    /// <summary>
    /// Ignores unchanged values and the programmatic write from SelectedPatient. Typed text that
    /// differs from the selected patient's label drops the selection. Any change then restarts the
    /// debounced search; blank text only empties the suggestions.
    /// </summary>
    public string PatientSearchText
    {
        get => _patientSearchText;
        set
        {
            if (!SetProperty(ref _patientSearchText, value))
            {
                return;
            }

            if (_suppressPatientSearch)
            {
                return;
            }

            if (SelectedPatient is not null && !string.Equals(SelectedPatient.DisplayLabel, value, StringComparison.Ordinal))
            {
                SelectedPatient = null;
            }

            TriggerPatientSearch();
        }
    }

    /// <summary>
    /// Selecting a patient writes its label into the search box and closes the suggestions. Setting
    /// null leaves the search text as it is.
    /// </summary>
    public Patient? SelectedPatient
    {
        get => _selectedPatient;
        set
        {
            if (!SetProperty(ref _selectedPatient, value))
            {
                return;
            }

            if (value is not null)
            {
                // Without the flag, the PatientSearchText setter would start a new search for the
                // label just chosen.
                _suppressPatientSearch = true;
                PatientSearchText = value.DisplayLabel;
                _suppressPatientSearch = false;
                IsPatientSuggestionsOpen = false;
            }
        }
    }

    /// <summary>
    /// Replaced by analysis and append, and cleared by ClearResults and SetSelectedPdf; outside
    /// code cannot set it.
    /// </summary>
    public ResultsViewModel? Results
    {
        get => _results;
        private set
        {
            if (SetProperty(ref _results, value))
            {
                // HasResults is derived from this property, so its change is raised here by hand.
                OnPropertyChanged(nameof(HasResults));
                SubmitFeedbackCommand.RaiseCanExecuteChanged();
                AddDocumentCommand.RaiseCanExecuteChanged();
                SendChatCommand.RaiseCanExecuteChanged();
                // Chat edits belong to the fields of the replaced result, so they can no longer be
                // undone.
                _chatEditUndo.Clear();
                UndoChatEditCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool HasResults => Results is not null;

    /// <summary>
    /// The display name and status text are derived from the path, and analysing needs a path, so
    /// all three are refreshed on each change.
    /// </summary>
    public string? SelectedPdfPath
    {
        get => _selectedPdfPath;
        private set
        {
            if (SetProperty(ref _selectedPdfPath, value))
            {
                OnPropertyChanged(nameof(SelectedPdfDisplayName));
                OnPropertyChanged(nameof(SelectedPdfStatus));
                AnalyzeCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string SelectedPdfDisplayName =>
        string.IsNullOrWhiteSpace(SelectedPdfPath)
            ? "Noch keine Datei ausgewählt"
            : Path.GetFileName(SelectedPdfPath);

    public string SelectedPdfStatus =>
        string.IsNullOrWhiteSpace(SelectedPdfPath)
            ? "Nur .pdf-Dateien werden akzeptiert."
            : SelectedPdfPath;

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// Overwrites StatusText, so the next status message from any operation replaces this notice.
    /// </summary>
    public void NotifyUpdateAvailable(string version, string channel) =>
        StatusText = $"Update verfügbar: v{version} (Kanal {channel}) — Einstellungen ⚙ öffnen.";

    public string AnalysisStatusText
    {
        get => _analysisStatusText;
        private set => SetProperty(ref _analysisStatusText, value);
    }

    public string ErrorBanner
    {
        get => _errorBanner;
        private set => SetProperty(ref _errorBanner, value);
    }

    public bool IsErrorVisible
    {
        get => _isErrorVisible;
        private set => SetProperty(ref _isErrorVisible, value);
    }

    public void ClearResults()
    {
        Results = null;
        ClearErrorBanner();
    }

    public bool SetSelectedPdf(string pdfPath)
    {
        // Existence is checked before the extension. A file that passes both checks replaces any
        // current result; the return value tells whether it was taken.
        if (!File.Exists(pdfPath))
        {
            _messageService.ShowError("Dateifehler", "Die ausgewählte PDF-Datei wurde nicht gefunden.");
            return false;
        }

        if (!string.Equals(Path.GetExtension(pdfPath), ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            _messageService.ShowError("Dateifehler", "Es können nur PDF-Dateien ausgewählt werden.");
            return false;
        }

        // Setting the path enables analysing. Clearing Results discards the previous analysis
        // along with its chat undo history.
        SelectedPdfPath = pdfPath;
        Results = null;
        ClearErrorBanner();
        StatusText = $"Bereit zur Analyse: {Path.GetFileName(pdfPath)}";

        // Lokales Session-Recording: nur Aufnahmetechnik, keine
        // Auswirkung auf Analyse, Validierung oder Export.
        var session = RecordingHub.Instance.Current;
        // Records only while a session exists and is recording. Selecting a file works the same
        // without a session.
        if (session is not null && session.IsRecording)
        {
            session.RecordPdf(pdfPath, "pdf-loaded");
            session.RecordAppAction("pdf-selected", Path.GetFileName(pdfPath));
        }
        return true;
    }

    /// <summary>
    /// A blank key, a failed verification and a thrown exception all end in the same call. The tab
    /// flags are therefore refreshed from settings whatever reading the key does.
    /// </summary>
    public void RefreshLicense()
    {
        try
        {
            var key = UserSettings.LicenseKey;
            if (string.IsNullOrWhiteSpace(key))
            {
                ApplyLicenseFlags(false, false, null);
                return;
            }
            var info = LicenseService.Verify(key);
            ApplyLicenseFlags(info.Valid, info.Expired, info);
        }
        catch
        {
            ApplyLicenseFlags(false, false, null);
        }
    }

    /// <summary>
    /// <paramref name="valid"/>/<paramref name="expired"/> steuern nicht die
    /// Tab-Sichtbarkeit – siehe <see cref="RefreshTabVisibility"/>.
    /// </summary>
    private void ApplyLicenseFlags(bool valid, bool expired, LicenseService.LicenseInfo? info)
    {
        RefreshTabVisibility();
    }

    /// <summary>
    /// Public so the flags can be reapplied after the user settings change. Each flag is copied as
    /// stored, independent of the license result.
    /// </summary>
    public void RefreshTabVisibility()
    {
        var tabs = UserSettings.Tabs;
        ShowIcdCodes = tabs.ShowIcdCodes;
        ShowMosaiqInput = tabs.ShowMosaiqInput;
        ShowSimilarPatients = tabs.ShowSimilarPatients;
    }

    /// <summary>
    /// Reads staging values, the Gleason sum, age and ICD codes from the result. The server is
    /// asked only when T, N, M, stage or the ICD list has a value; grading, histology, Gleason or
    /// age alone start no search. The reply is stored on the results object passed in, which may no
    /// longer be the current Results.
    /// </summary>
    private async Task LoadSimilarCasesAsync(StructuredResult result, ResultsViewModel results)
    {
        try
        {
            // TNM, Stadium, Grading und Morphologie werden aus den MaskFields gelesen;
            // fehlt eines, bleibt es leer.
            string Field(string key) =>
                result.MaskFields.FirstOrDefault(f => f.Key == key)?.Value?.Trim() ?? string.Empty;

            var pT = Field("tnmT");
            var pN = Field("tnmN");
            var pM = Field("tnmM");
            var stage = Field("uiccStage");
            var grade = Field("grading");
            var histology = Field("morphologyIcdO");
            var gleason = ParseGleasonSum(Field("gleason"));
            var age = ComputeAge(result.PatientInfo?.BirthDate);
            var icdList = BuildIcdList(result);

            if (string.IsNullOrWhiteSpace(pT) && string.IsNullOrWhiteSpace(pN) &&
                string.IsNullOrWhiteSpace(pM) && string.IsNullOrWhiteSpace(stage) &&
                string.IsNullOrWhiteSpace(icdList))
            {
                // Ohne TNM, Stadium oder ICD-Codes wird keine Suche gestartet.
                return;
            }

            var similar = await _apiClient.GetSimilarCasesAsync(
                pT, pN, pM, stage,
                age,
                gleason,
                grade,
                histology,
                icdList,
                CancellationToken.None);
            results.SetSimilarPatients(similar);
        }
        catch
        {
            // Ähnliche Fälle sind ein optionaler Zusatz — ein Fehler
            // soll die Analyse nicht als Ganzes scheitern lassen.
        }
    }

    /// <summary>
    /// Liest die Gleason-Summe aus dem Roh-Feld: entweder als "x+y" oder als
    /// einzelne Zahl im Bereich 2–10.
    /// </summary>
    private static int? ParseGleasonSum(string? raw)
    {
        // A null or blank field yields no Gleason sum.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Format "x+y".
        var plusMatch = Regex.Match(raw, @"(\d)\s*\+\s*(\d)");
        // One digit on each side of the plus: "Gleason 7 (3+4)" gives 7. A sum outside 2–10 falls
        // through to the single-number rule; "0+1" sums to 1, its first number 0 is also out of
        // range, so the result is null.
        if (plusMatch.Success)
        {
            var combined = int.Parse(plusMatch.Groups[1].Value) + int.Parse(plusMatch.Groups[2].Value);
            if (combined is >= 2 and <= 10)
            {
                return combined;
            }
        }

        // Sonst die erste Zahl im Feld.
        var numberMatch = Regex.Match(raw, @"\d+");
        // Only the first run of digits counts: "Score 8" gives 8, while "12" is out of range and
        // gives null. A digit run too long for an int makes TryParse fail, which also gives null.
        if (numberMatch.Success
            && int.TryParse(numberMatch.Value, out var score)
            && score is >= 2 and <= 10)
        {
            return score;
        }

        return null;
    }

    private static int? ComputeAge(string? birthDate)
    {
        // Without a birth date no age is sent to the similar-case search.
        if (string.IsNullOrWhiteSpace(birthDate))
        {
            return null;
        }

        // The fixed formats are tried first with the invariant culture, then a general parse with
        // the current culture. If both fail, no age is sent.
        if (!DateTime.TryParseExact(birthDate.Trim(), new[] { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var dob) &&
            !DateTime.TryParse(birthDate.Trim(), CultureInfo.CurrentCulture, DateTimeStyles.None, out dob))
        {
            return null;
        }

        var today = DateTime.Today;
        // The year difference is reduced by one when this year's birthday is still ahead, so
        // someone whose birthday falls next month is counted one year younger.
        var age = today.Year - dob.Year;
        if (dob.Date > today.AddYears(-age)) age--;
        // Ages outside 0–130 become null, including the negative age from a birth date in the
        // future.
        return age >= 0 && age <= 130 ? age : null;
    }

    /// <summary>
    /// Trims the codes, drops blanks and removes duplicates ignoring case, keeping the first
    /// spelling. The rest are joined with commas and no spaces: "A1", "a1 ", "B2" gives "A1,B2".
    /// </summary>
    private static string BuildIcdList(StructuredResult result)
    {
        if (result.Icd10 is not { Count: > 0 })
        {
            return string.Empty;
        }

        var codes = result.Icd10
            .Select(d => d.Code?.Trim())
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return string.Join(",", codes);
    }

    /// <summary>
    /// Shown in this order during analysis; the last phase stays until the server answers.
    /// </summary>
    private static readonly string[] AnalysisStatusPhases =
    {
        "Dokument wird gelesen …",
        "Werte werden extrahiert …",
        "Befund wird interpretiert …",
        "Ergebnis wird aufbereitet …"
    };

    /// <summary>
    /// Erfolgsmeldung nach einer Analyse/Ergänzung: was wurde gefunden, nicht nur "abgeschlossen".
    /// Diagnosen aus <see cref="StructuredResult.Icd10"/>, Mosaiq-Staging aus
    /// <see cref="StructuredResult.MaskFields"/> (siehe <see cref="BuildStagingSummary"/>).
    /// </summary>
    private static string BuildAnalysisSummary(StructuredResult result)
    {
        // Counts codes the same way BuildIcdList does, but treats a null Icd10 list as empty, so
        // the summary can read "0 Diagnosen".
        var diagnoses = (result.Icd10 ?? Enumerable.Empty<AnchoredDiagnosis>())
            .Select(d => d.Code?.Trim())
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var diagCount = diagnoses.Count;
        var diagWord = diagCount == 1 ? "Diagnose" : "Diagnosen";
        var summary = $"Analyse abgeschlossen: {diagCount} {diagWord}";
        if (diagCount > 0)
        {
            // Up to three codes are listed. With five codes the text reads "Analyse abgeschlossen:
            // 5 Diagnosen (A, B, C, …)".
            var diagText = string.Join(", ", diagnoses.Take(3));
            if (diagCount > 3)
            {
                diagText += ", …";
            }
            summary += $" ({diagText})";
        }

        var staging = BuildStagingSummary(result);
        // Staging is appended after a separator when present; otherwise the sentence simply ends
        // with a period.
        if (staging.Length != 0)
        {
            return summary + $"  ·  Mosaiq: {staging}.";
        }

        return summary + ".";
    }

    /// <summary>
    /// T, N and M are joined with spaces, skipping blanks, then UICC stage, the raw Gleason text
    /// and grading are added when present. For example, T "pT2", empty N, M "M0" and stage "II"
    /// give "pT2 M0  ·  UICC II".
    /// </summary>
    private static string BuildStagingSummary(StructuredResult result)
    {
        string Field(string key) =>
            result.MaskFields.FirstOrDefault(f => f.Key == key)?.Value?.Trim() ?? string.Empty;

        var stagingParts = new List<string>();
        var tnm = string.Join(" ", new[]
                {
                    Field("tnmT"),
                    Field("tnmN"),
                    Field("tnmM")
                }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (tnm.Length > 0)
        {
            stagingParts.Add(tnm);
        }
        var stage = Field("uiccStage");
        if (stage.Length > 0)
        {
            stagingParts.Add($"UICC {stage}");
        }
        var gleason = Field("gleason");
        if (gleason.Length > 0)
        {
            stagingParts.Add($"Gleason {gleason}");
        }
        var grading = Field("grading");
        if (grading.Length > 0)
        {
            stagingParts.Add($"Grading {grading}");
        }

        return string.Join("  ·  ", stagingParts);
    }

    /// <summary>
    /// Selects and analyses a path in one step. The start is logged before the file is validated.
    /// </summary>
    public async Task AnalyzeFileAsync(string pdfPath)
    {
        DiagnosticLog.Info("Analyse gestartet");
        // A rejected file is not analysed. CanAnalyze blocks a second analysis while one is still
        // running.
        if (SetSelectedPdf(pdfPath) && CanAnalyze())
        {
            await AnalyzePdfAsync(pdfPath);
        }
    }

    private void BrowsePdf()
    {
        // A cancelled dialog returns a blank path and changes nothing. A chosen file is only
        // selected, not analysed.
        var pdfPath = _fileDialogService.PickPdfFile();
        if (!string.IsNullOrWhiteSpace(pdfPath))
        {
            SetSelectedPdf(pdfPath);
        }
    }

    private bool CanAnalyze() => !IsBusy && !string.IsNullOrWhiteSpace(SelectedPdfPath);

    /// <summary>
    /// Überbrückt die Zeit bis zur Serverantwort mit rotierenden Statusphasen —
    /// nicht mit echten Server-Fortschrittsmeldungen.
    /// </summary>
    private void StartAnalysisProgress()
    {
        // Stopping first makes a running timer restart its three-second interval from the first
        // phase.
        _analysisStatusTimer.Stop();
        _analysisStatusPhaseIndex = 0;
        AnalysisStatusText = AnalysisStatusPhases[_analysisStatusPhaseIndex];
        IsAnalyzing = true;
        _analysisStatusTimer.Start();
    }

    private void StopAnalysisProgress()
    {
        // Resets the index and clears the text. A second call leaves the same state, which the
        // finally blocks rely on.
        _analysisStatusTimer.Stop();
        _analysisStatusPhaseIndex = 0;
        AnalysisStatusText = string.Empty;
        IsAnalyzing = false;
    }

    private void AnalysisStatusTimer_OnTick(object? sender, EventArgs e)
    {
        // With four phases, the fourth stays shown after the third tick; the timer keeps ticking
        // until it is stopped.
        if (_analysisStatusPhaseIndex >= AnalysisStatusPhases.Length - 1)
        {
            return;
        }

        _analysisStatusPhaseIndex++;
        AnalysisStatusText = AnalysisStatusPhases[_analysisStatusPhaseIndex];
    }

    private async Task AnalyzeAsync()
    {
        if (string.IsNullOrWhiteSpace(SelectedPdfPath))
        {
            return;
        }

        await AnalyzePdfAsync(SelectedPdfPath);
    }

    private async Task RetryAnalysisAsync()
    {
        // Does nothing until some analysis has run, which also keeps the command disabled via
        // CanRetryAnalysis.
        if (string.IsNullOrWhiteSpace(_lastAnalysisPdfPath))
        {
            return;
        }

        await AnalyzePdfAsync(_lastAnalysisPdfPath);
    }

    private bool CanRetryAnalysis() => !IsBusy && !string.IsNullOrWhiteSpace(_lastAnalysisPdfPath);

    private async Task AnalyzePdfAsync(string pdfPath)
    {
        if (string.IsNullOrWhiteSpace(pdfPath))
        {
            return;
        }

        // Retry may pass a path other than the current selection. Setting SelectedPdfPath here
        // neither re-checks the file nor clears Results.
        if (!string.Equals(SelectedPdfPath, pdfPath, StringComparison.Ordinal))
        {
            SelectedPdfPath = pdfPath;
        }

        // Stored before the call, so Retry becomes available even when this analysis fails.
        _lastAnalysisPdfPath = pdfPath;
        RetryAnalysisCommand.RaiseCanExecuteChanged();
        // Keeps analyse, append, retry and feedback disabled until the finally block, including
        // during the similar-case lookup.
        IsBusy = true;
        ClearErrorBanner();
        StatusText = "Dokument wird analysiert...";
        StartAnalysisProgress();

        try
        {
            var result = await _apiClient.AnalyzeStructuredAsync(pdfPath, CancellationToken.None);
            // Replacing Results clears the chat undo stack. The first diagnosis that has a page is
            // preselected, or none if no diagnosis has one.
            Results = new ResultsViewModel(result);
            Results.SelectedDiagnosis = Results.Diagnoses.FirstOrDefault(diagnosis => diagnosis.HasPage);
            ClearErrorBanner();
            StatusText = BuildAnalysisSummary(result);
            if (Results is { HasUsablePaceValues: false })
            {
                StatusText += "  ·  ⚠ Keine verwertbaren PACE-Felder — bei zusammengeführten PDFs bitte prüfen, ob es derselbe Patient ist.";
            }
            var loaded = Results;
            DiagnosticLog.Info($"Analyse abgeschlossen: {loaded?.PaceFields.Count ?? 0} PACE-Felder");
            // Handlers run inside the try. An exception they throw is handled like a failed
            // analysis, although Results already holds the new result.
            AnalysisCompleted?.Invoke(this, result);
            // Progress stops before the similar-case lookup, so the phase text does not keep
            // rotating, while IsBusy stays true until the lookup ends.
            StopAnalysisProgress();
            if (loaded is not null)
            {
                await LoadSimilarCasesAsync(result, loaded);
            }
        }
        catch (Exception exception)
        {
            DiagnosticLog.Error("Analyse fehlgeschlagen", exception);
            StopAnalysisProgress();
            StatusText = "Die Analyse ist fehlgeschlagen.";
            var mapped = ConnectionErrorMapper.MapToUserMessage(exception);
            // Mapped connection errors go to the banner; any other error opens a dialog with the
            // raw exception message.
            if (mapped is not null)
            {
                ShowErrorBanner(mapped);
            }
            else
            {
                _messageService.ShowError("Analysefehler", $"Die Analyse konnte nicht durchgeführt werden.\n\n{exception.Message}");
            }
        }
        finally
        {
            // Covers any path that left the progress display running.
            if (IsAnalyzing)
            {
                StopAnalysisProgress();
            }
            IsBusy = false;
        }
    }

    public void ReportViewerInitializationFailure(Exception exception)
    {
        _messageService.ShowError("PDF-Vorschau", $"Die PDF-Vorschau konnte nicht initialisiert werden.\n\n{exception.Message}");
    }

    public void ReportPdfMergeFailure(Exception exception)
    {
        _messageService.ShowError("PDF-Zusammenführung", $"Die ausgewählten PDF-Dateien konnten nicht zusammengeführt werden.\n\n{exception.Message}");
    }

    /// <summary>
    /// False when there is no result.
    /// </summary>
    public bool HasUsablePaceValues => Results?.HasUsablePaceValues ?? false;

    public const string EmptyPaceWarningTitle = "Analyse ohne verwertbare Felder";

    public const string EmptyPaceWarningMessage = "Die Analyse ergab keine verwertbaren Felder für die Word-Vorlage.\n\nBei zusammengeführten PDFs bitte prüfen, ob es sich um denselben Patienten handelt — unterschiedliche Patienten bitte getrennt analysieren.";

    public void ShowEmptyPaceWarning()
    {
        _messageService.ShowError(EmptyPaceWarningTitle, EmptyPaceWarningMessage);
    }

    /// <summary>
    /// Rendert die PACE-Vorlage (Word) stumm aus dem aktuellen Analysestand — ohne Dateidialog,
    /// Status oder Öffnen. Ohne Analyse mit PACE-Feldern oder bei einem Fehler <c>null</c>.
    /// </summary>
    public Task<byte[]?> GetPaceTemplateDocxAsync() => GetPaceTemplateDocxAsync(regions: null);

    /// <summary>
    /// Word-Render mit den in der Dokumentvorschau sichtbaren Regionen: Text-Zone/Checkbox-Markierung(en)
    /// werden im docx an genau der Stelle geschrieben, die der User in der Überlagerung platziert bzw. gesetzt hat.
    /// </summary>
    public async Task<byte[]?> GetPaceTemplateDocxAsync(IReadOnlyList<WordRegion>? regions)
    {
        // Needs a result with at least one PACE field. Only the visible fields are sent for
        // rendering.
        var results = Results;
        if (results is null || results.PaceFields.Count == 0)
        {
            return null;
        }

        try
        {
            return await _apiClient.DownloadPaceTemplateDocxAsync(
                results.VisiblePaceFields,
                results.Source.PatientInfo,
                regions,
                CancellationToken.None);
        }
        catch
        {
            // Kein Fallback auf das generische PACE-Sheet: der Aufrufer braucht eine echte
            // Vorlage mit Positionsinformationen.
            return null;
        }
    }

    /// <summary>
    /// Speichern-Button im Word-Reitermodus: rendert die PACE-Vorlage (Word) mit allen
    /// in der Dokumentvorschau platzierten Regionen in eine vom Benutzer gewählte .docx.
    /// </summary>
    public async Task SaveEditedWordDocxAsync(IReadOnlyList<WordRegion>? regions)
    {
        try
        {
            // Characters that are invalid in file names are removed from the patient name by
            // splitting on them and rejoining; a missing name gives "Patient".
            var patientLabel = string.Concat((Results?.Source.PatientInfo?.Name ?? "Patient").Split(Path.GetInvalidFileNameChars()));
            var target = _fileDialogService.SaveFile(
                $"PACE_Vorlage_{patientLabel}.docx",
                "Word-Dokumente (*.docx)|*.docx",
                ".docx",
                "PACE-Vorlage (Word) speichern");
            // The target is chosen before rendering, so cancelling the dialog skips the server
            // call.
            if (string.IsNullOrWhiteSpace(target))
            {
                return;
            }

            var bytes = await GetPaceTemplateDocxAsync(regions);
            // A null or empty render, from a missing result or a server error, becomes an
            // exception so it reaches the single error dialog below.
            if (bytes is null || bytes.Length == 0)
            {
                throw new InvalidOperationException("Die Word-Vorlage konnte nicht erzeugt werden.");
            }

            await File.WriteAllBytesAsync(target, bytes);
            StatusText = $"PACE-Vorlage (Word) gespeichert: {Path.GetFileName(target)}";
            try
            {
                // Opens the saved file with its associated program through the shell.
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            }
            catch
            {
                // Datei wurde gespeichert; automatisches Öffnen ist nur Komfort.
            }
        }
        catch (Exception exception)
        {
            _messageService.ShowError("PACE-Export", $"Die Word-Vorlage konnte nicht gespeichert werden.\n\n{exception.Message}");
        }
    }

    /// <summary>
    /// PACE-Export als server-gerendertes PDF-Sheet. Gemeinsamer Datei-/Öffnen-Pfad mit den
    /// Vorlagen-Varianten, nur der Endpoint unterscheidet sich.
    /// </summary>
    public Task DownloadPaceSheetAsync() => DownloadPaceAsync(PaceExport.General);

    /// <summary>
    /// PACE-Export als server-gerenderte Original-Vorlage (PDF), gefüllt mit den sichtbaren Feldern.
    /// </summary>
    public Task DownloadPaceTemplateSheetAsync() => DownloadPaceAsync(PaceExport.TemplatePdf);

    /// <summary>
    /// PACE-Export als editierbare Word-Datei.
    /// </summary>
    public Task DownloadPaceTemplateDocxSheetAsync() => DownloadPaceAsync(PaceExport.TemplateDocx);

    /// <summary>
    /// Chooses the server endpoint, the save dialog and the default file name for one PACE export.
    /// </summary>
    private enum PaceExport
    {
        General,
        TemplatePdf,
        TemplateDocx
    }

    /// <summary>
    /// Unlike SaveEditedWordDocxAsync, this renders first and asks for the target afterwards, so
    /// cancelling the dialog discards bytes already downloaded.
    /// </summary>
    private async Task DownloadPaceAsync(PaceExport export)
    {
        var results = Results;
        if (results is null || results.PaceFields.Count == 0)
        {
            return;
        }

        try
        {
            var patient = results.Source.PatientInfo;
            var fields = results.VisiblePaceFields;
            // Any value other than the two template exports falls to the default arm, the general
            // PACE sheet.
            byte[] bytes = export switch
            {
                PaceExport.TemplatePdf => await _apiClient.DownloadPaceTemplatePdfAsync(fields, patient, CancellationToken.None),
                PaceExport.TemplateDocx => await _apiClient.DownloadPaceTemplateDocxAsync(fields, patient, null, CancellationToken.None),
                _ => await _apiClient.DownloadPacePdfAsync(fields, patient, CancellationToken.None)
            };

            var patientLabel = string.Concat((patient?.Name ?? "Patient").Split(Path.GetInvalidFileNameChars()));
            var isDocx = export == PaceExport.TemplateDocx;
            // General gives "PACE_<name>.pdf", TemplatePdf gives "PACE_Vorlage_<name>.pdf", and
            // TemplateDocx gives "PACE_Vorlage_<name>.docx".
            var fileBase = export == PaceExport.General ? "PACE" : "PACE_Vorlage";
            var target = isDocx
                ? _fileDialogService.SaveFile($"{fileBase}_{patientLabel}.docx", "Word-Dokumente (*.docx)|*.docx", ".docx", "PACE-Vorlage (Word) speichern")
                : _fileDialogService.SavePdfFile($"{fileBase}_{patientLabel}.pdf");
            if (string.IsNullOrWhiteSpace(target))
            {
                return;
            }

            await File.WriteAllBytesAsync(target, bytes);
            var label = export switch
            {
                PaceExport.TemplatePdf => "PACE-Vorlage (Original)",
                PaceExport.TemplateDocx => "PACE-Vorlage (Word)",
                _ => "PACE-Sheet"
            };
            StatusText = $"{label} gespeichert: {Path.GetFileName(target)}";
            try
            {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            }
            catch
            {
                // Datei wurde gespeichert; automatisches Öffnen ist nur Komfort.
            }
        }
        catch (Exception exception)
        {
            // Render, save and dialog errors all end in this one message; a cancelled dialog
            // returns earlier without one.
            _messageService.ShowError("PACE-Export", $"Der PACE-Export konnte nicht erstellt werden.\n\n{exception.Message}");
        }
    }

    /// <summary>
    /// Feedback needs a result, and it is blocked while an analysis, append or earlier submission
    /// is running.
    /// </summary>
    private bool CanSubmitFeedback() => !IsBusy && Results is not null;

    /// <summary>
    /// Sendet die manuellen Änderungen (rot/grün/Ergänzt) als Feld-Korrekturen an
    /// den Server – Input für das Feintuning (rot=false, grün=true).
    /// </summary>
    private async Task SubmitFeedbackAsync()
    {
        var results = Results;
        if (results is null)
        {
            return;
        }

        // Without corrections only the status changes: no server call is made and IsBusy is never
        // set.
        var corrections = results.BuildFieldCorrections();
        if (corrections.Count == 0)
        {
            StatusText = "Keine Feld-Bewertungen zum Senden.";
            return;
        }

        IsBusy = true;
        StatusText = "Korrekturen werden gespeichert...";

        try
        {
            var saved = await _apiClient.SubmitFieldCorrectionsAsync(corrections, CancellationToken.None);
            // Shows the count of saved corrections that the server returned, which may differ from
            // the number sent.
            StatusText = $"{saved} Korrektur(en) für das Feintuning gespeichert.";
        }
        catch (Exception exception)
        {
            StatusText = "Korrekturen konnten nicht gespeichert werden.";
            _messageService.ShowError("Feedback", $"Die Korrekturen konnten nicht gespeichert werden.\n\n{exception.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Appends a further PDF to the current analysis. It needs the current result's ExtractionJson,
    /// which is sent along with the new file.
    /// </summary>
    private async Task AddDocumentAsync()
    {
        var results = Results;
        if (results is null || results.Source.ExtractionJson is null)
        {
            return;
        }

        var pdfPath = _fileDialogService.PickPdfFile();
        if (string.IsNullOrWhiteSpace(pdfPath))
        {
            return;
        }

        DiagnosticLog.Info("Analyse-Ergänzung gestartet");
        // Keys of fields changed by hand or by the chat are sent with the append. Blank keys are
        // dropped and duplicates are removed, ignoring case.
        var correctedFieldKeys = results.PaceFields
            .Where(f => f.IsEdited || f.IsDockyEdited)
            .Select(f => f.Key)
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        IsBusy = true;
        ClearErrorBanner();
        StatusText = "Dokument wird ergänzt...";
        StartAnalysisProgress();

        try
        {
            // SelectedPdfPath and _lastAnalysisPdfPath stay unchanged, so Retry still re-analyses
            // the earlier file alone.
            var result = await _apiClient.AppendStructuredAsync(
                pdfPath,
                results.Source.ExtractionJson,
                correctedFieldKeys,
                Path.GetFileName(pdfPath),
                CancellationToken.None);
            // The appended result replaces the whole previous one, including its undo stack. The
            // steps from here mirror AnalyzePdfAsync.
            Results = new ResultsViewModel(result);
            Results.SelectedDiagnosis = Results.Diagnoses.FirstOrDefault(diagnosis => diagnosis.HasPage);
            ClearErrorBanner();
            StatusText = BuildAnalysisSummary(result);
            if (Results is { HasUsablePaceValues: false })
            {
                StatusText += "  ·  ⚠ Keine verwertbaren PACE-Felder — bei zusammengeführten PDFs bitte prüfen, ob es derselbe Patient ist.";
            }
            var loaded = Results;
            DiagnosticLog.Info($"Analyse-Ergänzung abgeschlossen: {loaded?.PaceFields.Count ?? 0} PACE-Felder");
            AnalysisCompleted?.Invoke(this, result);
            StopAnalysisProgress();
            if (loaded is not null)
            {
                await LoadSimilarCasesAsync(result, loaded);
            }
        }
        catch (Exception exception)
        {
            DiagnosticLog.Error("Analyse-Ergänzung fehlgeschlagen", exception);
            StopAnalysisProgress();
            StatusText = "Die Ergänzung ist fehlgeschlagen.";
            var mapped = ConnectionErrorMapper.MapToUserMessage(exception);
            if (mapped is not null)
            {
                ShowErrorBanner(mapped);
            }
            else
            {
                _messageService.ShowError("Ergänzungsfehler", $"Das Dokument konnte nicht ergänzt werden.\n\n{exception.Message}");
            }
        }
        finally
        {
            if (IsAnalyzing)
            {
                StopAnalysisProgress();
            }
            IsBusy = false;
        }
    }

    /// <summary>
    /// Append needs an extraction from an earlier analysis and is blocked while another operation
    /// runs.
    /// </summary>
    private bool CanAddDocument() => !IsBusy && Results?.Source.ExtractionJson is not null;

    private void ShowErrorBanner(string message)
    {
        ErrorBanner = message;
        IsErrorVisible = true;
    }

    /// <summary>
    /// Called before each operation and after its success, so a banner from an earlier failure
    /// never outlives a new attempt.
    /// </summary>
    private void ClearErrorBanner()
    {
        ErrorBanner = string.Empty;
        IsErrorVisible = false;
    }

    private void TriggerPatientSearch()
    {
        // The previous wait or request is cancelled and its source disposed before anything else,
        // so its results are dropped.
        _patientSearchDebounceCts?.Cancel();
        _patientSearchDebounceCts?.Dispose();
        _patientSearchDebounceCts = null;

        if (string.IsNullOrWhiteSpace(PatientSearchText))
        {
            PatientSearchResults.Clear();
            IsPatientSuggestionsOpen = false;
            return;
        }

        var cts = new CancellationTokenSource();
        _patientSearchDebounceCts = cts;
        // Started without awaiting. SearchPatientsAsync handles its own errors, so nothing is left
        // unobserved.
        _ = SearchPatientsAsync(PatientSearchText.Trim(), cts.Token);
    }

    private async Task SearchPatientsAsync(string query, CancellationToken cancellationToken)
    {
        try
        {
            // A 350 ms debounce: text typed within that time cancels this wait, and the
            // cancellation is swallowed below.
            await Task.Delay(350, cancellationToken);

            var patients = await _apiClient.SearchPatientsAsync(query, cancellationToken);
            // Checked again after the server call, so a reply that arrives after a newer keystroke
            // cannot overwrite newer suggestions.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            PatientSearchResults.Clear();
            foreach (var patient in patients)
            {
                PatientSearchResults.Add(patient);
            }

            // The suggestion list opens only when there are results, and the status reports the
            // count either way.
            IsPatientSuggestionsOpen = PatientSearchResults.Count > 0;
            StatusText = PatientSearchResults.Count == 0
                ? "Keine passenden Patienten gefunden. Analyse kann trotzdem ohne Auswahl gestartet werden."
                : $"{PatientSearchResults.Count} Patientenvorschläge geladen.";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Any other failure clears and closes the suggestions, then shows the mapped message,
            // or the raw message when none is mapped.
            PatientSearchResults.Clear();
            IsPatientSuggestionsOpen = false;
            StatusText = "Patientensuche nicht verfügbar.";
            var message = ConnectionErrorMapper.MapToUserMessage(exception) ?? exception.Message;
            _messageService.ShowError("Patientensuche", $"Die Patientensuche ist fehlgeschlagen.\n\n{message}");
        }
    }
}
