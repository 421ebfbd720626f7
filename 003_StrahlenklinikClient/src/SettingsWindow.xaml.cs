/*
 * Loads every setting from UserSettings into the controls on construction and writes them back
 * only on Save. The exception is the licence key, which its own button stores at once.
 * LicenseSaved fires on each click of that button, but from Save only when the key actually
 * changed. The update check uses the channel selected in the box, even before Save.
 */
using System.Net.Http;
using System.Windows;
using StrahlenklinikClient.Services;

namespace StrahlenklinikClient;

/// <summary>
/// Settings dialog: licence key, the three result tabs, the update channel and an update check on
/// that channel. Everything is stored through <see cref="UserSettings"/>.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// A single static client is shared by every settings window; each request is limited to 15
    /// seconds.
    /// </summary>
    private static readonly HttpClient UpdateHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

    public SettingsWindow()
    {
        InitializeComponent();
        LicenseKeyBox.Text = UserSettings.LicenseKey;
        var tabs = UserSettings.Tabs;
        ShowIcdCodesBox.IsChecked = tabs.ShowIcdCodes;
        ShowMosaiqInputBox.IsChecked = tabs.ShowMosaiqInput;
        ShowSimilarPatientsBox.IsChecked = tabs.ShowSimilarPatients;
        UpdateChannelBox.ItemsSource = Enum.GetValues<UpdateChannel>();
        UpdateChannelBox.SelectedItem = UserSettings.UpdateChannel;
        UpdateStatusText.Text = $"Installierte Version: {UpdateService.CurrentVersion()}";
    }

    /// <summary>Raised after the licence key was saved.</summary>
    public event EventHandler? LicenseSaved;

    /// <summary>
    /// Falls back to Prod when the box has no UpdateChannel selected.
    /// </summary>
    private UpdateChannel SelectedChannel => UpdateChannelBox.SelectedItem is UpdateChannel channel ? channel : UpdateChannel.Prod;

    private void SaveLicense_OnClick(object sender, RoutedEventArgs e)
    {
        // Trimmed so that spaces pasted around the key are not stored.
        UserSettings.LicenseKey = LicenseKeyBox.Text.Trim();
        LicenseSaved?.Invoke(this, EventArgs.Empty);
    }

    private async void CheckForUpdates_OnClick(object sender, RoutedEventArgs e)
    {
        var channel = SelectedChannel;
        UpdateStatusText.Text = $"Suche nach Updates im Kanal {channel} …";
        // The continuation runs on the UI thread, so the status text can be set directly.
        var result = await UpdateService.CheckAsync(channel, UpdateHttp);
        UpdateStatusText.Text = result.Status switch
        {
            UpdateStatus.UpdateAvailable => $"Installiert: {result.CurrentVersion} · Neueste Version: {result.LatestVersion} – Update verfügbar"
                + (string.IsNullOrWhiteSpace(result.Url) ? "." : $": {result.Url}"),
            UpdateStatus.UpToDate => $"Installiert: {result.CurrentVersion} · Neueste Version: {result.LatestVersion} – aktuell.",
            _ => $"Installiert: {result.CurrentVersion} · Die Update-Prüfung ist fehlgeschlagen.",
        };
    }

    private void Save_OnClick(object sender, RoutedEventArgs e)
    {
        var key = LicenseKeyBox.Text.Trim();
        // Ordinal comparison of the trimmed text with the stored key, made before the key is
        // overwritten.
        var keyChanged = !string.Equals(key, UserSettings.LicenseKey, StringComparison.Ordinal);
        UserSettings.LicenseKey = key;
        // IsChecked == true turns an unset (null) checkbox into false.
        UserSettings.Tabs = new TabVisibility(
            ShowIcdCodesBox.IsChecked == true,
            ShowMosaiqInputBox.IsChecked == true,
            ShowSimilarPatientsBox.IsChecked == true);
        UserSettings.UpdateChannel = SelectedChannel;
        if (keyChanged) LicenseSaved?.Invoke(this, EventArgs.Empty);
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }
}
