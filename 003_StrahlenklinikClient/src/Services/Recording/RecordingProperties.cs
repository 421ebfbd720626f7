using System.Windows;

namespace StrahlenklinikClient.Services.Recording;

/// <summary>
/// Attached property <c>Sensitive</c>: marks a subtree that holds personal data. Its input is not
/// recorded as text and it is blacked out in recorded frames.
/// </summary>
public static class RecordingProperties
{
    public static readonly DependencyProperty SensitiveProperty = DependencyProperty.RegisterAttached(
        "Sensitive", typeof(bool), typeof(RecordingProperties), new PropertyMetadata(false));

    public static bool GetSensitive(DependencyObject element) => (bool)element.GetValue(SensitiveProperty);

    public static void SetSensitive(DependencyObject element, bool value) => element.SetValue(SensitiveProperty, value);
}
