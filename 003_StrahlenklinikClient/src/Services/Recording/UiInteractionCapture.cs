using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using GarneLia;

namespace StrahlenklinikClient.Services.Recording;

/// <summary>
/// Schreibt Mausbewegungen, Klicks, Rad, Tasten und Eingaben als strukturierte Ereignisse in
/// die laufende Aufnahme. Ein einzelner Aufruf am Hauptfenster erfasst alle Fenster der App,
/// da die Ereignisse als <c>*.Preview*</c>-Routing auf <see cref="UIElement"/> registriert werden
/// und damit app-weit – auch in späteren Fenstern – ankommen.
/// </summary>
public sealed class UiInteractionCapture
{
    private readonly RecordingHub _hub;
    private Window? _referenceWindow;
    private bool _installed;
    private object? _routeInProgress;

    /// <summary>Wird bei jedem aufgezeichneten Nutzerereignis ausgelöst.</summary>
    public Action? OnUserAction { get; set; }

    /// <summary>
    /// Without an explicit hub, the shared RecordingHub.Instance is used.
    /// </summary>
    public UiInteractionCapture(RecordingHub? hub = null)
    {
        _hub = hub ?? RecordingHub.Instance;
    }

    /// <summary>
    /// Registriert die Klassen-Handler einmalig für die gesamte App und legt das Bezugsfenster fest.
    /// </summary>
    public void Install(Window referenceWindow)
    {
        // WPF class handlers cannot be unregistered, so a second Install would record every event
        // twice. The first call therefore also fixes the reference window until SetReferenceWindow
        // changes it.
        if (_installed) return;
        _installed = true;
        _referenceWindow = referenceWindow;

        // The final true (handledEventsToo) means events that a control has already marked handled
        // are still recorded.
        EventManager.RegisterClassHandler(typeof(UIElement), UIElement.PreviewMouseMoveEvent, new MouseEventHandler(OnPreviewMouseMove), true);
        EventManager.RegisterClassHandler(typeof(UIElement), UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler(OnPreviewMouseDown), true);
        EventManager.RegisterClassHandler(typeof(UIElement), UIElement.PreviewMouseUpEvent, new MouseButtonEventHandler(OnPreviewMouseUp), true);
        EventManager.RegisterClassHandler(typeof(UIElement), UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(OnPreviewMouseWheel), true);
        EventManager.RegisterClassHandler(typeof(UIElement), UIElement.PreviewKeyDownEvent, new KeyEventHandler(OnPreviewKeyDown), true);
        EventManager.RegisterClassHandler(typeof(UIElement), UIElement.PreviewTextInputEvent, new TextCompositionEventHandler(OnPreviewTextInput), true);
        EventManager.RegisterClassHandler(typeof(UIElement), UIElement.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnGotKeyboardFocus), true);
        // When a TextBox loses focus, its whole content is written as one more text-input event,
        // in addition to the per-character events from PreviewTextInput.
        EventManager.RegisterClassHandler(typeof(TextBox), UIElement.LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnTextBoxCommitted), true);
        // Checked and Unchecked share one handler; the new state is read from IsChecked.
        EventManager.RegisterClassHandler(typeof(ToggleButton), ToggleButton.CheckedEvent, new RoutedEventHandler(OnToggle), true);
        EventManager.RegisterClassHandler(typeof(ToggleButton), ToggleButton.UncheckedEvent, new RoutedEventHandler(OnToggle), true);
    }

    /// <summary>
    /// Bezugsfenster für die Positionsangabe. Positionen werden in den Koordinaten des
    /// <em>erfassenden</em> Fensters gespeichert, nicht in denen des Fensters,
    /// über dem die Maus gerade steht – so bleibt der Replay-Cursor in jeder Ansicht korrekt.
    /// </summary>
    public void SetReferenceWindow(Window window)
    {
        _referenceWindow = window;
    }

    /// <summary>
    /// Hält die Fenstergröße in der Aufnahme fest, damit der Replayer Mauspositionen in der
    /// richtigen Fläche darstellt.
    /// </summary>
    public void RecordWindowBounds(double width, double height)
    {
        var session = _hub.Current;
        if (session == null) return;
        // Records window-bounds even when the session is not recording, unlike the handlers that
        // go through Active.
        session.RecordUi("window-bounds", null, null, null, null, null, null, null, null, false, width, height);
    }

    private SessionRecorder? Active
    {
        get
        {
            var session = _hub.Current;
            // Null both without a session and while the session exists but is not recording, so
            // every handler returns early.
            return session is { IsRecording: true } ? session : null;
        }
    }

    /// <summary>
    /// Kehrt zurück, wenn dieses Ereignis bereits an einem anderen Element seiner Route
    /// bearbeitet wurde. Die Klassen-Handler laufen für jedes Element auf der Route – ohne
    /// diese Prüfung würde dieselbe Aktion mehrfach geschrieben, im Replay also doppelt geklickt.
    /// </summary>
    private bool IsRepeatOfSameRoute(RoutedEventArgs e)
    {
        // Each routed event passes one args object along its whole route, so reference equality
        // marks a repeat. Only the latest args object is kept.
        if (_routeInProgress == e) return true;
        _routeInProgress = e;
        return false;
    }

    private void OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        var session = Active;
        if (session == null || IsRepeatOfSameRoute(e)) return;
        try
        {
            var position = PositionIn(e);
            // Without a loaded reference window, moves are dropped entirely, whereas clicks are
            // still recorded with a null position.
            if (position == null) return;
            session.RecordMouseMove(position.Value.X, position.Value.Y);
        }
        catch (Exception) { }
    }

    private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // OnUserAction fires once per mouse-down route, never for mouse-up, wheel or keys.
        if (!RecordMouseButton(e, "mouse-down")) return;
        try { OnUserAction?.Invoke(); }
        catch (Exception) { }
    }

    private void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        RecordMouseButton(e, "mouse-up");
    }

    /// <returns><c>true</c> bei der ersten Bearbeitung dieses Ereignisses, die aufgezeichnet hat.</returns>
    private bool RecordMouseButton(MouseButtonEventArgs e, string type)
    {
        var session = Active;
        if (session == null || IsRepeatOfSameRoute(e)) return false;
        try
        {
            var element = e.OriginalSource as DependencyObject;
            var position = PositionIn(e);
            session.RecordUi(
                type: type,
                target: ElementIdentity.Describe(element),
                targetType: ElementIdentity.TypeOf(element),
                targetText: ElementIdentity.IsSensitive(element) ? null : ElementIdentity.TextOf(element),
                x: position?.X, y: position?.Y,
                button: e.ChangedButton.ToString().ToLowerInvariant(),
                key: null, value: null,
                forceMask: ElementIdentity.IsSensitive(element));
        }
        catch (Exception) { }
        // Returns true even if RecordUi threw, so OnUserAction still fires for that click.
        return true;
    }

    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var session = Active;
        if (session == null || IsRepeatOfSameRoute(e)) return;
        try
        {
            var element = e.OriginalSource as DependencyObject;
            var position = PositionIn(e);
            session.RecordUi("mouse-wheel", ElementIdentity.Describe(element), ElementIdentity.TypeOf(element),
                null, position?.X, position?.Y, null, null, e.Delta.ToString(), false);
        }
        catch (Exception) { }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var session = Active;
        if (session == null || IsRepeatOfSameRoute(e)) return;
        try
        {
            var element = e.OriginalSource as DependencyObject;
            var sensitive = ElementIdentity.IsSensitive(element);
            // For protected elements only the fact of a key press is kept, not which key.
            session.RecordUi("key-down", ElementIdentity.Describe(element), ElementIdentity.TypeOf(element),
                null, null, null, null,
                key: sensitive ? null : DescribeKey(e),
                value: null, forceMask: sensitive);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Taste einschließlich aktueller Modifikatoren. Bei Systemtasten (etwa mit Alt) meldet WPF
    /// <c>Key.System</c>; die eigentliche Taste steht dann in <c>SystemKey</c>.
    /// </summary>
    private static string DescribeKey(KeyEventArgs e)
    {
        // Modifiers come from the live keyboard state. The prefix order is fixed: Ctrl+Shift+S is
        // written "Strg+Umschalt+S" whatever order the keys were pressed in.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        if (modifiers == ModifierKeys.None) return key.ToString();

        var prefix = string.Empty;
        if (modifiers.HasFlag(ModifierKeys.Control)) prefix += "Strg+";
        if (modifiers.HasFlag(ModifierKeys.Alt)) prefix += "Alt+";
        if (modifiers.HasFlag(ModifierKeys.Shift)) prefix += "Umschalt+";
        if (modifiers.HasFlag(ModifierKeys.Windows)) prefix += "Win+";
        return prefix + key;
    }

    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        var session = Active;
        if (session == null || IsRepeatOfSameRoute(e)) return;
        try
        {
            var element = e.OriginalSource as DependencyObject;
            var sensitive = ElementIdentity.IsSensitive(element);
            session.RecordUi("text-input", ElementIdentity.Describe(element), ElementIdentity.TypeOf(element),
                null, null, null, null, key: null,
                value: sensitive ? null : e.Text, forceMask: sensitive);
        }
        catch (Exception) { }
    }

    private void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        var session = Active;
        if (session == null || IsRepeatOfSameRoute(e)) return;
        try
        {
            // The newly focused element comes from NewFocus, not OriginalSource.
            var element = e.NewFocus as DependencyObject;
            session.RecordUi("focus-changed", ElementIdentity.Describe(element), ElementIdentity.TypeOf(element),
                null, null, null, null, null, null, ElementIdentity.IsSensitive(element));
        }
        catch (Exception) { }
    }

    private void OnTextBoxCommitted(object sender, KeyboardFocusChangedEventArgs e)
    {
        var session = Active;
        if (session == null || sender is not TextBox box) return;
        try
        {
            var sensitive = ElementIdentity.IsSensitive(box);
            // Element type is fixed to "TextBox" here, and for protected boxes the text is null.
            session.RecordUi("text-input", ElementIdentity.Describe(box), "TextBox",
                null, null, null, null, null, sensitive ? null : box.Text, sensitive);
        }
        catch (Exception) { }
    }

    private void OnToggle(object sender, RoutedEventArgs e)
    {
        var session = Active;
        if (session == null || sender is not ToggleButton toggle) return;
        try
        {
            // The state goes into the value slot, and an indeterminate state (IsChecked null)
            // is written as "unchecked".
            session.RecordUi("app-action", ElementIdentity.Describe(toggle), ElementIdentity.TypeOf(toggle),
                ElementIdentity.TextOf(toggle), null, null, null, null,
                toggle.IsChecked == true ? "checked" : "unchecked",
                ElementIdentity.IsSensitive(toggle));
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Maus in den Koordinaten des Bezugsfensters. Liegt sie über einem anderen Fenster, können
    /// die Werte außerhalb des Rahmens liegen.
    /// </summary>
    private Point? PositionIn(MouseEventArgs e)
    {
        // Null when the window is not loaded, or when GetPosition throws.
        if (_referenceWindow is not { IsLoaded: true }) return null;
        try { return e.GetPosition(_referenceWindow); }
        catch (Exception) { return null; }
    }
}
