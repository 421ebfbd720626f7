using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;

namespace StrahlenklinikClient.Services.Recording;

/// <summary>Finds the parts of a window that a recorded frame must black out or fill in.</summary>
public static class SensitiveRegions
{
    /// <summary>
    /// Rectangles, in the window's coordinates, of the visible PasswordBoxes and elements marked
    /// <see cref="RecordingProperties.SensitiveProperty"/>.
    /// </summary>
    public static List<Rect> Find(Window window)
    {
        var regions = new List<Rect>();
        Walk(window, window, element =>
        {
            if (element is not PasswordBox && !RecordingProperties.GetSensitive(element)) return true;
            regions.Add(BoundsIn(window, element));
            // A marked subtree is covered whole, so nothing below it needs a rectangle of its own.
            return false;
        });
        return regions;
    }

    /// <summary>The visible WebView2 element with its rectangle in the window's coordinates, or null.</summary>
    public static (FrameworkElement Element, Rect Rect)? FindWebView(Window window)
    {
        (FrameworkElement, Rect)? found = null;
        Walk(window, window, element =>
        {
            if (found is not null) return false;
            if (element is not WebView2) return true;
            found = (element, BoundsIn(window, element));
            return false;
        });
        return found;
    }

    /// <summary>Visits the visible elements below <paramref name="parent"/>; the visitor returns whether to descend.</summary>
    private static void Walk(Window window, DependencyObject parent, Func<FrameworkElement, bool> visit)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is FrameworkElement element)
            {
                if (!element.IsVisible || element.ActualWidth <= 0 || element.ActualHeight <= 0) continue;
                if (!visit(element)) continue;
            }
            Walk(window, child, visit);
        }
    }

    private static Rect BoundsIn(Window window, FrameworkElement element) =>
        element.TransformToAncestor(window).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
}
