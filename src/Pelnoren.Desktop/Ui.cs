/*
 * Shared factory for the dark-themed WPF controls that the windows build in code: text blocks,
 * stacks, buttons, modal dialogs and a chooser. AsyncButton disables itself while its task runs,
 * Choose shows a modal list and returns the picked index, and Time formats playback positions.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Pelnoren.Desktop;

public static class Ui
{
    public static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(160, 166, 170)), Gold = new SolidColorBrush(Color.FromRgb(230, 185, 80)), Strip = new SolidColorBrush(Color.FromRgb(17, 20, 22));
    public static TextBlock Text(string text, double size, Brush? colour) => new() { Text = text, FontSize = size, Foreground = colour ?? Brushes.White, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 12, 6), VerticalAlignment = VerticalAlignment.Center };
    public static StackPanel Column() => new() { Margin = new Thickness(20) };
    public static StackPanel Row() => new() { Orientation = Orientation.Horizontal };
    public static Button Button(string label, Action click) {
        var button = new Button { Content = label, FontSize = 14, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 8), Foreground = Brushes.White, Background = Strip, BorderBrush = Muted };
        button.Click += (_, _) => click();
        return button;
    }
    public static Button AsyncButton(string label, Func<Task> click) {
        // Declared first so the click handler can capture the button it belongs to.
        Button button = null!;
        // The button stays disabled until the task ends, even if it fails, so a second click
        // cannot start it twice.
        button = Button(label, async () => { button.IsEnabled = false; try { await click(); } finally { button.IsEnabled = true; } });
        return button;
    }
    /// <summary>
    /// Returns the zero-based index clicked, or -1 when the dialog is closed without a choice.
    /// </summary>
    public static int Choose(Window owner, string title, IEnumerable<string> items) {
        var panel = Column(); var chosen = -1;
        var dialog = Dialog(owner, title, panel, 420);
        foreach (var (item, index) in items.Select((item, index) => (item, index))) { var choice = Button(item, () => { chosen = index; dialog.Close(); }); choice.HorizontalContentAlignment = HorizontalAlignment.Left; panel.Children.Add(choice); }
        dialog.ShowDialog();
        return chosen;
    }
    /// <summary>
    /// Height follows the content up to 720, beyond which the scroll viewer takes over.
    /// </summary>
    public static Window Dialog(Window owner, string title, UIElement content, double width) => new() {
        Owner = owner, Title = title, Width = width, MaxHeight = 720, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
        WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Strip, Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
    /// <summary>
    /// Negative input clamps to zero; under an hour gives m:ss, so 754 seconds is 12:34, while 3725
    /// seconds is 1:02:05.
    /// </summary>
    public static string Time(double seconds) { var time = TimeSpan.FromSeconds(Math.Max(0, seconds)); return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : $"{(int)time.TotalMinutes}:{time.Seconds:00}"; }
}
