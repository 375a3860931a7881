/*
 * Builds the few controls the code-only windows share, drawn with ThemeManager's brushes as they
 * stand when the control is made.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FloatingBrowser.Windows.App;

internal static class UiFactory
{
    internal static TextBlock Text(string text, double size, FontWeight? weight = null, Brush? foreground = null) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = weight ?? FontWeights.Normal,
        FontFamily = ThemeManager.UiFont,
        Foreground = foreground ?? ThemeManager.Text,
        TextWrapping = TextWrapping.Wrap
    };

    internal static Border Card(UIElement child, double padding = 22) => new()
    {
        Child = child,
        Padding = new Thickness(padding),
        Background = ThemeManager.Surface,
        BorderBrush = ThemeManager.Border,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10)
    };

    internal static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children) row.Children.Add(child);
        return row;
    }

    internal static Button Button(string text, Action action, bool primary = false)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(16, 8, 16, 8),
            FontFamily = ThemeManager.UiFont,
            FontSize = 14,
            Background = primary ? ThemeManager.Accent : ThemeManager.SurfaceRaised,
            Foreground = primary ? ThemeManager.AccentText : ThemeManager.Text,
            BorderBrush = ThemeManager.Border,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// WPF has no placeholder text, so the hint is painted as the background while the box is
    /// empty and never becomes part of Text.
    /// </summary>
    internal static TextBox TextBox(string placeholder)
    {
        var hint = new VisualBrush(new TextBlock { Text = placeholder, Foreground = ThemeManager.Muted, FontFamily = ThemeManager.UiFont, Margin = new Thickness(4, 0, 0, 0) })
        {
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Center,
            Stretch = Stretch.None
        };
        var box = new TextBox
        {
            Padding = new Thickness(10),
            FontFamily = ThemeManager.UiFont,
            FontSize = 14,
            Foreground = ThemeManager.Text,
            BorderBrush = ThemeManager.Border,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = hint
        };
        box.TextChanged += (_, _) => box.Background = box.Text.Length == 0 ? hint : ThemeManager.SurfaceRaised;
        return box;
    }
}
