/*
 * A startup self-check: confirms the main window shows content, both script assets exist beside
 * the program and the data directory exists. It then appends a pass line to a diagnostics log and
 * shuts the app down with exit code 0. Any failed check throws before logging, so the log records
 * passes only.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Pelnoren.Desktop;

public static class WindowsSmoke
{
    public static async Task Run(MainWindow window) {
        if (!window.IsVisible || window.Content is not Grid { Children.Count: > 0 }) throw new InvalidOperationException("The main window did not come up.");
        foreach (var asset in new[] { "native_resolver.js", "native_account.js" }) if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "Assets", asset))) throw new FileNotFoundException("A desktop asset is missing.", asset);
        if (!Directory.Exists(App.DataDirectory)) throw new DirectoryNotFoundException("The data directory is missing.");
        Directory.CreateDirectory(Diagnostics.Folder);
        // Each passing run appends one line with a round-trip UTC timestamp.
        await File.AppendAllTextAsync(Path.Combine(Diagnostics.Folder, "desktop-smoke.log"), $"{DateTimeOffset.UtcNow:O} Pelnoren {App.Version} smoke test passed{Environment.NewLine}");
        Application.Current.Shutdown(0);
    }
}
