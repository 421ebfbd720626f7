using System;
using System.Threading;
using System.Threading.Tasks;

namespace StrahlenklinikClient.Services;

/// <summary>
/// Automation entry point that walks the app along its real user-driven code paths.
/// </summary>
public interface ITestHookHost
{
    /// <summary>Returns the current automation state.</summary>
    Task<TestHookState> GetStateAsync();

    /// <summary>Loads a PDF through the real loader/analyze path (same as dropping a file).</summary>
    Task OpenAsync(string pdfPath);

    /// <summary>Runs the analysis exactly as the Analysieren button would.</summary>
    Task AnalyzeAsync();

    /// <summary>Sets a field through the app's own write path.</summary>
    Task SetFieldAsync(string key, string value);

    /// <summary>Sets a field-backed checkbox through the app's own write path.</summary>
    Task SetCheckboxAsync(string key, bool isChecked);

    /// <summary>Switches the left document tab exactly like clicking the tab header.</summary>
    Task SwitchTabAsync(string tab);

    /// <summary>Opens or closes the Docky window ("open", "close").</summary>
    Task DockyAsync(string action);

    /// <summary>
    /// Waits until the whole stack is quiescent.
    /// </summary>
    Task WaitForStableAsync(CancellationToken cancellationToken);

    /// <summary>Starts all over from zero, like starting the app over.</summary>
    Task ResetAsync();

    /// <summary>
    /// Fired for each user action the client performs, whether by hand or through this hook — see
    /// <see cref="TestHookInteraction" />.
    /// </summary>
    event EventHandler<TestHookInteraction> InteractionOccurred;
}

/// <summary>Record/replay event-type vocabulary for the test-hook screen recording.</summary>
public static class RecordEventTypes
{
    /// <summary>
    /// These strings are stored in recordings and matched on replay. Renaming one leaves older
    /// recordings holding an unknown event type.
    /// </summary>
    public const string PdfSelected = "pdf-selected";
    /// <summary>
    /// Each type lines up with one host action: pdf-selected with OpenAsync, analyze with
    /// AnalyzeAsync, and so on through docky with DockyAsync.
    /// </summary>
    public const string Analyze = "analyze";
    public const string FieldSet = "field-set";
    public const string Checkbox = "checkbox";
    public const string TabSwitch = "tab-switch";
    public const string Docky = "docky";
}
