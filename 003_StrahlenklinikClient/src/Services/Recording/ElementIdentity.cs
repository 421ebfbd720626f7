/*
 * Builds text descriptions of WPF elements for recorded events: a slash-joined path of named
 * ancestors, an optional data key, the type name and a short visible label. ParentOf finds
 * ancestors, preferring the visual tree and falling back to the logical one. IsSensitive walks the
 * same chain to flag elements that sit inside a PasswordBox or are marked sensitive.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace StrahlenklinikClient.Services.Recording;

/// <summary>
/// Leitet fuer die Wiedergabe einen stabilen Bezeichner eines Steuerelements aus seinen
/// benannten Vorfahren ab; der visuelle Baum hat Vorrang, der logische dient als Rueckfall.
/// </summary>
public static class ElementIdentity
{
    /// <summary>Maximale Anzahl benannter Elemente in der Kette (plus eins).</summary>
    private const int MaxDepth = 4;

    /// <summary>Maximale Laenge des uebernommenen Texts.</summary>
    private const int MaxTextLength = 60;

    public static string? Describe(DependencyObject? element)
    {
        if (element is null) return null;

        var segments = new List<string>(MaxDepth + 1);
        // The data key comes only from the starting element's own DataContext, never from its
        // ancestors.
        var dataKey = DataKeyOf(element);

        var current = element;
        var depth = 0;
        // depth counts named elements only, and the loop runs while it is at most MaxDepth, so up
        // to five names are kept. A button "Save" inside an unnamed Grid, a control "Editor" and a
        // window "Main" yields "Main/Editor/Save", because Insert(0) puts the outermost name
        // first.
        while (current is not null && depth <= MaxDepth)
        {
            var name = NameOf(current);
            if (!string.IsNullOrEmpty(name))
            {
                segments.Insert(0, name);
                depth++;
            }
            current = ParentOf(current);
        }

        // When no named element is in reach, the type name stands alone, e.g. "Button", optionally
        // followed by the data key in brackets.
        if (segments.Count == 0) segments.Add(element.GetType().Name);
        var chain = string.Join("/", segments);
        return string.IsNullOrEmpty(dataKey) ? chain : $"{chain}[{dataKey}]";
    }

    public static string? TypeOf(DependencyObject? element) => element?.GetType().Name;

    public static string? TextOf(DependencyObject? element)
    {
        var raw = element switch
        {
            Button b => b.Content as string,
            CheckBox cb => cb.Content as string,
            RadioButton rb => rb.Content as string,
            TextBlock tb => tb.Text,
            TabItem ti => ti.Header as string,
            _ => null
        };
        if (string.IsNullOrWhiteSpace(raw)) return null;
        raw = raw.Trim();
        // Trimmed text longer than 60 characters is cut to 60 and gets an ellipsis, so results are
        // at most 61 characters. Non-string content gives null.
        return raw.Length <= MaxTextLength ? raw : raw[..MaxTextLength] + "…";
    }

    public static bool IsSensitive(DependencyObject? element)
    {
        // Unlike Describe, this walk has no depth limit and runs to the root.
        for (var current = element; current is not null; current = ParentOf(current))
        {
            if (current is PasswordBox) return true;
            if (RecordingProperties.GetSensitive(current)) return true;
        }
        return false;
    }

    private static string? NameOf(DependencyObject element)
    {
        // The automation ID takes precedence over the element's Name.
        var auto = element.GetValue(AutomationProperties.AutomationIdProperty) as string;
        if (!string.IsNullOrWhiteSpace(auto)) return auto;
        return element is FrameworkElement fe && !string.IsNullOrWhiteSpace(fe.Name) ? fe.Name : null;
    }

    private static string? DataKeyOf(DependencyObject element)
    {
        if (element is not FrameworkElement fe) return null;
        var dc = fe.DataContext;
        if (dc is null) return null;
        try
        {
            // Any public string property named Key is used. A missing property, a non-string value
            // or a throwing getter all yield no key.
            var key = dc.GetType().GetProperty("Key", BindingFlags.Public | BindingFlags.Instance)?.GetValue(dc) as string;
            return string.IsNullOrWhiteSpace(key) ? null : key;
        }
        catch
        {
            return null;
        }
    }

    private static DependencyObject? ParentOf(DependencyObject element)
    {
        // VisualTreeHelper.GetParent accepts only Visual or Visual3D, hence the type check. Other
        // elements, and visuals without a visual parent, continue through the logical tree.
        var visualParent = (element is Visual or Visual3D) ? VisualTreeHelper.GetParent(element) : null;
        return visualParent ?? LogicalTreeHelper.GetParent(element);
    }
}
